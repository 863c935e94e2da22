/*
 * Holds the arguments and observed state of one interlocking operation in small objects, so their
 * methods can be passed as delegates into occupancy views, powered-batch guards, the manual
 * exclusive section and dispatcher publications. Fields are filled before a method runs, and
 * delegates built from those methods are cached with ??= so a repeated run reuses them. A powered
 * route start nests its checks: batch guard, occupancy view and Evaluate, then manual exclusive
 * section, batch guard again, a fresh view and Commit, whose Apply may run inside a dispatcher
 * publication. SnapshotCapture reads the runtime's live dictionaries and returns frozen copies for
 * queries.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Checked interlocking view. Mutable command state stays behind plant epochs;
/// queries observe immutable copies, while mutations revalidate the epochs they
/// captured.
/// </summary>
internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>Locks a claim into the scope's transitions once its dispatcher assignment publishes.</summary>
    private sealed class DispatcherLock
    {
        /// <summary>
        /// Route whose claim is locked; state supplies the train and allowed occupied block carried
        /// into the new claim.
        /// </summary>
        public Guid id;
        public RouteClaimState state;
        /// <summary>
        /// Supplies the runtime to change and the list the resulting transition is appended to.
        /// </summary>
        public ClaimTransitions scope;

        internal bool Lock()
        {
            // Writes a Live Locked claim with a null tenure and always returns true, so the method
            // fits a Publish<bool> callback whose fallback yields false.
            scope.runtime.Change(id, RouteClaimState.Live(SignalRoutePhase.Locked, state.TrainId, state.AllowedOccupiedBlock, null), scope.changes);
            return true;
        }
    }

    /// <summary>The runtime and the transition list one claim change records into.</summary>
    private sealed class ClaimTransitions
    {
        public InterlockingRouteRuntime runtime;
        public List<RouteTransition> changes;
    }

    /// <summary>Captures every part of one claim/authority observation in memory.</summary>
    private sealed class SnapshotCapture
    {
        public ManualTurnoutSnapshot manualSnapshot;
        public PoweredTurnoutSnapshot poweredSnapshot;
        public InterlockingRouteRuntime runtime;

        /// <summary>
        /// Reads the runtime's live collections and copies them into frozen collections for one
        /// InterlockingRouteSnapshot.
        /// </summary>
        internal InterlockingRouteSnapshot Build()
        {
            // A dispatcher route counts as withdrawn when its assignment is no longer current.
            FrozenSet<Guid> withdrawn = runtime.dispatcherClaims
                .Where(row => !row.Value.Assignment.IsCurrent)
                .Select(row => row.Key)
                .ToFrozenSet();
            // Withdrawn routes in Locked, Cleared or Retained appear as HeldPendingManual with the
            // same train, block and tenure; other phases pass through. Only the snapshot copy is
            // demoted, the runtime's claim stays as it is. Example: a withdrawn Cleared route
            // shows HeldPendingManual, a withdrawn Idle route stays Idle.
            Dictionary<Guid, RouteClaimState> claimStates = runtime.claims.ToDictionary(
                row => row.Key,
                row => withdrawn.Contains(row.Key)
                    && row.Value.Phase is SignalRoutePhase.Locked or SignalRoutePhase.Cleared or SignalRoutePhase.Retained
                        ? RouteClaimState.Live(SignalRoutePhase.HeldPendingManual, row.Value.TrainId, row.Value.AllowedOccupiedBlock, row.Value.TenureId)
                        : row.Value);
            // A restriction counts only while its route has a non-idle claim with the same tenure,
            // so restrictions from an earlier tenure of the route drop out.
            RouteOperatingRuleRestrictionRecord[] restrictions = runtime.operatingRuleRestrictions.Values
                .Where(row => runtime.claims.TryGetValue(row.RouteId, out var claim)
                    && claim.Phase != SignalRoutePhase.Idle
                    && claim.TenureId == row.TenureId)
                .ToArray();
            Dictionary<Guid, string> reasons = restrictions.ToDictionary(row => row.RouteId, row => row.Reason);
            // Adds hardware-derived reasons for every non-idle claim; an incomplete output reason
            // is preferred over a moved-by-another-device reason.
            foreach (var (routeId, claim) in runtime.claims)
            {
                if (claim.Phase == SignalRoutePhase.Idle) continue;
                string? reason = runtime.IncompleteOutputOf(routeId) ?? runtime.MovedByAnotherDeviceOf(routeId);
                // TryAdd keeps an existing operating-rule reason, so hardware reasons only fill
                // routes without one; evidence is still taken from the restriction records alone.
                if (reason != null) reasons.TryAdd(routeId, reason);
            }
            // The locked block set is the union of definition blocks for claims whose phase
            // LocksBlocks; definitions is indexed directly, so each such claim needs a definition
            // entry.
            return new InterlockingRouteSnapshot(
                runtime,
                runtime.version,
                runtime.RuntimeEpoch,
                runtime.LayoutId,
                runtime.active,
                runtime.HoldReason,
                claimStates.ToFrozenDictionary(),
                runtime.claims
                    .Where(p => RouteClaimPolicy.LocksBlocks(p.Value.Phase))
                    .SelectMany(p => runtime.definitions[p.Key].Blocks)
                    .ToFrozenSet(),
                manualSnapshot,
                runtime.approachState.Snapshot,
                poweredSnapshot)
            {
                // DispatcherRevision is 0 when no dispatcher issuer is set.
                DispatcherIssuer = runtime.dispatcherIssuer,
                DispatcherRevision = runtime.dispatcherIssuer?.Revision ?? 0L,
                WithdrawnDispatcherRoutes = withdrawn,
                DispatcherClaims = runtime.dispatcherClaims.ToFrozenDictionary(),
                AutomationClaims = runtime.automationClaims.ToFrozenDictionary(),
                DarkHolds = runtime.darkHolds.ToFrozenDictionary(),
                OperatingRuleRestrictedRoutes = reasons.Keys.ToFrozenSet(),
                OperatingRuleRestrictionReasons = reasons.ToFrozenDictionary(),
                OperatingRuleRestrictionEvidence = restrictions.ToFrozenDictionary(row => row.RouteId, row => row.Evidence),
                PathHolds = runtime.pathHolds.ToFrozenDictionary(),
            };
        }
    }

    /// <summary>Holds withdrawn dispatcher routes pending manual while retaining their tenure.</summary>
    private sealed class WithdrawnClaims
    {
        /// <summary>
        /// Routes whose dispatcher assignment was withdrawn; must be set before Demote is used.
        /// </summary>
        public FrozenSet<Guid> withdrawn;

        /// <summary>
        /// Applies the same demotion rule as the snapshot build to one claim row, fitting a Select
        /// projection over the claims dictionary.
        /// </summary>
        internal RouteClaimState Demote(KeyValuePair<Guid, RouteClaimState> row)
        {
            bool demote = withdrawn.Contains(row.Key)
                && row.Value.Phase is SignalRoutePhase.Locked or SignalRoutePhase.Cleared or SignalRoutePhase.Retained;
            if (!demote) return row.Value;
            return RouteClaimState.Live(SignalRoutePhase.HeldPendingManual, row.Value.TrainId, row.Value.AllowedOccupiedBlock, row.Value.TenureId);
        }
    }

    /// <summary>Captures a train's blocks for dark-block checks.</summary>
    private sealed class TrainBlocks
    {
        public InterlockingRouteRuntime runtime;
        public IReadOnlyCollection<Guid> blocks;
        public string trainId;

        /// <summary>
        /// A block is not dark when it is absent from the runtime's dark-block set.
        /// </summary>
        internal bool IsNotDark(Guid id) => !runtime.darkBlocks.Contains(id);
    }

    /// <summary>Records placement from one occupancy view and reports whether any block is not grantable.</summary>
    private sealed class TrainPlacement
    {
        /// <summary>
        /// Accumulates across calls, since UnionWith only adds blocks.
        /// </summary>
        public HashSet<Guid> placedIn;
        public TrainBlocks train;

        /// <summary>
        /// Both results come from the same view: blocks the view shows as held by this train are
        /// added to placedIn, and the return is true if any of the train's blocks fails
        /// DarkGrantable.
        /// </summary>
        internal bool RecordPlacement(RouteOccupancyView view)
        {
            placedIn.UnionWith(train.blocks.Where(id => BlockTrains.Holds(view.OccupyingTrains.GetValueOrDefault(id), train.trainId)));
            return train.blocks.Any(id => !DarkGrantable(id, view, train.trainId));
        }
    }

    /// <summary>Exposes publication only for the wrapper's current snapshot.</summary>
    private sealed class SnapshotPublication<T>
    {
        public InterlockingRouteRuntime runtime;
        public InterlockingRouteSnapshot snapshot;
        public Func<T> publication;

        /// <summary>
        /// RequireSnapshotCurrent runs before the publication delegate, so the publication only
        /// runs after the snapshot passes that check.
        /// </summary>
        internal T Publish()
        {
            runtime.RequireSnapshotCurrent(snapshot);
            return publication();
        }
    }

    /// <summary>Captures one complete topology observation before classification.</summary>
    private sealed class MovableTopology
    {
        /// <summary>
        /// Derived lazily on the first AdmissionReason call and reused afterwards.
        /// </summary>
        public IReadOnlyList<SignalTopologyBinding> bindings;
        public LayoutRuntimeDefinition captured;
        public CancellationToken cancellationToken;
        /// <summary>
        /// Node kinds, movable and bridge ids, components and mast nodes must be filled before
        /// classification.
        /// </summary>
        public Dictionary<Guid, RuntimeGraphNodeKind> nodeKinds;
        public HashSet<Guid> movableNodes;
        public HashSet<Guid> bridgeIds;
        public HashSet<int> movableComponents;
        public Dictionary<Guid, int> components;
        public Dictionary<Guid, Guid> mastNodes;

        /// <summary>Admits source topology only from frozen graph topology endpoints.</summary>
        internal string? AdmissionReason(SignalRoutePlan plan)
        {
            // A topology derivation that throws InvalidDataException leaves an empty binding list,
            // so classification goes on instead of throwing.
            if (bindings == null)
            {
                try { bindings = captured.DeriveSignalTopology().Signals; }
                catch (System.IO.InvalidDataException) { bindings = System.Array.Empty<SignalTopologyBinding>(); }
            }
            System.Collections.Generic.IReadOnlySet<SignalRelation> witnesses;
            try { witnesses = SignalRouteCoverage.Build(plan, bindings); }
            catch (System.IO.InvalidDataException) { witnesses = new System.Collections.Generic.HashSet<SignalRelation>(); }
            // With no witness relations protection cannot be shown, so the route gets
            // MovableProtectionUnavailable.
            if (witnesses.Count == 0) return MovableProtectionUnavailable;
            bool unknownEvidence = false;
            foreach (var witness in witnesses)
            {
                // Cancellation is checked per witness, per endpoint and per criterion, so a long
                // scan stops promptly.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (string endpoint in witness.ViaGraphNodeIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // An unparseable or unknown node id only marks the evidence unknown and the
                    // scan goes on, so a movable node found later still yields
                    // MovableAlignmentUnavailable.
                    if (!System.Guid.TryParse(endpoint, out var graphId)
                        || !nodeKinds.TryGetValue(graphId, out var kind)) unknownEvidence = true;
                    else
                    {
                        // Any via node that is movable, a bridge id, or of bridge, bridge-member
                        // or roadway kind refuses at once.
                        if ((movableNodes.Contains(graphId) || bridgeIds.Contains(graphId))
                            || kind is RuntimeGraphNodeKind.Bridge or RuntimeGraphNodeKind.BridgeMember or RuntimeGraphNodeKind.Roadway)
                            return MovableAlignmentUnavailable;
                        if (kind == RuntimeGraphNodeKind.Unknown) unknownEvidence = true;
                    }
                }
                foreach (var criterion in witness.Criteria)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A Block criterion whose target parses as a bridge id refuses the same way.
                    if (criterion.Kind == "Block"
                        && System.Guid.TryParse(criterion.TargetId, out var criterionBlock)
                        && bridgeIds.Contains(criterionBlock))
                        return MovableAlignmentUnavailable;
                }
            }
            // Null means every endpoint was known and none touched movable topology; any unknown
            // endpoint yields MovableProtectionUnavailable.
            return unknownEvidence ? MovableProtectionUnavailable : null;
        }

        /// <summary>Captures whether a checked plan touches the active movable component.</summary>
        internal bool TouchesMovable(SignalRoutePlan plan)
        {
            // With no movable components the answer is false without any lookup.
            if (movableComponents.Count == 0) return false;
            // Checks entrance mast, exit mast, then each block, stopping at the first hit;
            // mastNodes is indexed directly, so both masts need entries.
            return InMovableComponent(mastNodes[plan.EntranceMastId]) || InMovableComponent(mastNodes[plan.ExitMastId]) || plan.Blocks.Any(InMovableComponent);
        }

        /// <summary>Captures one component lookup against the movable component set.</summary>
        internal bool InMovableComponent(System.Guid node) => components.TryGetValue(node, out int component) && movableComponents.Contains(component);
    }

    /// <summary>Captures turnouts whose points must be kept.</summary>
    private sealed class KeptPoints
    {
        public IReadOnlyCollection<TurnoutIdentity> keepPoints;

        /// <summary>
        /// Row filter keeping only turnouts whose identity is in keepPoints.
        /// </summary>
        internal bool Keeps(KeyValuePair<TurnoutIdentity, TurnoutPosition> row) => keepPoints.Contains(row.Key);
    }

    /// <summary>Locks a route held pending manual once its manual turnouts are confirmed.</summary>
    private sealed class ManualCompletion
    {
        public InterlockingRouteRuntime runtime;
        public Guid epoch;
        public Guid routeId;
        public NativePhysicalRouteAdmission admission;
        public Func<RouteOccupancyView, RouteRuntimeResult>? evaluate;

        /// <summary>
        /// Runs Evaluate against the current route occupancy view, caching the delegate on first
        /// use.
        /// </summary>
        internal RouteRuntimeResult Run() => runtime.occupancy.UseCurrentRouteView(evaluate ??= Evaluate);

        internal RouteRuntimeResult Evaluate(RouteOccupancyView view)
        {
            var completion = new ManualCompletionState { owner = this };
            // A stale epoch or a missing claim refuses before anything else is read.
            if (!runtime.Current(epoch) || !runtime.claims.TryGetValue(routeId, out completion.state))
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            string? admissionReason = runtime.PhysicalAdmissionReason(routeId, completion.state.TrainId, true, admission);
            if (admissionReason != null) return RouteRuntimeResult.Refuse(admissionReason);
            // A claim not held pending manual succeeds with no transitions, so repeating a
            // completion does nothing.
            if (completion.state.Phase != SignalRoutePhase.HeldPendingManual)
                return new RouteRuntimeResult(true, null, Array.Empty<RouteTransition>(), Array.Empty<ManualSwitchRequest>(), Array.Empty<RouteReleaseDispatch>());
            string? hold = runtime.HoldReason;
            if (hold != null) return RouteRuntimeResult.Refuse(hold);
            SignalRoutePlan route = runtime.definitions[routeId];
            if (route.RefusalReason != null) return RouteRuntimeResult.Refuse(DefinitionRefusal(route));
            // Order matters for the reason reported: hold, definition refusal, occupied or unknown
            // blocks, then conflict.
            if (runtime.BlockedClaim(routeId, route, view, completion.state))
                return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
            string? conflict = runtime.Conflict(route, completion.state.TrainId);
            if (conflict != null) return RouteRuntimeResult.Refuse(conflict);
            completion.positions = runtime.manual.Snapshot().Positions;
            // Every route turnout must be configured, manually controlled and confirmed; otherwise
            // the result is success with no transitions and the claim stays held. A route with a
            // powered turnout therefore never locks here.
            if (!route.Turnouts.All(completion.IsConfirmedManual))
                return new RouteRuntimeResult(true, null, Array.Empty<RouteTransition>(), Array.Empty<ManualSwitchRequest>(), Array.Empty<RouteReleaseDispatch>());
            completion.changes = new List<RouteTransition>();
            // With a dispatcher claim the lock is recorded only inside its assignment publication;
            // a false result means the assignment changed and the completion is refused.
            if (runtime.dispatcherClaims.TryGetValue(routeId, out var dispatcherClaim)
                && !dispatcherClaim.Assignment.Publish<bool>(completion.Lock, () => false))
                return RouteRuntimeResult.Refuse("dispatcher_assignment_changed");
            // Without a dispatcher claim the lock is recorded directly.
            if (!runtime.dispatcherClaims.ContainsKey(routeId)) completion.Lock();
            // Returns whatever transitions Lock recorded.
            return new RouteRuntimeResult(true, null, completion.changes.AsReadOnly(), Array.Empty<ManualSwitchRequest>(), Array.Empty<RouteReleaseDispatch>());
        }
    }

    /// <summary>Holds the claim and manual positions observed by one completion.</summary>
    private sealed class ManualCompletionState
    {
        /// <summary>
        /// Manual positions taken from one snapshot, so every turnout is checked against the same
        /// observation.
        /// </summary>
        public IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> positions;
        public RouteClaimState state;
        public List<RouteTransition> changes;
        public ManualCompletion owner;

        /// <summary>
        /// A turnout counts only if configured, of Manual control type, and Confirmed at the plan's
        /// expected position in the captured snapshot.
        /// </summary>
        internal bool IsConfirmedManual(KeyValuePair<TurnoutIdentity, string> p)
            => owner.runtime.turnouts.TryGetValue(p.Key, out var turnout)
               && turnout.ControlType == TurnoutControlType.Manual
               && Confirmed(positions, p.Key, p.Value);

        internal bool Lock()
        {
            // Same lock as DispatcherLock, using the owner's route id and a null tenure.
            owner.runtime.Change(owner.routeId, RouteClaimState.Live(SignalRoutePhase.Locked, state.TrainId, state.AllowedOccupiedBlock, null), changes);
            return true;
        }
    }

    /// <summary>Captures one route start request and its admission state.</summary>
    private sealed partial class RouteStart
    {
        public InterlockingRouteRuntime runtime;
        public SignalRoutePlan route;
        public string train;
        public Guid? origin;
        public bool darkPermissive;
        public bool completing;
        public Guid epoch;
        public ManualSwitchActor actor;
        public Guid routeId;
        public double minutes;
        public double ratio;
        public NativePhysicalRouteAdmission admission;
        /// <summary>
        /// Claim object seen at admission; later checks compare it by reference.
        /// </summary>
        public RouteClaimState previous;
        /// <summary>
        /// Movement version seen at admission; any change makes the alignment stale.
        /// </summary>
        public long admittedMovement;
        public CancellationToken cancellation;
        public DispatcherAssignmentLease? dispatcher;
        public RouteAlignment alignment;
        public Func<RouteOccupancyView, string?>? clearCheck;

        /// <summary>Checks whether a plan endpoint references an unconfigured turnout.</summary>
        internal bool IsUnknownTurnout(TurnoutIdentity id) => !runtime.turnouts.ContainsKey(id);
        /// <summary>Selects the configured powered turnouts.</summary>
        internal bool IsPowered(KeyValuePair<TurnoutIdentity, string> p) => runtime.turnouts[p.Key].ControlType == TurnoutControlType.Powered;
        /// <summary>Captures the occupancy needed by the start precondition preflight.</summary>
        internal string? CheckPreconditions() => runtime.occupancy.UseCurrentRouteView(clearCheck ??= Precondition);
        /// <summary>Evaluates the captured occupancy for the route-start refusal.</summary>
        internal string? Precondition(RouteOccupancyView view)
        {
            // Clearance comes first, so an occupied route is refused before manual turnouts are
            // considered.
            string? reason = runtime.ClearReason(route, view, train, origin, darkPermissive);
            if (reason != null) return reason;
            var pending = runtime.PendingManual(route);
            // A completing start refuses while any manual turnout is pending; a new start instead
            // has the pending directions validated.
            if (completing && pending.Length != 0) return "route_manual_unconfirmed";
            if (!completing && pending.Length != 0)
                runtime.manual.ValidateDirections(epoch, pending, actor, routeId, minutes, ratio);
            return null;
        }
    }

    /// <summary>Revalidates a powered turnout batch before and inside the manual exclusive section.</summary>
    private sealed class PoweredAlignment
    {
        public PoweredTurnoutBatch batch;
        public List<RouteTransition> changes;
        public RouteStart start;
        public Func<RouteOccupancyView, RouteRuntimeResult>? commitView;
        public Func<RouteRuntimeResult>? commitInView;
        public Func<RouteRuntimeResult>? exclusiveRun;
        public Func<RouteOccupancyView, RouteRuntimeResult>? evaluateView;
        public Func<RouteRuntimeResult>? evaluateInView;

        /// <summary>
        /// Outer layer: the batch must be current before the occupancy view is taken and Evaluate
        /// runs; RouteRuntimeResult.Refuse is the refusal path.
        /// </summary>
        internal RouteRuntimeResult Run()
            => start.runtime.powered.UseBatchCurrent<RouteRuntimeResult>(batch, evaluateInView ??= EvaluateInView, RouteRuntimeResult.Refuse);

        internal RouteRuntimeResult EvaluateInView()
            => start.runtime.occupancy.UseCurrentRouteView(evaluateView ??= Evaluate);

        /// <summary>
        /// Repeats the start checks against a fresh view before entering the manual exclusive
        /// section.
        /// </summary>
        internal RouteRuntimeResult Evaluate(RouteOccupancyView view)
        {
            var runtime = start.runtime;
            string? startReason = runtime.StartReason(start.epoch, start.routeId, start.completing, start.train, start.admission);
            if (startReason != null) return RouteRuntimeResult.Refuse(startReason);
            // Comparison is by reference, so a claim replaced since admission is stale even with
            // equal values.
            if (!ReferenceEquals(start.previous, runtime.claims[start.routeId]) || runtime.movementVersion != start.admittedMovement)
                return RouteRuntimeResult.Refuse("route_alignment_stale");
            if (start.cancellation.IsCancellationRequested) return RouteRuntimeResult.Refuse("route_alignment_cancelled");
            string? clear = runtime.ClearReason(start.route, view, start.train, start.origin, start.darkPermissive);
            if (clear != null) return RouteRuntimeResult.Refuse(clear);
            if (!runtime.powered.BatchInputsCurrent(batch)) return RouteRuntimeResult.Refuse("route_hardware_input_stale");
            var pending = runtime.PendingManual(start.route);
            if (start.completing && pending.Length != 0) return RouteRuntimeResult.Refuse("route_manual_unconfirmed");
            if (!start.completing && pending.Length != 0)
                runtime.manual.ValidateDirections(start.epoch, pending, start.actor, start.routeId, start.minutes, start.ratio);
            // The commit runs inside the manual exclusive section, where the batch and view are
            // checked once more.
            return runtime.manual.ExecuteExclusive<RouteRuntimeResult>(start.epoch, exclusiveRun ??= RunExclusive);
        }

        internal RouteRuntimeResult RunExclusive()
            => start.runtime.powered.UseBatchCurrent<RouteRuntimeResult>(batch, commitInView ??= CommitInView, RouteRuntimeResult.Refuse);

        internal RouteRuntimeResult CommitInView()
            => start.runtime.occupancy.UseCurrentRouteView(commitView ??= Commit);

        /// <summary>
        /// Final revalidation inside the exclusive section, then the commit; every refusal leaves
        /// the claim untouched by this method.
        /// </summary>
        internal RouteRuntimeResult Commit(RouteOccupancyView currentView)
        {
            var commit = new PoweredCommit { alignment = this, currentView = currentView };
            var runtime = start.runtime;
            // The manual runtime must be active and the device version must equal the batch's,
            // else the batch is stale.
            if (!runtime.manual.Snapshot().Active) return RouteRuntimeResult.Refuse("turnout_runtime_stale");
            PoweredTurnoutSnapshot devices = runtime.powered.Snapshot();
            if (!devices.Active || devices.Version != batch.DeviceVersion) return RouteRuntimeResult.Refuse("turnout_batch_stale");
            string? startReason = runtime.StartReason(start.epoch, start.routeId, start.completing, start.train, start.admission);
            if (startReason != null) return RouteRuntimeResult.Refuse(startReason);
            if (!ReferenceEquals(start.previous, runtime.claims[start.routeId]) || runtime.movementVersion != start.admittedMovement)
                return RouteRuntimeResult.Refuse("route_alignment_stale");
            if (start.cancellation.IsCancellationRequested) return RouteRuntimeResult.Refuse("route_alignment_cancelled");
            if (!runtime.powered.BatchInputsCurrent(batch)) return RouteRuntimeResult.Refuse("route_hardware_input_stale");
            string? clear = runtime.ClearReason(start.route, commit.currentView, start.train, start.origin, start.darkPermissive);
            if (clear != null) return RouteRuntimeResult.Refuse(clear);
            // Starts from the input epochs of the route's blocks in the current view. Each batch
            // item's input must match an epoch already captured for that key and is then recorded.
            // Example: a block sensor at epoch E1 with a batch item carrying E2 refuses; an item
            // for a sensor outside the blocks is simply added.
            commit.inputs = runtime.occupancy.CaptureRouteInputEpochs(start.route.Blocks, commit.currentView)
                .ToDictionary(p => p.Key, p => p.Value);
            foreach (PoweredTurnoutBatchItem item in batch.Items)
            {
                if (commit.inputs.TryGetValue(item.Device.Address.Input, out var inputEpoch) && inputEpoch != item.Transport.InputEpoch)
                    return RouteRuntimeResult.Refuse("route_hardware_input_stale");
                commit.inputs[item.Device.Address.Input] = item.Transport.InputEpoch;
            }
            string? dispatcherReason = runtime.PhysicalDispatcherReason(start.dispatcher, start.route);
            if (dispatcherReason != null) return RouteRuntimeResult.Refuse(dispatcherReason);
            // With a dispatcher lease Apply runs only inside its publication; if the assignment
            // changed the fallback refuses.
            if (start.dispatcher != null)
                return start.dispatcher.Publish<RouteRuntimeResult>(commit.Apply, () => RouteRuntimeResult.Refuse("dispatcher_assignment_changed"));
            return commit.Apply();
        }
    }

    /// <summary>Carries the occupancy view and input epochs a powered commit was checked against.</summary>
    private sealed partial class PoweredCommit
    {
        /// <summary>
        /// View and input epochs the commit was checked against, which Apply reads.
        /// </summary>
        public RouteOccupancyView currentView;
        public Dictionary<SensorInputKey, Guid> inputs;
        public PoweredAlignment alignment;
    }
}
