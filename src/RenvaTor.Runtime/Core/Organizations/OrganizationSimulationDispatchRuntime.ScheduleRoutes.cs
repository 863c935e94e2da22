/*
 * Holds and extends run-to paths, requests and releases schedule-owned signal routes, and runs
 * shunting automation steps. Every entry point that changes state takes the gate lock, refuses
 * once retired, refreshes occupancy, and on exit publishes movement and captures core state. Route
 * ownership lives in scheduleRoutes, keyed by route id with a run, schedule and train owner.
 * scheduleProtectionHolds marks owned routes whose protection proof was not kept, and
 * directionalPermissions stores the permission taken from a proof's route view. Refusals come back
 * as string codes, and null means success.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using System.Runtime.ExceptionServices;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>
    /// Returns null once the run's path hold covers the required window (and the tried window, when
    /// given) and every held point is in its held position. Otherwise it acquires or extends the
    /// hold and throws the points, returning the first refusal code it meets.
    /// </summary>
    internal string? HoldRunToPath(
        Guid runId,
        Guid trainId,
        RunToPath path,
        RunToLookAhead.Window required,
        RunToLookAhead.Window? tried)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(required);
        lock (gate)
        {
            if (retired) return "simulation_dispatch_retired";
            if (runId == Guid.Empty || trainId == Guid.Empty) return "simulation_schedule_identity_invalid";
            // Holds record the train as its "D"-format string, so ownership checks compare
            // strings.
            var holder = trainId.ToString("D");
            // Fast path: if the hold already covers everything and the turnouts match, it returns
            // without refreshing occupancy or publishing. A held point missing from the turnout
            // capture is compared as the default position.
            if (routes.CapturePathHolds().TryGetValue(runId, out var existing)
                && existing.TrainId == holder
                && Covers(existing, required)) {
                if (tried == null || Covers(existing, tried)) {
                    var current = trains.CaptureTurnouts();
                    if (existing.Points.All(row => current.GetValueOrDefault(row.Key) == row.Value))
                        return null;
                }
            }
            // From here on, every exit runs the finally block, including refusals and exceptions.
            // The fast-path return above does not.
            try {
                RefreshOccupancy(time.GetUtcNow());
                var currentPaths = routes.CapturePathHolds();
                var darkTerritory = definition.Blocks.Where(block => block.IsDarkTerritory)
                    .Select(block => block.BlockId).ToHashSet();
                var ownFootprint = trains.CaptureRunToFootprint(trainId)?.Blocks;
                if (!currentPaths.TryGetValue(runId, out var hold)) {
                    // Because of `??`, the coupling check runs first and the path hold is only
                    // acquired when coupling does not refuse. The kinds that coupling excludes are
                    // passed on to the acquisition, and dirty is set only when both succeed.
                    var refusal = trains.CouplingRouteRefusal(
                        trainId, required.Blocks, out var excludedKinds)
                        ?? routes.AcquirePathHold(
                            epoch, runId, holder, required.Blocks, required.Points,
                            darkTerritory, ownFootprint, dispatched: true,
                            excludedKinds);
                    if (refusal != null) return refusal; dirty = true;
                }
                else {
                    // A hold under this run id that belongs to another train is refused, not
                    // extended.
                    if (hold.TrainId != holder) return "route_path_hold_exists";
                    var refusal = trains.CouplingRouteRefusal(
                        trainId, required.Blocks, out var excludedKinds)
                        ?? routes.ExtendPathHold(
                            epoch, runId, holder, required.Blocks, required.Points,
                            darkTerritory, ownFootprint, excludedKinds);
                    if (refusal != null) return refusal;
                }
                // Extending to the tried window is best effort. Its refusal is ignored, no
                // excluded kinds are passed, and only a success marks dirty.
                if (tried != null) {
                    if (routes.ExtendPathHold(
                        epoch, runId, holder, tried.Blocks, tried.Points,
                        darkTerritory, ownFootprint) == null) dirty = true;
                }
                // The hold is read again so that points added by either extension are thrown.
                var final = routes.CapturePathHolds()[runId];
                var turnouts = trains.CaptureTurnouts();
                // Points are thrown in ordinal order of their key strings, so the order is
                // repeatable. A manual point or a failed throw stops the loop, and points thrown
                // before it stay thrown.
                foreach (var (point, position) in final.Points.OrderBy(row => row.Key.ToString(), StringComparer.Ordinal)) {
                    if (turnouts.GetValueOrDefault(point) == position) continue;
                    if (IsAuthoredManual(point)) return "simulation_manual_report_required";
                    // Movement is published before each throw, so every turnout change follows a
                    // published state.
                    dirty = true; PublishMovement();
                    var set = trains.SetDispatchTurnout(
                        point, position, manual, epoch, virtualOperator, approaching: trainId);
                    if (set != null) return set;
                }
                // Sweep runs only after every held point is in position.
                routes.Sweep(epoch);
                return null;
            }
            finally { PublishMovement(); CaptureCore(); }
        }
    }

    /// <summary>
    /// True when every block of the window is held and every window point is held at the same
    /// position. An empty window is always covered. Example: window {A} with P Normal, hold {A,B}
    /// with P Reverse gives false.
    /// </summary>
    private static bool Covers(InterlockingPathHold hold, RunToLookAhead.Window window) =>
        window.Blocks.All(hold.Blocks.Contains)
        && window.Points.All(row => hold.Points.TryGetValue(row.Item1, out var held)
            && held == row.Item2);

    /// <summary>
    /// A no-op when retired or when there is no hold. It publishes only if the shrink reports a
    /// change and the hold is gone or lost a block or point. Equal counts are treated as unchanged.
    /// </summary>
    internal void ShrinkRunToPath(Guid runId, IReadOnlyCollection<Guid> keepBlocks, IReadOnlyCollection<TurnoutIdentity> keepPoints)
    {
        lock (gate) {
            if (retired || !routes.CapturePathHolds().ContainsKey(runId)) return;
            var before = routes.CapturePathHolds()[runId];
            if (!routes.ShrinkPathHold(epoch, runId, keepBlocks, keepPoints)) return;
            var after = routes.CapturePathHolds().GetValueOrDefault(runId);
            if (after != null && after.Blocks.Count == before.Blocks.Count && after.Points.Count == before.Points.Count) return;
            PublishMovement(); CaptureCore();
        }
    }

    /// <summary>
    /// Returns the held points, or a new empty dictionary when the run has no hold.
    /// </summary>
    internal IReadOnlyDictionary<TurnoutIdentity, TurnoutPosition> RunToPathPoints(Guid runId)
    { lock (gate) return routes.CapturePathHolds().TryGetValue(runId, out var hold) ? hold.Points : new Dictionary<TurnoutIdentity, TurnoutPosition>(); }

    /// <summary>
    /// Refuses a point while any train holds it in a path hold.
    /// </summary>
    private string? PathHeldPoint(TurnoutIdentity point) =>
        routes.PathHoldTrain(point) == null
            ? null
            : "simulation_turnout_path_held";

    /// <summary>
    /// The proof-less overload passes null protection, which skips every proof check in the core.
    /// </summary>
    internal string? RequestScheduleRoute(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        Guid routeId)
        => RequestScheduleRouteCore(runId, scheduleId, trainId, routeId, null);

    /// <summary>
    /// A null proof is refused with the protection code, so a caller meaning to pass a proof never
    /// falls into the proof-less path.
    /// </summary>
    internal string? RequestScheduleRoute(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        Guid routeId,
        NativeSimulationScheduleProtectionProof proof)
        => proof == null
            ? "simulation_schedule_protection_changed"
            : RequestScheduleRouteCore(
                runId, scheduleId, trainId, routeId, proof);

    /// <summary>
    /// Either maintains a claim this owner already has (turning Locked into Active) or clears stale
    /// bookkeeping and requests the route afresh. It returns null only when the claim ends Active.
    /// </summary>
    private string? RequestScheduleRouteCore(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        Guid routeId,
        NativeSimulationScheduleProtectionProof? protection)
    {
        lock (gate) {
            if (retired) return "simulation_dispatch_retired";
            if (runId == Guid.Empty || scheduleId == Guid.Empty
                || trainId == Guid.Empty)
                return "simulation_schedule_identity_invalid";
            if (!plans.ContainsKey(routeId)) return "simulation_route_unknown";
            var owner = new ScheduleRouteOwner(runId, scheduleId, trainId);
            // These ownership and proof checks run before the occupancy refresh and again after
            // it, because refreshing can change the claim and what the proof is validated against.
            var existing = routes.Snapshot().Claims[routeId];
            if (existing.Phase != SignalRoutePhase.Idle
                && scheduleRoutes.GetValueOrDefault(routeId) != owner)
                return "simulation_schedule_route_owned";
            // A proof that requires an existing claim is only good for a non-idle claim already
            // owned by this owner.
            if (protection != null && protection.RequiresExistingClaim
                && (existing.Phase == SignalRoutePhase.Idle
                    || scheduleRoutes.GetValueOrDefault(routeId) != owner))
                return "simulation_schedule_protection_changed";
            if (protection != null && !ScheduleProtectionCurrent(
                protection, runId, trainId, routeId))
                return "simulation_schedule_protection_changed";
            // mutatedTopology lets the finally block adopt a claim made by a fresh request.
            // maintainedProtection is set on every return inside try, so it stays false only when
            // an exception escapes.
            var mutatedTopology = false;
            var maintainedProtection = false;
            // One budget is shared by the rule evaluation and RequestRoute within this call.
            var budget = new NativeRuleEvaluationBudget(1_000_000);
            try {
                RefreshOccupancy(time.GetUtcNow());
                if (protection != null && !ScheduleProtectionCurrent(
                    protection, runId, trainId, routeId))
                {
                    maintainedProtection = true;
                    return "simulation_schedule_protection_changed";
                }
                existing = routes.Snapshot().Claims[routeId];
                if (protection != null && protection.RequiresExistingClaim
                    && (existing.Phase == SignalRoutePhase.Idle
                        || scheduleRoutes.GetValueOrDefault(routeId) != owner)) {
                    maintainedProtection = true;
                    return "simulation_schedule_protection_changed";
                }
                // An existing non-idle claim is maintained, not requested again.
                if (existing.Phase != SignalRoutePhase.Idle) {
                    if (scheduleRoutes.GetValueOrDefault(routeId) != owner) {
                        maintainedProtection = true;
                        return "simulation_schedule_route_owned";
                    }
                    if (existing.Phase is SignalRoutePhase.Locked or SignalRoutePhase.Active) {
                        // Without a proof, a route marked as protection-held cannot be maintained.
                        if (protection == null
                            && scheduleProtectionHolds.ContainsKey(routeId)) {
                            maintainedProtection = true;
                            return "simulation_schedule_protection_changed";
                        }
                        // For a Locked claim, operating rules are evaluated again. A refusal
                        // restricts the route under its current tenure; otherwise the route is
                        // activated.
                        if (existing.Phase == SignalRoutePhase.Locked) {
                            if (existing.TenureId is not { } existingTenure) {
                                maintainedProtection = true;
                                return "route_claim_mismatch";
                            }
                            var protectedRefusal = RouteOperatingRuleRefusal(
                                routeId, trainId, "Schedule", budget,
                                out var protectedRule);
                            if (protectedRefusal != null) {
                                RestrictRoute(routeId, existingTenure,
                                    protectedRefusal, protectedRule);
                                maintainedProtection = true;
                                return protectedRefusal;
                            }
                            var activation = routes.Activate(
                                epoch, routeId, trainId.ToString("D"));
                            if (!activation.Accepted) {
                                maintainedProtection = true;
                                return activation.Reason;
                            }
                            var activated = routes.Snapshot().Claims[routeId];
                            // The reconciled restriction is cleared only when activation left the
                            // claim Active under the same tenure.
                            if (activated is
                                { Phase: SignalRoutePhase.Active,
                                  TenureId: { } activeTenure }
                                && activeTenure == existingTenure)
                                ClearReconciledRouteRestriction(
                                    routeId, existingTenure);
                        }
                        // Maintaining a Locked or Active claim clears the protection-held mark.
                        if (scheduleProtectionHolds.Remove(routeId))
                            dirty = true;
                    }
                    maintainedProtection = true;
                    // Any phase other than Active, such as a claim still Locked after an accepted
                    // activation, reports pending.
                    return routes.Snapshot().Claims[routeId].Phase
                        == SignalRoutePhase.Active
                        ? null
                        : "simulation_schedule_route_pending";
                }
                // The claim is idle here, so old owner and protection entries are dropped before
                // the fresh request.
                scheduleRoutes.Remove(routeId);
                scheduleProtectionHolds.Remove(routeId);
                mutatedTopology = true;
                var refusal = RequestRoute(
                    routeId,
                    trainId,
                    "Schedule",
                    budget,
                    protection,
                    runId);
                existing = routes.Snapshot().Claims[routeId];
                maintainedProtection = true;
                return refusal ?? (existing.Phase == SignalRoutePhase.Active
                    ? null
                    : "simulation_schedule_route_pending");
            }
            finally {
                // Ownership is recorded when the claim is non-idle for this train and either
                // already belongs to this owner or came from this call's fresh request with no
                // owner entry present.
                existing = routes.Snapshot().Claims[routeId];
                if (existing.Phase != SignalRoutePhase.Idle
                    && existing.TrainId == trainId.ToString("D")
                    && (scheduleRoutes.GetValueOrDefault(routeId) == owner
                        || (mutatedTopology && !scheduleRoutes.ContainsKey(routeId)))) {
                    scheduleRoutes[routeId] = owner;
                    // The permission stores the view, owner, the head occurrence divided by the
                    // leg count plus one, the view's geometry hash and the plan. Example:
                    // occurrence 6 over 3 legs gives 3.
                    if (protection?.RouteView is { } protectedView
                        && protection.Turnback == null
                        && maintainedProtection
                        && ScheduleProtectionCurrent(protection, runId, trainId, routeId))
                        directionalPermissions[routeId] = new(
                            protectedView,
                            owner,
                            protection.HeadOccurrence
                                / protection.Plan.Legs.Length + 1L,
                            directionalViews[protectedView].GeometrySha256,
                            protection.Plan);
                    else if (maintainedProtection
                        && protection?.RouteView == null
                        && (protection == null
                            || ScheduleProtectionCurrent(
                                protection, runId, trainId, routeId)))
                        directionalPermissions.Remove(routeId);
                    // A proof that was not maintained (an exception escaped) or is no longer
                    // current marks the route protection-held. This blocks HasActiveScheduleRoute
                    // and proof-less maintenance.
                    if (protection != null
                        && (!maintainedProtection
                            || !ScheduleProtectionCurrent(
                                protection, runId, trainId, routeId)))
                        scheduleProtectionHolds[routeId] = owner;
                }
                // The dispatcher retires if any of manual control, routes or signal holds reports
                // an inactive snapshot.
                if (!manual.Snapshot().Active || !routes.Snapshot().Active
                    || !signals.Holds.Snapshot().Active)
                    Retire();
                PublishMovement();
                CaptureCore();
            }
        }
    }

    /// <summary>
    /// Returns route ids owned by this exact owner whose claims are not idle. Owner entries left on
    /// idle claims are skipped.
    /// </summary>
    internal ImmutableHashSet<Guid> CaptureScheduleRouteIds(
        Guid runId,
        Guid scheduleId,
        Guid trainId)
    {
        lock (gate)
        {
            var owner = new ScheduleRouteOwner(runId, scheduleId, trainId);
            return scheduleRoutes
                .Where(row => row.Value == owner
                    && routes.Snapshot().Claims[row.Key].Phase != SignalRoutePhase.Idle)
                .Select(row => row.Key)
                .ToImmutableHashSet();
        }
    }

    internal string? ReleaseScheduleRoutes(Guid runId, Guid scheduleId, Guid trainId)
        => ReleaseScheduleRoutesExcept(
            runId,
            scheduleId,
            trainId,
            ImmutableHashSet<Guid>.Empty);

    /// <summary>
    /// Releases the owner's routes in sorted id order, skipping those in retained. Each release is
    /// isolated, so one exception does not stop the rest. The first refusal code is returned, and
    /// the first exception is rethrown after publishing.
    /// </summary>
    internal string? ReleaseScheduleRoutesExcept(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        ImmutableHashSet<Guid> retained,
        bool keepBlocks = false,
        bool keepPath = false)
    {
        lock (gate) {
            if (retired) return "simulation_dispatch_retired";
            var owner = new ScheduleRouteOwner(runId, scheduleId, trainId);
            string? first = null;
            Exception? failure = null;
            try {
                RefreshOccupancy(time.GetUtcNow());
                // The ids are copied to an array because releasing removes entries from
                // scheduleRoutes.
                foreach (var routeId in scheduleRoutes
                    .Where(row => row.Value == owner && !retained.Contains(row.Key))
                    .Select(row => row.Key)
                    .Order()
                    .ToArray()) {
                    try {
                        var result = ReleaseOwnedScheduleRoute(routeId, owner);
                        first ??= result;
                    }
                    catch (Exception exception) {
                        failure ??= exception;
                    }
                }
                if (!keepPath) {
                    // With no captured hold, ReleasePathHold is still called but dirty is not set.
                    // A hold owned by another train is left in place.
                    if (!routes.CapturePathHolds().TryGetValue(runId, out var hold)) {
                        routes.ReleasePathHold(runId);
                    }
                    else if (hold.TrainId == trainId.ToString("D")) {
                        routes.ReleasePathHold(runId);
                        dirty = true;
                    }
                }
                if (!keepBlocks) ReleaseScheduleBlocksLocked(runId, trainId);
            }
            finally {
                PublishMovement();
                CaptureCore();
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return first;
        }
    }

    /// <summary>
    /// An idle claim succeeds without a proof and drops this owner's bookkeeping. A live claim
    /// needs ownership and a clearance proof that is still current both before and after the
    /// occupancy refresh.
    /// </summary>
    internal string? ReleaseScheduleRoute(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        Guid routeId,
        NativeSimulationScheduleClearanceProof proof)
    {
        lock (gate) {
            if (retired) return "simulation_dispatch_retired";
            if (runId == Guid.Empty || scheduleId == Guid.Empty
                || trainId == Guid.Empty)
                return "simulation_schedule_identity_invalid";
            if (!plans.ContainsKey(routeId)) return "simulation_route_unknown";
            var owner = new ScheduleRouteOwner(runId, scheduleId, trainId);
            var claim = routes.Snapshot().Claims[routeId];
            if (claim.Phase == SignalRoutePhase.Idle) {
                if (scheduleRoutes.GetValueOrDefault(routeId) == owner)
                {
                    scheduleRoutes.Remove(routeId);
                    scheduleProtectionHolds.Remove(routeId);
                    directionalPermissions.Remove(routeId);
                }
                return null;
            }
            if (scheduleRoutes.GetValueOrDefault(routeId) != owner)
                return "simulation_schedule_route_owned";
            if (!ScheduleClearanceCurrent(
                proof, runId, trainId, routeId))
                return "simulation_schedule_clearance_changed";
            try {
                RefreshOccupancy(time.GetUtcNow());
                if (!ScheduleClearanceCurrent(
                    proof, runId, trainId, routeId))
                    return "simulation_schedule_clearance_changed";
                return ReleaseOwnedScheduleRoute(routeId, owner);
            }
             finally { PublishMovement(); CaptureCore(); }
        }
    }

    /// <summary>
    /// Called with the gate held. Returns pending when the release is accepted but the claim has
    /// not reached Idle yet.
    /// </summary>
    private string? ReleaseOwnedScheduleRoute(
        Guid routeId,
        ScheduleRouteOwner owner)
    {
        if (scheduleRoutes.GetValueOrDefault(routeId) != owner)
            return "simulation_schedule_route_owned";
        try {
            if (routes.Snapshot().Claims[routeId].Phase == SignalRoutePhase.Idle)
                return null;
            dirty = true;
            var result = routes.ReleaseForSchedule(
                epoch,
                routeId,
                owner.TrainId.ToString("D"),
                owner.ScheduleId,
                []);
            return !result.Accepted
                ? result.Reason
                : routes.Snapshot().Claims[routeId].Phase == SignalRoutePhase.Idle
                    ? null
                    : "simulation_schedule_release_pending";
        }
        finally {
            // Bookkeeping is removed only once the claim is idle, so a pending release keeps
            // ownership and a later call can finish it.
            if (scheduleRoutes.GetValueOrDefault(routeId) == owner
                && routes.Snapshot().Claims[routeId].Phase == SignalRoutePhase.Idle) {
                scheduleRoutes.Remove(routeId);
                scheduleProtectionHolds.Remove(routeId);
                directionalPermissions.Remove(routeId);
            }
        }
    }

    /// <summary>
    /// A proof counts only while not retired, in this execution scope, and confirmed by the train
    /// model.
    /// </summary>
    private bool ScheduleProtectionCurrent(
        NativeSimulationScheduleProtectionProof protection,
        Guid run,
        Guid train,
        Guid route)
        => !retired && protection.ExecutionScope == scope
            && trains.ValidateScheduleProtection(
                protection, run, train, route);

    /// <summary>
    /// A missing clearance, or one that cannot release routes, fails here.
    /// </summary>
    private bool ScheduleClearanceCurrent(
        NativeSimulationScheduleClearanceProof? clearance,
        Guid run,
        Guid train,
        Guid route)
        => !retired && clearance != null && clearance.CanReleaseRoute
            && clearance.ExecutionScope == scope
            && trains.ValidateScheduleClearance(
                clearance, run, train, route);

    /// <summary>
    /// The protection mark counts only while the same owner still owns a non-idle claim.
    /// </summary>
    private bool ScheduleProtectionHeld(Guid routeId)
        => scheduleProtectionHolds.TryGetValue(routeId, out var owner)
            && scheduleRoutes.GetValueOrDefault(routeId) == owner
            && routes.Snapshot().Claims[routeId].Phase != SignalRoutePhase.Idle;

    /// <summary>
    /// True for any owned non-idle route of the run, a path hold under the run id, or one under its
    /// schedule block hold id. Path holds are checked whatever train holds them.
    /// </summary>
    internal bool HasScheduleRoutes(Guid runId)
    {
        lock (gate)
        {
            return !retired && (scheduleRoutes.Any(row =>
                        row.Value.RunId == runId
                        && routes.Snapshot().Claims[row.Key].Phase
                            != SignalRoutePhase.Idle)
                    || routes.CapturePathHolds().ContainsKey(runId)
                    || routes.CapturePathHolds().ContainsKey(ScheduleBlockHoldId(runId)));
        }
    }

    /// <summary>
    /// Requires an Active claim for this train and owner, no protection-held mark, and no
    /// restriction on the route.
    /// </summary>
    internal bool HasActiveScheduleRoute(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        Guid routeId)
    {
        lock (gate) {
            return !retired && scheduleRoutes.GetValueOrDefault(routeId)
                == new ScheduleRouteOwner(runId, scheduleId, trainId)
                && routes.Snapshot().Claims.TryGetValue(
                        routeId,
                        out var claim)
                && claim.Phase == SignalRoutePhase.Active
                && claim.TrainId == trainId.ToString("D")
                && !ScheduleProtectionHeld(routeId)
                && RestrictedReason(
                    routes.Snapshot(),
                    routeId) == null;
        }
    }

    /// <summary>
    /// Unlike HasActiveScheduleRoute, any non-idle phase counts, and protection marks and
    /// restrictions are ignored.
    /// </summary>
    internal bool OwnsScheduleRoute(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        Guid routeId)
    {
        lock (gate)
        {
            return !retired && scheduleRoutes.GetValueOrDefault(routeId)
                == new ScheduleRouteOwner(runId, scheduleId, trainId)
                && routes.Snapshot().Claims.TryGetValue(routeId, out var claim)
                && claim.Phase != SignalRoutePhase.Idle
                && claim.TrainId == trainId.ToString("D");
        }
    }

    /// <summary>
    /// A fenced tick returns the fence's failure. A committed step marks dirty and publishes, a
    /// refused step is wrapped as a refusal, and any other status is returned without publishing.
    /// Cancellation, invalid-data and invalid-operation exceptions become refusals; other
    /// exceptions propagate.
    /// </summary>
    internal NativeAutomationRuleActionOutcome ShuntingAutomationStep(
        NativeAutomationRuleAction action,
        SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(context);
        lock (gate) {
            try {
                if (FenceAutomationTick(context) is { } failure)
                    return failure;
                var outcome = ShuntingSteps.IsSeparateTrain(action.ActionType)
                    ? trains.SeparateStep(
                        scope.SessionId, operatorId, action, context.UtcNow)
                    : trains.JoinStep(
                        scope.SessionId, operatorId, action, context.UtcNow);
                if (outcome.Status == "committed") {
                    dirty = true; PublishMovement(); CaptureCore();
                }
                else if (outcome.Status == "refused")
                    return RefusedAutomation(outcome.Reason);
                return outcome;
            }
            catch (OperationCanceledException) {
                return RefusedAutomation(
                    "automation_rule_action_interrupted");
            }
            catch (InvalidDataException error) {
                return RefusedAutomation(error.Message);
            }
            catch (InvalidOperationException error) {
                return RefusedAutomation(error.Message);
            }
        }
    }

    /// <summary>
    /// Delegates directly, without taking the gate.
    /// </summary>
    internal void ForgetShuntingStep(Guid correlation)
        => trains.ForgetStep(correlation);
}
