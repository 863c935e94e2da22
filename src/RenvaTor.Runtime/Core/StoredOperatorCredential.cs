namespace RenvaTor.Runtime.Core;

/// <summary>
/// The operator's stored cloud credential: its own id, the API origin it belongs to, the refresh
/// token, the device and device session (with the session's proof) it was issued to, the user,
/// organization and e-mail it names, and when it was saved. A cached licence token may ride along.
/// </summary>
internal sealed record StoredOperatorCredential(
    Guid CredentialId,
    string ApiBaseUri,
    string RefreshToken,
    Guid DeviceId,
    Guid DeviceSessionId,
    string DeviceSessionProof,
    Guid UserId,
    Guid OrganizationId,
    string Email,
    DateTimeOffset SavedAtUtc)
{
    internal string? CachedLicenseToken { get; init; }

    /// <summary>Keeps the tokens and the session proof out of logged text.</summary>
    public override string ToString() => "StoredOperatorCredential(redacted)";
}
