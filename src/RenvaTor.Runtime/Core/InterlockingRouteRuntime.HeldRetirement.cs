/*
 * Prepares, checks and applies a retirement that moves the interlocking route runtime to an
 * inactive state. Prepare captures the live version, claims, approach state, alignments and
 * direction admissions, then builds the next state: a version raised by one only when the runtime
 * is active, an Idle claim for every route definition, closed approaches and a retired snapshot.
 * Validate must be run against the runtime before Commit. It rejects the plan if anything captured
 * has changed since Prepare, or if the prepared state is not a clean retirement. Commit then
 * installs that state and ends the held completions.
 */
using System.Collections.Frozen;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    private sealed partial record PendingApproaches;

    /// <summary>
    /// Holds one train's admission onto a route: the route, the train, an optional origin, and the
    /// claim, movement version and alignment at the moment of admission, plus an optional block
    /// set, dispatcher lease and automation call.
    /// </summary>
    internal sealed class DirectionAdmission(
        Guid routeId,
        string trainId,
        Guid? origin,
        RouteClaimState claim,
        long movementVersion,
        RouteAlignment alignment,
        FrozenSet<Guid>? nativeOccupiedBlocks = null,
        DispatcherAssignmentLease? dispatcher = null,
        NativeAutomationRouteCall? automation = null)
    {
        internal DispatcherAssignmentLease? Dispatcher { get; } = dispatcher;
        internal NativeAutomationRouteCall? Automation { get; } = automation;
        internal Guid RouteId { get; } = routeId;
        internal string TrainId { get; } = trainId;
        internal Guid? Origin { get; } = origin;
        internal RouteAlignment Alignment { get; } = alignment;
        internal FrozenSet<Guid>? NativeOccupiedBlocks { get; } = nativeOccupiedBlocks;
        internal RouteClaimState Claim { get; } = claim;
        internal long MovementVersion { get; } = movementVersion;
        /// <summary>
        /// This is the only member that can change after construction. Retirement compares
        /// admissions by reference, so setting it does not make a held retirement stale.
        /// </summary>
        internal bool Cancelled { get; set; }
        internal bool DarkPermissive { get; init; }
    }

    /// <summary>
    /// As a record struct it compares by value, so two selections with equal route, claim, tenure,
    /// movement version and epoch are equal.
    /// </summary>
    private readonly record struct HeldCompletionSelection(
        Guid RouteId,
        RouteClaimState Claim,
        Guid TenureId,
        long MovementVersion,
        Guid RuntimeEpoch);

    /// <summary>
    /// A one-shot result slot tied to a runtime, epoch, movement version, tenure and claim. It can
    /// be settled once, either with a result or with a fault.
    /// </summary>
    private sealed class HeldCompletion(
        InterlockingRouteRuntime source,
        Guid runtimeEpoch,
        long movementVersion,
        Guid tenureId,
        RouteClaimState claim)
    {
        /// <summary>
        /// Continuations are queued instead of running inline inside TrySetResult or
        /// TrySetException, on the caller's thread.
        /// </summary>
        private readonly TaskCompletionSource<RouteRuntimeResult> outcome =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal InterlockingRouteRuntime Source { get; } = source;
        internal Guid RuntimeEpoch { get; } = runtimeEpoch;
        internal long MovementVersion { get; } = movementVersion;
        internal Guid TenureId { get; } = tenureId;
        internal RouteClaimState Claim { get; } = claim;
        /// <summary>
        /// Set only on the publish path, so it stays null when the completion ends in a fault.
        /// </summary>
        internal RouteRuntimeResult? Published { get; private set; }
        internal Task<RouteRuntimeResult> Outcome => outcome.Task;
        internal bool IsSettled => outcome.Task.IsCompleted;

        internal bool TryPublish(RouteRuntimeResult result)
        {
            // Once settled, later calls return false and leave Published at its first value.
            if (IsSettled)
            {
                return false;
            }

            // Assigned before the task completes, so anyone who sees a completed Outcome also
            // finds Published set.
            Published = result;
            return outcome.TrySetResult(result);
        }

        /// <summary>
        /// Faults only an unsettled completion. A completion that already has a result keeps it.
        /// </summary>
        internal bool TryFault(Exception error) => !IsSettled && outcome.TrySetException(error);
    }

    /// <summary>
    /// Keeps the manual plan, the optional powered plan, the route plan and a write drain together
    /// as one unit.
    /// </summary>
    private sealed record PreparedRetirement(
        ManualTurnoutRuntime.HeldRetirement Manual,
        PoweredTurnoutRuntime.HeldRetirement? Powered,
        HeldRetirement Route,
        HardwareWriteDrain Drain);

    /// <summary>
    /// Built only through Prepare. The previous fields are the runtime state seen at preparation
    /// time, and Validate compares them with the live runtime. The next fields are the state that
    /// Commit installs.
    /// </summary>
    internal sealed class HeldRetirement
    {
        private readonly InterlockingRouteRuntime source;
        private readonly bool previousActive;
        private readonly long previousVersion;
        private readonly long previousMovementVersion;
        /// <summary>
        /// Stores the dictionary reference, not a copy, so Validate can tell when the runtime has
        /// swapped in another claims dictionary.
        /// </summary>
        private readonly Dictionary<Guid, RouteClaimState> previousClaims;
        private readonly ApproachState previousApproaches;
        private readonly PendingApproaches? previousPendingApproaches;
        private readonly ManualTurnoutRuntime.HeldRetirement manualPlan;
        private readonly PoweredTurnoutRuntime.HeldRetirement? poweredPlan;
        /// <summary>
        /// Array copies of the entries, because these dictionaries change in place. Same compares
        /// each stored value against the live entry by reference.
        /// </summary>
        private readonly KeyValuePair<Guid, RouteAlignment>[] previousAlignments;
        private readonly KeyValuePair<Guid, DirectionAdmission>[] previousDirectionAdmissions;
        private readonly long nextVersion;
        private readonly Dictionary<Guid, RouteClaimState> nextClaims;
        private readonly ApproachState nextApproaches;

        private HeldRetirement(
            InterlockingRouteRuntime source,
            bool previousActive,
            long previousVersion,
            long previousMovementVersion,
            Dictionary<Guid, RouteClaimState> previousClaims,
            ApproachState previousApproaches,
            PendingApproaches? previousPendingApproaches,
            ManualTurnoutRuntime.HeldRetirement manualPlan,
            PoweredTurnoutRuntime.HeldRetirement? poweredPlan,
            KeyValuePair<Guid, RouteAlignment>[] previousAlignments,
            KeyValuePair<Guid, DirectionAdmission>[] previousDirectionAdmissions,
            long nextVersion,
            Dictionary<Guid, RouteClaimState> nextClaims,
            ApproachState nextApproaches,
            InterlockingRouteSnapshot snapshot,
            HardwareWriteDrain routeWrites,
            Task alignmentCompletion)
        {
            this.source = source;
            this.previousActive = previousActive;
            this.previousVersion = previousVersion;
            this.previousMovementVersion = previousMovementVersion;
            this.previousClaims = previousClaims;
            this.previousApproaches = previousApproaches;
            this.previousPendingApproaches = previousPendingApproaches;
            this.manualPlan = manualPlan;
            this.poweredPlan = poweredPlan;
            this.previousAlignments = previousAlignments;
            this.previousDirectionAdmissions = previousDirectionAdmissions;
            this.nextVersion = nextVersion;
            this.nextClaims = nextClaims;
            this.nextApproaches = nextApproaches;
            Snapshot = snapshot;
            RouteWrites = routeWrites;
            AlignmentCompletion = alignmentCompletion;
        }

        internal InterlockingRouteSnapshot Snapshot { get; }
        internal HardwareWriteDrain RouteWrites { get; }
        internal Task AlignmentCompletion { get; }

        internal static HeldRetirement Prepare(
            InterlockingRouteRuntime source,
            ManualTurnoutRuntime.HeldRetirement manualPlan,
            PoweredTurnoutRuntime.HeldRetirement? poweredPlan)
        {
            // A claim that breaks its invariant throws here, before any plan is built.
            foreach (var claim in source.claims.Values)
            {
                claim.CheckInvariant();
            }
            // An active runtime needs one more version. With version and maximumVersion both at
            // 100, the retirement is refused. An inactive runtime keeps its version, so it needs
            // no room.
            if (source.active && source.version >= source.maximumVersion)
            {
                throw new InvalidOperationException("route_revision_capacity");
            }

            // For example, active at version 7 gives 8, and inactive at 7 stays 7.
            var nextVersion = source.active ? source.version + 1 : source.version;
            // Every defined route gets a fresh Idle claim, whether or not it had a claim before.
            var nextClaims = source.definitions.Keys.ToDictionary(
                id => id,
                _ => RouteClaimState.Idle());
            var nextApproaches = source.PrepareApproachClose();
            var routeWrites = source.writes.Capture();
            // Completes once every current alignment's Completion task finishes. With no
            // alignments, it is already complete.
            var alignmentCompletion = Task.WhenAll(source.alignments.Values.Select(value => value.Completion));
            // Inactive, with the retired hold reason, every claim Idle and no locked blocks.
            // Validate checks these exact values again.
            var nextSnapshot = new InterlockingRouteSnapshot(
                source,
                nextVersion,
                source.RuntimeEpoch,
                source.LayoutId,
                false,
                "route_runtime_retired",
                nextClaims.ToFrozenDictionary(),
                FrozenSet<Guid>.Empty,
                manualPlan.Snapshot,
                nextApproaches.Snapshot,
                poweredPlan?.Snapshot);
            return new HeldRetirement(
                source,
                source.active,
                source.version,
                source.movementVersion,
                source.claims,
                source.approachState,
                source.pendingApproaches,
                manualPlan,
                poweredPlan,
                source.alignments.ToArray(),
                source.directionAdmissions.ToArray(),
                nextVersion,
                nextClaims,
                nextApproaches,
                nextSnapshot,
                routeWrites,
                alignmentCompletion);
        }

        internal void Validate(InterlockingRouteRuntime current)
        {
            foreach (var claim in current.claims.Values)
            {
                claim.CheckInvariant();
            }

            // Any mismatch in the runtime instance, active flag, versions, claims, approaches,
            // pending approaches, alignments or direction admissions means the runtime moved on
            // after Prepare.
            if (!ReferenceEquals(source, current) || previousActive != current.active ||
                previousVersion != current.version ||
                previousMovementVersion != current.movementVersion ||
                !ReferenceEquals(previousClaims, current.claims) ||
                !ReferenceEquals(previousApproaches, current.approachState) ||
                !ReferenceEquals(previousPendingApproaches, current.pendingApproaches) ||
                !Same(previousAlignments, current.alignments) ||
                !Same(previousDirectionAdmissions, current.directionAdmissions))
            {
                throw new InvalidOperationException("route_retirement_preparation_stale");
            }

            // The child turnout plans must still belong to this runtime's children and still match
            // their current state.
            current.ValidateChildPlanSources(manualPlan, poweredPlan);
            current.manual.ValidateHeldRetirement(manualPlan);
            current.powered?.ValidateHeldRetirement(poweredPlan);
            // Recomputes the expected version from the captured values and checks it against the
            // current maximum. It also requires one fully idle claim per definition: Idle phase,
            // empty train id, no allowed occupied block and no deferred release.
            if (nextVersion != (previousActive ? previousVersion + 1 : previousVersion) ||
                nextVersion > current.maximumVersion ||
                nextClaims.Count != current.definitions.Count ||
                current.definitions.Keys.Any(id => !nextClaims.TryGetValue(id, out var claim) ||
                    claim.Phase != SignalRoutePhase.Idle ||
                    claim.TrainId.Length != 0 ||
                    claim.AllowedOccupiedBlock is not null ||
                    claim.DeferredRelease is not null) ||
                !ReferenceEquals(Snapshot.Source, current) ||
                Snapshot.Version != nextVersion ||
                Snapshot.Active ||
                Snapshot.RuntimeEpoch != current.RuntimeEpoch ||
                Snapshot.LayoutId != current.LayoutId ||
                Snapshot.MovementHoldReason != "route_runtime_retired" ||
                !ReferenceEquals(Snapshot.ManualTurnouts, manualPlan.Snapshot) ||
                !ReferenceEquals(Snapshot.PoweredTurnouts, poweredPlan?.Snapshot) ||
                !ReferenceEquals(Snapshot.Approaches, nextApproaches.Snapshot) ||
                Snapshot.Approaches.RouteActive ||
                Snapshot.LockedBlocks.Count != 0)
            {
                throw new InvalidOperationException("route_retirement_preparation_invalid");
            }
        }

        /// <summary>
        /// Performs no checks of its own, so Validate must be called first with the same runtime.
        /// Otherwise stale or invalid state is installed as it stands.
        /// </summary>
        internal void Commit(InterlockingRouteRuntime current)
        {
            current.version = nextVersion;
            current.claims = nextClaims;
            // Schedule occupancy and dark-permissive routes are emptied, because no route remains
            // active after retirement.
            current.nativeScheduleOccupancy.Clear();
            current.darkPermissiveRoutes.Clear();
            current.active = false;
            current.movementHold = "route_runtime_retired";
            current.approachState = nextApproaches;
            current.pendingApproaches = null;
            // Clears the pending retirement, so this plan cannot be found and used again.
            current.pendingHeldRetirement = null;
            // Runs last, after the runtime already shows its retired state.
            current.RetireHeldCompletions();
        }

        /// <summary>
        /// True only when the counts match and every captured key maps to the same instance, so any
        /// added, removed or replaced entry fails. For example, captured A→x against live A→y fails
        /// the reference test, and live A→x, B→z fails the count. A missing key yields null, which
        /// never equals a stored instance.
        /// </summary>
        private static bool Same<T>(
            KeyValuePair<Guid, T>[] previous,
            Dictionary<Guid, T> current) where T : class =>
            previous.Length == current.Count && previous.All(
                pair => ReferenceEquals(current.GetValueOrDefault(pair.Key), pair.Value));
    }

    /// <summary>
    /// A train id and the blocks it occupies on a native schedule. Commit clears every such entry.
    /// </summary>
    private sealed record NativeScheduleOccupancy(string TrainId, FrozenSet<Guid> Blocks);
}
