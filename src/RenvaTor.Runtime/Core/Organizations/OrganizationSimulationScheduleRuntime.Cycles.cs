/*
 * Manages the lifecycle of simulation schedule runs for trains: it checks schedule definitions,
 * tracks progress through cycles and shuttles, retries cycle departures, and gates entry into
 * blocks on member conditions. The internal entry points take the `gate` lock before reading or
 * changing `runs`. Validators return null when a schedule or state is acceptable and a reason
 * string otherwise, while `ValidateCycleHistory` throws instead. Cycle and shuttle progress is
 * flattened into one occurrence number, where lap or trip times `LegCount` plus the leg position
 * gives the occurrence. `PendingGeneration` is shared across these paths, so work started before
 * `Retire` or another bump can detect that it was interrupted.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    /// <summary>
    /// Returns null when the train has no active run. Otherwise it returns the name of the run's
    /// template schedule, or an empty string when the run follows a direct path or its template id
    /// is not in `schedules`.
    /// </summary>
    internal string? RunningScheduleName(Guid trainId)
    {
        lock (gate)
        {
            // If a train has several non-terminal runs, ordering by RunId picks the same one on
            // every call.
            var run = runs.Values.Where(row => !Terminal(row.State.Stage) && row.State.TrainId == trainId)
                .OrderBy(row => row.State.RunId).FirstOrDefault();
            if (run is null) return null;
            // A RunTo template id takes precedence over the run's own ScheduleId.
            var templateId = run.State.RunTo?.TemplateScheduleId ?? run.State.ScheduleId;
            return templateId != ScheduleRunToProtocol.DirectPathScheduleId
                && schedules.TryGetValue(templateId, out var template) ? template.Name : "";
        }
    }

    /// <summary>
    /// A null trainId applies the takeover to every active run and withdraws all gate retries, not
    /// just those for one train.
    /// </summary>
    internal void HumanTakeover(Guid? trainId)
    {
        lock (gate)
        {
            foreach (var run in runs.Values.Where(row => !Terminal(row.State.Stage) &&
                (!trainId.HasValue || row.State.TrainId == trainId.Value)))
                Cancel(run, "taking-over", "simulation_schedule_human_takeover");
            WithdrawGateRetries(trainId);
        }
    }

    /// <summary>
    /// Calling this more than once does nothing after the first call. It refreshes the state of
    /// every run, terminal or not, then freezes the runtime and stops trains. Each still-active run
    /// is then moved to cancelling and its routes are released.
    /// </summary>
    internal void Retire()
    {
        lock (gate)
        {
            if (retired) return;
            // This runs before the retired and paused flags change and before `trains.Stop`, so
            // each recorded state reflects progress up to this point.
            foreach (var run in runs.Values) run.State = ObserveTraversalState(run);
            retired = true;
            paused = true;
            gateRetries.Clear();
            trains.Stop(null);
            EndSuccessions();
            foreach (var run in runs.Values.Where(row => !Terminal(row.State.Stage)))
            {
                // Bumping the generation lets `AdvanceCycleDeparture`, which compares a captured
                // generation with this value, detect that the run was interrupted while it was
                // working.
                run.PendingGeneration++;
                run.ResumeRequired = false;
                run.Plan = null;
                run.State = run.State with { Stage = "cancelling", RemainingDelayMs = 0, Reason = "simulation_session_ended" };
                // Only these four exception types are caught and recorded as a release failure.
                // Any other exception escapes while the lock is held, and later runs in the loop
                // are left unprocessed.
                try { FinishRelease(run); } catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or OverflowException)
                {
                    run.State = run.State with { Reason = "simulation_schedule_release_failed" };
                }
                // `PreserveInterruptedTraversal` falls back to this state when it sees that the
                // generation has changed.
                run.PendingInterruption = run.State;
            }
        }
    }

    /// <summary>
    /// Returns null when the schedule can run, otherwise the first refusal found, checked in this
    /// order: registry-wide, the spontaneous-template rule, schedule-level, operation rules, graph
    /// rules, then leg count. Typed schedules are checked whole. For type "none", any one forward
    /// window that passes is enough.
    /// </summary>
    private string? DefinitionReason(AuthoredScheduleDefinition schedule)
    {
        if (definition.AuthoredSchedules.UnsupportedReason is { } reason) return reason;
        // Only the schedule that `SpontaneousFor` selects is checked further. Every other
        // spontaneousRun schedule is refused.
        if (schedule.Template == "spontaneousRun")
        {
            return NativeAutoTrainTemplate.SpontaneousFor(definition.AuthoredSchedules)?.Id == schedule.Id
                ? NativeScheduleOperationRules.Refusal(definition, schedule.Id)
                : "spontaneous_run_template_not_run";
        }
        if (schedule.UnsupportedReason is { } directReason) return directReason;
        if (NativeScheduleOperationRules.Refusal(definition, schedule.Id) is { } operationReason)
            return operationReason;
        if (schedule.PathGraph) return GraphDefinitionReason(schedule);
        // The schedule must have between 1 and 4096 legs.
        if (schedule.Legs.IsDefaultOrEmpty || schedule.Legs.Length > 4096)
            return "simulation_schedule_path_invalid";
        if (schedule.Type != "none") return RunReason(schedule);

        // Windows are tried in order. For example, if window 1 fails with reason A and window 2
        // passes, the result is null. If every window fails, the result is A. If there are no
        // windows, the result is forward_path_required.
        string? firstReason = null;
        foreach (var window in AuthoredSchedulePathWindow.Forward(schedule))
        {
            var candidateReason = RunReason(window.Slice(schedule));
            if (candidateReason is null) return null;
            firstReason ??= candidateReason;
        }
        return firstReason ?? "simulation_schedule_forward_path_required";
    }

    /// <summary>
    /// Checks one concrete schedule or window slice. Shuttles also need reverse-capable members,
    /// and every schedule needs a connected path that can be run forward.
    /// </summary>
    private string? RunReason(AuthoredScheduleDefinition schedule)
    {
        if (definition.AuthoredSchedules.UnsupportedReason is { } registryReason) return registryReason;
        if (schedule.UnsupportedReason is { } reason) return reason;
        if (NativeScheduleOperationRules.Refusal(definition, schedule.Id) is { } operationReason)
            return operationReason;
        if (schedule.Legs.IsDefaultOrEmpty || schedule.Legs.Length > 4096)
            return "simulation_schedule_path_invalid";
        if (AuthoredScheduleDarkTail.OnlyByHand(definition, schedule))
            return "simulation_schedule_dark_hand_over";
        if (schedule.DirectPath is null && schedule.Type is "cycle" or "shuttle"
            && AuthoredScheduleFoundPath.HasFoundLegs(definition, schedule))
            return "schedule_found_leg_repeat_unsupported";
        // If two members share a MemberId, `ToDictionary` throws an ArgumentException instead of
        // returning a reason.
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        // The reverse check runs only when every leg endpoint resolves to a member. For a shuttle,
        // the last destination must allow a reverse start, the first origin must allow reverse
        // arrival, and every endpoint must allow reverse use.
        if (schedule.Type == "shuttle"
            && schedule.Legs.All(leg => members.ContainsKey(leg.FromMemberId) && members.ContainsKey(leg.ToMemberId))
            && (!members[schedule.Legs[^1].ToMemberId].StartReverse
                || !members[schedule.Legs[0].FromMemberId].DestinationReverse
                || schedule.Legs.Any(leg => !members[leg.FromMemberId].UsageReverse || !members[leg.ToMemberId].UsageReverse)))
            return "simulation_schedule_reverse_path_required";
        if (!members.TryGetValue(schedule.Legs[0].FromMemberId, out var start) || !start.StartForward
            || !members.TryGetValue(schedule.Legs[^1].ToMemberId, out var destination) || !destination.DestinationForward)
            return "simulation_schedule_forward_path_required";
        // Each leg must start at the member where the previous leg ended. For example, A→B then
        // B→C passes, but A→B then C→D fails at index 1.
        for (var index = 0; index < schedule.Legs.Length; index++)
        {
            var leg = schedule.Legs[index];
            if (!members.TryGetValue(leg.FromMemberId, out var from) || !members.TryGetValue(leg.ToMemberId, out var to)
                || !from.UsageForward || !to.UsageForward || index > 0 && schedule.Legs[index - 1].ToMemberId != leg.FromMemberId)
                return "simulation_schedule_forward_path_required";
        }
        return null;
    }

    /// <summary>
    /// Five stages are terminal; runs in these stages are excluded from active-run queries.
    /// </summary>
    private static bool Terminal(string stage) => stage is "completed" or "cancelled"
        or "taken-over" or "failed" or "expired";
    /// <summary>
    /// The nine in-progress stages plus the terminal ones make up every stage name this runtime
    /// accepts.
    /// </summary>
    private static bool KnownStage(string stage) => Terminal(stage) || stage is "starting"
        or "arriving" or "waiting-route" or "moving" or "dwell"
        or "departure-delay" or "completing" or "cancelling" or "taking-over";
    /// <summary>
    /// Keeps at most 240 UTF-16 characters and turns control characters into spaces, so a reason
    /// stays on one line.
    /// </summary>
    private static string Label(string value) => new(value.Take(240).Select(c => char.IsControl(c) ? ' ' : c).ToArray());

    /// <summary>
    /// Shuttle and cycle preflights take the retained occurrence as a long. The traversal preflight
    /// narrows it to int with `checked`, so values beyond int range throw OverflowException. Any
    /// other schedule is preflighted as a plain path built from leg 0.
    /// </summary>
    private NativeSimulationSchedulePathResult PreflightRun(Guid trainId, AuthoredScheduleDefinition schedule,
        NativeSimulationScheduleTraversalState? restored = null, long firstRetained = 0) =>
        schedule.Type == "shuttle"
            ? trains.PreflightScheduleShuttle(trainId, TraversalLegs(schedule), schedule.RepeatCount, restored, firstRetained)
            : schedule.Type == "cycle"
            ? trains.PreflightScheduleCycle(trainId, TraversalLegs(schedule), schedule.RepeatCount, restored, firstRetained)
            : UsesTraversal(schedule)
            ? trains.PreflightScheduleTraversal(trainId, TraversalLegs(schedule), restored, checked((int)firstRetained))
            : trains.PreflightSchedulePath(trainId, Legs(schedule, 0), false);

    /// <summary>
    /// A RepeatCount of N plans N+1 trips or laps and allows N restarts, starting at number 1. For
    /// example, RepeatCount 2 gives 3 laps with 2 restarts left.
    /// </summary>
    private static OrganizationSimulationScheduleRunState WithInitialCycle(OrganizationSimulationScheduleRunState state, AuthoredScheduleDefinition schedule) =>
        schedule.Type == "shuttle"
            ? state with { Shuttle = new(PlannedTrips: schedule.RepeatCount + 1, CompletedTrips: 0, CurrentTrip: 1,
                RemainingRestarts: schedule.RepeatCount, Reversed: false, FirstRetainedOccurrence: 0, RestartCooldownTicks: 0) }
            : schedule.Type == "cycle"
            ? state with { Cycle = new(PlannedLaps: schedule.RepeatCount + 1, CompletedLaps: 0, CurrentLap: 1,
                RemainingRestarts: schedule.RepeatCount, FirstRetainedOccurrence: 0, RestartCooldownTicks: 0) }
            : state;

    /// <summary>
    /// Derives the lap from the objective occurrence. For example, with LegCount 4, occurrence 6
    /// gives lap 2 with 1 lap completed. Occurrence 7 reached on arrival is the last leg of lap 2,
    /// so 2 laps are completed.
    /// </summary>
    private static OrganizationSimulationScheduleCycleState? ObserveCycle(
        OrganizationSimulationScheduleRunState state,
        NativeSimulationScheduleTraversalProgress progress)
    {
        if (state.Cycle is not { } cycle) return null;
        var currentLap = progress.ObjectiveOccurrence / state.LegCount + 1;
        var completed = currentLap - 1;
        if (progress.Arrived && (progress.ObjectiveOccurrence % state.LegCount) == state.LegCount - 1)
            completed = currentLap;
        return cycle with
        {
            CurrentLap = currentLap,
            CompletedLaps = completed,
            RemainingRestarts = checked((int)(cycle.PlannedLaps - currentLap))
        };
    }

    /// <summary>
    /// Shuttle state is read first, then cycle state, then the plain traversal index.
    /// </summary>
    private static long FirstRetained(OrganizationSimulationScheduleRunState state) =>
        (state.Shuttle?.FirstRetainedOccurrence ?? state.Cycle?.FirstRetainedOccurrence) ?? state.Traversal.FirstRetainedLegIndex;

    /// <summary>
    /// For a plain traversal, the occurrence is itself the leg index. For a cycle or shuttle, the
    /// full occurrence is stored in that state and the traversal keeps only the leg within the lap.
    /// For example, with LegCount 4, occurrence 9 gives leg index 1.
    /// </summary>
    private static OrganizationSimulationScheduleRunState RetainFrom(
        OrganizationSimulationScheduleRunState state,
        long occurrence)
    {
        var value = state with { Traversal = state.Traversal with
        {
            FirstRetainedLegIndex = state.Cycle is null && state.Shuttle is null
                ? checked((int)occurrence)
                : checked((int)(occurrence % state.LegCount))
        } };
        return value with
        {
            Cycle = state.Cycle is { } cycle ? cycle with { FirstRetainedOccurrence = occurrence } : null,
            Shuttle = state.Shuttle is { } shuttle ? shuttle with { FirstRetainedOccurrence = occurrence } : null
        };
    }

    private static long RunOccurrence(Run run) => RunOccurrence(run.State);

    /// <summary>
    /// A run in waiting-route whose current trip or lap is already complete points to the start of
    /// the next one, at CurrentTrip × LegCount. A reversed shuttle trip counts legs from the far
    /// end. For example, with LegCount 4, trip 2 reversed at LegIndex 3 gives 4 + 0 = 4.
    /// </summary>
    private static long RunOccurrence(OrganizationSimulationScheduleRunState state) =>
        state.Shuttle is { } shuttle
            ? state.Stage == "waiting-route" && shuttle.CompletedTrips == shuttle.CurrentTrip
                ? shuttle.CurrentTrip * state.LegCount
                : (shuttle.CurrentTrip - 1) * state.LegCount
                    + (shuttle.Reversed ? state.LegCount - 1 - state.LegIndex : state.LegIndex)
            : state.Cycle is { } cycle
                ? state.Stage == "waiting-route" && cycle.CompletedLaps == cycle.CurrentLap
                    ? cycle.CurrentLap * state.LegCount
                    : (cycle.CurrentLap - 1) * state.LegCount + state.LegIndex
                : state.LegIndex;

    /// <summary>
    /// The scan includes both ends. A span wider than 128 is treated as containing the route
    /// without being scanned, and an empty span (through &lt; from) returns false.
    /// </summary>
    private static bool HasRouteOccurrence(NativeSimulationSchedulePathPlan plan, long from, long through, Guid route)
    {
        if (through - from > 128) return true;
        for (var index = from; index <= through; index++)
            if (plan.At(index).Leg.RouteId == route) return true;
        return false;
    }

    /// <summary>
    /// A non-cycle schedule must carry no cycle state. A cycle schedule needs both the run's cycle
    /// state and the movement's cycle geometry, and its planned laps must still equal RepeatCount +
    /// 1.
    /// </summary>
    private string? ValidateCycleSource(
        OrganizationSimulationScheduleRunState state,
        AuthoredScheduleDefinition schedule) => schedule.Type != "cycle"
        ? state.Cycle is null ? null : "simulation_schedule_cycle_history_changed"
        : (state.Cycle, state.Traversal?.Movement.Cycle) switch
        {
            ({ } cycle, not null) when cycle.PlannedLaps == schedule.RepeatCount + 1L => null,
            ({ }, not null) => "simulation_schedule_cycle_history_changed",
            _ => "simulation_schedule_cycle_history_required"
        };

    /// <summary>
    /// Recomputes completed laps, counting the current lap as done only if the objective is on its
    /// last leg and that arrival validates. It also checks that any remaining dwell or departure
    /// delay is no longer than the destination member now allows. `Single` throws unless exactly
    /// one member matches.
    /// </summary>
    private string? ValidateCycleArrivalHistory(OrganizationSimulationScheduleRunState state,
        NativeSimulationSchedulePathPlan plan)
    {
        if (state.Cycle is not { } cycle) return null;
        var movement = state.Traversal.Movement;
        var completed = cycle.CurrentLap - 1;
        if (movement.ObjectiveOccurrence % state.LegCount == state.LegCount - 1
            && trains.ValidateScheduleArrival(state.TrainId, plan, movement.ObjectiveOccurrence) is null)
            completed = cycle.CurrentLap;
        if (completed != cycle.CompletedLaps) return "simulation_schedule_cycle_history_changed";
        var schedule = ScheduleOf(state);
        var member = schedule.Members.Single(member => member.MemberId == schedule.Legs[state.LegIndex].ToMemberId);
        return state.Stage == "dwell" && state.RemainingDelayMs > member.WaitingTimeMs
            || state.Stage == "departure-delay" && state.RemainingDelayMs > member.AdditionalStartDelayMs
            ? "simulation_schedule_cycle_history_changed"
            : null;
    }

    /// <summary>
    /// While a cooldown is set, a call only counts it down. Otherwise the call first retries any
    /// route cleanup still pending, then tries one departure from waiting-route. A failure sets a
    /// cooldown of 10, so the next ten calls only count down.
    /// </summary>
    private void AdvanceCycleDeparture(Run run)
    {
        var cycle = run.State.Cycle!;
        if (cycle.RestartCooldownTicks > 0)
        {
            run.State = run.State with { Cycle = cycle with { RestartCooldownTicks = cycle.RestartCooldownTicks - 1 } };
            return;
        }
        var generation = run.PendingGeneration;
        if (run.PendingRouteCleanupRetention is { } retained)
        {
            var prior = run.State;
            var retainedCleanup = CleanCycleAttempt(run, retained);
            // The cleanup call can coincide with `Retire`, a pause or a generation bump, so the
            // flags are checked again before the result is acted on.
            if (retired || paused || generation != run.PendingGeneration)
            {
                PreserveInterruptedTraversal(run, prior, generation, retained, retainedCleanup);
                return;
            }
            if (retainedCleanup is not null)
            {
                run.State = run.State with { Reason = retainedCleanup, Cycle = cycle with { RestartCooldownTicks = 10 } };
                return;
            }
            run.PendingRouteCleanupRetention = null;
        }
        if (retired || paused || run.PendingGeneration != generation
            || run.State.Stage != "waiting-route") return;
        var waitingState = run.State;
        // Route ids are captured before the attempt so that cleanup releases only routes outside
        // this set, which are those taken by the attempt itself.
        var retainedIds = dispatch.CaptureScheduleRouteIds(waitingState.RunId, waitingState.ScheduleId, waitingState.TrainId);
        var failure = AttemptDeparture(run);
        // If the run was interrupted mid-attempt, motion is paused and the attempt's routes are
        // released before the run's state is restored.
        if (retired || paused || generation != run.PendingGeneration)
        {
            trains.PauseScheduleMotion(waitingState.RunId, waitingState.TrainId);
            var cleanupReason = CleanCycleAttempt(run, retainedIds);
            PreserveInterruptedTraversal(run, waitingState, generation, retainedIds, cleanupReason);
            return;
        }
        if (failure is null)
        {
            run.State = ObserveTraversalState(run);
            run.State = run.State with { Cycle = run.State.Cycle! with { RestartCooldownTicks = 0 } };
            return;
        }
        var cleanup = CleanCycleAttempt(run, retainedIds);
        if (retired || paused || generation != run.PendingGeneration)
        {
            PreserveInterruptedTraversal(run, waitingState, generation, retainedIds, cleanup);
            return;
        }
        // The captured set is kept only when cleanup failed, so the next call retries cleanup
        // before trying to depart again.
        run.PendingRouteCleanupRetention = cleanup is null ? null : retainedIds;
        // The state goes back to the pre-attempt snapshot, and a cleanup failure takes priority
        // over the departure failure as the reported reason.
        run.State = waitingState with { Reason = cleanup ?? failure, Cycle = waitingState.Cycle! with { RestartCooldownTicks = 10 } };
    }

    /// <summary>
    /// With an unchanged generation, the run returns to the pre-attempt state; otherwise it takes
    /// the state recorded by `Retire`, or its current state. A failed cleanup during a plain pause
    /// in an active stage keeps the retention so it can be retried. Any other failed cleanup ends
    /// the traversal through `InterruptedReleaseState`.
    /// </summary>
    private void PreserveInterruptedTraversal(Run run, OrganizationSimulationScheduleRunState prior,
        long generation, ImmutableHashSet<Guid> retained, string? cleanup)
    {
        run.State = generation == run.PendingGeneration ? prior : run.PendingInterruption ?? run.State;
        run.PendingRouteCleanupRetention = null;
        if (cleanup is null) return;
        if (paused && !retired && run.State.Stage is "moving" or "arriving" or "dwell"
            or "departure-delay" or "waiting-route")
        {
            run.PendingRouteCleanupRetention = retained;
            run.State = run.State with { Reason = cleanup };
            return;
        }
        run.ResumeRequired = false;
        run.State = InterruptedReleaseState(run.State, prior, cleanup);
    }

    /// <summary>
    /// Returns null on success or a failure reason. The four listed exception types become a
    /// release failure instead of escaping.
    /// </summary>
    private string? CleanCycleAttempt(Run run, ImmutableHashSet<Guid> retained)
    {
        try
        {
            return dispatch.ReleaseScheduleRoutesExcept(run.State.RunId, run.State.ScheduleId, run.State.TrainId,
                retained, true, false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or OverflowException)
        {
            return "simulation_schedule_release_failed";
        }
    }

    /// <summary>
    /// Checks restored cycle state and throws `InvalidRetry` on any inconsistency. For example,
    /// with PlannedLaps 3 and LegCount 4, total is 12, valid occurrences run from 0 to 11, and
    /// FirstRetainedOccurrence may be 0 to 12.
    /// </summary>
    private static void ValidateCycleHistory(OrganizationSimulationScheduleRunState state, int schema)
    {
        var movement = state.Traversal?.Movement;
        if (state.Cycle is not { } cycle)
        {
            if (movement?.Cycle is not null) throw InvalidRetry();
            return;
        }
        var denominator = cycle.PlannedLaps;
        if (denominator is < 2 or > 2147483648L
            || state.LegCount is < 2 or > 64)
            throw InvalidRetry();
        var total = cycle.PlannedLaps * state.LegCount;
        if (schema < 5 || cycle.CurrentLap < 1 || cycle.CurrentLap > cycle.PlannedLaps
            || cycle.CompletedLaps < cycle.CurrentLap - 1 || cycle.CompletedLaps > cycle.CurrentLap
            || cycle.RemainingRestarts != cycle.PlannedLaps - cycle.CurrentLap
            || cycle.FirstRetainedOccurrence < 0 || cycle.FirstRetainedOccurrence > total
            || cycle.RestartCooldownTicks is < 0 or > 10)
            throw InvalidRetry();
        // The geometry hash must be 64 hex characters. The objective occurrence must be the head
        // occurrence or the one after it, and both must agree with the lap and leg indexes.
        if (movement?.Cycle is not { GeometrySha256.Length: 64 } geometry
            || geometry.GeometrySha256.Any(character => !Uri.IsHexDigit(character))
            || geometry.HeadOccurrence < 0 || geometry.HeadOccurrence >= total
            || geometry.ObjectiveOccurrence < geometry.HeadOccurrence
            || geometry.ObjectiveOccurrence > geometry.HeadOccurrence + 1
            || geometry.ObjectiveOccurrence >= total
            || geometry.ObjectiveOccurrence / state.LegCount + 1 != cycle.CurrentLap
            || geometry.HeadOccurrence % state.LegCount != movement.HeadLegIndex
            || movement.Marker is { } marker && marker.ObjectiveLegIndex != geometry.ObjectiveOccurrence % state.LegCount)
            throw InvalidRetry();
        // The retained leg mirrors the occurrence modulo LegCount, except that a full retention
        // (occurrence equal to total) maps to LegCount. Retention may run ahead of the head only
        // for a terminal, fully retained run, and may lag the head by at most 128.
        if (state.Traversal.FirstRetainedLegIndex != (cycle.FirstRetainedOccurrence == total
                ? state.LegCount : cycle.FirstRetainedOccurrence % state.LegCount)
            || cycle.FirstRetainedOccurrence > geometry.HeadOccurrence
                && !(Terminal(state.Stage) && cycle.FirstRetainedOccurrence == total)
            || geometry.HeadOccurrence - cycle.FirstRetainedOccurrence > 128)
            throw InvalidRetry();
        // A lap can be counted complete only while both the objective and LegIndex are on the last
        // leg.
        if (cycle.CompletedLaps == cycle.CurrentLap
            ? !(geometry.ObjectiveOccurrence % state.LegCount == state.LegCount - 1
                && state.LegIndex == state.LegCount - 1)
            : false) throw InvalidRetry();
        if (state.Stage == "completed"
            && (cycle.CompletedLaps != cycle.PlannedLaps || cycle.RemainingRestarts != 0
                || state.RemainingDelayMs != 0)) throw InvalidRetry();
        if ((state.Stage == "starting" || state.Stage == "expired")
            && (cycle.CurrentLap != 1 || cycle.CompletedLaps != 0)) throw InvalidRetry();
        // A cooldown is allowed only in stages where `AdvanceCycleDeparture` or cancellation can
        // still clear it.
        if (cycle.RestartCooldownTicks > 0 && state.Stage is not ("waiting-route" or "cancelling"
            or "taking-over")) throw InvalidRetry();
    }

    /// <summary>
    /// Runs with RunTo never end at a dark boundary. Path-based runs are looked up by slice key.
    /// Whole-schedule runs qualify when they have no window or their window reaches the schedule's
    /// final leg.
    /// </summary>
    private bool EndsAtDarkBoundary(OrganizationSimulationScheduleRunState state)
    {
        if (state.RunTo is not null) return false;
        if (state.Path is { } path)
            return darkTailSlices.Contains(SliceKey(state.ScheduleId, path.StartMemberId, path.LinkIndexes));
        return darkTailSchedules.Contains(state.ScheduleId)
            ? state.Window is not { } window || window.LastLegIndex == schedules[state.ScheduleId].Legs.Length - 1
            : false;
    }

    /// <summary>
    /// Ids use the "N" format, 32 hex digits without hyphens. For example, link indexes 2 and 5
    /// give a key ending in "/2,5".
    /// </summary>
    private static string SliceKey(Guid scheduleId, Guid startMemberId, IEnumerable<int> linkIndexes) =>
        $"{scheduleId:N}/{startMemberId:N}/{string.Join(",", linkIndexes)}";

    /// <summary>
    /// An undecidable condition, or missing facts, returns the unknown reason at once, even if an
    /// earlier member evaluated false. A false result is remembered while the loop continues. The
    /// result is null when no member of the block has a condition or all of them hold.
    /// </summary>
    private string? EntryRefusal(AuthoredScheduleDefinition schedule, Guid block)
    {
        string? candidate = null;
        foreach (var member in schedule.Members.Where(row => row.BlockId == block))
        {
            var condition = member.EntryCondition;
            if (condition is null) continue;
            var result = conditionFacts is null ? null : condition.Evaluate(conditionFacts);
            if (result is null) return MemberConditionUnknown;
            if (!result.Value) candidate = MemberConditionFalse;
        }
        return candidate;
    }

    internal Guid? ConditionBlock(Guid trainId)
    {
        lock (gate)
        {
            // Unlike `RunningScheduleName`, this takes the first matching run without ordering by
            // RunId.
            var run = runs.Values.FirstOrDefault(row => row.State.TrainId == trainId && !Terminal(row.State.Stage));
            return run is not null
                && (run.State.Reason is MemberConditionFalse or MemberConditionUnknown ||
                    BlockConditionProtocol.IsWaiting(run.State.Reason))
                ? run.ConditionBlock
                : null;
        }
    }

    /// <summary>
    /// `First` throws if the leg's destination member is missing. On refusal, the run waits for a
    /// route with its start retry cleared and remembers the blocking block.
    /// </summary>
    private string? StoppingEntryGate(Run run, AuthoredScheduleDefinition schedule, AuthoredScheduleLeg leg)
    {
        var block = schedule.Members.First(member => member.MemberId == leg.ToMemberId).BlockId;
        var reason = EntryRefusal(schedule, block);
        if (reason is null)
        {
            run.ConditionBlock = null;
            return null;
        }
        run.ConditionBlock = block;
        run.State = run.State with { Stage = "waiting-route", StartRetry = null, Reason = reason };
        return reason;
    }

    private string? TraversalEntryRefusal(Run run, AuthoredScheduleDefinition schedule, long index,
        long permitted)
    {
        // Only occurrences beyond the permitted index and inside the plan are checked; anything
        // else is allowed through.
        if (index <= permitted || run.Plan is null || index >= run.Plan.OccurrenceCount) return null;
        var block = run.Plan.At(index).Leg.DestinationBlockId;
        var reason = EntryRefusal(schedule, block);
        if (reason is not null) run.ConditionBlock = block;
        return reason;
    }

    private long TraversalPermitted(Run run)
    {
        var permit = trains.CaptureScheduleTraversalPermission(run.State.RunId, run.State.TrainId);
        // Returning -1 when there is no permission means every occurrence from 0 onward counts as
        // not yet permitted.
        return permit.HasValue ? permit.Value.PermittedThroughLegIndex : -1;
    }

    /// <summary>
    /// When no member has an entry condition, the probe is returned unchanged. Otherwise, a leg
    /// also needs a known destination member whose block is not refused. If member ids repeat, the
    /// first member's block is used.
    /// </summary>
    private Func<AuthoredScheduleLeg, bool> WithEntryConditions(AuthoredScheduleDefinition schedule,
        Func<AuthoredScheduleLeg, bool> probe)
    {
        if (schedule.Members.All(member => member.EntryCondition is null)) return probe;
        var blocks = schedule.Members.GroupBy(member => member.MemberId)
            .ToImmutableDictionary(group => group.Key, group => group.First().BlockId);
        return leg => probe(leg) && blocks.TryGetValue(leg.ToMemberId, out var block) && EntryRefusal(schedule, block) is null;
    }
}
