namespace NorraTia.App.Services.Pairing;

// The default on a host that does not own local-network consent: there is no
// app permission and no settings surface.
public sealed class PlatformManagedLocalNetworkAccess : ILocalNetworkAccess
{
    /// <summary>
    /// False, so the UI should offer no settings link on this host.
    /// </summary>
    public bool CanOpenSettings => false;

    public Task<LocalNetworkAccessState> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured even though the answer is fixed, matching hosts that do real
        // checks.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(LocalNetworkAccessState.PlatformManaged);
    }

    public Task<LocalNetworkAccessState> RequestAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(LocalNetworkAccessState.PlatformManaged);
    }

    public Task OpenSettingsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Nothing to open; completes at once unless already cancelled.
        return Task.CompletedTask;
    }
}
