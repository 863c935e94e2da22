/*
 * Connects this station to one ops session through the desktop's realtime mirror. ConnectAsync
 * closes any earlier channel, attaches as a non-host and opens a channel. It registers every push
 * handler and then starts the channel and sends the join. The channel is stored in `channel` only
 * after the join succeeds. Pushes from the session update the cached layout state, access and
 * connection state and raise the matching events, while verbs go out through InvokeRelayAsync.
 * Each close path clears `channel` before disposing, and the Closed handler compares against that
 * field, so a channel already replaced or closed reports no loss.
 */
using NorraTia.App.Desktop.Hosting;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// One ops session's relay connection over the desktop's realtime mirror: joining attaches a
/// channel from the mirror endpoint, layout snapshots and session notices come back as events, and
/// relay verbs go out as mirror commands.
/// </summary>
internal sealed class NativeOpsRelayConnection : IOpsRelayConnection
{
    private readonly IOpsRealtimeMirrorEndpoint endpoint;
    private readonly List<IDisposable> subscriptions = [];
    private IOpsRealtimeChannel? channel;
    private OpsConnectionState state = OpsConnectionState.Disconnected;
    private OpsLayoutState layoutState = OpsLayoutState.Empty;
    private OpsSessionAccess access = OpsSessionAccess.Disconnected;

    public NativeOpsRelayConnection(IOpsRealtimeMirrorEndpoint endpoint)
    {
        this.endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
    }

    public OpsConnectionState State => state;

    public OpsLayoutState LayoutState => layoutState;

    public OpsSessionAccess Access => access;

    public event EventHandler<OpsConnectionState>? StateChanged;

    public event EventHandler<OpsSessionActivity>? ActivityReceived;

    public event EventHandler<OpsLayoutState>? StateReceived;

    public event EventHandler<OpsSessionAccess>? AccessChanged;

    public async Task<OpsSessionActionResult> ConnectAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default)
    {
        if (!endpoint.IsConfigured)
        {
            return OpsSessionActionResult.Fail(endpoint.UnavailableMessage);
        }

        // Closing first matters because DisposeChannelAsync empties the whole shared subscriptions
        // list, so a second connect must not leave the earlier channel's handlers registered.
        await CloseChannelAsync().ConfigureAwait(false);
        // A null attachment fails before any state change, so State stays where it was.
        if (endpoint.Attach(sessionId, asLayoutHost: false) is not { } attachment)
        {
            return OpsSessionActionResult.Fail(endpoint.UnavailableMessage);
        }

        SetState(OpsConnectionState.Connecting);
        var opened = attachment.CreateChannel();
        // Handlers are registered before StartAsync and the join, so messages sent in reply to the
        // join already find them.
        Subscribe(opened);
        try
        {
            await opened.StartAsync(cancellationToken).ConfigureAwait(false);
            await opened.InvokeAsync("JoinOpsSession", sessionId, authority.ToString(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // `channel` is still null here, so the Closed handler stays silent for this failed
            // attempt. Cancellation is not caught and propagates to the caller.
            await DisposeChannelAsync(opened).ConfigureAwait(false);
            SetState(OpsConnectionState.Disconnected);
            return OpsSessionActionResult.Fail(ex.Message);
        }

        // Only now does the channel become visible to InvokeRelayAsync and the request methods;
        // until this line they act as not connected.
        channel = opened;
        SetState(OpsConnectionState.Connected);
        return OpsSessionActionResult.Ok();
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (channel is { } open)
        {
            try
            {
                await open.InvokeAsync("LeaveOpsSession", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                // Leaving is best effort: the channel closes either way.
            }
        }

        // This runs whether or not a Leave was sent. An exception other than the two caught ones
        // propagates before this point.
        await CloseChannelAsync().ConfigureAwait(false);
        SetState(OpsConnectionState.Disconnected);
    }

    /// <summary>
    /// The reply is read as a JsonElement and discarded, so the outcome depends only on whether the
    /// call returned or threw. A missing channel gives Failure, a timeout gives NotConfirmed, and
    /// an InvalidOperationException gives Failure. Any other exception, including cancellation,
    /// propagates.
    /// </summary>
    public async Task<OpsRelayOutcome> InvokeRelayAsync(string method, object?[] args, CancellationToken cancellationToken = default)
    {
        if (channel is not { } open)
        {
            return OpsRelayOutcome.Failure("Not connected to the ops session.");
        }

        try
        {
            await open.InvokeCoreAsync(method, typeof(System.Text.Json.JsonElement), args, cancellationToken).ConfigureAwait(false);
            return OpsRelayOutcome.Success();
        }
        catch (TimeoutException ex)
        {
            // The command went out but no answer came back, so it may or may not have acted.
            return OpsRelayOutcome.NotConfirmed(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return OpsRelayOutcome.Failure(ex.Message);
        }
    }

    /// <summary>
    /// The snapshot itself does not come back from this task. It arrives later through the
    /// LayoutStateSnapshot push, which updates LayoutState. Without a channel, this does nothing.
    /// </summary>
    public Task RequestStateSnapshotAsync(CancellationToken cancellationToken = default) =>
        channel is { } open
            ? open.InvokeAsync("RequestStateSnapshot", cancellationToken)
            : Task.CompletedTask;

    public async Task RequestAccessAsync(CancellationToken cancellationToken = default)
    {
        if (channel is { } open
            && await open.InvokeAsync<OpsSessionAccess>("GetOpsSessionAccess", cancellationToken).ConfigureAwait(false) is { } current)
        {
            // Access changes only when a channel is open and the answer is non-null; otherwise the
            // last known access stays.
            SetAccess(current);
        }
    }

    /// <summary>
    /// Closes like DisconnectAsync but sends no LeaveOpsSession.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseChannelAsync().ConfigureAwait(false);
        SetState(OpsConnectionState.Disconnected);
    }

    private void Subscribe(IOpsRealtimeChannel opened)
    {
        subscriptions.Add(opened.On<OpsLayoutState>("LayoutStateSnapshot", snapshot =>
        {
            if (snapshot is null) return;
            // A null snapshot is skipped, so LayoutState never becomes null.
            layoutState = snapshot;
            StateReceived?.Invoke(this, snapshot);
        }));
        subscriptions.Add(opened.On<OpsSessionAccess>("OpsSessionAccessChanged", current =>
        {
            if (current is not null) SetAccess(current);
        }));
        subscriptions.Add(opened.On<string>("OpsError", message => Activity("ops_error", message ?? "The ops session refused the request.")));
        subscriptions.Add(opened.On<string>("SafetyViolation", _ => Activity("safety_violation", "A safety rule was violated.")));
        subscriptions.Add(opened.On<string>("SafetyDenial", _ => Activity("safety_denial", "A safety rule refused the request.")));
        // Only State changes here; the channel stays held until DisconnectAsync or DisposeAsync
        // closes it.
        subscriptions.Add(opened.On<Guid, string>("SessionEnded", (_, reason) =>
        {
            Activity("session_ended", SessionEndTokens.RecordedSentence(reason) ?? "The ops session ended.");
            SetState(OpsConnectionState.Disconnected);
        }));
        subscriptions.Add(opened.On<object>("WaitingForAdmission", _ => SetState(OpsConnectionState.WaitingForAdmission)));
        subscriptions.Add(opened.On<object>("AdmittedToSession", _ => SetState(OpsConnectionState.Connected)));
        subscriptions.Add(opened.On<object>("RevokedFromSession", _ =>
        {
            Activity("revoked_from_session", "This station was removed from the ops session.");
            // The channel stays open, but the state tells the UI this station no longer holds
            // authority.
            SetState(OpsConnectionState.AuthorityLost);
        }));
        opened.Closed += failure =>
        {
            // Ignores closures of a channel that is no longer current, and closures after the
            // state is already Disconnected, so one loss is reported once.
            if (ReferenceEquals(channel, opened) && state is not OpsConnectionState.Disconnected)
            {
                Activity("connection_lost", failure?.Message ?? "The ops realtime connection closed.");
                SetState(OpsConnectionState.Disconnected);
            }
        };
    }

    private void Activity(string kind, string message) =>
        ActivityReceived?.Invoke(this, new OpsSessionActivity(kind, message, DateTimeOffset.UtcNow));

    private void SetState(OpsConnectionState next)
    {
        // Repeated Disconnected calls, for example from a SessionEnded push followed by
        // DisconnectAsync, raise StateChanged only once.
        if (state == next) return;
        state = next;
        StateChanged?.Invoke(this, next);
    }

    private void SetAccess(OpsSessionAccess next)
    {
        // Unlike SetState, this raises AccessChanged even when the value is unchanged.
        access = next;
        AccessChanged?.Invoke(this, next);
    }

    private async Task CloseChannelAsync()
    {
        var open = channel;
        // The field is cleared before the awaited dispose, so the Closed handler of the channel
        // being disposed no longer matches it.
        channel = null;
        if (open is not null)
        {
            await DisposeChannelAsync(open).ConfigureAwait(false);
        }
    }

    private async Task DisposeChannelAsync(IOpsRealtimeChannel open)
    {
        // The list holds only the current channel's handlers, because ConnectAsync closes the
        // previous channel before it subscribes again.
        foreach (var subscription in subscriptions) subscription.Dispose();
        subscriptions.Clear();
        await open.DisposeAsync().ConfigureAwait(false);
    }
}
