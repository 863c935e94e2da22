/*
 * Manages engineer jobs in an operating session: creating them, steering their trains, tracking
 * progress, and handing control back. Create validates a schedule and train and stores a "ready"
 * job. Prepare re-checks a stored job before it drives. Throttle routes each throttle request
 * through hostler, engineer, conductor and yardmaster rules. Execute advances each tick through
 * Observe, which turns captured itinerary progress into departed, passed and arrived events.
 * PrepareProtection sizes each job's protected route window. HumanTakeover, Pause, Retire and
 * Detach release ownership. The partial class shares the job tables, assignment maps, the paused
 * and retired flags, and the revision counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns null on success, otherwise a reason code; the checks run in order, so the first
    /// failure wins. A job id may not repeat across engineer and hostler jobs.
    /// </summary>
    private string Create(SimulationOperationsCommand command)
    {
        // Rejects the command while paused, when the schedule or train id is missing, or when the
        // text fails the state reader's check.
        if (paused || command.ScheduleId is not { } scheduleId || command.TrainId is not { } trainId || !OrganizationOperatingSessionStateReader.Text(command.Text))
        {
            return "simulation_operations_command_invalid";
        }

        if (jobs.ContainsKey(command.JobId) || hostlerJobs.ContainsKey(command.JobId))
        {
            return "simulation_operations_job_exists";
        }

        if (jobs.Count >= 128)
        {
            return "simulation_operations_capacity";
        }

        // A train already driven by one of this session's jobs, or by a schedule run that is still
        // active, cannot be claimed.
        if (OwnsTrain(trainId) || Automatic(trainId))
        {
            return "simulation_operations_train_owned";
        }

        string? itineraryReason = Itinerary(scheduleId, out _, out NativeSimulationScheduleLeg[] legs);
        if (itineraryReason is not null)
        {
            return itineraryReason;
        }

        // The preflight from the train's current position gives the starting traversal state;
        // without a plan carrying that state the job is refused.
        NativeSimulationSchedulePathResult preflight = trains.PreflightScheduleTraversal(trainId, legs);
        if (!preflight.Success || preflight.Plan?.TraversalState is not { } movement)
        {
            return preflight.Reason ?? "simulation_schedule_path_changed";
        }

        OrganizationEngineerJobState state = new(
            command.JobId,
            scheduleId,
            trainId,
            definition.AuthoredSchedules.SourceSha256,
            geometrySha256,
            command.Text!,
            "ready",
            legs.Length,
            movement,
            null,
            0,
            false,
            0,
            [],
            [],
            null);
        // The "ready" event is recorded before the capacity check, so the projected session state
        // includes it. If the check fails, the job is discarded and never added.
        Job job = new(state);
        Event(job, "ready", command.Text, null);
        // Capacity measures the whole session as it would look at the next revision, with the new
        // job appended to the existing jobs.
        if (!Capacity(SessionState(
            revision + 1,
            jobs.Values.Select(static row => row.State).Append(job.State))))
        {
            return "simulation_operations_capacity";
        }

        jobs.Add(state.JobId, job);
        revision++;
        return null;
    }

    /// <summary>
    /// Re-validates a stored job before it drives. The train must not have become automatic, and
    /// the schedule source and geometry hashes must match those captured at creation. The itinerary
    /// must still resolve, and the preflight resumes from the job's saved Movement instead of
    /// starting from scratch. Plan stays null on any failure.
    /// </summary>
    private string? Prepare(Job job, out NativeSimulationSchedulePathPlan? plan)
    {
        plan = null;
        if (Automatic(job.State.TrainId))
        {
            return "simulation_operations_train_owned";
        }

        if (job.State.SourceSha256 != definition.AuthoredSchedules.SourceSha256 || job.State.GeometrySha256 != geometrySha256)
        {
            return "simulation_operations_source_changed";
        }

        string? reason = Itinerary(job.State.ScheduleId, out _, out NativeSimulationScheduleLeg[] legs);
        if (reason is not null)
        {
            return reason;
        }

        NativeSimulationSchedulePathResult preflight = trains.PreflightScheduleTraversal(
            job.State.TrainId,
            legs,
            job.State.Movement);
        if (!preflight.Success)
        {
            return preflight.Reason;
        }

        plan = preflight.Plan;
        return null;
    }

    /// <summary>
    /// Turns an authored schedule into native legs, or returns the first reason it cannot be
    /// driven. Only schedules of type "none" without a path graph, whose whole path is valid,
    /// qualify.
    /// </summary>
    private string? Itinerary(Guid scheduleId, out AuthoredScheduleDefinition? source, out NativeSimulationScheduleLeg[]? legs)
    {
        source = definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == scheduleId);
        legs = null;
        if (source is null)
        {
            return "simulation_schedule_unknown";
        }

        if (source.Type != "none")
        {
            return "simulation_operations_itinerary_unsupported";
        }

        if (source.PathGraph)
        {
            return ItineraryPathGraphUnsupported;
        }

        string? pathReason = schedules.WholePathReason(scheduleId);
        if (pathReason is not null)
        {
            return pathReason;
        }

        // The sum is taken in long so two large int values cannot overflow before the comparison.
        // Any member whose wait plus start delay exceeds int.MaxValue is refused, which keeps the
        // checked sum in Observe from overflowing.
        if (source.Members.Any(member =>
                member.WaitingTimeMs + (long)member.AdditionalStartDelayMs > int.MaxValue))
        {
            return "simulation_operations_delay_unsupported";
        }

        if (source.Legs.Length > 64)
        {
            return "simulation_schedule_path_invalid";
        }

        // ToDictionary throws if two members share a MemberId. Every leg endpoint is looked up by
        // indexer and must name an existing member.
        Dictionary<Guid, AuthoredScheduleMember> members = source.Members.ToDictionary(static row => row.MemberId);
        int legCount = source.Legs.Length;
        // A leg stops at its destination when it is the last leg or its destination member has a
        // waiting time or extra start delay. For example, with three legs where only the member
        // reached by leg 0 waits, legs 0 and 2 stop and leg 1 runs through.
        legs = source.Legs.Select((leg, index) => new NativeSimulationScheduleLeg(
            leg.RouteId,
            members[leg.FromMemberId].BlockId,
            members[leg.ToMemberId].BlockId,
            index == legCount - 1 || members[leg.ToMemberId].WaitingTimeMs > 0 || members[leg.ToMemberId].AdditionalStartDelayMs > 0))
            .ToArray();
        return null;
    }

    /// <summary>
    /// Throttle requests resolve in priority order. First comes a hostler job on the train that is
    /// not handed off, then the train's non-terminal engineer job, then a plain throttle. The plain
    /// throttle applies only when the caller named no job.
    /// </summary>
    internal NativeSimulationTrainResult Throttle(Guid trainId, int step, bool forward, Guid? jobId, long? assignmentGeneration)
    {
        HostlerWork? hostler = hostlerJobs.Values.FirstOrDefault(work => work.State.TrainId == trainId && work.State.Stage != "handed-off");
        if (hostler is not null)
        {
            return HostlerThrottle(hostler, step, forward, jobId, assignmentGeneration);
        }

        Job? job = jobs.Values.FirstOrDefault(row => row.State.TrainId == trainId && !Terminal(row.State.Stage));
        if (job is null)
        {
            return jobId is null ? trains.SetThrottle(trainId, step, forward) : new NativeSimulationTrainResult(false, "simulation_operations_assignment_changed", trains.Capture(false));
        }

        ObserveDuty(job);
        if (!LiveAssignment(job, jobId, assignmentGeneration))
        {
            return new NativeSimulationTrainResult(false, "simulation_operations_assignment_required", trains.Capture(false));
        }

        // Only steps above 1 face the duty, conductor and yardmaster refusals, so lower steps are
        // still accepted while departure is blocked.
        if (step > 1 && DutyBlocksPositive(job))
        {
            return new NativeSimulationTrainResult(false, job.State.Reason ?? NativeCrewDutyDefaults.Hook.Reason("denied"), trains.Capture(false));
        }

        if (step > 1 && ConductorDepartureRefusal(job.State.JobId) is { } conductorReason)
        {
            return new NativeSimulationTrainResult(false, conductorReason, trains.Capture(false));
        }

        if (step > 1 && YardmasterDepartureRefusal(job) is { } yardReason)
        {
            return new NativeSimulationTrainResult(false, yardReason, trains.Capture(false));
        }

        // Outbound conductor freight drives the train directly. Without freight, or once freight
        // is returning, the throttle goes through the job's human itinerary.
        OrganizationConductorFreightState? freight = ActiveConductorFreight(job);
        if (freight is null || freight.Returning)
        {
            return trains.SetHumanItineraryThrottle(job.State.JobId, trainId, step, forward);
        }

        return trains.SetThrottle(trainId, step, forward);
    }

    /// <summary>
    /// A null trainId takes over every train and also ends dispatcher assignment; a value limits
    /// the takeover to that train's hostler, yardmaster, conductor and engineer work.
    /// </summary>
    internal void HumanTakeover(Guid? trainId)
    {
        ReleaseHostlers(trainId);
        foreach (YardmasterWork yard in yardmasterJobs.Values.Where(row => !trainId.HasValue || row.State.TrainId == trainId))
        {
            yard.Assigned = false;
            yard.AcceptedEngineerGeneration = null;
        }

        foreach (ConductorWork conductor in conductorJobs.Values.Where(row => !trainId.HasValue || row.State.TrainId == trainId))
        {
            conductor.Assigned = false;
            if (conductor.State.GroundWork is { } ground)
            {
                groundAssignments.Remove(ground.GroundJobId);
            }

            if (conductor.State.StationCargo is { } stationCargo)
            {
                cargoAssignments.Remove(stationCargo.CargoJobId);
            }

            foreach (OrganizationStationPassengerState station in conductor.State.Passenger?.Stations ?? [])
            {
                stationAssignments.Remove(station.StationJobId);
            }

            foreach (OrganizationTicketBookState book in conductor.State.Passenger?.TicketBooks ?? [])
            {
                ticketAssignments.Remove(book.TicketBookId);
            }

            if (conductor.State.Passenger?.Baggage is { } baggage)
            {
                baggageAssignments.Remove(baggage.BaggageJobId);
            }
        }

        if (!trainId.HasValue)
        {
            dispatcherAssigned = false;
            TakeOverDispatcherControl();
        }

        // The array snapshot lets each job be changed while the loop runs. ObserveDuty may already
        // unassign a job, and such jobs are skipped.
        foreach (Job job in jobs.Values.Where(row => row.Assigned && (!trainId.HasValue || row.State.TrainId == trainId)).ToArray())
        {
            ObserveDuty(job);
            if (!job.Assigned)
            {
                continue;
            }

            // The final progress is captured before detaching, so events up to the takeover are
            // recorded. After that the job is marked "interrupted" and left waiting for a new
            // assignment.
            Observe(job);
            Event(job, "interrupted");
            EndTenure(job, "takeover");
            Detach(job);
            job.State = job.State with { Reason = "simulation_operations_assignment_required" };
        }

        revision++;
        RefreshPassengerReservations();
    }

    /// <summary>
    /// Reservations go only to conductor jobs that are assigned and whose engineer job is also
    /// assigned. While the session is retired or paused the set is empty, which clears all
    /// reservations.
    /// </summary>
    private void RefreshPassengerReservations()
    {
        trains.ApplyPassengerReservations(
            ConductorState(),
            conductorJobs.Values
                .Where(work => !retired && !paused && work.Assigned && jobs.TryGetValue(work.State.EngineerJobId, out Job? engineer) && engineer.Assigned)
                .Select(work => work.State.ConductorJobId)
                .ToHashSet());
        trains.ApplyGroundProtection(ConductorState());
    }

    /// <summary>
    /// Reservations are refreshed even after retirement so they drop to empty; the window work
    /// below runs only for a live session.
    /// </summary>
    internal void PrepareProtection()
    {
        RefreshPassengerReservations();
        if (retired)
        {
            return;
        }

        ObserveDuty();
        SimulationDispatchSnapshot view = dispatch.Capture();
        foreach (Job job in jobs.Values.Where(static row => row.Assigned))
        {
            if (ActiveConductorFreight(job) is not null)
            {
                continue;
            }

            NativeHumanItineraryProgress? progress = trains.CaptureHumanItinerary(job.State.JobId, job.State.TrainId);
            if (progress is null || job.Plan is not { } plan)
            {
                continue;
            }

            // While a conductor or yardmaster refuses departure, the window is -1, so no leg ahead
            // is protected.
            if (ConductorDepartureRefusal(job.State.JobId) is not null || YardmasterDepartureRefusal(job) is not null)
            {
                trains.SetHumanItineraryWindow(job.State.JobId, job.State.TrainId, -1);
                continue;
            }

            // The window starts just behind the furthest of the head and objective legs and grows
            // over each following leg whose protection routes are not in an active dispatcher
            // phase. For example, with head 1, objective 2 and leg 3 conflicting, the window ends
            // at 2.
            long lookahead = Math.Max(progress.State.HeadOccurrence, progress.State.ObjectiveOccurrence);
            long safeProtection = lookahead - 1;
            for (long index = lookahead; index < plan.Legs.Length; index++)
            {
                if (plan.At(index).ProtectionRouteIds.Any(protection =>
                        view.Routes.Any(route =>
                            route.RouteId == protection &&
                            (route.Phase is "established" or "trailed" or "released" or "switching"))))
                {
                    break;
                }

                safeProtection = index;
            }

            // Every route behind the lookahead must be releasable by clearance proof or still
            // appear in the dispatch snapshot. Otherwise, or when the snapshot carries a reason,
            // the window shrinks back to lookahead - 1.
            for (int index = 0; index < lookahead; index++)
            {
                if (plan.At(index).Leg.RouteId is not { } routeId)
                {
                    continue;
                }

                NativeSimulationScheduleClearanceProof? release = trains.CaptureScheduleClearance(
                    job.State.JobId,
                    job.State.TrainId,
                    plan,
                    index);
                if (release?.CanReleaseRoute == true)
                {
                    continue;
                }

                bool ownsRoute = view.Routes.Any(route => route.RouteId == routeId);
                if (!ownsRoute || view.Reason is not null)
                {
                    safeProtection = lookahead - 1;
                    break;
                }
            }

            trains.SetHumanItineraryWindow(job.State.JobId, job.State.TrainId, safeProtection);
        }
    }

    /// <summary>
    /// Each tick must come from this session's scope and carry a positive sequence strictly greater
    /// than the last one; otherwise the tick throws.
    /// </summary>
    internal void Execute(SimulationTickContext context)
    {
        if (retired || paused)
        {
            return;
        }

        context.ThrowIfSchedulingStale();
        if (context.ExecutionScope != scope || context.TickSequence is not > 0 || context.TickSequence <= tick)
        {
            throw new InvalidDataException("simulation_operations_stale");
        }

        tick = context.TickSequence.Value;
        foreach (Job job in jobs.Values)
        {
            // Delay counts down only on ticks where the job was already arrived, so the tick that
            // reaches the stop does not use up wait time. Each later tick takes 100, stopping at
            // 0, so a 250 wait lasts three ticks.
            bool wasArrived = job.State.Stage == "arrived";
            Observe(job);
            if (wasArrived && job.Assigned && job.State.Stage == "arrived" && job.State.RemainingDelayMs > 0)
            {
                job.State = job.State with
                {
                    RemainingDelayMs = Math.Max(0, job.State.RemainingDelayMs - 100)
                };
            }
        }
    }

    /// <summary>
    /// Copies captured itinerary progress into the job and records events for it. Unassigned jobs,
    /// terminal jobs and jobs under conductor freight are left alone.
    /// </summary>
    private void Observe(Job job)
    {
        if (!job.Assigned || Terminal(job.State.Stage) || ActiveConductorFreight(job) is not null)
        {
            return;
        }

        NativeHumanItineraryProgress? progress = trains.CaptureHumanItinerary(job.State.JobId, job.State.TrainId);
        if (progress is null)
        {
            return;
        }

        OrganizationEngineerJobState previous = job.State;
        NativeSimulationScheduleTraversalState movement = progress.State;
        job.State = job.State with { Movement = movement };
        if (movement != previous.Movement)
        {
            // The scan runs from the previous head leg through the new lookahead leg. It adds
            // "departed" for legs the train left and "passed" for non-stop legs now behind the
            // head, and each kind is recorded at most once per leg.
            for (int index = previous.Movement.HeadLegIndex;
                index <= Math.Max(movement.HeadOccurrence, movement.ObjectiveOccurrence);
                index++)
            {
                if (progress.DepartedLegs.Contains(index) &&
                    !job.State.Events.Any(row => row.Kind == "departed" && row.LegIndex == index))
                {
                    Event(job, "departed", leg: index);
                }

                if (index < movement.HeadLegIndex &&
                    job.Plan?.At(index).Leg.StopAtDestination == false &&
                    !job.State.Events.Any(row => row.Kind == "passed" && row.LegIndex == index))
                {
                    Event(job, "passed", leg: index);
                }
            }

            if (job.State.Stage == "ready" && progress.DepartedLegs.Length > 0)
            {
                job.State = job.State with { Stage = "driving" };
            }
        }

        if (progress.Arrived && job.State.Stage != "arrived")
        {
            AuthoredScheduleDefinition source = definition.AuthoredSchedules.Schedules.First(row => row.Id == job.State.ScheduleId);
            AuthoredScheduleMember destination = source.Members.First(row => row.MemberId == source.Legs[(int)movement.ObjectiveOccurrence].ToMemberId);
            // Arrival at the final leg sets no delay; an intermediate stop waits for the
            // destination member's waiting time plus its start delay.
            job.State = job.State with
            {
                Stage = "arrived",
                ArrivalAcknowledged = false,
                RemainingDelayMs = movement.ObjectiveOccurrence == job.State.LegCount - 1 ? 0 : checked(destination.WaitingTimeMs + destination.AdditionalStartDelayMs)
            };
            Event(job, "arrived");
        }

        // The revision advances only when new events were added, not on every change in movement.
        if (job.State.Events.Length != previous.Events.Length)
        {
            revision++;
        }
    }

    /// <summary>
    /// Paused is set before the reservations refresh, so pausing empties them. Pausing also clears
    /// ticket, baggage, cargo and ground assignments, stops active hostler trains and outbound
    /// freight trains, and pauses the rest of the itineraries. Unpausing resumes every assigned
    /// itinerary.
    /// </summary>
    internal void Pause(bool value)
    {
        paused = value;
        RefreshPassengerReservations();
        if (value)
        {
            ticketAssignments.Clear();
            baggageAssignments.Clear();
            cargoAssignments.Clear();
            groundAssignments.Clear();
        }

        foreach (HostlerWork work in hostlerJobs.Values.Where(work => work.State.Stage != "handed-off"))
        {
            if (value)
            {
                trains.Stop(work.State.TrainId);
            }

            trains.ApplyHostlerOwnership(work.State, work.Assigned, value);
        }

        foreach (Job job in jobs.Values.Where(row => row.Assigned))
        {
            if (value && ActiveConductorFreight(job) is { Returning: false })
            {
                trains.Stop(job.State.TrainId);
            }
            else
            {
                trains.PauseHumanItinerary(job.State.JobId, job.State.TrainId, value);
            }
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Dispatcher control is taken before the retired flag is set, and
    /// the flag is set before the refresh so all reservations clear. Unlike a takeover, jobs get no
    /// "interrupted" event and no failure reason.
    /// </summary>
    internal void Retire()
    {
        if (retired)
        {
            return;
        }

        TakeOverDispatcherControl();
        retired = true;
        RefreshPassengerReservations();
        ReleaseHostlers();
        foreach (YardmasterWork yard in yardmasterJobs.Values)
        {
            yard.Assigned = false;
            yard.AcceptedEngineerGeneration = null;
        }

        foreach (ConductorWork conductor in conductorJobs.Values)
        {
            conductor.Assigned = false;
        }

        stationAssignments.Clear();
        ticketAssignments.Clear();
        baggageAssignments.Clear();
        cargoAssignments.Clear();
        groundAssignments.Clear();
        foreach (Job job in jobs.Values.Where(static row => row.Assigned).ToArray())
        {
            ObserveDuty(job);
            if (!job.Assigned)
            {
                continue;
            }

            Observe(job);
            EndTenure(job, "retired");
            Detach(job);
        }
    }

    /// <summary>
    /// Ends the train side of an assignment: yardmasters drop their accepted generation, an
    /// outbound freight train is stopped, and the itinerary is released. The job's stage stays as
    /// it was.
    /// </summary>
    private void Detach(Job job)
    {
        foreach (YardmasterWork yard in yardmasterJobs.Values.Where(work => work.State.EngineerJobId == job.State.JobId))
        {
            yard.AcceptedEngineerGeneration = null;
        }

        if (ActiveConductorFreight(job) is not null)
        {
            trains.Stop(job.State.TrainId);
        }

        trains.ReleaseHumanItinerary(job.State.JobId, job.State.TrainId);
        job.Assigned = false;
        job.Plan = null;
    }

    /// <summary>
    /// Each offered action must leave room in the event log. Note allows at most eight notes.
    /// Complete is offered only at the final leg, and continue only at an intermediate stop once
    /// the delay is over and no conductor, duty or pause rule blocks departure.
    /// </summary>
    private ImmutableArray<string> Actions(Job job)
    {
        if (retired || Terminal(job.State.Stage))
        {
            return [];
        }

        ImmutableArray<string>.Builder builder = ImmutableArray.CreateBuilder<string>();
        if (Room(job, "cancel") && !ConductorCloseoutPending(job.State.JobId))
        {
            builder.Add("cancel");
        }

        if (job.State.Notes.Length < 8 && Room(job, "note"))
        {
            builder.Add("note");
        }

        if (job.Assigned)
        {
            if (Room(job, "release"))
            {
                builder.Add("release");
            }

            if (job.State.Stage == "arrived" && ActiveConductorFreight(job) is null)
            {
                if (!job.State.ArrivalAcknowledged && Room(job, "arrive"))
                {
                    builder.Add("arrive");
                }
                else if (job.State.ArrivalAcknowledged)
                {
                    if (job.State.Movement.ObjectiveOccurrence == job.State.LegCount - 1 && Room(job, "complete") && !ConductorCloseoutPending(job.State.JobId))
                    {
                        builder.Add("complete");
                    }
                    else if (job.State.Movement.ObjectiveOccurrence < job.State.LegCount - 1 && !paused && job.State.RemainingDelayMs == 0 && !ConductorStopPending(job) && ConductorDepartureRefusal(job.State.JobId) is null && !DutyBlocksPositive(job) && Room(job, "continue"))
                    {
                        builder.Add("continue");
                    }
                }
            }
        }
        else if (!paused && job.State.AssignmentGeneration < long.MaxValue - 1 && Room(job, "claim"))
        {
            builder.Add("claim");
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// A train counts as automatic while any schedule run for it has a status other than completed,
    /// cancelled, taken-over, failed or expired.
    /// </summary>
    private bool Automatic(Guid trainId) =>
        schedules.Capture().Runs.Any(row =>
            row.TrainId == trainId &&
            row.Status is not ("completed" or "cancelled" or "taken-over" or "failed" or "expired"));

    private static bool Terminal(string stage) => OrganizationOperatingSessionStateReader.Terminal(stage);

    /// <summary>
    /// The job's events, plus one for the action itself, plus a reserve for facts the job may still
    /// record, must fit in 512. For example, 500 events and 5 remaining facts make a claim need 500
    /// + 1 + 6 = 507.
    /// </summary>
    private static bool Room(Job job, string action)
    {
        int extra = action switch
        {
            "claim" => RemainingFacts(job.State) + 1,
            "arrive" or "continue" => Math.Max(0, RemainingFacts(job.State) - 1) + 1,
            "note" => RemainingFacts(job.State) + 3 + (job.Assigned ? 0 : 1),
            "release" => RemainingFacts(job.State) + 3 + 1,
            "cancel" or "complete" => 0,
            _ => RemainingFacts(job.State) + 1
        };
        return job.State.Events.Length + 1 + extra <= 512;
    }

    /// <summary>
    /// Estimates how many more events a job may need: a base of 1, then for each leg not passed its
    /// missing departed, arrived and acknowledged events, plus continued on any leg but the last.
    /// Two legs with no events give 1 + 4 + 3 = 8.
    /// </summary>
    private static int RemainingFacts(OrganizationEngineerJobState state)
    {
        if (Terminal(state.Stage))
        {
            return 0;
        }

        var seen = state.Events.Select(static entry => (entry.LegIndex, entry.Kind)).ToHashSet();
        int extra = 1;
        for (int index = 0; index < state.LegCount; index++)
        {
            if (seen.Contains((index, "passed")))
            {
                continue;
            }

            bool arrived = seen.Contains((index, "arrived"));
            if (!arrived && !seen.Contains((index, "departed")))
            {
                extra++;
            }

            if (!arrived)
            {
                extra++;
            }

            if (!seen.Contains((index, "arrival-acknowledged")))
            {
                extra++;
            }

            if (index < state.LegCount - 1 && !seen.Contains((index, "continued")))
            {
                extra++;
            }
        }

        return extra;
    }
}
