/*
 * Drives a single schedule run through departure, movement and arrival against the train and
 * dispatch services, and builds the run's observation. A departure checks cadence and block end
 * locks and prepares routes. It then starts or continues the train's traversal only as far as
 * PermittedThroughLeg allows, which asks NeedsProtectionRoute and RouteOccurrence whether each
 * leg's protection routes must still be held. Each mutable Run carries its state record, plan and
 * a PendingGeneration counter. Methods capture the generation before calling out and treat a
 * changed generation, or the retired or paused flags, as an interruption, then rebuild state
 * through the scope structs and InterruptedReleaseState.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    private static long RouteOccurrence(NativeSimulationSchedulePathPlan plan, Guid routeId, long upTo)
    {
        // Scans backward from upTo, inclusive, down to MaximumQueuedStarts * 2 indices earlier,
        // floored at zero; with a span of 4 and upTo 10 it checks 10 down to 6, so the latest
        // matching leg wins and -1 means no match within that span.
        for (var index = upTo; index >= Math.Max(0L, upTo - OrganizationSimulationScheduleRuntime.MaximumQueuedStarts * 2L); index--)
        {
            if (plan.At(index).Leg.RouteId == routeId) return index;
        }
        return -1L;
    }

    /// <summary>
    /// A protection route must still be held when the leg at legIndex runs on it itself, when no
    /// earlier leg within the RouteOccurrence span used it, or when the train reports no clearance,
    /// or one that cannot release the route, at that earlier occurrence.
    /// </summary>
    private bool NeedsProtectionRoute(Run run, long legIndex, Guid routeId)
    {
        if (run.Plan!.At(legIndex).Leg.RouteId == routeId) return true;
        var occurrence = RouteOccurrence(run.Plan!, routeId, legIndex);
        if (occurrence < 0) return true;
        var clearance = trains.CaptureScheduleClearance(run.State.RunId, run.State.TrainId, run.Plan!, occurrence);
        return clearance is null or { CanReleaseRoute: false };
    }

    /// <summary>
    /// Returns the last occurrence the train may be sent to, walking forward from fromLeg or the
    /// traversal's head occurrence; a result of start - 1 means not even the first leg is allowed.
    /// </summary>
    private long PermittedThroughLeg(Run run, long? fromLeg = null)
    {
        var state = run.State;
        var start = fromLeg ?? state.Traversal!.Movement.HeadOccurrence;
        var permitted = start - 1;
        var protectedEnd = ForwardWindowEnd(run, true);
        var path = ScheduleOf(state);
        var traversalPermitted = TraversalPermitted(run);
        for (var index = start; index < run.Plan!.OccurrenceCount; index++)
        {
            var leg = run.Plan.At(index);
            if (TraversalEntryRefusal(run, path, index, traversalPermitted) != null) break;
            // Past the protected forward window, legs are only added while they stay on the same
            // route as the leg at the window's end.
            if (index > protectedEnd && leg.Leg.RouteId != run.Plan.At(protectedEnd).Leg.RouteId) break;
            // Any protection route that is still needed but not active for this run, schedule and
            // train stops the walk before this leg.
            if (leg.ProtectionRouteIds.Any(route => NeedsProtectionRoute(run, index, route) &&
                !dispatch.HasActiveScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route))) break;
            // Legs beyond the objective that have no route are allowed only if their destination
            // block is among the blocks dispatch captures for this run.
            if (index > state.Traversal!.Movement.ObjectiveOccurrence && leg.Leg.RouteId == null &&
                !dispatch.CaptureScheduleBlocks(state.RunId).Contains(leg.Leg.DestinationBlockId)) break;
            permitted = index;
            // A stop at or beyond the objective ends the walk with that leg included; if legs 5
            // and 6 pass and 6 stops, 6 is returned even when 7 would pass.
            if (leg.Leg.StopAtDestination && index >= state.Traversal.Movement.ObjectiveOccurrence) break;
        }
        return permitted;
    }

    /// <summary>
    /// Returns a refusal reason, or null both when the train moves and when the run is parked in
    /// waiting-route, so a wait shows only in the state's Stage and Reason.
    /// </summary>
    private string DepartTraversal(Run run)
    {
        run.State = ObserveTraversalState(run);
        var state = run.State;
        // Captured before any call out, so a change during PrepareTraversalRoutes marks the
        // departure as interrupted.
        var generation = run.PendingGeneration;
        if (run.Plan is not null)
        {
            var cadenceRefusal = TraversalEntryRefusal(run, ScheduleOf(state), RunOccurrence(run), TraversalPermitted(run));
            if (cadenceRefusal is not null)
            {
                run.State = run.State with { Stage = "waiting-route", StartRetry = null, Reason = cadenceRefusal };
                return null!;
            }
        }
        // Reset on every attempt that passes the cadence check, before the end lock check and
        // route preparation run.
        run.ConditionBlock = null;
        if (run.Plan is not null)
        {
            var leg = run.Plan.At(RunOccurrence(run));
            if (leg is not null)
            {
                // Each span is passed with its edge and whether it runs toward larger millimetre
                // positions, so the end lock layout can derive the travel slots from the leg's
                // start block.
                var endLockReason = dispatch.BlockEndLockRefusal(BlockEndLockLayout.For(definition).TravelSlots(leg.StartBlockId,
                    leg.Spans.Select(span => (span.EdgeId, span.ToMm > span.FromMm))));
                if (endLockReason is not null)
                {
                    run.State = run.State with { Stage = "waiting-route", StartRetry = null, Reason = endLockReason };
                    return null!;
                }
            }
        }
        var reason = PrepareTraversalRoutes(run, out var conditionReason, true);
        // Tested before the route reason, so an interruption takes precedence over a route
        // failure.
        if (retired || paused || generation != run.PendingGeneration) return "simulation_schedule_start_interrupted";
        if (reason is not null) { run.State = run.State with { Reason = reason }; return reason; }

        var permitted = PermittedThroughLeg(run);
        var traversal = trains.CaptureScheduleTraversal(state.RunId, state.TrainId);
        // A traversal is started only when the train has none; an existing one is kept and may be
        // continued below.
        if (traversal is null)
        {
            reason = trains.StartScheduleTraversal(state.RunId, state.TrainId, run.Plan!, state.SpeedStep, permitted);
            if (reason is not null) { run.State = run.State with { Reason = reason }; return reason; }
            traversal = trains.CaptureScheduleTraversal(state.RunId, state.TrainId);
        }
        // An arrived traversal whose objective lies behind the run's occurrence is extended from
        // the next occurrence, but only once that leg's needed protection routes are active;
        // otherwise the stage is left as is and the condition reason, or a pending-route reason,
        // is reported.
        if (traversal is { Arrived: true } && RunOccurrence(run) > traversal.ObjectiveOccurrence)
        {
            var nextOccurrence = traversal.ObjectiveOccurrence + 1;
            if (run.Plan!.At(nextOccurrence).ProtectionRouteIds.Any(route => NeedsProtectionRoute(run, nextOccurrence, route) &&
                !dispatch.HasActiveScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route)))
            {
                run.State = run.State with { Reason = conditionReason ?? "simulation_schedule_route_pending" };
                return conditionReason ?? "simulation_schedule_route_pending";
            }
            permitted = PermittedThroughLeg(run, nextOccurrence);
            reason = trains.ContinueScheduleTraversal(state.RunId, state.TrainId, permitted);
        }
        if (reason is not null) { run.State = run.State with { Reason = reason }; return reason; }

        // Observed again after switching to moving, so the state reflects the traversal just
        // started or continued.
        run.State = run.State with { Stage = "moving", RemainingDelayMs = 0, Reason = conditionReason };
        run.State = ObserveTraversalState(run);
        return null!;
    }

    private void ArriveTraversal(Run run)
    {
        run.State = ObserveTraversalState(run);
        var state = run.State;
        var generation = run.PendingGeneration;
        // Only the final leg, index 0 for a reversed shuttle and LegCount - 1 otherwise, with no
        // restarts left on a cycle or shuttle, completes the run; anything else dwells for the
        // arrival member's waiting time.
        if (!(state.LegIndex == ((state.Shuttle?.Reversed ?? false)
                ? 0 : state.LegCount - 1)
            && (state.Cycle is null or { RemainingRestarts: <= 0 })
            && (state.Shuttle is null or { RemainingRestarts: <= 0 })))
        {
            run.State = state with
            { Stage = "dwell", RemainingDelayMs = ArrivalMember(run).WaitingTimeMs, Reason = null };
            return;
        }

        var releaseReason = dispatch.ReleaseScheduleRoutes(state.RunId, state.ScheduleId, state.TrainId);
        // When routes were released across an interruption, an unchanged generation keeps the
        // state seen on entry, while a new generation takes the pending interruption or else the
        // current state.
        if (retired || paused || generation != run.PendingGeneration)
        {
            run.State = generation == run.PendingGeneration ? state : run.PendingInterruption ?? run.State;
            return;
        }
        // A failed release leaves the stage unchanged and only records the release reason.
        if (releaseReason is not null) { run.State = state with { Reason = releaseReason }; return; }
        trains.CancelScheduleMotion(state.RunId, state.TrainId);
        // The retained indices are set to the leg count and the plan's occurrence count, one past
        // the last valid index.
        run.State = state with
        {
            Stage = "completed", RemainingDelayMs = 0,
            Reason = EndsAtDarkBoundary(state) ? "simulation_schedule_dark_hand_over" : null,
            Traversal = state.Traversal! with { FirstRetainedLegIndex = state.LegCount },
            Cycle = state.Cycle is null ? null : state.Cycle with { FirstRetainedOccurrence = run.Plan!.OccurrenceCount },
            Shuttle = state.Shuttle is null ? null : state.Shuttle with { FirstRetainedOccurrence = run.Plan!.OccurrenceCount }
        };
    }

    /// <summary>
    /// Builds the cleanup state for an interruption that still had routes to release: a take-over
    /// continues as taking-over, anything else becomes cancelling, and the retained indices come
    /// from prior wherever both states hold that traversal, cycle or shuttle.
    /// </summary>
    private static OrganizationSimulationScheduleRunState InterruptedReleaseState(OrganizationSimulationScheduleRunState interrupted,
        OrganizationSimulationScheduleRunState prior, string cleanup) => interrupted with
        {
            Stage = interrupted.Stage is "taken-over" or "taking-over" ? "taking-over" : "cancelling",
            RemainingDelayMs = 0, Reason = cleanup,
            Traversal = interrupted.Traversal is { } onRoute && prior.Traversal is { } retainedRoute
                ? onRoute with { FirstRetainedLegIndex = retainedRoute.FirstRetainedLegIndex } : interrupted.Traversal,
            Cycle = interrupted.Cycle is { } perpetual && prior.Cycle is { } retained
                ? perpetual with { FirstRetainedOccurrence = retained.FirstRetainedOccurrence } : interrupted.Cycle,
            Shuttle = interrupted.Shuttle is { } moving && prior.Shuttle is { } retainedMoving
                ? moving with { FirstRetainedOccurrence = retainedMoving.FirstRetainedOccurrence } : interrupted.Shuttle
        };

    /// <summary>
    /// Stage and reason report recovery while ResumeRequired is set; the remaining distance is
    /// hidden while starting or expired and otherwise prefers the live traversal over the
    /// objective.
    /// </summary>
    private SimulationScheduleRunObservation ObserveRun(Run run)
    {
        var state = ObserveTraversalState(run);
        // A run-to state is presented under its template schedule id rather than its own.
        var presentedScheduleId = state.RunTo?.TemplateScheduleId ?? state.ScheduleId;
        var objective = trains.CaptureScheduleObjective(state.RunId, state.TrainId);
        var travel = state.Traversal is null ? null : trains.CaptureScheduleTraversal(state.RunId, state.TrainId);
        var stage = run.ResumeRequired ? "recovery" : state.Stage;
        return new(state.RunId, presentedScheduleId, state.TrainId, stage, state.LegIndex, state.LegCount,
            state.RemainingDelayMs,
            state.Stage is "starting" or "expired" ? null : travel?.RemainingDistanceMm ?? objective?.RemainingDistanceMm,
            run.ResumeRequired ? "simulation_schedule_resume_required" : state.Reason)
        {
            DestinationBlockId = RunToDestination(state), StopsAtBlockId = RunToStop(state),
            StartRetry = state.StartRetry is null ? null : new(state.StartRetry.WindowMs,
                state.StartRetry.RemainingWindowMs, state.StartRetry.Attempts, state.StartRetry.RemainingRetryTicks,
                state.StartRetry.LastRefusal),
            Cycle = state.Cycle is null ? null : new(state.Cycle.PlannedLaps, state.Cycle.CompletedLaps,
                state.Cycle.CurrentLap, state.Cycle.RemainingRestarts),
            Shuttle = state.Shuttle is null ? null : new(state.Shuttle.PlannedTrips, state.Shuttle.CompletedTrips,
                state.Shuttle.CurrentTrip, state.Shuttle.RemainingRestarts, state.Shuttle.Reversed),
            Successor = ObserveSuccessor(state.Successor), BrakeReached = travel?.BrakeReached ?? false
        };
    }

    private sealed record StartCandidate(AuthoredSchedulePathWindow Window, AuthoredScheduleDefinition Path,
        AuthoredScheduleGraphPath GraphPath);
    private sealed record StartChoice(Guid TrainId, AuthoredSchedulePathWindow Window,
        AuthoredScheduleDefinition Path, NativeSimulationSchedulePathPlan Plan)
    {
        internal AuthoredScheduleGraphPath GraphPath { get; init; } = null!;
        internal NativeSchedulePolicyResolution Policy { get; init; } = null!;
    }
    /// <summary>
    /// Mutable holder for one run; State is replaced with record copies rather than changed in
    /// place, and PendingGeneration is compared against the value each long step captured.
    /// </summary>
    private sealed class Run(OrganizationSimulationScheduleRunState state)
    {
        internal OrganizationSimulationScheduleRunState State { get; set; } = state;
        internal NativeSimulationSchedulePathPlan? Plan { get; set; }
        internal int PlanOffset { get; set; }
        internal ImmutableHashSet<Guid>? PendingRouteCleanupRetention { get; set; }
        internal bool ResumeRequired { get; set; }
        internal object? PendingControlGeneration { get; set; }
        internal long PendingGeneration { get; set; }
        internal OrganizationSimulationScheduleRunState? PendingInterruption { get; set; }
        internal bool ChainNoted { get; set; }
        internal ImmutableArray<Guid> BlockedBranches { get; set; } = [];
        internal bool PlannedBranchRefused { get; set; }
        internal long? RefusedOccurrence { get; set; }
        internal Guid? ConditionBlock { get; set; }
    }

    /// <summary>The run a pause works on.</summary>
    private struct PauseRunScope
    {
        public Run run;
    }

    /// <summary>What a pause saw when it began: the generation, the prior state and the routes kept.</summary>
    private struct PauseStateScope
    {
        public long generation;
        public OrganizationSimulationScheduleRunState prior;
        public ImmutableHashSet<Guid> keep;
    }

    /// <summary>The run a departure works on, the generation it began under and the state it left.</summary>
    private struct DepartureScope
    {
        public Run run;
        public long generation;
        public OrganizationSimulationScheduleRunState state;
    }

    /// <summary>
    /// Same interruption test as the departure methods, using the generation the pause captured.
    /// </summary>
    private bool PauseInterrupted(ref OrganizationSimulationScheduleRuntime.PauseRunScope scope, ref OrganizationSimulationScheduleRuntime.PauseStateScope frame) => retired || paused || frame.generation != scope.run.PendingGeneration;

    /// <summary>
    /// Motion is paused before the interrupted traversal is preserved with the prior state,
    /// generation and kept routes.
    /// </summary>
    private void PauseAndPreserve(string cleanup, ref OrganizationSimulationScheduleRuntime.PauseRunScope scope, ref OrganizationSimulationScheduleRuntime.PauseStateScope frame)
    {
        trains.PauseScheduleMotion(frame.prior.RunId, frame.prior.TrainId);
        PreserveInterruptedTraversal(scope.run, frame.prior, frame.generation, frame.keep, cleanup);
    }

    /// <summary>
    /// Releases what the failed departure held; without a cleanup reason the plan is dropped, the
    /// prior state restored and a resume required, while a cleanup reason moves the run to
    /// cancelling and raises the revision. The caller's reason is returned unless an interruption
    /// intervenes.
    /// </summary>
    private string FailDeparture(string reason, ref OrganizationSimulationScheduleRuntime.DepartureScope scope)
    {
        var cleanup = ReleaseFailedDeparture(scope.run);
        if (DepartureInterrupted(ref scope)) return InterruptDeparture(cleanup, ref scope);
        scope.run.Plan = null;
        scope.run.ResumeRequired = cleanup is null;
        scope.run.State = cleanup is null ? scope.state : scope.state with
        { Stage = "cancelling", RemainingDelayMs = 0, Reason = cleanup };
        if (cleanup is not null) ++revision;
        return reason;
    }

    private bool DepartureInterrupted(ref OrganizationSimulationScheduleRuntime.DepartureScope scope) => retired || paused || scope.generation != scope.run.PendingGeneration;

    private string InterruptDeparture(string cleanup, ref OrganizationSimulationScheduleRuntime.DepartureScope scope)
    {
        // An unchanged generation means the run was retired or paused, so the departure's own
        // state is restored; otherwise the pending interruption, or the current state, is taken.
        var state = scope.generation == scope.run.PendingGeneration ? scope.state : scope.run.PendingInterruption ?? scope.run.State;
        scope.run.Plan = null; scope.run.State = state;
        // A resume is required only for a non-terminal run that is not already cancelling, taking
        // over or completing.
        scope.run.ResumeRequired = !Terminal(state.Stage)
            && state.Stage is not ("cancelling" or "taking-over" or "completing");
        if (cleanup is not null)
        {
            // A cleanup reason overrides that: no resume, and the run takes the release state
            // built from the chosen state and the departure's prior state.
            scope.run.ResumeRequired = false; scope.run.State = InterruptedReleaseState(state, scope.state, cleanup);
        }
        return "simulation_schedule_start_interrupted";
    }
}
