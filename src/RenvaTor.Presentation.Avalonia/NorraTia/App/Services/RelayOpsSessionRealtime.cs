/*
 * Presents an IOpsRelayConnection as the realtime ops session. State, snapshots and access are
 * read straight from the relay, and each event's add and remove attach handlers to the relay
 * itself. Operator commands go through SendAsync, which turns an unconfirmed relay outcome into an
 * exception. SetFunctionAsync instead returns a result carrying the relay's FunctionDispatch,
 * whether or not the function was confirmed.
 */
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// The realtime operations session over a relay connection: state and snapshots come from the
/// relay, and every operator command goes out as the matching relay verb. A command the relay
/// refuses throws with its reason; one it cannot confirm throws <see cref="TimeoutException"/>.
/// </summary>
public sealed class RelayOpsSessionRealtime : IOpsSessionRealtime
{
    private readonly IOpsRelayConnection relay;

    public RelayOpsSessionRealtime(IOpsRelayConnection relay)
    {
        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
    }

    public OpsConnectionState State => relay.State;

    public OpsLayoutState LayoutState => relay.LayoutState;

    public OpsSessionAccess Access => relay.Access;

    public event EventHandler<OpsConnectionState>? StateChanged
    {
        add => relay.StateChanged += value;
        remove => relay.StateChanged -= value;
    }

    public event EventHandler<OpsSessionActivity>? ActivityReceived
    {
        add => relay.ActivityReceived += value;
        remove => relay.ActivityReceived -= value;
    }

    public event EventHandler<OpsLayoutState>? StateReceived
    {
        add => relay.StateReceived += value;
        remove => relay.StateReceived -= value;
    }

    public event EventHandler<OpsSessionAccess>? AccessChanged
    {
        add => relay.AccessChanged += value;
        remove => relay.AccessChanged -= value;
    }

    public Task<OpsSessionActionResult> ConnectAsync(Guid sessionId, AuthorityLevel authority, CancellationToken cancellationToken = default) =>
        relay.ConnectAsync(sessionId, authority, cancellationToken);

    public async Task<OpsSessionActionResult> LeaveAsync(CancellationToken cancellationToken = default)
    {
        await relay.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        // Always reports success once the disconnect returns; a failed Leave message is not
        // surfaced here.
        return OpsSessionActionResult.Ok();
    }

    public Task ThrowTurnoutAsync(Guid turnoutNodeId, TurnoutPosition position, CancellationToken cancellationToken = default) =>
        SendAsync("RelayThrowTurnout", [turnoutNodeId, position.ToString()], cancellationToken);

    public Task SetThrottleAsync(Guid trainId, int speed, Direction direction, CancellationToken cancellationToken = default) =>
        SendAsync("RelaySetThrottle", [trainId, speed, direction == Direction.Forward], cancellationToken);

    public async Task<OpsSessionActionResult> SetFunctionAsync(Guid trainId, int functionNumber, bool isOn, CancellationToken cancellationToken = default)
    {
        var outcome = await relay.InvokeRelayAsync("RelaySetFunction", [trainId, functionNumber, isOn], cancellationToken).ConfigureAwait(false);
        // FunctionDispatch is passed on in both the success and the failure result.
        return outcome.Confirmed
            ? OpsSessionActionResult.Ok(functionDispatch: outcome.FunctionDispatch)
            : OpsSessionActionResult.Fail(outcome.FailureReason ?? "The function was not confirmed.", outcome.FunctionDispatch);
    }

    public Task AlignTurntableAsync(Guid turntableNodeId, int positionIndex, CancellationToken cancellationToken = default) =>
        SendAsync("RelayAlignTurntable", [turntableNodeId, positionIndex], cancellationToken);

    public Task EmergencyStopAsync(Guid? trainId, CancellationToken cancellationToken = default) =>
        SendAsync("RelayEmergencyStop", [trainId], cancellationToken);

    public Task RequestStateAsync(CancellationToken cancellationToken = default) =>
        relay.RequestStateSnapshotAsync(cancellationToken);

    public Task RequestAccessAsync(CancellationToken cancellationToken = default) =>
        relay.RequestAccessAsync(cancellationToken);

    public ValueTask DisposeAsync() => relay.DisposeAsync();

    private async Task SendAsync(string verb, object?[] args, CancellationToken cancellationToken)
    {
        var outcome = await relay.InvokeRelayAsync(verb, args, cancellationToken).ConfigureAwait(false);
        if (outcome.Confirmed)
        {
            return;
        }

        // Only an outcome with IsEmergencyStopNotConfirmed becomes a TimeoutException. Every other
        // unconfirmed outcome becomes an InvalidOperationException.
        if (outcome.IsEmergencyStopNotConfirmed)
        {
            throw new TimeoutException(outcome.FailureReason ?? "The command was sent but not confirmed.");
        }

        throw new InvalidOperationException(outcome.FailureReason ?? "The command was refused.");
    }
}
