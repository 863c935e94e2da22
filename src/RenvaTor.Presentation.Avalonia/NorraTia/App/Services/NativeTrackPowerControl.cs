/*
 * Switches track power through the hardware runtime carried by the account client, which the
 * constructor requires. Targets are the live command-station bus connections of the current
 * runtime snapshot, offered only when that snapshot owns its connections. Power-on needs at least
 * one live station and a non-empty user id. SetPowerAsync builds a request from the snapshot for
 * the chosen connection, sends it and maps the result to dispatched, pending or refused. Describe
 * turns results and reason codes into display text.
 */
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Switches track power on the live command stations through the local
/// hardware runtime, forwarding a versioned request to the backend that owns
/// the hardware.
/// </summary>
public sealed class NativeTrackPowerControl : ITrackPowerControl
{
    private readonly IUserAccountClient account;
    private readonly IHardwareRuntimeClient runtime;

    public NativeTrackPowerControl(IUserAccountClient account)
    {
        ArgumentNullException.ThrowIfNull(account);
        this.account = account;
        // Construction fails unless the same account object also implements the hardware runtime
        // interface.
        runtime = account as IHardwareRuntimeClient
            ?? throw new InvalidOperationException("This backend does not carry a local hardware runtime.");
    }

    /// <summary>
    /// This always reports available; whether power can actually be switched is decided on each
    /// call.
    /// </summary>
    public bool IsAvailable => true;
    public TrackPowerOnAuthorization GetPowerOnAuthorization()
    {
        if (!LiveCommandStations().Any())
            return TrackPowerOnAuthorization.Deny(Describe("hardware_track_power_connection_unavailable"));
        if (!HasNamedOperator)
            return TrackPowerOnAuthorization.Deny(Describe("hardware_track_power_operator_unknown"));
        return TrackPowerOnAuthorization.Permit;
    }

    public Task<IReadOnlyList<TrackPowerTarget>> ListTargetsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targets = new List<TrackPowerTarget>();
        // The first live station in snapshot order gets true as the third argument. A blank
        // display name falls back to the driver type.
        targets.AddRange(LiveCommandStations().Select((row, index) => new TrackPowerTarget(
            row.ConnectionId,
            string.IsNullOrWhiteSpace(row.Source.DisplayName) ? row.Source.DriverType : row.Source.DisplayName,
            index == 0)));
        return Task.FromResult<IReadOnlyList<TrackPowerTarget>>(targets.AsReadOnly());
    }

    public async Task<TrackPowerCommandResult> SetPowerAsync(
        Guid connectionId,
        bool on,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var intent = Scope(connectionId);
        if (intent is null)
            return TrackPowerCommandResult.Refused("hardware_track_power_connection_unavailable");
        // Switching power off needs no named operator; only power-on is refused without one.
        if (on && !HasNamedOperator)
            return TrackPowerCommandResult.Refused("hardware_track_power_operator_unknown");
        var result = await SendAsync(intent, on, cancellationToken).ConfigureAwait(false);
        if (result.Success)
            return TrackPowerCommandResult.Dispatched() with { PowerOnStops = result.PowerOnStops };
        // A failure with a blank error message becomes hardware_runtime_unavailable.
        var reason = string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? "hardware_runtime_unavailable"
            : result.ErrorMessage;
        // These two reasons leave the outcome pending rather than refused. The power-on stop
        // report is carried in all three outcomes.
        return reason is "connection_tenure_lost_after_write" or "account_outcome_uncertain"
            ? TrackPowerCommandResult.Pending(reason) with { PowerOnStops = result.PowerOnStops }
            : TrackPowerCommandResult.Refused(reason) with { PowerOnStops = result.PowerOnStops };
    }

    public Task<HardwareRuntimeResult> SendAsync(
        HardwareRuntimeRequest intent,
        bool on,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(intent);
        return runtime.SetHardwareTrackPowerAsync(intent, on, cancellationToken);
    }

    public bool? ObservedPower(Guid connectionId)
    {
        var snapshot = runtime.CurrentHardwareRuntime;
        // This is null when there is no snapshot or no row has this connection id.
        return snapshot?.Connections.FirstOrDefault(row => row.ConnectionId == connectionId)?.TrackPowerOn;
    }

    public static string Describe(TrackPowerCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A dispatched result describes as an empty string. Otherwise a stop report with trains
        // not stopped, for example one train, takes precedence over the reason code.
        return result.Outcome != TrackPowerDispatchOutcome.Dispatched
            ? result.PowerOnStops is { TrainsNotStopped: > 0 } report
                ? ViewModels.UserAccountViewModel.TrackPowerOnStopsRefusal(report)
                : Describe(result.Reason)
            : "";
    }

    public static string Describe(string reason) =>
        ViewModels.UserAccountViewModel.HardwareRuntimeReason(reason);

    /// <summary>
    /// An operator counts as named only with a user id that is present and not Guid.Empty.
    /// </summary>
    private bool HasNamedOperator =>
        account.Current.Snapshot.UserId is { } id && id != Guid.Empty;

    private IEnumerable<ViewModels.HardwareRuntimeConnectionChoice> LiveCommandStations()
    {
        var snapshot = runtime.CurrentHardwareRuntime;
        if (snapshot is null || !snapshot.OwnsConnections || snapshot.Connections.IsDefaultOrEmpty)
            return [];
        return snapshot.Connections.Select(row => new ViewModels.HardwareRuntimeConnectionChoice(row))
            .Where(row => row is not null && row.IsCommandStationBus && row.IsLive);
    }

    private HardwareRuntimeRequest? Scope(Guid connectionId)
    {
        if (connectionId == Guid.Empty)
            return null;
        var snapshot = runtime.CurrentHardwareRuntime;
        // An empty id, a missing or non-owning snapshot, or a connection that is not a live
        // command station yields no request, which SetPowerAsync refuses as connection
        // unavailable.
        if (snapshot is null || !snapshot.OwnsConnections || !LiveCommandStations().Any(row => row.ConnectionId == connectionId))
            return null;
        return new HardwareRuntimeRequest(
            snapshot.MountId,
            snapshot.LayoutId,
            snapshot.CatalogRevision,
            snapshot.DefinitionRevision,
            connectionId,
            snapshot.RuntimeId);
    }
}
