/*
 * Routes CTC board reads and commands to whichever live runtime owns a layout. A running or paused
 * simulation session takes precedence; otherwise an attended physical board whose control session
 * is active serves the board. Each async operation that passes its input checks first calls
 * ResolveAsync, which yields an Arm holding the simulation snapshot, the physical board, or a
 * refusal phrase. Commands then go to the owning client carrying that snapshot's session identity
 * and, for dispatch commands, its revision, and live reads are projected through SimulationState
 * or PhysicalState. Change events from both clients fan out to subscribed listeners until Dispose
 * detaches them.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Navigation;

/// <summary>
/// Projects the live dispatch sessions into the CTC panel's seams, so
/// the board is served the same way whether the dispatcher owns the
/// simulation or a live control mount is driving field equipment - and never
/// merge the two.
/// </summary>
/// <remarks>
/// Simulation owns a layout's session when both run, so Simulation wins.
/// Otherwise an active attended control session serves the board.
/// </remarks>
public sealed class NativeCtcPanelCatalog : ICtcPanelCatalog, IBlockEndLockCatalog, IDarkBlockClearCatalog,
    IDispatcherClearanceCatalog, IFlagmanResetCatalog, ICtcMachineCatalog, IDisposable
{
    /// <summary>
    /// Public refusal phrases so presentation can compare them. Resolve returns
    /// RoutePairUnresolvable, RoutePairNotFound and RoutePairAmbiguous. RequestRouteByIdAsync also
    /// uses RoutePairNotFound for an empty or unlisted id. Both route requests use
    /// RouteRequestingTrainUnknown when a simulation route carries no train.
    /// GetRouteDefinitionsAsync uses RouteDefinitionsNotCarried, and CancelRoutesAsync falls back
    /// to RouteNotReleasable.
    /// </summary>
    public const string RoutePairUnresolvable = "native_ctc_route_signal_pair_not_carried";
    public const string RouteRequestingTrainUnknown = "native_ctc_route_requesting_train_not_carried";
    public const string RoutePairNotFound = "mounted_package_route_not_found";
    public const string RoutePairAmbiguous = "mounted_package_route_ambiguous";
    public const string RouteDefinitionsNotCarried = "native_ctc_route_definitions_not_carried";
    public const string RouteNotReleasable = "native_ctc_route_not_releasable";

    /// <summary>Evidence text for dispatcher attestations sent from the CTC board.</summary>
    private const string DispatcherEvidence = "Dispatcher attested from the CTC panel.";

    /// <summary>The phase of a route that is not set.</summary>
    private const string IdlePhase = "Idle";

    /// <summary>
    /// Always present. ResolveAsync reads the current session from it on every call, and its
    /// Changed event feeds OnBackendChanged.
    /// </summary>
    private readonly ISimulationSessionClient simulation;
    /// <summary>
    /// Besides raising Changed, this client is probed by type checks for optional abilities:
    /// physical dispatch, physical startup, and interlocking route definitions.
    /// </summary>
    private readonly IUserAccountClient account;
    /// <summary>
    /// Null when the account client does not also implement IPhysicalDispatchClient. In that case
    /// ResolveAsync never builds a physical arm, and every physical branch below is skipped.
    /// </summary>
    private readonly IPhysicalDispatchClient? physical;
    /// <summary>
    /// Callbacks registered through SubscribeLiveStateChanged. They are read and written only while
    /// holding gate, including from Subscription.Dispose.
    /// </summary>
    private readonly List<Action> listeners = new();
    /// <summary>
    /// Single lock shared by subscription changes, the event fan-out snapshot and Dispose.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Set once under gate. After that OnBackendChanged returns without notifying anyone.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Subscribes to both clients' Changed events at construction. Dispose removes exactly these
    /// two handlers, so the catalog must be disposed to stop receiving events.
    /// </summary>
    public NativeCtcPanelCatalog(ISimulationSessionClient simulation, IUserAccountClient account)
    {
        this.simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        // A plain type test rather than a required dependency. Accounts without physical dispatch
        // still serve simulation sessions.
        physical = account as IPhysicalDispatchClient;
        simulation.Changed += OnBackendChanged;
        account.Changed += OnBackendChanged;
    }

    /// <summary>
    /// Each call adds one entry, even for a delegate already registered. The returned Subscription
    /// removes one matching entry when disposed.
    /// </summary>
    public IDisposable SubscribeLiveStateChanged(Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        lock (gate)
        {
            listeners.Add(onChanged);
        }

        return new Subscription(this, onChanged);
    }

    /// <summary>
    /// Uses refresh: true, so an attended board is re-observed from the backend rather than taken
    /// from the cached snapshot. When neither arm is live, ResolveAsync always sets a refusal, and
    /// the clock is carried only in the not-begun case.
    /// </summary>
    public async Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        var arm = await ResolveAsync(layoutId, refresh: true, cancellationToken).ConfigureAwait(false);
        return arm.Simulation is { } session
            ? SimulationState(session)
            : arm.Physical is { } board
                ? PhysicalState(board)
                : CtcLiveState.Unavailable(arm.Refusal!) with { Clock = ReportedClock(arm.Clock) };
    }

    /// <summary>
    /// Finds the single route whose entrance and exit match the clicked signal pair, then asks the
    /// owning runtime to set it. On success it returns the route id with empty node lists.
    /// </summary>
    public async Task<CtcRouteResult> RequestRouteAsync(
        Guid layoutId,
        Guid entrySignalNodeId,
        Guid exitSignalNodeId,
        CancellationToken cancellationToken = default)
    {
        // Empty signal ids are refused before any backend read, so a malformed click costs no
        // network round trip.
        if (entrySignalNodeId == Guid.Empty || exitSignalNodeId == Guid.Empty)
        {
            return CtcRouteResult.Failed("local_ctc_signal_identity_invalid");
        }

        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        // The pattern also requires Dispatch. A running session without dispatch data gets a
        // simulation-only arm with no refusal, so the command falls through to the
        // native_ctc_no_live_runtime phrase at the end.
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            // Simulation and physical route rows are projected into the shared RouteRow shape, so
            // both machines use the same Resolve rules.
            var row = Resolve(
                dispatch.Routes.Select(candidate =>
                    new RouteRow(candidate.RouteId, candidate.EntranceSignalId, candidate.ExitSignalId, candidate.TrainId))
                    .ToList(),
                entrySignalNodeId,
                exitSignalNodeId,
                out var route);
            if (row is not null)
            {
                return CtcRouteResult.Failed(row);
            }

            // The simulation route command needs the requesting train. A matched route with no
            // TrainId is refused here, whereas the physical request below sends only the route id.
            if (route.TrainId is not { } trainId)
            {
                return CtcRouteResult.Failed(RouteRequestingTrainUnknown);
            }

            // The command carries the dispatch revision that ResolveAsync just read, together with
            // the session id and the route id in dashed D format.
            var sent = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "route",
                route.RouteId.ToString("D"),
                TrainId: trainId), cancellationToken).ConfigureAwait(false);
            // Failures go through Reason, so an empty runtime message becomes
            // native_ctc_refused_without_reason rather than a blank refusal.
            return sent.Success ? Requested(route.RouteId) : CtcRouteResult.Failed(Reason(sent.ErrorMessage));
        }

        // Both the resolved board and the dispatch client are required. The request scope is
        // rebuilt from the board's own control identities by Scope.
        if (arm.Physical is { } board && physical is not null)
        {
            var row = Resolve(
                board.Routes.Select(candidate =>
                    new RouteRow(candidate.RouteId, candidate.EntranceSignalId, candidate.ExitSignalId, candidate.TrainId))
                    .ToList(),
                entrySignalNodeId,
                exitSignalNodeId,
                out var route);
            if (row is not null)
            {
                return CtcRouteResult.Failed(row);
            }

            var sent = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/route",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    route.RouteId.ToString("D")),
                cancellationToken).ConfigureAwait(false);
            return sent.Success ? Requested(route.RouteId) : CtcRouteResult.Failed(Reason(sent.ErrorMessage));
        }

        // Reached when no arm matched a branch. The arm's own refusal wins, for example
        // native_physical_dispatch_not_begun when a board exists but its session is inactive.
        return CtcRouteResult.Failed(arm.Refusal ?? "native_ctc_no_live_runtime");
    }

    /// <summary>
    /// Resolves the signal pair the same way for both machines: rows that carry
    /// no signal identities are refused as unresolvable, and a pair matching two
    /// routes is ambiguous rather than first-one-wins.
    /// </summary>
    private static string? Resolve(
        IReadOnlyList<RouteRow> rows,
        Guid entrance,
        Guid exit,
        out RouteRow route)
    {
        // Assigned first so the out parameter is set on every return path; callers read it only
        // when the result is null.
        route = default;
        // An empty list skips this check and ends as RoutePairNotFound. The list is unresolvable
        // only when every row lacks both ids; rows with just one id missing still take part in
        // matching.
        if (rows.Count > 0 && rows.All(row => row.Entrance is null && row.Exit is null))
        {
            return RoutePairUnresolvable;
        }

        // Comparing a nullable id to a Guid never matches a null side. Example: rows (R1, E, X)
        // and (R2, E, X) give two matches and RoutePairAmbiguous. Only (R1, E, X) gives R1.
        var matches = rows.Where(row => row.Entrance == entrance && row.Exit == exit).ToList();
        if (matches.Count == 0)
        {
            return RoutePairNotFound;
        }

        if (matches.Count > 1)
        {
            return RoutePairAmbiguous;
        }

        route = matches[0];
        return null;
    }

    /// <summary>
    /// Accepted result carrying the route id and two empty id lists; no node detail is reported on
    /// a successful request.
    /// </summary>
    private static CtcRouteResult Requested(Guid routeId) =>
        new(true, null, routeId, Array.Empty<Guid>(), Array.Empty<Guid>());

    /// <summary>One route identity for both machines.</summary>
    private readonly record struct RouteRow(Guid RouteId, Guid? Entrance, Guid? Exit, Guid? TrainId);

    /// <summary>
    /// Throws a turnout on whichever runtime owns the layout; without one it
    /// refuses with a named reason.
    /// </summary>
    public async Task<CtcTurnoutResult> ThrowTurnoutAsync(
        Guid layoutId,
        Guid turnoutNodeId,
        TurnoutPosition position,
        CancellationToken cancellationToken = default)
    {
        // Only the four named positions are commandable. Any other TurnoutPosition value, such as
        // an unknown one, is refused before resolving a runtime.
        if (turnoutNodeId == Guid.Empty
            || position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse or TurnoutPosition.Left or TurnoutPosition.Right))
        {
            return CtcTurnoutResult.Refused("turnout_position_not_commandable");
        }

        // Built once for both machines. A node id is sent as 32 uppercase hex digits, unlike the
        // dashed D format used for controls, signals and blocks.
        var resource = TurnoutResource(turnoutNodeId);
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "turnout",
                resource,
                Position: position.ToString()), cancellationToken).ConfigureAwait(false);
            // Accepted only when the runtime reports success. A refusal carries the runtime's
            // trimmed message through Reason.
            return result.Success
                ? CtcTurnoutResult.Ok()
                : CtcTurnoutResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/turnout",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    resource,
                    Position: position.ToString()),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTurnoutResult.Ok()
                : CtcTurnoutResult.Refused(Reason(result.ErrorMessage));
        }

        // This fallback is a fixed phrase. Unlike most commands here, it does not surface
        // arm.Refusal.
        return CtcTurnoutResult.Refused("turnout_actuation_unavailable");
    }

    /// <summary>Reads the node of a turnout id, bare or with a '/2' slot suffix.</summary>
    private static bool TurnoutNode(string turnoutId, out Guid node)
    {
        // Output is Guid.Empty on every false return.
        node = Guid.Empty;
        if (string.IsNullOrWhiteSpace(turnoutId))
        {
            return false;
        }

        // Whitespace is trimmed before the suffix test, so " id/2 " strips to "id". A
        // two-character suffix removal then leaves a bare Guid string to parse.
        var text = turnoutId.Trim();
        if (text.EndsWith("/2", StringComparison.Ordinal))
        {
            text = text[..^2];
        }
        // A parsed all-zero Guid is rejected, so an empty id never becomes a board node.
        return Guid.TryParse(text, out node) && node != Guid.Empty;
    }

    /// <summary>The resource the turnout actuation path requires: 32 uppercase hex, no dashes.</summary>
    private static string TurnoutResource(Guid nodeId) =>
        nodeId.ToString("N").ToUpperInvariant();

    /// <summary>
    /// One board position per machine node. A stored 'Guid/2' row belongs to the same node
    /// as the bare identity; both compose into one position, and a '/2' row without its
    /// bare row reads Unknown.
    /// </summary>
    internal static Dictionary<Guid, string> BoardPositions(IEnumerable<(string TurnoutId, string Position)> rows)
    {
        // first holds bare-id rows and second holds '/2' rows, both keyed by node. A later row for
        // the same key overwrites an earlier one.
        var first = new Dictionary<Guid, string>();
        var second = new Dictionary<Guid, string>();
        foreach (var (turnoutId, position) in rows)
        {
            // Rows whose id does not parse to a non-empty Guid are dropped, not reported.
            if (!TurnoutNode(turnoutId, out var node))
            {
                continue;
            }

            // The same trimmed suffix test TurnoutNode used decides which slot the row fills.
            if (turnoutId.Trim().EndsWith("/2", StringComparison.Ordinal))
            {
                second[node] = position;
            }
            else
            {
                first[node] = position;
            }
        }

        var positions = new Dictionary<Guid, string>();
        foreach (var (node, slot) in first)
        {
            // When a node has both rows, ThreeWayTurnoutProtocol.Compose merges them into one
            // position string. Example: (A, "Normal") with (A/2, "Reverse") yields positions[A] =
            // Compose("Normal", "Reverse"), while A alone yields "Normal".
            positions[node] = second.TryGetValue(node, out var tip)
                ? ThreeWayTurnoutProtocol.Compose(slot, tip)
                : slot;
        }

        // A '/2' row whose bare row never appeared has no first slot to compose with, so it reads
        // "Unknown". Example: only (B/2, "Left") gives positions[B] = "Unknown".
        foreach (var node in second.Keys.Where(node => !first.ContainsKey(node)))
        {
            positions[node] = "Unknown";
        }

        return positions;
    }

    public async Task<CtcTurnoutResult> SetControlAsync(
        Guid layoutId,
        Guid controlCellId,
        string position,
        CancellationToken cancellationToken = default)
    {
        // Verb shared by the simulation command; the physical branch uses the matching control
        // path.
        const string verb = "control";
        // Position strings are checked by PanelControlObservation.ValidPosition before any backend
        // read.
        if (controlCellId == Guid.Empty || !PanelControlObservation.ValidPosition(position))
        {
            return CtcTurnoutResult.Refused("control_position_not_commandable");
        }

        // Control cells are addressed in dashed D format.
        var resource = controlCellId.ToString("D");
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                verb,
                resource,
                Position: position), cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTurnoutResult.Ok()
                : CtcTurnoutResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/control",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    resource,
                    Position: position),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTurnoutResult.Ok()
                : CtcTurnoutResult.Refused(Reason(result.ErrorMessage));
        }

        // Falls back to the arm's refusal, then to a control-specific phrase.
        return CtcTurnoutResult.Refused(arm.Refusal ?? "control_actuation_unavailable");
    }

    /// <summary>Sets one signal's aspect on the live backend.</summary>
    public async Task<CtcTurnoutResult> SetSignalAspectAsync(
        Guid layoutId,
        Guid signalNodeId,
        string aspect,
        CancellationToken cancellationToken = default)
    {
        // Aspect text is validated by SignalAspectProtocol before any runtime is resolved.
        if (signalNodeId == Guid.Empty || !SignalAspectProtocol.ValidAspect(aspect))
        {
            return CtcTurnoutResult.Refused("signal_aspect_invalid");
        }

        // The signal node is addressed in dashed D format. The aspect travels in the Position slot
        // of both command shapes.
        var resource = signalNodeId.ToString("D");
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "signal-aspect",
                resource,
                Position: aspect), cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTurnoutResult.Ok()
                : CtcTurnoutResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/signal-aspect",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    resource,
                    Position: aspect),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTurnoutResult.Ok()
                : CtcTurnoutResult.Refused(Reason(result.ErrorMessage));
        }

        // Falls back to the arm's refusal, then to a signal-specific phrase.
        return CtcTurnoutResult.Refused(arm.Refusal ?? "signal_aspect_actuation_unavailable");
    }

    /// <summary>Sets an operator block lock for one block end and kind.</summary>
    public Task<BlockEndLockResult> LockBlockEndAsync(
        Guid layoutId,
        Guid blockId,
        string end,
        string kind,
        string reason,
        CancellationToken cancellationToken = default) =>
        SendBlockEndLockAsync(layoutId, blockId, end, kind, reason, release: false, cancellationToken);

    /// <summary>Clears one block end and kind lock.</summary>
    public Task<BlockEndLockResult> UnlockBlockEndAsync(
        Guid layoutId,
        Guid blockId,
        string end,
        string kind,
        CancellationToken cancellationToken = default) =>
        SendBlockEndLockAsync(layoutId, blockId, end, kind, null, release: true, cancellationToken);

    /// <summary>
    /// Shared by lock and unlock; release picks the verb and path and suppresses the reason.
    /// </summary>
    private async Task<BlockEndLockResult> SendBlockEndLockAsync(
        Guid layoutId,
        Guid blockId,
        string end,
        string kind,
        string? reason,
        bool release,
        CancellationToken cancellationToken)
    {
        // The slot is validated first, so a bad end or kind reports block_end_lock_slot_invalid
        // even when the reason is also bad.
        if (blockId == Guid.Empty
            || !BlockEndLockProtocol.ValidEnd(end)
            || !BlockEndLockProtocol.ValidKind(kind))
        {
            return BlockEndLockResult.Refused("block_end_lock_slot_invalid");
        }
        // A reason is required only when locking. Unlock accepts and ignores whatever reason the
        // caller had.
        if (!release && !BlockEndLockProtocol.ValidReason(reason))
        {
            return BlockEndLockResult.Refused("block_end_lock_reason_invalid");
        }

        var resource = blockId.ToString("D");
        // End and kind are folded into the single Position string that both runtimes accept.
        var position = BlockEndLockProtocol.Position(end, kind);
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            // The simulation verb switches between block-end-unlock and block-end-lock. Reason is
            // forced to null on release so the runtime never records a stale note.
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                release ? "block-end-unlock" : "block-end-lock",
                resource,
                Position: position) { Reason = release ? null : reason }, cancellationToken).ConfigureAwait(false);
            return result.Success
                ? BlockEndLockResult.Ok()
                : BlockEndLockResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            // The physical branch uses the same release switch for both the path and the Reason
            // field.
            var result = await physical.SendPhysicalDispatchAsync(
                release
                    ? "/api/v1/organization-files/physical-dispatch/block-end-unlock"
                    : "/api/v1/organization-files/physical-dispatch/block-end-lock",
                new PhysicalDispatchRequest(
                    Scope(board), board.Revision, resource, Position: position)
                { Reason = release ? null : reason },
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? BlockEndLockResult.Ok()
                : BlockEndLockResult.Refused(Reason(result.ErrorMessage));
        }

        // Falls back to the arm's refusal, then to a lock-specific phrase.
        return BlockEndLockResult.Refused(arm.Refusal ?? "block_end_lock_unavailable");
    }

    /// <summary>Marks a dark block clear on the attended backend.</summary>
    public async Task<DarkBlockClearResult> MarkDarkBlockClearAsync(
        Guid layoutId,
        Guid blockId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        // An empty block id is reported as not dark rather than as an identity error.
        if (blockId == Guid.Empty)
        {
            return DarkBlockClearResult.Refused("dark_block_clear_not_dark");
        }
        if (!DarkBlockClearProtocol.ValidReason(reason))
        {
            return DarkBlockClearResult.Refused("dark_block_clear_reason_invalid");
        }

        // Only an attended board can clear a dark block. A simulation arm carries no refusal, so
        // it ends as dark_block_clear_unavailable.
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/dark-block-clear",
                new PhysicalDispatchRequest(
                    Scope(board), board.Revision, blockId.ToString("D"))
                { Reason = reason },
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? DarkBlockClearResult.Ok()
                : DarkBlockClearResult.Refused(Reason(result.ErrorMessage));
        }

        return DarkBlockClearResult.Refused(arm.Refusal ?? "dark_block_clear_unavailable");
    }

    /// <summary>Resets one flagman on a live backend.</summary>
    public async Task<FlagmanResetResult> ResetFlagmanAsync(
        Guid layoutId,
        Guid flagmanId,
        CancellationToken cancellationToken = default)
    {
        // An empty flagman id is reported as not linked.
        if (flagmanId == Guid.Empty)
        {
            return FlagmanResetResult.Refused("flagman_reset_not_linked");
        }

        var resource = flagmanId.ToString("D");
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        // Only the session, revision, verb and flagman id are sent; there is no position or
        // reason.
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "flagman-reset",
                resource),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? FlagmanResetResult.Ok()
                : FlagmanResetResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/flagman-reset",
                new PhysicalDispatchRequest(
                    Scope(board), board.Revision, resource),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? FlagmanResetResult.Ok()
                : FlagmanResetResult.Refused(Reason(result.ErrorMessage));
        }

        return FlagmanResetResult.Refused(arm.Refusal ?? "flagman_reset_unavailable");
    }

    /// <summary>Sets a dispatcher clearance from one node toward another on a live backend.</summary>
    public async Task<DispatcherClearanceResult> SetClearanceAsync(
        Guid layoutId,
        Guid originNodeId,
        Guid destinationNodeId,
        CancellationToken cancellationToken = default)
    {
        // Either end being empty refuses as clearance_endpoint_unknown.
        if (originNodeId == Guid.Empty || destinationNodeId == Guid.Empty)
        {
            return DispatcherClearanceResult.Refused("clearance_endpoint_unknown");
        }

        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            // The origin node is the resource and the destination node rides in the Position slot,
            // both in D format, on both runtimes.
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "clearance",
                originNodeId.ToString("D"),
                Position: destinationNodeId.ToString("D")),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? DispatcherClearanceResult.Ok()
                : DispatcherClearanceResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/clearance",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    originNodeId.ToString("D"),
                    Position: destinationNodeId.ToString("D")),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? DispatcherClearanceResult.Ok()
                : DispatcherClearanceResult.Refused(Reason(result.ErrorMessage));
        }

        return DispatcherClearanceResult.Refused(arm.Refusal ?? "clearance_unavailable");
    }

    /// <summary>Releases one clearance by id on a live backend.</summary>
    public async Task<DispatcherClearanceResult> ReleaseClearanceAsync(
        Guid layoutId,
        Guid clearanceId,
        CancellationToken cancellationToken = default)
    {
        // An empty id refuses as clearance_not_found without reading any runtime.
        if (clearanceId == Guid.Empty)
        {
            return DispatcherClearanceResult.Refused("clearance_not_found");
        }

        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "release-clearance",
                clearanceId.ToString("D")),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? DispatcherClearanceResult.Ok()
                : DispatcherClearanceResult.Refused(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/release-clearance",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    clearanceId.ToString("D")),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? DispatcherClearanceResult.Ok()
                : DispatcherClearanceResult.Refused(Reason(result.ErrorMessage));
        }

        return DispatcherClearanceResult.Refused(arm.Refusal ?? "clearance_unavailable");
    }

    /// <summary>
    /// Attests a dispatcher-reported turnout for the matching request from the
    /// CTC board.
    /// </summary>
    /// <remarks>
    /// Reports true only after the machine accepts the report, and returns the
    /// request id it was given. Runs under the same dispatch authority
    /// the other CTC controls carry on this backend.
    /// </remarks>
    public async Task<SwitchAttestResult> AttestSwitchAsync(
        Guid layoutId,
        string nodeGuid,
        string position,
        Guid? requestId,
        CancellationToken cancellationToken = default)
    {
        // Attestation is narrower than ThrowTurnoutAsync. It needs a non-blank node string, a
        // Normal or Reverse position, and a non-empty request id to answer.
        if (string.IsNullOrWhiteSpace(nodeGuid))
        {
            return SwitchAttestResult.NotAccepted("invalid_node_guid");
        }

        if (position is not ("Normal" or "Reverse"))
        {
            return SwitchAttestResult.NotAccepted("turnout_position_not_commandable");
        }

        // A missing or empty request id means no pending request can be matched, so nothing is
        // sent.
        if (requestId is not { } request || request == Guid.Empty)
        {
            return SwitchAttestResult.NotAccepted("no_matching_request");
        }

        // The node string is only trimmed, not parsed, and is sent as the resource in whatever
        // form the board supplied it.
        var resource = nodeGuid.Trim();
        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            // The manual report marks the source as Dispatcher with the fixed evidence text, and
            // ties the attestation to the request id being answered.
            var command = new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "attest-turnout",
                resource,
                Position: position)
            {
                ManualReport = new SimulationManualSwitchReportIntent(
                    "Dispatcher",
                    DispatcherEvidence,
                    RequestId: request),
            };
            var result = await simulation.SendSimulationDispatchAsync(command, cancellationToken).ConfigureAwait(false);
            // On acceptance the result echoes the request id it was given, with an empty reason.
            return result.Success
                ? new SwitchAttestResult(true, string.Empty, request)
                : SwitchAttestResult.NotAccepted(Reason(result.ErrorMessage));
        }

        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/attest-turnout",
                new PhysicalDispatchRequest(
                    Scope(board),
                    board.Revision,
                    resource,
                    Position: position,
                    ManualReport: new PhysicalManualSwitchReportIntent(
                        DispatcherEvidence,
                        RequestId: request)),
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? new SwitchAttestResult(true, string.Empty, request)
                : SwitchAttestResult.NotAccepted(Reason(result.ErrorMessage));
        }

        // Fixed phrase; arm.Refusal is not surfaced for attestations.
        return SwitchAttestResult.NotAccepted("switch_attestation_unavailable");
    }

    /// <summary>Commands a dispatcher train-symbol change. Carries only the value.</summary>
    public async Task<CtcTrainSymbolResult> SetTrainSymbolAsync(
        Guid layoutId,
        Guid trainId,
        string symbol,
        CancellationToken cancellationToken = default)
    {
        // Normalized before any check, so validation and both runtimes see the same stored form
        // that TrainSymbolProtocol produces.
        var stored = TrainSymbolProtocol.Normalize(symbol);
        if (trainId == Guid.Empty)
        {
            return CtcTrainSymbolResult.Refused("train_symbol_train_unknown");
        }
        if (!TrainSymbolProtocol.IsValid(stored))
        {
            return CtcTrainSymbolResult.Refused("train_symbol_invalid");
        }

        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        // Unlike the other commands, this branch needs only a session, not dispatch data. It sends
        // a session command that carries no dispatch revision.
        if (arm.Simulation is { } session)
        {
            var result = await simulation.SendSimulationCommandAsync(new SimulationSessionCommand(
                session.SessionId,
                "train-symbol",
                TrainId: trainId) { Symbol = stored }, cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTrainSymbolResult.Ok()
                : CtcTrainSymbolResult.Refused(Reason(result.ErrorMessage));
        }

        // The attended runtime addresses the train in D format and carries the normalized symbol
        // in Symbol.
        if (arm.Physical is { } board && physical is not null)
        {
            var result = await physical.SendPhysicalDispatchAsync(
                "/api/v1/organization-files/physical-dispatch/train-symbol",
                new PhysicalDispatchRequest(
                    Scope(board), board.Revision, trainId.ToString("D"))
                { Symbol = stored },
                cancellationToken).ConfigureAwait(false);
            return result.Success
                ? CtcTrainSymbolResult.Ok()
                : CtcTrainSymbolResult.Refused(Reason(result.ErrorMessage));
        }

        return CtcTrainSymbolResult.Refused(arm.Refusal ?? "train_symbol_unavailable");
    }

    /// <summary>
    /// Whether train symbols may be set on this layout: the simulation seen by the
    /// last resolve owns it, or a configured attended runtime owns it.
    /// </summary>
    public TrainSymbolActor SymbolActor(Guid layoutId)
    {
        // Uses the layout recorded by the most recent ResolveAsync and does no read of its own, so
        // the answer can lag until the next resolve. An empty layout id accepts any simulation
        // layout.
        var simulationOwnsLayout = LastSimulationLayout is { } layout
            && (layoutId == Guid.Empty || layout == layoutId);
        // An attended runtime counts only when the account exposes a physical startup that owns
        // the runtime, for the requested layout or for any layout when the id is empty.
        var backendConfigured = account is IPhysicalStartupClient { CurrentPhysicalStartup: { OwnsRuntime: true } configured }
            && (layoutId == Guid.Empty || configured.LayoutId == layoutId);
        return new TrainSymbolActor(simulationOwnsLayout || backendConfigured);
    }

    /// <summary>The layout of the live simulation seen by the last resolve, if any.</summary>
    private Guid? LastSimulationLayout => lastSimulationLayoutBox as Guid?;

    /// <summary>
    /// Which runtime owns a running session.
    /// </summary>
    /// <remarks>
    /// Simulation wins when both run. Otherwise the attended board serves when
    /// its control session is active.
    /// </remarks>
    private async Task<Arm> ResolveAsync(Guid layoutId, bool refresh, CancellationToken cancellationToken)
    {
        // Tries the simulation first. A session that is running or paused for the requested layout
        // wins outright, and any simulation refusal is kept only as the last fallback.
        SimulationSessionSnapshot? session = null;
        string? simulationRefusal;
        try
        {
            var held = await simulation.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false);
            // Statuses other than running or paused, or a session for another layout, leave
            // session null. An empty layout id matches any session.
            session = held.Session is { Status: "running" or "paused" } live
                && (layoutId == Guid.Empty || live.LayoutId == layoutId)
                ? live
                : null;
            // Even when a session was found, this stays the read's refusal. It is used only if no
            // runtime ends up serving.
            simulationRefusal = held.Success ? null : Reason(held.ErrorMessage);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers observe it instead of a read-failed refusal.
            throw;
        }
        catch (Exception)
        {
            // Any other failure of the simulation read is recorded as live_state_read_failed, and
            // resolution still goes on to try the attended board.
            simulationRefusal = "live_state_read_failed";
        }

        // Recorded on every resolve, and cleared to null when no matching session exists, so
        // SymbolActor sees the latest outcome.
        lastSimulationLayoutBox = session?.LayoutId;
        if (session is not null)
        {
            return new Arm(session, null, null);
        }

        if (physical is not null)
        {
            // Starts from the client's cached board; only refreshing calls replace it with a fresh
            // observation.
            var board = physical.CurrentPhysicalDispatch;
            if (refresh)
            {
                // Without a startup scope or a previously observed board there is nothing to
                // observe, and the cached board is used as is.
                var scope = StartupScope();
                if (scope is not null)
                {
                    try
                    {
                        // The observe request passes ExpectedRevision 0 with the scope.
                        var observed = await physical.ObservePhysicalDispatchAsync(
                            new PhysicalDispatchRequest(scope, ExpectedRevision: 0), cancellationToken).ConfigureAwait(false);
                        // A failed or empty observation returns at once, without falling back to
                        // the cached board or to the simulation refusal.
                        if (!observed.Success || observed.Dispatch is null)
                        {
                            return new Arm(null, null, Reason(observed.ErrorMessage) ?? "live_state_read_failed");
                        }
                        board = observed.Dispatch;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        // A thrown read failure also returns immediately, with the generic
                        // read-failed phrase.
                        return new Arm(null, null, "live_state_read_failed");
                    }
                }
            }

            // A board for another layout is not this layout's board; an empty layout id accepts
            // any, as for the simulation.
            if (board is not null && layoutId != Guid.Empty && board.Control.LayoutId != layoutId)
            {
                board = null;
            }

            // Only an active control session serves the board; the layout filter above has already
            // run.
            if (board?.Control is { Active: true })
            {
                return new Arm(null, board, null);
            }

            if (board is not null)
            {
                // A board read is possible but no control session is active,
                // so the panel reports waiting instead of no live runtime.
                return new Arm(null, null, "native_physical_dispatch_not_begun", board.Clock);
            }
        }

        // Neither runtime serves. The simulation read's refusal wins over the generic phrase, for
        // example live_state_read_failed after a thrown session read.
        return new Arm(null, null, simulationRefusal ?? "native_ctc_no_live_runtime");
    }

    /// <summary>The running attended scope, or the last observed one when the configured catalog is silent.</summary>
    private PhysicalStartupRequest? StartupScope()
    {
        // Prefers the configured startup that owns the runtime and copies its six identities.
        if (account is IPhysicalStartupClient { CurrentPhysicalStartup: { OwnsRuntime: true } configured })
        {
            return new PhysicalStartupRequest(
                configured.MountId,
                configured.LayoutId,
                configured.CatalogRevision,
                configured.DefinitionRevision,
                configured.RuntimeId,
                configured.SessionId);
        }

        // Otherwise rebuilds the scope from the last dispatch snapshot, or returns null when none
        // was ever observed.
        return physical?.CurrentPhysicalDispatch is { } last ? Scope(last) : null;
    }

    /// <summary>
    /// Rebuilds the request scope from the board's own control identities, so commands target the
    /// exact mount, layout, revisions, runtime and session that were read.
    /// </summary>
    private static PhysicalStartupRequest Scope(PhysicalDispatchSnapshot board) =>
        new(
            board.Control.MountId,
            board.Control.LayoutId,
            board.Control.CatalogRevision,
            board.Control.DefinitionRevision,
            board.Control.RuntimeId,
            board.Control.SessionId);

    /// <summary>
    /// One resolved arm.
    /// </summary>
    /// <remarks>
    /// Refusal is the presentation reason, exactly one of:
    /// <list type="bullet">
    /// <item><description>native_ctc_no_live_runtime - no simulation running and no
    /// attended supervision live for this layout.</description></item>
    /// <item><description>native_physical_dispatch_not_begun - a board was read but
    /// its control session is not active.</description></item>
    /// <item><description>A simulation refusal's own phrase, when the session read refused.</description></item>
    /// <item><description>A read failure phrase, when the live read itself failed
    /// before any board was held.</description></item>
    /// </list>
    /// Clock, when present, is the runtime's reported time for staleness
    /// disclosure. It never fabricates a pace when the runtime reported none.
    /// </remarks>
    private readonly record struct Arm(
        SimulationSessionSnapshot? Simulation,
        PhysicalDispatchSnapshot? Physical,
        string? Refusal,
        SimulationClockSnapshot? Clock = null)
    {
        /// <summary>True when some runtime owns supervision of this layout's board.</summary>
        public bool IsLive => Simulation is not null || Physical is not null;
    }

    /// <summary>
    /// Projects a simulation snapshot into board state. A session without dispatch data still
    /// reports trains, occupancy, automation and clock, with empty signal, turnout and
    /// route-derived maps.
    /// </summary>
    private static CtcLiveState SimulationState(SimulationSessionSnapshot session)
    {
        var dispatch = session.Dispatch;
        // Signal aspects are keyed by signal node, with the aspect name preferred over the raw
        // aspect.
        var lastAspects = new Dictionary<Guid, string>();
        var positions = new Dictionary<Guid, string>();
        var turnoutControlTypes = new Dictionary<Guid, string>();
        if (dispatch is not null)
        {
            foreach (var signal in dispatch.Signals)
            {
                lastAspects[signal.SignalNodeId] = signal.AspectName ?? signal.Aspect;
            }

            // Turnout rows are merged per node through BoardPositions, so a three-way turnout
            // shows one composed position.
            foreach (var (node, position) in BoardPositions(
                dispatch.Turnouts.Select(row => (row.TurnoutId, row.Position))))
            {
                positions[node] = position;
            }

            // The control type per node comes from the first row with a non-empty type. TryAdd
            // keeps it when the '/2' row of the same node also carries one.
            foreach (var row in dispatch.Turnouts)
            {
                if (TurnoutNode(row.TurnoutId, out var node) && row.ControlType is { Length: > 0 } control)
                {
                    turnoutControlTypes.TryAdd(node, control);
                }
            }
        }
        // Train names by id are used to label occupied blocks.
        var trains = session.Trains.ToDictionary(row => row.TrainId, row => row.Name);
        var blocks = new Dictionary<Guid, CtcBlockOccupancy>();
        foreach (var block in session.Occupancy?.Blocks ?? ImmutableArray<SimulationBlockObservation>.Empty)
        {
            // Only the first reported train names the block; extra trains in the same block are
            // not labelled.
            var train = block.TrainIds.Length > 0 ? block.TrainIds[0] : (Guid?)null;
            var trainName = train is { } id ? trains.GetValueOrDefault(id) : null;
            // Occupied is true when occupancy is unknown or the block is occupied, so an unknown
            // block draws as occupied.
            blocks[block.BlockId] = new CtcBlockOccupancy(
                !block.OccupancyKnown || block.Occupied,
                trainName,
                train);
            // Unknown is flagged only when occupancy is unknown and no train is reported. Example:
            // OccupancyKnown false with TrainIds [T] gives occupied true, named T, and
            // OccupancyUnknown false.
            blocks[block.BlockId] = blocks[block.BlockId] with { OccupancyUnknown = !block.OccupancyKnown && block.TrainIds.IsEmpty };
        }
        // Manual switch requests are kept only for this session and only when board-actionable.
        var switches = SwitchRequests(
            dispatch?.ManualSwitches?.Requests ?? ImmutableArray<SimulationManualSwitchRequest>.Empty,
            session.SessionId);
        // Collects every signal that is an entrance or exit of any route, so the board can mark
        // route endpoints.
        var signalEndpoints = (dispatch?.Routes ?? ImmutableArray<SimulationRouteObservation>.Empty)
            .SelectMany(row => (IEnumerable<Guid?>)new[] { row.EntranceSignalId, row.ExitSignalId })
            .OfType<Guid>()
            .ToHashSet();
        // When the catalog gives no aspect control, a non-idle route entering from the signal
        // marks it as route-controlled. The null-forgiving dispatch! is reached only when dispatch
        // supplied signals, so it is never null there.
        var signals = (dispatch?.Signals ?? ImmutableArray<SimulationSignalObservation>.Empty).ToDictionary(
            row => row.SignalNodeId,
            row => new CtcSignalControl(
                row.Name,
                row.AspectName ?? row.Aspect,
                row.AspectControl ?? (RouteThrough(dispatch!.Routes, row.SignalNodeId) ? "route" : null),
                row.AspectController,
                Choices(row.AspectChoices),
                row.IsHeld,
                signalEndpoints.Contains(row.SignalNodeId)));
        // The positional arguments are the signal aspects, the turnout positions and the block
        // occupancy; the state is stamped with the current UTC time.
        var state = new CtcLiveState(
                CtcLiveStateKind.Session,
                lastAspects,
                positions,
                blocks,
                DateTime.UtcNow)
        {
            Clock = ReportedClock(session.Clock),
            ControlStates = Controls(session.Automation?.Controls ?? ImmutableArray<PanelControlObservation>.Empty),
            FlagmanStates = SimulationFlagmen(session.Automation?.Flagmen ?? ImmutableArray<SimulationFlagmanObservation>.Empty),
            SensorStates = Sensors(session.Occupancy?.Sensors ?? ImmutableArray<FeedbackSensorObservation>.Empty),
            BlockExits = BoardBlockExits.From(session.Occupancy?.BlockExits ?? ImmutableArray<BlockExitObservation>.Empty),
            TrainTags = session.Trains
                .Where(row => row.Tag is not null)
                .Select(row => new CtcTrainTag(row.TrainId, row.Name, row.Symbol, row.Tag!))
                .ToList(),
            SignalControls = signals,
            BlockEndLocks = dispatch is null || dispatch.BlockEndLocks.IsDefault
                ? ImmutableArray<BlockEndLockObservation>.Empty
                : dispatch.BlockEndLocks,
            Clearances = dispatch is null || dispatch.Clearances.IsDefault
                ? ImmutableArray<DispatcherClearanceObservation>.Empty
                : dispatch.Clearances,
            YardRoutes = dispatch is null || dispatch.YardRoutes.IsDefault
                ? ImmutableArray<YardRouteObservation>.Empty
                : dispatch.YardRoutes,
            SignalSlots = BoardSignalKeys.Slots(
                (dispatch?.Signals ?? ImmutableArray<SimulationSignalObservation>.Empty)
                    .Select(row => (row.SignalNodeId, row.Attachment))),
            SignalCells = BoardSignalKeys.Cells(
                (dispatch?.Signals ?? ImmutableArray<SimulationSignalObservation>.Empty)
                    .Select(row => (row.SignalNodeId, row.CellIds))),
            StateSequence = dispatch?.Revision ?? 0,
            SwitchRequests = switches,
            TurnoutControlTypes = turnoutControlTypes,
            TurnoutPendingRequests = PendingByTurnout(switches),
        };

        return state;
    }

    /// <summary>
    /// Projects an attended board into the same board state shape, reading occupancy and requests
    /// from the board rather than from a session.
    /// </summary>
    private static CtcLiveState PhysicalState(PhysicalDispatchSnapshot board)
    {
        // Signal aspects by node, with the aspect name preferred. This map goes in the first
        // positional slot, as in SimulationState.
        var aspectByName = board.Signals.ToDictionary(
            row => row.SignalNodeId,
            row => row.AspectName ?? row.Aspect);
        var lastAspects = new Dictionary<Guid, string>();
        var turnoutControlTypes = new Dictionary<Guid, string>();
        // Despite the local name lastAspects, this map holds the composed turnout positions and is
        // passed in the positions slot below.
        foreach (var (node, position) in BoardPositions(
            board.Turnouts.Select(row => (row.TurnoutId, row.Position))))
        {
            lastAspects[node] = position;
        }

        // The first row per node sets the control type, with no length filter, so a '/2' row
        // cannot replace the bare row's value.
        foreach (var row in board.Turnouts)
        {
            if (TurnoutNode(row.TurnoutId, out var node))
            {
                turnoutControlTypes.TryAdd(node, row.ControlType);
            }
        }

        var blocks = new Dictionary<Guid, CtcBlockOccupancy>();
        // Grouping first makes repeated train rows harmless; the first name per train id wins.
        var names = board.Control.Trains
            .GroupBy(row => row.TrainId)
            .ToDictionary(group => group.Key, group => group.First().Name);
        // A default array is treated as empty, so an unset block list yields no rows instead of an
        // exception.
        foreach (var block in board.Blocks.IsDefault
                     ? ImmutableArray<PhysicalBlockObservation>.Empty
                     : board.Blocks)
        {
            var occupants = block.OccupantTrainIds.IsDefault
                ? ImmutableArray<Guid>.Empty
                : block.OccupantTrainIds;
            // A train is named only when exactly one non-empty occupant is reported. Two occupants
            // leave both the id and the name null while the block still reads occupied.
            var train = occupants.Length == 1 && occupants[0] != Guid.Empty ? occupants[0] : (Guid?)null;
            var name = train is { } id ? names.GetValueOrDefault(id) : null;
            // Occupied also when any occupant is reported. A named occupant whose detector reads
            // clear gets a note, using "a train" when the name is blank.
            blocks[block.BlockId] = new CtcBlockOccupancy(
                !block.OccupancyKnown || block.Occupied || !occupants.IsEmpty,
                name,
                train)
            {
                OccupancyUnknown = !block.OccupancyKnown && occupants.IsEmpty,
                OccupantNote = train is not null && block.DetectorReadsClear
                    ? BlockOccupantWords.DetectorReadsClear(string.IsNullOrWhiteSpace(name) ? "a train" : name)
                    : null,
            };
        }

        // Requests are filtered to the board's control session id.
        var switches = SwitchRequests(
            board.ManualRequests,
            board.Control.SessionId);
        var physicalEndpoints = board.Routes
            .SelectMany(row => (IEnumerable<Guid?>)new[] { row.EntranceSignalId, row.ExitSignalId })
            .OfType<Guid>()
            .ToHashSet();
        // The route-control fallback here is the same test as RouteThrough, applied to the
        // physical route rows.
        var signals = board.Signals.ToDictionary(
            row => row.SignalNodeId,
            row => new CtcSignalControl(
                row.Name,
                row.AspectName ?? row.Aspect,
                row.AspectControl ?? (board.Routes.Any(route =>
                    route.EntranceSignalId == row.SignalNodeId && route.Phase != IdlePhase)
                    ? "route"
                    : null),
                row.AspectController,
                Choices(row.AspectChoices),
                row.IsHeld,
                physicalEndpoints.Contains(row.SignalNodeId)));
        // Built with the physical kind. Unlike simulation state it also carries dark holds, and
        // the revision is used directly as the state sequence.
        return new CtcLiveState(
                CtcLiveStateKind.Physical,
                aspectByName,
                lastAspects,
                blocks,
                DateTime.UtcNow)
        {
            Clock = ReportedClock(board.Clock),
            ControlStates = Controls(board.Controls),
            FlagmanStates = PhysicalFlagmen(board.Flagmen),
            SensorStates = Sensors(board.Sensors),
            BlockExits = BoardBlockExits.From(board.BlockExits),
            TrainTags = board.Control.Trains
                .Where(row => row.Tag is not null)
                .Select(row => new CtcTrainTag(row.TrainId, row.Name, row.Symbol, row.Tag!))
                .ToList(),
            SignalControls = signals,
            BlockEndLocks = board.BlockEndLocks.IsDefault
                ? ImmutableArray<BlockEndLockObservation>.Empty
                : board.BlockEndLocks,
            DarkHolds = board.DarkHolds.IsDefault
                ? ImmutableArray<DarkBlockHoldObservation>.Empty
                : board.DarkHolds,
            Clearances = board.Clearances.IsDefault
                ? ImmutableArray<DispatcherClearanceObservation>.Empty
                : board.Clearances,
            YardRoutes = board.YardRoutes.IsDefault
                ? ImmutableArray<YardRouteObservation>.Empty
                : board.YardRoutes,
            SignalSlots = BoardSignalKeys.Slots(
                board.Signals.Select(row => (row.SignalNodeId, row.Attachment))),
            SignalCells = BoardSignalKeys.Cells(
                board.Signals.Select(row => (row.SignalNodeId, row.CellIds))),
            StateSequence = board.Revision,
            SwitchRequests = switches,
            TurnoutControlTypes = turnoutControlTypes,
            TurnoutPendingRequests = PendingByTurnout(switches),
        };
    }

    /// <summary>A signal's aspect choices; a default array reads as none.</summary>
    private static IReadOnlyList<string> Choices(ImmutableArray<string> rows) =>
        rows.IsDefault ? ImmutableArray<string>.Empty : rows;

    /// <summary>
    /// Whether a route currently runs through a signal: its enforcement is the
    /// route, not the signal's catalog control when that catalog is silent.
    /// </summary>
    private static bool RouteThrough(ImmutableArray<SimulationRouteObservation> routes, Guid signal) =>
        routes.Any(route => route.EntranceSignalId == signal && route.Phase != IdlePhase);

    /// <summary>Projects the shared control observation onto the panel's state seam.</summary>
    private static IReadOnlyDictionary<Guid, CtcControlState> Controls(
        ImmutableArray<PanelControlObservation> rows) =>
        (rows.IsDefault ? ImmutableArray<PanelControlObservation>.Empty : rows)
        .ToDictionary(
            row => row.Id,
            row => new CtcControlState(row.Kind, row.IsOn, row.OutputIssue)
            {
                Lamp = row.Lamp,
                LampIssue = row.LampIssue,
                InputIssue = row.InputIssue,
                Name = row.Name,
                IsUnplaced = row.IsUnplaced,
            });

    /// <summary>Simulation flagmen by id and on state.</summary>
    private static IReadOnlyDictionary<Guid, bool> SimulationFlagmen(
        ImmutableArray<SimulationFlagmanObservation> rows) =>
        (rows.IsDefault ? ImmutableArray<SimulationFlagmanObservation>.Empty : rows)
        .ToDictionary(row => row.Id, row => row.IsOn);

    /// <summary>An unknown reading is not 'off' and appears on no board row.</summary>
    private static IReadOnlyDictionary<Guid, bool> PhysicalFlagmen(
        ImmutableArray<PhysicalFlagmanObservation> rows) =>
        (rows.IsDefault ? ImmutableArray<PhysicalFlagmanObservation>.Empty : rows)
        .Where(row => row.Known)
        .ToDictionary(row => row.FlagmanId, row => row.RetainedOn);

    /// <summary>An unknown reading appears on no board row: it is not 'clear'.</summary>
    private static IReadOnlyDictionary<Guid, bool> Sensors(
        ImmutableArray<FeedbackSensorObservation> rows) =>
        (rows.IsDefault ? ImmutableArray<FeedbackSensorObservation>.Empty : rows)
        .Where(row => row.Known)
        .ToDictionary(row => row.ElementId, row => row.Active);

    /// <summary>
    /// The live session's board-actionable requests, in the order the machine
    /// publishes them.
    /// </summary>
    private static IReadOnlyList<SwitchRequestItem> SwitchRequests(
        ImmutableArray<SimulationManualSwitchRequest> rows,
        Guid sessionId) =>
        rows
            .Where(row => row.SessionId == sessionId)
            .Select(row => new SwitchRequestItem(
                row.RequestId,
                row.TurnoutId,
                row.Position,
                BoardState(row.State),
                row.SourceKind == "Automation" ? "automation" : "dispatcher",
                row.RouteId is { } route ? route.ToString("D") : string.Empty,
                row.Deadline))
            .Where(row => row.IsBoardActionable)
            .ToList();

    /// <summary>
    /// Physical requests are always labelled as dispatcher-sourced. Route ids become D strings or
    /// empty, and only board-actionable requests for this session survive.
    /// </summary>
    private static IReadOnlyList<SwitchRequestItem> SwitchRequests(
        ImmutableArray<PhysicalManualSwitchRequest> rows,
        Guid sessionId) =>
        rows
            .Where(row => row.SessionId == sessionId)
            .Select(row => new SwitchRequestItem(
                row.RequestId,
                row.TurnoutId,
                row.Position,
                BoardState(row.State),
                "dispatcher",
                row.RouteId is { } route ? route.ToString("D") : string.Empty,
                row.Deadline))
            .Where(row => row.IsBoardActionable)
            .ToList();

    /// <summary>Wire state to the board's vocabulary; unknown states pass through unmapped.</summary>
    private static string BoardState(string state) =>
        state switch
        {
            "Pending" => "pending",
            "TimedOut" => "timed_out",
            "Attested" => "attested",
            "Cancelled" => "cancelled",
            _ => state,
        };

    /// <summary>turnout node -> its pending request, for the Throw/Attest seam on a pending job.</summary>
    private static IReadOnlyDictionary<Guid, Guid> PendingByTurnout(IReadOnlyList<SwitchRequestItem> requests)
    {
        // Maps each pending request's turnout to its request id. Ids with a '/2' suffix resolve to
        // the bare node, and a later pending request for the same node replaces an earlier one.
        var map = new Dictionary<Guid, Guid>();
        foreach (var request in requests)
        {
            if (request.IsPending && TurnoutNode(request.NodeGuid, out var node))
            {
                map[node] = request.RequestId;
            }
        }

        return map;
    }

    /// <summary>The trimmed refusal message, or a stable phrase when the runtime gave none.</summary>
    private static string Reason(string? message) =>
        string.IsNullOrWhiteSpace(message)
            ? "native_ctc_refused_without_reason"
            : message.Trim();

    /// <summary>
    /// Raised by either client. It takes a copy of the listeners under the lock, then calls them
    /// without the lock.
    /// </summary>
    private void OnBackendChanged(object? sender, EventArgs args)
    {
        Action[] snapshot;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // Copying lets a listener subscribe or unsubscribe during the callback without
            // changing the list being enumerated.
            snapshot = listeners.ToArray();
        }

        // Listeners re-read live state and may unsubscribe; run them outside
        // the catalog lock.
        foreach (var listener in snapshot)
        {
            listener();
        }
    }

    /// <summary>
    /// Idempotent: only the first call clears listeners and detaches the event handlers.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            listeners.Clear();
        }

        // Handlers are detached outside the lock. An event already in flight sees disposed and
        // returns early.
        simulation.Changed -= OnBackendChanged;
        account.Changed -= OnBackendChanged;
    }

    /// <summary>
    /// Disposal removes one matching delegate under the owner's lock, and still works after the
    /// catalog itself was disposed, when the list is already empty.
    /// </summary>
    private sealed class Subscription(NativeCtcPanelCatalog owner, Action listener) : IDisposable
    {
        public void Dispose()
        {
            lock (owner.gate)
            {
                owner.listeners.Remove(listener);
            }
        }
    }

    /// <summary>
    /// Holds the last resolved simulation layout as a boxed Guid, or null. C# does not allow
    /// volatile on a Guid? field, but a boxed reference can be volatile. It is written by each
    /// ResolveAsync and read through LastSimulationLayout.
    /// </summary>
    private volatile object? lastSimulationLayoutBox;

    /// <summary>The runtime's reported time, when reported. Calendar-free; never a fabricated pace.</summary>
    private static DispatchRailroadClock? ReportedClock(SimulationClockSnapshot? clock) =>
        clock is null
            ? null
            : new DispatchRailroadClock
            {
                Time = clock.Time,
                Ratio = clock.Ratio,
                Running = clock.Running,
            };

    /// <summary>
    /// Published route definitions for one live backend, pinned to the layout
    /// the runtime reports, never a caller-supplied one.
    /// </summary>
    /// <remarks>
    /// Refusal phrases are stable because presentation compares them:
    /// RouteDefinitionsNotCarried when the account cannot read route
    /// definitions, the arm's refusal when no runtime is live, and the
    /// read's own reason otherwise.
    /// </remarks>
    public async Task<CtcMachineRoutes> GetRouteDefinitionsAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // The account's ability is checked before resolving, so an account that cannot read
        // definitions never triggers a live read.
        if (account is not INativeInterlockingRouteClient routes)
        {
            return CtcMachineRoutes.Unavailable(RouteDefinitionsNotCarried);
        }

        // Refreshes like GetLiveStateAsync, so the definition revision comes from a fresh board
        // observation.
        var arm = await ResolveAsync(layoutId, refresh: true, cancellationToken).ConfigureAwait(false);
        // The request uses the runtime's reported mount, layout and definition revision. The
        // caller's layout id only filters which runtime is resolved.
        var request = arm.Simulation is { } session
            ? new InterlockingRouteDefinitionRequest(
                session.MountId, session.LayoutId, session.DefinitionRevision)
            : arm.Physical is { } board
                ? new InterlockingRouteDefinitionRequest(
                    board.Control.MountId, board.Control.LayoutId, board.Control.DefinitionRevision)
                : null;
        if (request is null)
        {
            return CtcMachineRoutes.Unavailable(arm.Refusal ?? "native_ctc_no_live_runtime");
        }

        var result = await routes
            .ReadInterlockingRouteDefinitionsAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // Success also requires non-null definitions; a successful read without them is reported
        // as unavailable.
        return result is { Success: true, Definitions: { } definitions }
            ? new CtcMachineRoutes(definitions, string.Empty)
            : CtcMachineRoutes.Unavailable(Reason(result.Reason) ?? "interlocking_route_definitions_unavailable");
    }

    /// <summary>Requests one route by its id on the live backend.</summary>
    public async Task<CtcTurnoutResult> RequestRouteByIdAsync(
        Guid layoutId,
        Guid routeId,
        CancellationToken cancellationToken = default)
    {
        // An empty id is reported as not found without reading any runtime.
        if (routeId == Guid.Empty)
        {
            return new CtcTurnoutResult(false, RoutePairNotFound);
        }

        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        // The simulation needs the route's train, so the id is looked up in the dispatch routes
        // first.
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var row = dispatch.Routes.FirstOrDefault(candidate => candidate.RouteId == routeId);
            if (row is null)
            {
                return new CtcTurnoutResult(false, RoutePairNotFound);
            }

            if (row.TrainId is not { } trainId)
            {
                return new CtcTurnoutResult(false, RouteRequestingTrainUnknown);
            }

            var sent = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "route",
                routeId.ToString("D"),
                TrainId: trainId), cancellationToken).ConfigureAwait(false);
            return new CtcTurnoutResult(sent.Success, sent.Success ? null : Reason(sent.ErrorMessage));
        }

        // The attended path sends the id directly without looking it up on the board.
        // PhysicalAsync refuses when no board is held, including for a simulation arm without
        // dispatch.
        return await PhysicalAsync(arm, "/api/v1/organization-files/physical-dispatch/route", routeId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases each non-idle route among routeIds, one at a time against a
    /// fresh read; idle or unknown ids are ignored, each route is tried once,
    /// and the first refusal becomes the outcome.
    /// </summary>
    public async Task<CtcTurnoutResult> CancelRoutesAsync(
        Guid layoutId,
        IReadOnlyCollection<Guid> routeIds,
        CancellationToken cancellationToken = default)
    {
        // tried holds each route already attempted, and refusal keeps the first failure reason
        // across passes.
        ArgumentNullException.ThrowIfNull(routeIds);
        var tried = new HashSet<Guid>();
        string? refusal = null;
        while (true)
        {
            // The first pass uses the cached board, and later passes re-observe it so phases
            // reflect earlier releases. Simulation routes are always treated as releasable; board
            // routes carry CanRelease and their own reason.
            var arm = await ResolveAsync(layoutId, refresh: tried.Count > 0, cancellationToken).ConfigureAwait(false);
            (Guid Route, bool Released, string? Reason)? candidate = arm.Simulation?.Dispatch is { } realized
                ? realized.Routes
                    .Where(row => routeIds.Contains(row.RouteId) && !tried.Contains(row.RouteId) && row.Phase != IdlePhase)
                    .Select(row => ((Guid, bool, string?)?)(row.RouteId, true, null))
                    .FirstOrDefault()
                : arm.Physical is { } board
                    ? board.Routes
                        .Where(row => routeIds.Contains(row.RouteId) && !tried.Contains(row.RouteId) && row.Phase != IdlePhase)
                        .Select(row => ((Guid, bool, string?)?)(row.RouteId, row.CanRelease, row.Reason))
                        .FirstOrDefault()
                    : null;
            // Ends when no untried non-idle route from routeIds remains. Example: ids {A, B},
            // where A is releasable and B has CanRelease false with reason x. A is sent, then B
            // records x, and the result is not accepted with x.
            if (candidate is not { } picked)
            {
                // No runtime on the first pass returns the arm's refusal. An empty or all-idle set
                // with a live runtime is accepted.
                return tried.Count == 0 && arm.Simulation?.Dispatch is null && arm.Physical is null
                    ? new CtcTurnoutResult(false, arm.Refusal ?? "native_ctc_no_live_runtime")
                    : new CtcTurnoutResult(refusal is null, refusal);
            }

            var routeId = picked.Route;
            // Each route is marked tried before sending, so it is attempted once and the loop is
            // bounded by the number of distinct ids.
            tried.Add(routeId);
            if (!picked.Released)
            {
                // Keeps only the first refusal. A non-releasable board route reports its own
                // reason, or RouteNotReleasable when it gave none.
                refusal ??= picked.Reason is null ? RouteNotReleasable : Reason(picked.Reason);
                continue;
            }

            CtcTurnoutResult outcome;
            // The current arm decides the sender. The candidate came from the same arm, so the
            // physical fallback always has a board here.
            if (arm.Simulation is { Dispatch: { } dispatch } session)
            {
                var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                    session.SessionId,
                    dispatch.Revision,
                    "release-route",
                    routeId.ToString("D")), cancellationToken).ConfigureAwait(false);
                outcome = new CtcTurnoutResult(result.Success, result.Success ? null : Reason(result.ErrorMessage));
            }
            else
            {
                outcome = await PhysicalAsync(arm, "/api/v1/organization-files/physical-dispatch/release-route", routeId, cancellationToken).ConfigureAwait(false);
            }

            // A refused release keeps the loop going so the remaining routes are still tried; only
            // the first refusal is reported.
            if (!outcome.Accepted)
            {
                refusal ??= outcome.Reason ?? RouteNotReleasable;
            }
        }
    }

    /// <summary>Sends a hold-signal command for one signal to the live backend.</summary>
    public async Task<CtcTurnoutResult> HoldSignalAsync(
        Guid layoutId,
        Guid signalNodeId,
        CancellationToken cancellationToken = default)
    {
        // An empty signal id uses the same refusal phrase as RequestRouteAsync.
        if (signalNodeId == Guid.Empty)
        {
            return new CtcTurnoutResult(false, "local_ctc_signal_identity_invalid");
        }

        var arm = await ResolveAsync(layoutId, refresh: false, cancellationToken).ConfigureAwait(false);
        // A simulation hold sends only the signal id against the current dispatch revision.
        if (arm.Simulation is { Dispatch: { } dispatch } session)
        {
            var result = await simulation.SendSimulationDispatchAsync(new SimulationDispatchCommand(
                session.SessionId,
                dispatch.Revision,
                "hold-signal",
                signalNodeId.ToString("D")), cancellationToken).ConfigureAwait(false);
            return new CtcTurnoutResult(result.Success, result.Success ? null : Reason(result.ErrorMessage));
        }

        // Any other arm goes through PhysicalAsync, which supplies the refusal when no board is
        // held.
        return await PhysicalAsync(arm, "/api/v1/organization-files/physical-dispatch/hold-signal", signalNodeId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared sender for attended commands that carry only a resource id, scoped and revisioned
    /// from the resolved board.
    /// </summary>
    private async Task<CtcTurnoutResult> PhysicalAsync(
        Arm arm,
        string path,
        Guid resource,
        CancellationToken cancellationToken)
    {
        // Refuses with the arm's reason, or the generic phrase, when there is no board or no
        // dispatch client.
        if (arm.Physical is not { } board || physical is null)
        {
            return new CtcTurnoutResult(false, arm.Refusal ?? "native_ctc_no_live_runtime");
        }

        // The resource id is sent in D format with the board's scope and revision, and the result
        // maps success to a null reason.
        var result = await physical.SendPhysicalDispatchAsync(
            path,
            new PhysicalDispatchRequest(
                Scope(board),
                board.Revision,
                resource.ToString("D")),
            cancellationToken).ConfigureAwait(false);
        return new CtcTurnoutResult(result.Success, result.Success ? null : Reason(result.ErrorMessage));
    }
}
