/*
 * Stands in for the ops mirror hub when no connection exists. It always reports Disconnected and
 * drops every event subscription, so no handler is ever kept or raised. Connecting and disposing
 * finish at once, and every invocation reports that nothing was delivered.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Realtime;

internal sealed class DisconnectedOpsMirrorHub : IOpsMirrorHub
{
    public OpsHubConnectionState State => OpsHubConnectionState.Disconnected;

    public event Action<OpsHubConnectionState>? StateChanged
    {
        add { }
        remove { }
    }

    public event Action<string>? UnmirroredInvocation
    {
        add { }
        remove { }
    }

    public Task EnsureConnectedAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<bool> InvokeAsync(string method, object?[] arguments, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    public Task<OpsHubInvokeOutcome> InvokeWithResultAsync(string method, object?[] arguments, CancellationToken cancellationToken = default)
        => Task.FromResult(new OpsHubInvokeOutcome(false, null, string.Empty));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
