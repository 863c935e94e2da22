namespace NorraTia.App.Services;

/// <summary>Per-user preferences catalog boundary surfaced in Studio.</summary>
public interface IUserPreferencesCatalog
{
    /// <summary>Gets the operator's saved Studio interface preferences, applied authoritatively.</summary>
    Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default);

    /// <summary>Persists the operator's interface preferences across restarts; failures leave the stored value unchanged and must be reported.</summary>
    Task<bool> SaveInterfaceAsync(InterfacePreferences preferences, CancellationToken cancellationToken = default);
}
