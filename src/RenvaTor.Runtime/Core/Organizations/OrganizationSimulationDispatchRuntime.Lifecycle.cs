/*
 * Runs the dispatch side of an organization simulation on top of a train engine. The constructor
 * checks the layout definition against the engine and execution scope and builds a projection of
 * it. It then restores occupancy, manual turnout positions, holds and history from optional saved
 * state, and wires the route, signal and block-end lock engines together. After that, Execute is
 * called once per simulation phase and runs under the single `gate` lock. It refreshes occupancy
 * from the trains, advances routes and manual turnouts, calculates signals and publishes movement
 * back to the engine. Retire shuts everything down once; after that the reads return empty values
 * and Execute throws.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

sealed partial class OrganizationSimulationDispatchRuntime {
    /// <summary>
    /// A single registry shared by the signal engine and the route engine, so both see the same
    /// block-end locks.
    /// </summary>
    private readonly BlockEndLockRegistry blockEndLocks = new();
    private readonly Dictionary<Guid, SimulationClearance> clearances = [];
    /// <summary>
    /// Every method shown that touches runtime state takes this lock, so phases, captures, commands
    /// and retirement never interleave.
    /// </summary>
    private readonly object gate = new();
    private readonly SensorFeedbackStore feedback = new();
    private readonly Dictionary<Guid, SignalHoldToken> operatorHolds = [];
    private readonly Dictionary<(string HoldKey, Guid SignalId), SignalHoldToken> automationHolds = [];
    private readonly Dictionary<Guid, ImmutableArray<Guid>> signalDepartures = [];
    private readonly HashSet<Guid> unresolvedSignals = [];
    private readonly Dictionary<Guid, SignalRoutePlan[]> signalPlans = [];
    /// <summary>
    /// Blocks whose projection has a Logical part. RefreshOccupancy skips them when feeding raw
    /// unbound occupancy.
    /// </summary>
    private readonly HashSet<Guid> logicalBlockIds = [];
    private readonly Dictionary<Guid, NativeAutomationRouteClaim> automationRoutes = [];
    private readonly Dictionary<Guid, OrganizationSimulationDispatchState.AutomationRouteTakeover> automationRouteSuspensions = [];
    /// <summary>
    /// Set whenever occupancy, track-work protection or retirement changes. It is cleared only
    /// after the signal calculation phase.
    /// </summary>
    private bool dirty = true;
    private long publishedNpcRouteVersion = -1;
    private long publishedNpcHoldRevision = -1;
    private long publishedNpcAssignmentRevision = -1;
    private readonly Dictionary<Guid, DispatcherRouteClaim> npcClaims = [];
    private readonly Dictionary<DispatcherAssignmentLease, NpcHolds> npcHolds = [];
    private readonly List<SignalHoldToken> inheritedHumanHolds = [];
    private SimulationManualSwitchState manualHistory = new([], []);
    private readonly List<RestoredNpcProtection> historicalNpcProtection = [];
    private readonly List<InheritedNpcProtection> inheritedNpcProtection = [];
    private readonly Dictionary<Guid, (bool Reverse, ImmutableArray<Guid> Points)> alternateSignalMovement = [];
    private readonly Dictionary<Guid, ScheduleRouteOwner> scheduleRoutes = [];
    private readonly Dictionary<Guid, ScheduleRouteOwner> scheduleProtectionHolds = [];
    private readonly Dictionary<SignalRouteViewKey, SignalRouteDirectionalView> directionalViews = [];
    private readonly Dictionary<Guid, ScheduleDirectionalPermission> directionalPermissions = [];
    private readonly Dictionary<Guid, ImmutableArray<string>> aspectChoiceNames = [];
    private FrozenDictionary<Guid, Guid?> signalSpeedCellIds = FrozenDictionary<Guid, Guid?>.Empty;
    private readonly Dictionary<Guid, (Guid Turntable, DateTimeOffset StartedAt)> turntableMoves = [];
    private ImmutableArray<SavedMovableDeviceState> restoredTurntables = [];
    private readonly HashSet<Guid> unresolvedTurntables = [];
    private readonly Dictionary<Guid, Guid> turntableCells = [];
    /// <summary>
    /// Preconditions: a valid scope for the same layout, non-empty epoch and operator ids, a UTC
    /// `now`, and a train engine bound to this definition that has not ticked yet. Every failure
    /// throws the same invalid-definition error.
    /// </summary>
    internal OrganizationSimulationDispatchRuntime(LayoutRuntimeDefinition definition,
        OrganizationSimulationTrainEngine trains, SimulationExecutionScope scope,
        Guid epoch, Guid operatorId, DateTimeOffset now,
        OrganizationSimulationDispatchState? historicalState = null, TimeProvider? time = null) {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(trains);
        ArgumentNullException.ThrowIfNull(scope);
        // Each table is capped at 4096 rows. A TickSequence other than 0 means the engine has
        // already advanced, so a stationary restore would not match it.
        if (!scope.IsValid || scope.LayoutId != definition.LayoutId || epoch == Guid.Empty
            || operatorId == Guid.Empty || !trains.UsesDefinition(definition)
            || definition.SignalInterlockingRoutes.Count > 4096
            || definition.SignalMasts.Count > 4096 || now.Offset != TimeSpan.Zero
            || trains.Capture(false).TickSequence != 0)
            throw new InvalidDataException("simulation_dispatch_definition_invalid");
        this.trains = trains;
        this.scope = scope;
        this.epoch = epoch;
        this.operatorId = operatorId;
        this.time = time ?? TimeProvider.System;
        var captured = trains.CaptureTurnouts();
        if (captured.Count > 4096) throw new InvalidDataException("simulation_dispatch_definition_invalid");
        var authored = RuntimeTurnoutDefinitions.Build(definition);
        // Every captured turnout gets a definition. One with no authored entry falls back to
        // manual control, owned by the dispatcher, with no extra data.
        authoredTurnouts = captured.Keys.ToDictionary(id => id,
            id => authored.GetValueOrDefault(id) ?? new RuntimeTurnoutDefinition(id,
                TurnoutControlType.Manual, TurnoutOwnership.Dispatcher, null, null, null, []));
        source = definition;
        // From here on, `this.definition` is the projection built over the captured turnouts. The
        // bare `definition` is still the raw parameter, also kept in `source`.
        this.definition = OrganizationSimulationDispatchProjection.Create(definition, captured);
        logicalBlockIds.UnionWith(this.definition.Blocks.Where(row => row.Logical is not null)
            .Select(row => row.BlockId));
        names = definition.Nodes.ToDictionary(node => node.Id, node => Label(node.Name));
        bindings = SignalTopologyBindings.Build(this.definition, null,
            CancellationToken.None).Signals.ToDictionary(row => row.SignalNodeId);
        // Requested and resolved system codes may be null or empty. Every system code, aspect code
        // and aspect name, and every custom rule's aspect code and name, must pass Code.
        if (bindings.Values.Any(row => !OptionalCode(row.SystemSelection.RequestedCode)
            || !OptionalCode(row.SystemSelection.ResolvedCode)) ||
            definition.SignalingSystems.Systems.Values.Any(system => !Code(system.Code) ||
                system.Aspects.Values.Any(aspect => !Code(aspect.Code)
                || !Code(aspect.Name))) ||
            definition.CustomSignalRules.Rules.Any(rule => !Code(rule.AspectCode)
                || !Code(rule.AspectName))) {
            throw new InvalidDataException("simulation_dispatch_definition_invalid");
        }
        // Bound signals are merged with every signal the identities know, then deduplicated and
        // sorted so the order is stable. The 4096 cap applies to the merged count.
        signalIds = [.. bindings.Keys
            .Concat(SignalIdentities.For(this.definition).AllSignalIds(this.definition)).Distinct()
            .Order()];
        if (signalIds.Length > 4096)
            throw new InvalidDataException("simulation_dispatch_definition_invalid");
        // Saved state is checked before any holds or history are rebuilt from it.
        ValidateDispatchState(historicalState);
        var blockIds = definition.Blocks.Select(block => block.BlockId).ToHashSet();
        // ToDictionary throws if two routes share an id.
        plans = definition.SignalInterlockingRoutes
            .Select(row => SignalRoutePlan.Read(row, blockIds)).ToDictionary(row => row.Id);
        // A route whose data has no string "name" property is labelled "Route". Guid.Parse throws
        // on an id that is not a GUID.
        routeNames = definition.SignalInterlockingRoutes.ToDictionary(
            row => Guid.Parse(row.Id), row => row.Data.TryGetProperty("name", out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? Label(value.GetString()) : "Route");
        var routeEnds = SignalIdentities.For(definition);
        routeSignals = definition.SignalInterlockingRoutes.ToDictionary(
            row => Guid.Parse(row.Id), row => (routeEnds.KeyOfRouteEnd(row.EntranceSignalId),
                routeEnds.KeyOfRouteEnd(row.ExitSignalId)));
        PrepareSignalMovement();
        placement = trains.CaptureDispatchOccupancy();
        // Occupancy starts stationary at `now` with sequence 0. It is seeded from the trains'
        // current placement and the claims derived from it, with no sensor addresses.
        occupancy = BlockOccupancyEngine.RestoreStationary(definition.LayoutId,
            this.definition.OccupancyBlocks(), feedback, now, 0, placement,
            Claims(placement), ImmutableDictionary<Guid, ImmutableArray<SensorAddress>>.Empty,
            this.definition.DetectorTimings, this.definition.ContactAddresses());
        occupancy.SetTrackWorkProtection(trains.CaptureTrackWorkProtection());
        manual = new ManualTurnoutRuntime(this.definition, epoch, this.time);
        virtualOperator = new ManualSwitchActor(operatorId.ToString("D"),
            "Virtual dispatcher", MayDirect: true);
        // Each turnout with a known position is attested by the virtual dispatcher, and a single
        // rejection aborts construction. Turnouts with an Unknown position are left unattested.
        foreach (var (id, position) in captured.Where(row => row.Value != TurnoutPosition.Unknown)) {
            if (!manual.Attest(epoch, id, position, virtualOperator).Accepted)
                throw new InvalidDataException("simulation_virtual_turnout_restore_invalid");
        }
        routes = new InterlockingRouteRuntime(this.definition, epoch, manual, occupancy,
            null, null, scope);
        signals = new SignalEvaluationEngine(this.definition, scope, occupancy, feedback,
            0, epoch, null, true);
        signals.UseBlockEndLocks(blockEndLocks);
        routes.UseBlockEndLocks(blockEndLocks, this.definition);
        // Both delegates read the latest published values at use time. `blockSharing` is rewritten
        // on each RefreshOccupancy.
        routes.UseConditionFacts(() => Volatile.Read(in observedConditions));
        routes.UseBlockSharing(() => Volatile.Read(in blockSharing));
        // Holds exist only when at least one signal is bound, and the owner covers every bound
        // signal. The automation owner is opened before automation protection is restored into it.
        if (bindings.Count != 0) {
            holdOwner = signals.Holds.OpenOwner(new SignalHoldOwnerBinding(operatorId,
                Guid.NewGuid(), 1, definition.LayoutId, 1, bindings.Keys));
            // Each saved operator-held signal gets a fresh hold token. A repeated signal id makes
            // Dictionary.Add throw.
            foreach (var signal in historicalState?.OperatorHeldSignals ?? []) {
                operatorHolds.Add(signal, signals.Holds.Acquire(holdOwner, signal,
                    "simulation_operator_hold", Guid.NewGuid()));
            }
            RestoreNpcProtection(historicalState);
            OpenAutomationOwner();
            RestoreAutomationProtection(historicalState);
        }
        RestoreManualHistory(historicalState?.ManualSwitches);
        RestoreAutomationRouteSuspensions(historicalState);
        // The movement hold for this epoch is cleared and the schedule scope is bound before the
        // first publish. This lets trains get their initial authority.
        routes.SetMovementHold(epoch, null);
        trains.BindScheduleExecutionScope(scope);
        PublishMovement();
    }
    /// <summary>
    /// Returns an empty map once retired, instead of touching the retired engines.
    /// </summary>
    internal ImmutableDictionary<Guid, DateTimeOffset> CaptureOccupancyHolds() {
        lock (gate) return retired ? ImmutableDictionary<Guid, DateTimeOffset>.Empty
            : occupancy.CaptureOccupancyHolds();
    }
    /// <summary>
    /// Returns the keys of the reserved approach block groups in the current route snapshot.
    /// </summary>
    internal IReadOnlySet<Guid> ReservedApproachBlocks() {
        lock (gate) return retired ? ImmutableHashSet<Guid>.Empty
            : ImmutableHashSet.ToImmutableHashSet(routes.Snapshot().Approaches.ReservedBlockGroups.Keys);
    }
    /// <summary>
    /// Republishes at once rather than waiting for the next tick.
    /// </summary>
    internal void ApplyTrackWorkProtection(TrackWorkTrackProtection protection) {
        ArgumentNullException.ThrowIfNull(protection);
        lock (gate) {
            if (retired) return;
            occupancy.SetTrackWorkProtection(protection);
            dirty = true;
            PublishMovement();
        }
    }
    /// <summary>
    /// Occupancy is pulled from the trains at the current time before the snapshot. After
    /// retirement the last state is returned unchanged.
    /// </summary>
    internal SimulationDispatchSnapshot Capture() {
        lock (gate) {
            if (!retired)
                RefreshOccupancy(time.GetUtcNow());
            return CaptureCore();
        }
    }
    /// <summary>
    /// Pending manual requests are synced first so they appear in the state. The result is checked
    /// by the same rules used on restore and throws if it would not restore.
    /// </summary>
    internal OrganizationSimulationDispatchState CaptureState() {
        lock (gate) {
            SyncManualRequests();
            var state = ProposedDispatchState();
            ValidateDispatchState(state);
            return state;
        }
    }
    /// <summary>
    /// Only four phases do work here; others return at once. The stale check runs again inside the
    /// lock because waiting for `gate` can let the schedule move on.
    /// </summary>
    internal void Execute(SimulationPhase phase, SimulationTickContext context) {
        ArgumentNullException.ThrowIfNull(context);
        context.ThrowIfSchedulingStale();
        if (phase is not (SimulationPhase.BlockOccupancy or SimulationPhase.SignalCalculation
            or SimulationPhase.TurntableMoves or SimulationPhase.TrainControl)) return;
        lock (gate) {
            context.ThrowIfSchedulingStale();
            if (retired || context.ExecutionScope != scope) throw new InvalidDataException("simulation_dispatch_stale");
            switch (phase) {
                // Order matters: placement is refreshed before the occupancy tick, and manual
                // turnouts advance before routes sweep. Clearances are released last, using this
                // tick's occupancy result.
                case SimulationPhase.BlockOccupancy:
                    RefreshOccupancy(context.UtcNow);
                    var occupancyTick = occupancy.Tick(context);
                    RefreshLogicalOccupancy(context);
                    manual.Advance(epoch);
                    routes.Sweep(epoch);
                    SyncManualRequests();
                    ReleasePassedClearances(occupancyTick);
                    break;
                case SimulationPhase.SignalCalculation:
                    CalculateDispatcherSignals(context);
                    dirty = false;
                    PublishMovement();
                    break;
                // Occupancy is refreshed and movement published before trains.Tick, so trains move
                // under authority that matches their current placement.
                case SimulationPhase.TrainControl:
                    RefreshOccupancy(context.UtcNow);
                    PublishMovement();
                    trains.Tick(context);
                    break;
                case SimulationPhase.TurntableMoves:
                    AdvanceTurntables(context.UtcNow);
                    break;
            }
        }
    }
    /// <summary>
    /// Idempotent. Movement is set to Held before the trains stop and before routes and holds
    /// retire.
    /// </summary>
    internal void Retire() {
        lock (gate) {
            if (retired) return;
            dispatcherAssignments?.Retire();
            retired = true;
            dirty = true;
            trains.SetDispatchMovement(OrganizationSimulationDispatchMovement.Held(
                "simulation_dispatch_retired"));
            trains.Stop();
            routes.Retire();
            signals.Holds.Retire();
        }
    }
    /// <summary>
    /// `blockSharing` is updated on every call, even when placement has not changed. The optional
    /// seam may replace the observed occupancy before comparison.
    /// </summary>
    private void RefreshOccupancy(DateTimeOffset now) {
        Volatile.Write(ref blockSharing, trains.CaptureBlockSharing());
        var observed = trains.CaptureDispatchOccupancy();
        var projected = OccupancyCaptureSeam is { } seam ? seam(observed) : observed;
        // Returns early when both maps hold the same blocks with equal values. For example, {A:x,
        // B:y} against {A:x, B:y} skips the update and the publish.
        if (projected.Count == placement.Count && projected.All(
            row => placement.TryGetValue(row.Key, out var old) && old == row.Value)) return;
        var next = Claims(projected);
        foreach (var (block, value) in projected) {
            // Blocks with unknown occupancy and logical blocks are skipped.
            if (!value.OccupancyKnown || logicalBlockIds.Contains(block)) continue;
            // True when a block is now empty but previously listed occupying trains. For example,
            // a train that has just left block A makes A use ObserveUnboundOccupancy. A block with
            // an occupancy hold also takes that path; other blocks are set directly.
            var unbound = !value.Occupied
                && (placement.TryGetValue(block, out var old)
                    && !old.OccupyingTrainIds.IsEmpty);
            if (unbound || occupancy.CaptureOccupancyHolds().ContainsKey(block)) occupancy.ObserveUnboundOccupancy(block, value.Occupied, now);
            else occupancy.SetUnboundOccupancy(block, value.Occupied, now, out _);
        }
        // Second pass: blocks with claims get their consist list as "D"-formatted train ids.
        // Blocks without a claim are cleared unless an occupancy hold covers them. The local
        // `trains` shadows the field here.
        foreach (var (block, _) in projected) {
            if (next.TryGetValue(block, out var trains)) occupancy.SetBlockConsists(block,
                [.. trains.Select(train => train.ToString("D"))]);
            else if (!occupancy.CaptureOccupancyHolds().ContainsKey(block)) occupancy.ClearConsistBlock(block);
        }
        placement = projected;
        dirty = true;
        PublishMovement();
    }

    /// <summary>
    /// A valid code is non-blank, at most 512 characters long and has no control characters.
    /// </summary>
    private static bool Code(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 512
        && !value.Any(char.IsControl);
    private static bool OptionalCode(string? value) => value is null or "" || Code(value);
    /// <summary>
    /// Keeps the first 240 characters, turns control characters into spaces and trims the result.
    /// "\tYard\n" becomes "Yard"; an all-blank name becomes "Unnamed".
    /// </summary>
    private static string Label(string value) {
        var raw = new string([.. value.Take(240).Select(character =>
            char.IsControl(character) ? ' ' : character)]).Trim();
        return raw.Length == 0 ? "Unnamed" : raw;
    }
    /// <summary>
    /// Only one issuer can exist per runtime. A second call, or a call after retirement, throws.
    /// </summary>
    internal DispatcherAssignmentIssuer CreateDispatcherAssignments(Guid organizationId, Guid mountId,
        long definitionRevision) {
        lock (gate) {
            if (retired || dispatcherAssignments is not null)
                throw new InvalidOperationException("dispatcher_assignment_scope_changed");
            return dispatcherAssignments = new DispatcherAssignmentIssuer(definition, epoch, scope,
                organizationId, mountId, definitionRevision);
        }
    }
    /// <summary>
    /// This method and CommandEvaluatedDispatcher differ only in the flag they pass to
    /// CommandDispatcherCore: false here, true there.
    /// </summary>
    internal DispatcherCommandResult CommandDispatcher(DispatcherAssignmentLease assignment,
        SimulationDispatchCommand command, DispatcherRouteClaim? claim = null) =>
        CommandDispatcherCore(assignment, command, claim, false);
    internal DispatcherCommandResult CommandEvaluatedDispatcher(DispatcherAssignmentLease assignment,
        SimulationDispatchCommand command, DispatcherRouteClaim? claim = null) =>
        CommandDispatcherCore(assignment, command, claim, true);
}
