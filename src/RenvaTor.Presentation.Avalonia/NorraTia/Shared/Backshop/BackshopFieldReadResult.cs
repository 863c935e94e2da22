namespace NorraTia.Shared.Backshop;

/// <summary>
/// One Backshop field read: the value when it was read, whether what is shown is an offline
/// snapshot, the failure text, and whether the caller is signed out.
/// </summary>
public sealed record BackshopFieldReadResult<T>(
    T? Value,
    bool IsOfflineSnapshot = false,
    string? ErrorMessage = null,
    bool SignedOut = false)
{
    public bool IsOffline => IsOfflineSnapshot;

    public string? Error => ErrorMessage;
}
