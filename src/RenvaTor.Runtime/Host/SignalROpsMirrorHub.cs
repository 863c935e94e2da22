/*
 * Mirrors ops commands between this runtime and the cloud over one SignalR connection. The
 * constructor registers a handler for each projection spec, so calls from the cloud reach the
 * invocation handler as JSON elements. InvokeAsync and InvokeWithResultAsync send outward only
 * while the connection is connected, so nothing is sent until EnsureConnectedAsync has started it.
 * Connection events and start-up both report through Move, which keeps the last state in an int
 * and raises StateChanged only on a change. DisposeAsync unregisters the handlers and then
 * disposes the connection.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using RenvaTor.Runtime.Core.Realtime;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// The production ops hub: a SignalR connection to the cloud's ops hub at
/// <c>&lt;origin&gt;/hubs/ops</c>, signed in with the account's hub token. Every mirrored hub
/// method the cloud may call is handed to the mirror's invocation handler.
/// </summary>
internal sealed class SignalROpsMirrorHub : IOpsMirrorHub
{
    /// <summary>
    /// Relative, so it is resolved against the origin: it replaces the origin's last path segment
    /// unless the origin's path ends with a slash.
    /// </summary>
    internal const string HubPath = "hubs/ops";

    private readonly HubConnection connection;
    private readonly List<IDisposable> handlers = [];
    /// <summary>
    /// Held as an int so Volatile.Read and Interlocked.Exchange can read and swap it safely from
    /// connection callbacks and callers on other threads.
    /// </summary>
    private int state = (int)OpsHubConnectionState.Disconnected;

    internal SignalROpsMirrorHub(
        Uri origin,
        Func<CancellationToken, Task<string?>> accessToken,
        OpsHubInvocationHandler invoke)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(accessToken);
        ArgumentNullException.ThrowIfNull(invoke);
        // The token delegate is called without cancellation each time the client asks for a token,
        // which includes the automatic reconnect attempts.
        connection = new HubConnectionBuilder()
            .WithUrl(new Uri(origin, HubPath), options =>
                options.AccessTokenProvider = () => accessToken(CancellationToken.None))
            .WithAutomaticReconnect()
            .Build();
        connection.Reconnecting += _ => Move(OpsHubConnectionState.Reconnecting);
        connection.Reconnected += _ => Move(OpsHubConnectionState.Connected);
        connection.Closed += error => Move(error is null ? OpsHubConnectionState.Disconnected : OpsHubConnectionState.Error);
        foreach (var spec in OpsMirrorProjection.Specs)
        {
            // Each parameter is received as a JsonElement, Arity of them, so Elements passes them
            // on unchanged; every registration is kept so DisposeAsync can remove it.
            var types = Enumerable.Repeat(typeof(JsonElement), spec.Arity).ToArray();
            var method = spec.HubMethod;
            if (spec.ClientResult)
                handlers.Add(connection.On(method, types,
                    (arguments, _) => invoke(method, Elements(arguments), CancellationToken.None), null));
            else
                handlers.Add(connection.On(method, types,
                    async (arguments, _) => await invoke(method, Elements(arguments), CancellationToken.None)
                        .ConfigureAwait(false), new object()));
        }
    }

    public OpsHubConnectionState State => (OpsHubConnectionState)Volatile.Read(ref state);

    public event Action<OpsHubConnectionState>? StateChanged;

    public event Action<string>? UnmirroredInvocation;

    public async Task EnsureConnectedAsync(CancellationToken cancellationToken = default)
    {
        // A connection that is connecting, connected or reconnecting is left alone, so repeated
        // calls never start a second connection.
        if (connection.State != HubConnectionState.Disconnected) return;
        await Move(OpsHubConnectionState.Connecting).ConfigureAwait(false);
        try
        {
            // Cancellation is excluded from the catch filter below, so it propagates without a
            // move to Error; any other start failure is reported as Error and rethrown.
            await connection.StartAsync(cancellationToken).ConfigureAwait(false);
            await Move(OpsHubConnectionState.Connected).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            await Move(OpsHubConnectionState.Error).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<bool> InvokeAsync(string method, object[] arguments, CancellationToken cancellationToken = default)
    {
        if (!Enum.TryParse<OpsMirrorCommand>(method, out _))
        {
            // The cloud's ops hub does not declare this method: surfaced, never sent.
            UnmirroredInvocation?.Invoke(method);
            return false;
        }
        // True means the message was handed to the connection, not that the cloud acted on it; a
        // disconnected or reconnecting hub yields false and nothing is queued.
        if (connection.State != HubConnectionState.Connected) return false;
        await connection.SendCoreAsync(method, arguments, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<OpsHubInvokeOutcome> InvokeWithResultAsync(
        string method, object[] arguments, CancellationToken cancellationToken = default)
    {
        // Unlike InvokeAsync, no OpsMirrorCommand check is made. Only a HubException, an error
        // raised by the cloud's method, becomes a failed outcome carrying its message; transport
        // and cancellation failures propagate to the caller.
        if (connection.State != HubConnectionState.Connected)
            return new OpsHubInvokeOutcome(false, null, string.Empty);
        try
        {
            var result = await connection.InvokeCoreAsync(method, typeof(JsonElement?), arguments, cancellationToken)
                .ConfigureAwait(false);
            return new OpsHubInvokeOutcome(true, result, string.Empty);
        }
        catch (HubException error)
        {
            return new OpsHubInvokeOutcome(false, null, error.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var handler in handlers) handler.Dispose();
        handlers.Clear();
        await connection.DisposeAsync().ConfigureAwait(false);
        // Move ignores a repeat, so if the Closed event has already reported Disconnected, no
        // second StateChanged is raised.
        await Move(OpsHubConnectionState.Disconnected).ConfigureAwait(false);
    }

    /// <summary>
    /// Exchange returns the previous value: Connected to Connected raises nothing, Reconnecting to
    /// Connected raises once. Returning a completed task lets it serve directly as the connection's
    /// event handlers.
    /// </summary>
    private Task Move(OpsHubConnectionState next)
    {
        if (Interlocked.Exchange(ref state, (int)next) != (int)next)
            StateChanged?.Invoke(next);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Arguments that already are JsonElement pass through; any other value is serialized with
    /// default options, so a null argument becomes a JSON null element.
    /// </summary>
    private static IReadOnlyList<JsonElement> Elements(object?[] arguments) =>
        [.. arguments.Select(argument => argument is JsonElement element ? element : JsonSerializer.SerializeToElement(argument))];
}
