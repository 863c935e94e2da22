namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Durable slot for the one paired credential of this device.
/// </summary>
public interface ISecureTokenStore
{
    Task SaveAsync(PairedCredential credential, CancellationToken cancellationToken = default);

    Task<PairedCredential?> LoadAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The stored credential, or a failed result when the slot is empty. A store that can tell
    /// why a stored credential is unusable (pairing_expired, version_mismatch) says so here.
    /// </summary>
    public async Task<PairedCredentialLoadResult> LoadResultAsync(CancellationToken cancellationToken = default)
    {
        var credential = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return credential is null
            ? PairedCredentialLoadResult.Failed()
            : PairedCredentialLoadResult.FromCredential(credential);
    }
}
