/*
 * Advertises a DNS-SD service for as long as this object lives. Start builds a discovery runtime
 * on the IPv4 any-address for the given port, and the constructor at once runs it on a background
 * task tied to a private cancellation source. DisposeAsync asks the runtime to stop, awaits
 * StopAsync, then cancels and awaits that task before releasing the source.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class DnsSdAnnouncement : IAsyncDisposable
{
    private readonly WiThrottleDiscoveryRuntime runtime;
    private readonly string name;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task running;
    private DnsSdAnnouncement(WiThrottleDiscoveryRuntime runtime, string name)
    {
        this.runtime = runtime;
        this.name = name;
        // Expected network, data and shutdown exceptions from the run are traced with the
        // announcement name instead of faulting the task, so DisposeAsync only has to absorb
        // cancellation when awaiting it.
        running = Task.Run(async () =>
        {
            try
            {
                await runtime.RunAsync(lifetime.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException
                or System.Net.Sockets.SocketException or IOException
                or InvalidOperationException or InvalidDataException)
            {
                RuntimeTrace.Write(name + " DNS-SD announcement ended: " + exception.GetType().Name);
            }
        });
    }

    internal static DnsSdAnnouncement Start(
        DnsSdServiceProfile profile,
        int port,
        TimeProvider clock,
        string name)
        => new(new WiThrottleDiscoveryRuntime(
            Guid.NewGuid(),
            port,
            System.Net.IPAddress.Any,
            System.Net.Sockets.AddressFamily.InterNetwork,
            dualMode: false,
            enabled: true,
            clock,
            advertiseOn: [],
            profile), name);

    public async ValueTask DisposeAsync()
    {
        runtime.RequestStop();
        try
        {
            await runtime.StopAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is OperationCanceledException or System.Net.Sockets.SocketException or IOException or InvalidOperationException)
        {
            RuntimeTrace.Write(name + " DNS-SD withdrawal ended: " + exception.GetType().Name);
        }
        // Cancellation follows StopAsync so the runtime first gets an orderly stop; the source is
        // disposed only after the task finishes, because the run still holds its token.
        lifetime.Cancel();
        try
        {
            await running.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        lifetime.Dispose();
    }
}
