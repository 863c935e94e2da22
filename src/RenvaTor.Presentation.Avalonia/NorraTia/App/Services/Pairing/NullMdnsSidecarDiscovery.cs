/*
 * Discovery that does nothing: it reports no support, never raises its events, and finishes start
 * and stop at once; the discards only read the events.
 */
namespace NorraTia.App.Services.Pairing;

public sealed class NullMdnsSidecarDiscovery : IMdnsSidecarDiscovery
{
    public bool IsSupported => false;
    public event EventHandler<SidecarEndpointEventArgs>? SidecarDiscovered;
    public event EventHandler<SidecarEndpointEventArgs>? SidecarLost;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        _ = SidecarDiscovered;
        _ = SidecarLost;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        return Task.CompletedTask;
    }
}
