/*
 * Drives run-to movements, shuttle turnbacks and schedule starts for simulation runs. For run-to
 * movements, a window is derived from the train's footprint on its path, and dispatch is asked to
 * hold the path ahead inside that window and to release what lies behind it. After an
 * interruption, a resumed run-to is re-planned from the train's current block. Shuttle trip
 * counters are derived from traversal progress and cross-checked against persisted history before
 * a retry. The next trip is armed through a prepare/commit turnback admission with dispatch, and
 * any route lease the attempt owned is cleaned up on failure. Starts pass a start gate, then train
 * choice and launch, and may be queued instead.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    /// <summary>
    /// Returns the protection and reservation windows for the train's current position on the path.
    /// Path segments are cached per run and rebuilt when the cache is missing or its length no
    /// longer matches the path's block count. The second index is the furthest footprint block on
    /// the path, never behind the head. For example, head at index 3 with a footprint reaching
    /// index 5 gives At(path, segments, 3, 5).
    /// </summary>
    private (RunToLookAhead.Window Protection, RunToLookAhead.Window Reservation) DirectWindow(
        Run run,
        RunToPath path)
    {
        // A cached entry whose length differs from the path's block count belongs to an older
        // path, so it is replaced.
        if (!directSegments.TryGetValue(run.State.RunId, out var segments) || segments.Length != path.Blocks.Length)
            directSegments[run.State.RunId] = segments =
                RunToLookAhead.Segments(path, definition.Edges);
        var footprint = trains.CaptureRunToFootprint(run.State.TrainId);
        // With no captured footprint, the window is anchored at the path start.
        if (footprint is null) return RunToLookAhead.At(path, segments, 0);
        var head = path.Blocks.IndexOf(footprint.HeadBlockId);
        // IndexOf yields -1 for footprint blocks off the path. DefaultIfEmpty keeps Max from
        // throwing on an empty footprint, and the later clamps turn -1 into 0.
        var tail = footprint.Blocks.Select(block => path.Blocks.IndexOf(block)).DefaultIfEmpty(-1).Max();
        return RunToLookAhead.At(path, segments, Math.Max(0, head), Math.Max(0, Math.Max(head, tail)));
    }

    /// <summary>
    /// Asks dispatch to hold the path inside the current window and mirrors any blocker ahead into
    /// the run's reason.
    /// </summary>
    private void ExtendDirect(Run run, RunToPath path)
    {
        var (protection, reservation) = DirectWindow(run, path);
        var blocked = dispatch.HoldRunToPath(
            run.State.RunId,
            run.State.TrainId,
            path,
            protection,
            reservation);
        // A reason is set only when dispatch returns a blocker and BlockedAhead confirms that the
        // blocker lies ahead.
        var reason = blocked is not null && BlockedAhead(blocked) ? WaitingReason(run, blocked) : null;
        if (run.State.Reason == reason) return;
        // A new reason always overwrites the old one. Clearing to null only replaces the
        // blocked-ahead reason or a block-condition waiting reason, so unrelated reasons set
        // elsewhere survive.
        if (reason is not null || run.State.Reason == "simulation_schedule_run_to_blocked_ahead"
            || BlockConditionProtocol.IsWaiting(run.State.Reason))
            run.State = run.State with { Reason = reason };
    }

    /// <summary>
    /// Gives dispatch the reduced hold: the footprint plus the path from the head onward. If the
    /// head is not on the path, the whole path is kept. Turnouts are kept only when their node is
    /// an endpoint of an edge still ahead.
    /// </summary>
    private void ShrinkDirect(Run run, RunToPath path)
    {
        var footprint = trains.CaptureRunToFootprint(run.State.TrainId);
        // Without a footprint nothing is shrunk, because there is no safe point to cut behind.
        if (footprint is null) return;
        var idx = path.Blocks.IndexOf(footprint.HeadBlockId);
        var blocks = footprint.Blocks.Union(idx >= 0
            ? path.Blocks.Skip(idx)
            : path.Blocks);
        var ei = path.Edges.IndexOf(footprint.HeadEdgeId);
        // Edges are trimmed the same way as blocks, using the head edge's position in the path's
        // edge list.
        var ahead = ei < 0 ? footprint.Edges.Union(path.Edges) : footprint.Edges.Union(path.Edges.Skip(ei));
        var keepPoints = definition.Edges
            .Where(edge => ahead.Contains(edge.Id))
            .SelectMany(edge => new[] { edge.SourceNodeId, edge.TargetNodeId })
            .ToHashSet();
        dispatch.ShrinkRunToPath(
            run.State.RunId,
            [.. blocks],
            [.. path.Turnouts.Select(row => row.Identity).Where(point => keepPoints.Contains(point.NodeId))]);
    }

    /// <summary>
    /// Rebuilds a remembered run-to after an interruption. Returns a refusal string, or null once
    /// the run is settled or has departed.
    /// </summary>
    private string? ResumeDirect(Run run)
    {
        var state = run.State;
        // Runs already winding down only finish releasing their holds and are not re-planned.
        if (state.Stage is "completing" or "cancelling" or "taking-over")
        {
            run.ResumeRequired = false;
            FinishRelease(run);
            return null;
        }

        // Direct runs are expected to carry RunTo state here; the null-forgiving operator relies
        // on that.
        OrganizationSimulationScheduleRunToState remembered = state.RunTo!;
        if (remembered.TemplateScheduleId is not null && DirectTemplate(state) is null)
            return "spontaneous_run_template_not_run";

        if (PolicyOf(state) is { } held && PolicyRefusal(held) is { } recovery)
            return recovery;

        var level = trains.CaptureStartRetryPlacement(state.TrainId);
        // An empty block id counts as unplaced, the same as having no placement at all.
        if (level?.CurrentBlockId is not { } headBlock || headBlock == Guid.Empty)
            return "simulation_schedule_run_to_train_not_placed";
        // The train is already at the end block with an authored stop point, and reaching that
        // stop cannot be confirmed, so the run is cancelled rather than completed.
        if (headBlock == remembered.EndBlockId && remembered.StopPoint is not null
            && !remembered.ReversesAtEnd)
        {
            run.ResumeRequired = false;
            run.State = state with
            {
                Stage = "cancelling",
                RemainingDelayMs = 0,
                Reason = "simulation_schedule_run_to_stop_point_recovery_unconfirmed"
            };
            return null;
        }

        // At the end block without a stop point, a reversing run goes back to waiting for a route,
        // and any other run completes.
        if (headBlock == remembered.EndBlockId)
        {
            run.ResumeRequired = false;
            run.State = state with
            {
                Stage = remembered.ReversesAtEnd ? "waiting-route" : "completed",
                RemainingDelayMs = 0,
                Reason = remembered.ReversesAtEnd ? "simulation_schedule_run_to_reversing" : null
            };
            return null;
        }

        // A fresh path is searched from the train's present placement to the remembered end block.
        var discovery = FindDirect(level, remembered.EndBlockId);
        if (discovery.Path is not { } path)
            return Refusal(discovery.Refusal, null);
        // The new path keeps the originally requested destination, which may differ from the end
        // block.
        path = path with { RequestedDestinationBlockId = remembered.DestinationBlockId };
        var schedule = DirectSchedule(path, remembered.StopPoint);
        var plan = PreflightRun(state.TrainId, schedule, null, 0);
        if (!plan.Success) return plan.Reason;

        // Storing the new schedule and dropping cached segments forces DirectWindow to rebuild
        // segments for this path.
        directPaths[state.RunId] = schedule;
        directSegments.Remove(state.RunId);
        run.Plan = plan.Plan!;
        run.PlanOffset = 0;
        // StartBlockId moves to the new path's start, so later resumes plan from where this
        // attempt actually began.
        run.State = state with
        {
            Stage = "waiting-route",
            LegIndex = 0,
            RemainingDelayMs = 0,
            Reason = null,
            RunTo = remembered with { StartBlockId = path.StartBlockId }
        };
        var attempt = AttemptDeparture(run);
        if (attempt is not null)
        {
            // On a failed departure, releasing the attempt decides the outcome. A clean release
            // restores the prior state and forgets the cached path, segments and policy, leaving
            // ResumeRequired set so resume can be tried again. A release failure cancels the run
            // and bumps the revision.
            var cleanup = ReleaseFailedDeparture(run);
            run.Plan = null;
            if (cleanup is null)
            {
                run.State = state;
                directPaths.Remove(state.RunId);
                directSegments.Remove(state.RunId);
                ForgetPolicy(state.RunId);
            }
            else
            {
                run.ResumeRequired = false;
                run.State = state with { Stage = "cancelling", RemainingDelayMs = 0, Reason = cleanup };
                revision++;
            }

            // The departure refusal is returned in both cases.
            return attempt;
        }

        run.ResumeRequired = false;
        return null;
    }

    /// <summary>
    /// For run-to state the destination is stored directly. For a point-to-point window it is the
    /// block of the last leg's target member, or null when that member is missing.
    /// </summary>
    private Guid? RunToDestination(OrganizationSimulationScheduleRunState state)
    {
        if (state.RunTo is { } direct) return direct.DestinationBlockId;
        if (state.Window is not { PointToPoint: true } || !TryScheduleOf(state, out var schedule)) return null;
        var destination = schedule.Legs[^1].ToMemberId;
        return schedule.Members.FirstOrDefault(member => member.MemberId == destination)?.BlockId;
    }

    /// <summary>
    /// Yields the run-to end block only when it is an intermediate stop, that is, when it differs
    /// from the destination.
    /// </summary>
    private static Guid? RunToStop(OrganizationSimulationScheduleRunState state) =>
        state.RunTo is { } direct ? direct.EndBlockId == direct.DestinationBlockId ? null : direct.EndBlockId : null;

    /// <summary>
    /// Derives trip counters from the objective occurrence. With LegCount 3 and occurrence 4, the
    /// trip is 2 and one trip is complete. An arrival at occurrence 5, the last leg of trip 2,
    /// makes two trips complete. Even trips run reversed. The checked cast throws OverflowException
    /// if the remaining restarts do not fit in an int.
    /// </summary>
    private static OrganizationSimulationScheduleShuttleState? ObserveShuttle(
        OrganizationSimulationScheduleRunState state,
        NativeSimulationScheduleTraversalProgress progress)
    {
        var current = state.Shuttle;
        if (current is null) return null;
        var trip = progress.ObjectiveOccurrence / state.LegCount + 1;
        var completed = trip - 1;
        if (progress.Arrived && progress.ObjectiveOccurrence % state.LegCount == state.LegCount - 1) completed = trip;
        return current with
        {
            CurrentTrip = trip,
            CompletedTrips = completed,
            Reversed = trip % 2 == 0,
            RemainingRestarts = checked((int)(current.PlannedTrips - trip))
        };
    }

    /// <summary>
    /// Checks that persisted shuttle state still matches the authored schedule type and repeat
    /// count. PlannedTrips must equal RepeatCount + 1.
    /// </summary>
    private string? ValidateShuttleSource(
        OrganizationSimulationScheduleRunState state,
        AuthoredScheduleDefinition schedule)
    {
        if (schedule.Type is not "shuttle")
        {
            if (state.Shuttle is not null) return "simulation_schedule_shuttle_history_changed";
            return null;
        }

        var shuttle = state.Shuttle;
        if (shuttle is null || state.Traversal?.Movement.Shuttle is null)
            return "simulation_schedule_shuttle_history_required";
        if (shuttle.PlannedTrips != schedule.RepeatCount + 1)
            return "simulation_schedule_shuttle_history_changed";
        return null;
    }

    /// <summary>
    /// Recomputes completed trips from the recorded arrival. The current trip counts as done only
    /// when the objective is the trip's last leg and the train validates that arrival. Remaining
    /// dwell or start delay may not exceed the authored value at the expected member.
    /// </summary>
    private string? ValidateShuttleArrivalHistory(
        OrganizationSimulationScheduleRunState state,
        NativeSimulationSchedulePathPlan plan)
    {
        var shuttle = state.Shuttle;
        if (shuttle is null) return null;
        // A shuttle run is expected to have traversal state; the null-forgiving operator relies on
        // that.
        var arrival = state.Traversal!.Movement.ObjectiveOccurrence;
        var recordedTrip = shuttle.CurrentTrip - 1;
        if (arrival % state.LegCount == state.LegCount - 1
            && trains.ValidateScheduleArrival(state.TrainId, plan, arrival) is null)
            recordedTrip = shuttle.CurrentTrip;
        if (recordedTrip != shuttle.CompletedTrips)
            return "simulation_schedule_shuttle_history_changed";
        var schedule = ScheduleOf(state);
        var leg = schedule.Legs[state.LegIndex];
        // Reversed trips dwell at the leg's from member. Single throws if no member, or more than
        // one, matches.
        var expected = schedule.Members.Single(member =>
            member.MemberId == (shuttle.Reversed ? leg.FromMemberId : leg.ToMemberId));
        if (state.Stage == "dwell" && state.RemainingDelayMs > expected.WaitingTimeMs
            || state.Stage == "departure-delay"
            && state.RemainingDelayMs > expected.AdditionalStartDelayMs)
            return "simulation_schedule_shuttle_history_changed";
        return null;
    }

    /// <summary>
    /// Keeps a shuttle run waiting at its turnback with the refusal shown, and lets the next
    /// attempt wait out the restart cooldown; a persisted hold also advances the revision.
    /// </summary>
    private void Hold(Run run, string reason, bool persist = true)
    {
        // Ten ticks of cooldown is also the upper bound that ValidateShuttleHistory accepts.
        run.State = run.State with
        {
            Reason = reason,
            Shuttle = run.State.Shuttle is { } shuttle ? shuttle with { RestartCooldownTicks = 10 } : null
        };
        if (persist) revision++;
    }

    /// <summary>
    /// Arms the next shuttle trip. Each call during cooldown only decrements it, so after a Hold
    /// ten calls pass before the next attempt. An attempt that is neither interrupted nor committed
    /// ends in a non-persisted hold after its cleanup.
    /// </summary>
    private void AdvanceShuttleDeparture(Run run, SimulationTickContext context)
    {
        var shuttle = run.State.Shuttle;
        if (shuttle!.RestartCooldownTicks > 0)
        {
            run.State = run.State with
            {
                Shuttle = shuttle with { RestartCooldownTicks = shuttle.RestartCooldownTicks - 1 }
            };
            return;
        }

        // Holds from this path leave the revision unchanged.
        void HoldRefusal(string reason) => Hold(run, reason, persist: false);

        // A Shuttle turnback applies to the next scheduled trip; completed
        // movement history and the traversal that reached this boundary stay.
        var prior = run.State;
        // The pending generation captured here is what InterruptRecoveryOutstanding compares
        // against after each external call.
        var generation = run.PendingGeneration;
        // An interruption is outstanding once the session paused or retired, or the run's
        // generation moved on since this pass began.
        bool InterruptRecoveryOutstanding(Run target, OrganizationSimulationScheduleRunState before) =>
            retired || paused || generation != target.PendingGeneration;
        // The routes this attempt may clean up are the lease left by a previous repeat, if one
        // exists. Otherwise they are the routes held before anything is armed.
        var routeRetention = run.PendingRouteCleanupRetention ?? dispatch.CaptureScheduleRouteIds(
            prior.RunId,
            prior.ScheduleId,
            prior.TrainId);
        var refusal = (string?)null;
        try
        {
            if (run.PendingRouteCleanupRetention is { } owned)
            {
                // The previous repeat's retained geometry belongs to its own
                // trip.  Remove that bounded lease before arming the successor.
                var ownedRefusal = CleanCycleAttempt(run, owned);
                // An interruption during cleanup hands recovery to PreserveInterruptedTraversal,
                // together with the cleanup's outcome.
                if (InterruptRecoveryOutstanding(run, prior))
                {
                    PreserveInterruptedTraversal(run, prior, generation, routeRetention, ownedRefusal);
                    return;
                }

                if (ownedRefusal is not null)
                {
                    HoldRefusal(ownedRefusal);
                    return;
                }
                // The pending lease is cleared only after its cleanup succeeded.
                run.PendingRouteCleanupRetention = null;
            }

            // The turnback is prepared for the trip after the current one.
            var candidate = trains.PrepareScheduleTurnback(
                prior.RunId,
                prior.TrainId,
                run.Plan,
                shuttle.CurrentTrip + 1);
            if (!candidate.Success)
            {
                HoldRefusal(candidate.Reason!);
                return;
            }
            var entryRefusal = TraversalEntryRefusal(run, ScheduleOf(prior), candidate.Candidate!.After.HeadOccurrence, TraversalPermitted(run));
            if (entryRefusal is not null)
            {
                HoldRefusal(entryRefusal);
                return;
            }
            var prepared = dispatch.PrepareScheduleTurnbackAdmission(
                prior.RunId,
                prior.ScheduleId,
                prior.TrainId,
                candidate.Candidate);
            // An interruption after preparing cleans up this attempt's retained routes before the
            // traversal is preserved.
            if (InterruptRecoveryOutstanding(run, prior))
            {
                PreserveInterruptedTraversal(
                    run,
                    prior,
                    generation,
                    routeRetention,
                    CleanCycleAttempt(run, routeRetention));
                return;
            }

            // The prepare refusal is kept so that a failed prepare is reported by the shared
            // cleanup path below.
            refusal = prepared.Reason;
            if (prepared.Success)
            {
                var arrival = candidate.Candidate.After.HeadOccurrence;
                // A next repeat that waits at its own entry row is not a cleared
                // hit: frontier one is its held entry, and a clear second bound
                // may only come from a proven later arrival.
                var prepareArrival = arrival;
                var heldRoutes = dispatch.CaptureScheduleRouteIds(prior.RunId, prior.ScheduleId, prior.TrainId);
                // The scan is bounded by both the plan's end and the look-ahead window. With
                // OccurrenceCount 10, arrival 7 and a window of 4, lastOccurrence is min(9, 11),
                // which is 9.
                var lastOccurrence = Math.Min(run.Plan!.OccurrenceCount - 1, arrival + ScheduleOf(prior).LookAheadWindow);
                for (var candidateOccurrence = arrival; candidateOccurrence <= lastOccurrence; candidateOccurrence++)
                {
                    // The cleared arrival moves forward only while later occurrences pass the
                    // entry check and all their protection routes are already held. It stops at
                    // the first occurrence whose leg stops at its destination, including that
                    // occurrence.
                    if (candidateOccurrence > arrival
                        && TraversalEntryRefusal(run, ScheduleOf(prior), candidateOccurrence, TraversalPermitted(run)) is not null) break;
                    if (run.Plan.At(candidateOccurrence).ProtectionRouteIds.Any(id => !heldRoutes.Contains(id))) break;
                    prepareArrival = candidateOccurrence;
                    if (run.Plan.At(candidateOccurrence).Leg.StopAtDestination) break;
                }

                refusal = dispatch.CommitScheduleTurnbackAdmission(prepared.Admission!, prior.SpeedStep, prepareArrival, context);
                if (refusal is null)
                {
                    // The moving state is first taken from the observed traversal. Then the
                    // authored leg index and a zero cooldown are laid over it.
                    run.State = ObserveTraversalState(run) with
                    {
                        Stage = "moving",
                        RemainingDelayMs = 0,
                        Reason = null
                    };
                    run.State = run.State with
                    {
                        LegIndex = run.Plan.AuthoredLegIndex(candidate.Candidate.After.ObjectiveOccurrence),
                        Shuttle = run.State.Shuttle! with { RestartCooldownTicks = 0 }
                    };
                    return;
                }
            }
        }
        catch (Exception error) when (error is InvalidOperationException
            or IOException or ArgumentException or OverflowException)
        {
            // Clean only the attempt this pass owned.
            refusal = "simulation_schedule_departure_failed";
        }

        // Every unsuccessful path reaches this cleanup of the attempt's retained routes.
        var cleanup = CleanCycleAttempt(run, routeRetention);
        if (InterruptRecoveryOutstanding(run, prior))
        {
            PreserveInterruptedTraversal(run, prior, generation, routeRetention, cleanup);
            return;
        }

        // Preserve whether this sweep armed the lease; an earlier repeat-cycle
        // lease must remain retryable when this failed attempt owned nothing.
        run.PendingRouteCleanupRetention = cleanup is null ? null : routeRetention;
        // The held reason falls back from the cleanup failure, to the admission refusal, to a
        // generic pending-route reason.
        HoldRefusal(cleanup ?? refusal ?? "simulation_schedule_route_pending");
    }

    /// <summary>
    /// Throws InvalidRetry when persisted shuttle history is internally inconsistent. Authored maps
    /// an occurrence to its authored leg, counting backwards on reversed trips. With LegCount 3 and
    /// occurrence 4 on a reversed trip, that gives 3 - 1 - 1, which is 1.
    /// </summary>
    private static void ValidateShuttleHistory(OrganizationSimulationScheduleRunState state, int schema)
    {
        var shuttle = state.Shuttle;
        int Authored(long occurrence) => shuttle.Reversed
            ? state.LegCount - 1 - (int)(occurrence % state.LegCount)
            : (int)(occurrence % state.LegCount);
        if (shuttle is null)
        {
            // Turnback data without shuttle state is inconsistent.
            if (state.Traversal?.Movement.Shuttle is not null) throw InvalidRetry();
            return;
        }
        var movement = state.Traversal?.Movement;
        var turnback = movement?.Shuttle;
        // Shuttle history needs schema 6 or later, turnback data, and no cycle state.
        if (schema < 6 || state.Cycle is not null || movement?.Cycle is not null || turnback is null)
            throw InvalidRetry();
        // Checks bounds and parity. Reversed must match even trips, cooldown must be 0 to 10, and
        // the turnback must agree with the shuttle state. Geometry strings must have length
        // MaximumQueuedStarts and contain only hex digits, ids must be non-empty, and offsets must
        // be finite and non-negative.
        if (state.LegCount is < 1 or > MaximumQueuedStarts || shuttle.PlannedTrips is < 2 or > 2147483648L
            || shuttle.CurrentTrip < 1 || shuttle.CurrentTrip > shuttle.PlannedTrips
            || shuttle.CompletedTrips < shuttle.CurrentTrip - 1 || shuttle.CompletedTrips > shuttle.CurrentTrip
            || shuttle.RemainingRestarts != shuttle.PlannedTrips - shuttle.CurrentTrip
            || shuttle.Reversed != (shuttle.CurrentTrip % 2 == 0)
            || shuttle.RestartCooldownTicks is < 0 or > 10
            || turnback.CurrentTrip != shuttle.CurrentTrip || turnback.Reversed != shuttle.Reversed
            || turnback.GeometrySha256 is not { Length: MaximumQueuedStarts } geometry
            || geometry.Any(character => !Uri.IsHexDigit(character))
            || turnback.EntryEdgeId == Guid.Empty || turnback.EntryBlockId == Guid.Empty
            || !double.IsFinite(turnback.EntryOffsetMm) || turnback.EntryOffsetMm < 0
            || turnback.EntryTravelIndex < 0 || turnback.EntryTravelIndex >= state.LegCount
            || turnback.EntrySpanIndex is < 0 or >= MaximumQueuedStarts)
            throw InvalidRetry();
        // runBase is the current trip's first occurrence. With trip 2 and LegCount 3, the trip
        // spans occurrences 3 to 5.
        var runBase = (shuttle.CurrentTrip - 1) * state.LegCount;
        var entryOccurrence = runBase + turnback.EntryTravelIndex;
        var physical = turnback.HeadOccurrence;
        var objective = turnback.ObjectiveOccurrence;
        // The head must lie inside the current trip, at or after its entry. The objective must be
        // the head or one step past it, still inside the trip. The retained history may reach at
        // most 128 occurrences behind the head. Only a terminal stage may retain from the total
        // occurrence count, and in that case FirstRetainedLegIndex must equal LegCount.
        if (physical < entryOccurrence || physical >= runBase + state.LegCount
            || objective < physical || objective > physical + 1 || objective >= runBase + state.LegCount
            || movement.HeadLegIndex != Authored(physical)
            || movement.Forward != (turnback.InitialForward != turnback.Reversed)
            || movement.Marker is { } marker
            && (marker.ObjectiveLegIndex != Authored(objective)
                || marker.GeometrySha256 is not { Length: MaximumQueuedStarts } markerGeometry
                || markerGeometry.Any(character => !Uri.IsHexDigit(character))
                || marker.TargetBindingId is { } markerTarget && markerTarget == Guid.Empty)
            || shuttle.FirstRetainedOccurrence < 0
            || shuttle.FirstRetainedOccurrence > shuttle.PlannedTrips * state.LegCount
            || shuttle.FirstRetainedOccurrence > physical
            && !(Terminal(state.Stage)
                && shuttle.FirstRetainedOccurrence == shuttle.PlannedTrips * state.LegCount)
            || physical - shuttle.FirstRetainedOccurrence > 128
            || state.Traversal!.FirstRetainedLegIndex != (shuttle.FirstRetainedOccurrence
                == shuttle.PlannedTrips * state.LegCount
                ? state.LegCount
                : shuttle.FirstRetainedOccurrence % state.LegCount)
            || shuttle.CompletedTrips == shuttle.CurrentTrip
            && (objective % state.LegCount != state.LegCount - 1
                || state.LegIndex != (shuttle.Reversed ? 0 : state.LegCount - 1))
            || state.LegIndex != Authored(objective)
            && (state.Stage is not ("waiting-route" or "cancelling" or "cancelled" or "taking-over"
                or "taken-over")
                || state.LegIndex != Authored(objective)
                    + (shuttle.Reversed ? -1 : 1))
            || state.Stage is "completed" && (shuttle.CompletedTrips != shuttle.PlannedTrips
                || shuttle.RemainingRestarts != 0 || state.RemainingDelayMs != 0)
            || state.Stage is "starting" or "expired"
                && (shuttle.CurrentTrip != 1 || shuttle.CompletedTrips != 0)
            || shuttle.RestartCooldownTicks > 0 && state.Stage is not ("waiting-route" or "cancelling" or "taking-over"))
            throw InvalidRetry();
    }

    /// <summary>
    /// The delegate is swapped under the gate lock, and ChooseNamed consults it.
    /// </summary>
    internal void ConfigureTrainOwnership(Func<Guid, bool> owned)
    {
        ArgumentNullException.ThrowIfNull(owned);
        lock (gate)
            externallyOwned = owned;
    }

    /// <summary>
    /// Starts an authored schedule on the named train, or on a chosen one when
    /// <paramref name="trainId"/> is null; queues the start where the schedule
    /// asks for that and no train can take it.
    /// </summary>
    private string? Start(
        Guid scheduleId,
        Guid? trainId,
        int speedStep,
        OrganizationSimulationScheduleGateRetry? retrying = null)
    {
        // Spontaneous-run templates bypass the definition check, gate and queueing below.
        if (!schedules.TryGetValue(scheduleId, out var schedule)) return "simulation_schedule_unknown";
        if (schedule.Template is "spontaneousRun")
            return StartSpontaneous(schedule, trainId, speedStep);
        if (DefinitionReason(schedule) is { } definitionRefusal) return definitionRefusal;
        // Queueing applies only when no train was named and the schedule's NoTrainAvailable
        // setting is "queue".
        var queue = trainId is null && schedule.NoTrainAvailable is "queue";
        if (StartGate(schedule, ScheduleStartDirection.Forward) is { } gate)
        {
            var reason = SimulationReason(gate);
            NoteStartRefusal(schedule, trainId, reason, gate.TcMessage);
            // A first refusal by the gate queues when allowed. Retries, and starts that may not
            // queue, go to RetryGate.
            if (queue && retrying is null) return Enqueue(scheduleId, speedStep);
            return RetryGate(schedule, trainId, speedStep, gate, reason, retrying);
        }

        // A fresh start is refused, or queued, while the same schedule already has a run starting
        // or a gate retry pending.
        if (retrying is null
            && (runs.Values.Any(row => row.State.ScheduleId == scheduleId && row.State.Stage == "starting")
                || gateRetries.Any(row => row.ScheduleId == scheduleId)))
            return queue ? Enqueue(scheduleId, speedStep)
                : "simulation_schedule_start_pending";
        // At 128 tracked runs, further starts are refused.
        if (runs.Count >= 128) return "simulation_schedule_history_capacity";

        var choice = trainId is { } named
            ? ChooseNamed(schedule, named, out var refusal)
            : ChooseAny(schedule, out refusal);
        if (choice is null)
        {
            if (trainId is { } selected) NoteStartRefusal(schedule, selected, refusal);
            // Only the three availability refusals queue, and only on a first attempt. Any other
            // refusal is returned as is.
            return queue && retrying is null
                && refusal is NoTrainAvailable
                    or StartTrainUnavailable
                    or TrainDescriptionMismatch
                ? Enqueue(scheduleId, speedStep) : refusal!;
        }

        return Launch(schedule, choice, speedStep, false, retrying);
    }

    /// <summary>The whole-path refusal of a schedule, if any.</summary>
    internal string? WholePathReason(Guid scheduleId)
    {
        // The lookup and RunReason run under the gate lock.
        lock (gate)
            return schedules.TryGetValue(scheduleId, out var schedule)
                ? RunReason(schedule)
                : "simulation_schedule_unknown";
    }

    /// <summary>
    /// Checks a named train for the schedule and tries its start candidates.
    /// </summary>
    private StartChoice? ChooseNamed(AuthoredScheduleDefinition schedule, Guid trainId, out string? refusal)
    {
        // The checks run in order: drive refusal, ownership by a non-terminal run, external
        // ownership, start block, placement, train description, and then the candidates.
        refusal = null;
        if (trains.DriveRefusal(trainId) is { } basic)
        {
            refusal = basic;
            return null;
        }
        if (runs.Values.Any(row => row.State.TrainId == trainId && !Terminal(row.State.Stage)))
        {
            refusal = "simulation_schedule_train_owned";
            return null;
        }
        // With no ownership delegate configured, the comparison to true treats the train as not
        // externally owned.
        if (externallyOwned?.Invoke(trainId) == true)
        {
            refusal = "simulation_operations_train_owned";
            return null;
        }

        var placed = trains.CaptureStartRetryPlacement(trainId)?.CurrentBlockId;
        // A placed train may only start inside a sanctioned start block.
        if (placed is { } block && !AuthoredSchedulePathGraph.StartsIn(schedule, block))
        {
            refusal = NotInStartBlock;
            return null;
        }
        // An unplaced train is refused where the schedule is a path graph.
        if (placed is null && schedule.PathGraph)
        {
            refusal = "simulation_placement_required";
            return null;
        }
        if (!ScheduleTrainEligibility.Admits(definition, schedule.TrainDescription, trainId, trains.DescriptionSpeedKmh))
        {
            refusal = TrainDescriptionMismatch;
            return null;
        }
        return TryCandidates(schedule, trainId, Candidates(schedule, trainId, placed), ref refusal);
    }

    private ScheduleStartGateVerdict? StartGate(
        AuthoredScheduleDefinition schedule,
        ScheduleStartDirection direction)
    {
        var condition = schedule.StartCondition(NativeScheduleStartRules.StartConditionSlot(direction));
        // The condition stays unevaluated (null) when the schedule has no start condition or no
        // condition facts are available.
        bool? evaluated = condition is not null && conditionFacts is not null
            ? condition.Evaluate(conditionFacts, default)
            : null;
        // Pending counts non-terminal runs plus queued gate retries.
        var pending = runs.Values.Count(row => !Terminal(row.State.Stage)) + gateRetries.Count;
        return NativeScheduleStartRules.Refusal(StartFacts(
            NativeScheduleStartRules.StartConditionFact(
                condition is not null,
                evaluated),
            pending));
    }

    /// <summary>
    /// Only the start condition and the pending count are supplied; every other fact is left at its
    /// default.
    /// </summary>
    private static ScheduleStartFacts StartFacts(
        string? startCondition = null,
        int pending = 0) => new(
            default(bool?),
            default(bool?),
            default(bool?),
            startCondition,
            default(bool?),
            pending,
            default(int?));

    /// <summary>
    /// Gate reasons are prefixed with "simulation_" to match this runtime's other refusals.
    /// </summary>
    private static string SimulationReason(ScheduleStartGateVerdict gate) =>
        "simulation_" + gate.Reason;
}
