/*
 * Manages yardmaster jobs tied to engineer jobs in an operating session. Each holds a consist plan
 * for the engineer's train and moves through the preparing, ready and handed-off stages while the
 * engineer job is unstarted. YardmasterCommand is the single entry for commands: it checks
 * ownership, assignment generations and readiness, then builds the next state aside and appends an
 * event. Only after the room and capacity checks pass does it write that state back and bump the
 * revision. YardmasterPreparationRefusal is the shared readiness test behind departure gating,
 * observations and available actions, and ValidateYardmasterSources replays stored events against
 * current data.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns the first refusal code in a fixed order, or, when every check passes, the message
    /// reported by the train condition, which may itself be null. Callers that only observe pass
    /// requireStopped false so a moving train still reports plan and authority problems.
    /// </summary>
    private string? YardmasterPreparationRefusal(
        OrganizationYardmasterJobState state,
        Job job,
        Guid? report,
        bool requireStopped = true)
    {
        if (!YardmasterUnstarted(job)) return "simulation_yardmaster_origin_required";
        // Jobs are bound to the schedule and geometry hashes current when they were made, so a
        // reloaded source refuses rather than reusing stale data.
        if (job.State.SourceSha256 != definition.AuthoredSchedules.SourceSha256 ||
            job.State.GeometrySha256 != geometrySha256)
            return "simulation_operations_source_changed";
        // The report id selects which inspection the condition is judged against; callers pass
        // either the stored ready inspection or the one named in a command.
        var (power, longitude, _, stopped, reportId, message) = trains.CaptureYardmasterCondition(state.TrainId, report);
        if (requireStopped && !stopped) return "train_must_be_stopped";
        if (!YardmasterTargetMatches(state, power, longitude)) return "simulation_yardmaster_target_mismatch";
        // The origin test runs after the target test, so a wrong consist is reported before a
        // wrong position.
        if (!YardmasterAtOrigin(job)) return "simulation_yardmaster_origin_required";
        var planRefusal = YardmasterPlanRefusal(state.Plan, state.Power, job);
        if (planRefusal is not null) return planRefusal;
        // Block work is checked against the conductor's live freight orders, which are empty when
        // no active conductor work exists.
        var authorityRefusal = OrganizationYardmasterBuild.BlockWorkRefusal(state.Plan, YardmasterConductorOrders(job));
        if (authorityRefusal is not null) return authorityRefusal;
        var departureRefusal = ConductorDepartureRefusal(job.State.JobId);
        if (departureRefusal is not null) return departureRefusal;
        return message;
    }

    /// <summary>
    /// The handoff only counts while the engineer job keeps the assignment generation recorded at
    /// acceptance, so a reassignment or re-claim of the engineer invalidates it.
    /// </summary>
    private bool YardmasterAcceptanceCurrent(YardmasterWork work, Job job) =>
        job.Assigned && work.AcceptedEngineerGeneration == job.State.AssignmentGeneration;

    /// <summary>
    /// Returns null (no objection) when no yardmaster work is linked to the job, when the job has
    /// started, or when the conductor freight's active leg index is -1.
    /// </summary>
    private string? YardmasterDepartureRefusal(Job job)
    {
        var work = yardmasterJobs.Values.FirstOrDefault(work => work.State.EngineerJobId == job.State.JobId);
        if (work is null || !YardmasterUnstarted(job))
            return null;
        var freight = ActiveConductorFreight(job);
        if (freight?.ActiveLegIndex is -1)
            return null;
        // Stopping is not required here; the other preparation checks still apply against the
        // stored ready inspection.
        var readiness = YardmasterPreparationRefusal(work.State, job, work.State.ReadyInspectionId, false);
        if (readiness is not null) return readiness;
        if (work.State.Stage == "preparing" || work.State.ReadyInspectionId is null)
            return "simulation_yardmaster_readiness_required";
        return YardmasterAcceptanceCurrent(work, job)
            ? null : "simulation_yardmaster_handoff_required";
    }

    /// <summary>
    /// Sorted by yardmaster job id so repeated captures of the same state list the jobs in the same
    /// order.
    /// </summary>
    private ImmutableArray<SimulationYardmasterJobObservation> CaptureYardmasters() =>
        yardmasterJobs.Values.OrderBy(work => work.State.YardmasterJobId).Select(work =>
        {
            var state = work.State;
            var job = jobs[state.EngineerJobId];
            var condition = trains.CaptureYardmasterCondition(state.TrainId, state.ReadyInspectionId);
            var targetMatches = YardmasterTargetMatches(state, condition.Equipment, condition.LengthMm);
            var atOrigin = YardmasterAtOrigin(job);
            var readinessRefusal = YardmasterPreparationRefusal(state, job, state.ReadyInspectionId, false);
            // Ready needs all three: a stage past preparing, a stored inspection, and no current
            // preparation refusal, so a later train change can turn a ready job back to not ready
            // without changing its stage.
            var ready = state.Stage != "preparing" && state.ReadyInspectionId is not null && readinessRefusal is null;
            // Once the job has started, a handoff is still reported when the acceptance generation
            // remains current, even though readiness is no longer checked.
            var handoff = (ready || !YardmasterUnstarted(job)) && YardmasterAcceptanceCurrent(work, job);
            return new SimulationYardmasterJobObservation(
                state.YardmasterJobId,
                state.EngineerJobId,
                state.TrainId,
                state.Stage,
                state.Plan,
                YardmasterTarget(state),
                condition.Equipment,
                condition.LengthMm,
                condition.Item3,
                targetMatches,
                atOrigin,
                condition.InspectionId,
                state.ReadyInspectionId,
                ready,
                handoff,
                work.Assigned ? operatorId : null,
                state.AssignmentGeneration,
                !retired && !work.Assigned && YardmasterUnstarted(job),
                job.Assigned ? operatorId : null,
                job.State.AssignmentGeneration,
                state.Events,
                YardmasterActions(work, job),
                retired ? "simulation_operations_retired" :
                    !YardmasterUnstarted(job) ? null : readinessRefusal ??
                    (state.Stage == "preparing" ? "simulation_yardmaster_readiness_required" :
                    !YardmasterAcceptanceCurrent(work, job) ? "simulation_yardmaster_handoff_required" : null));
        }).ToImmutableArray();

    /// <summary>
    /// Lists the actions the current operator may take now. YardmasterCommand refuses any action
    /// missing from this list, so this is the final permission gate.
    /// </summary>
    private ImmutableArray<string> YardmasterActions(YardmasterWork work, Job job)
    {
        if (retired) return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        if (work.Assigned) actions.Add("release-yardmaster");
        // Release stays available while paused or after the job starts, but every other action
        // needs a running session and an unstarted job.
        if (paused || !YardmasterUnstarted(job)) return actions.ToImmutable();
        var condition = trains.CaptureYardmasterCondition(work.State.TrainId, work.State.ReadyInspectionId);
        // Without a footprint, an unassigned yardmaster cannot claim and an assigned one cannot
        // plan or ready.
        if (!condition.HasFootprint) return actions.ToImmutable();
        if (!work.Assigned) actions.Add("claim-yardmaster");
        else
        {
            actions.Add("plan-yardmaster");
            // Ready is offered against the newest inspection with the train required to be
            // stopped, unlike the stored ready inspection used for handoff below.
            if (YardmasterPreparationRefusal(work.State, job, condition.InspectionId) is null)
                actions.Add("ready-yardmaster");
        }
        // The handoff is offered even when no yardmaster holds the job; it needs an assigned
        // engineer, a ready inspection that still passes, and an acceptance that is missing or
        // stale.
        if (job.Assigned && work.State.Stage != "preparing" &&
            work.State.ReadyInspectionId is not null && !YardmasterAcceptanceCurrent(work, job) &&
            YardmasterPreparationRefusal(work.State, job, work.State.ReadyInspectionId) is null)
            actions.Add("accept-yardmaster-handoff");
        return actions.ToImmutable();
    }

    /// <summary>
    /// Returns null on success or a refusal code; no state changes unless every check passes.
    /// </summary>
    private string? YardmasterCommand(SimulationOperationsCommand command)
    {
        if (!SimulationYardmasterProtocol.ValidCommand(command)) return "simulation_operations_command_invalid";
        if (!jobs.TryGetValue(command.JobId, out var job)) return "simulation_operations_job_unknown";
        Observe(job);
        if (command.Action == "create-yardmaster") return CreateYardmaster(command, job);
        // The yardmaster job must belong to the engineer job named in the command, so ids cannot
        // be mixed across jobs.
        if (!yardmasterJobs.TryGetValue(command.YardmasterJobId!.Value, out var work) ||
            work.State.EngineerJobId != command.JobId)
            return "simulation_yardmaster_job_unknown";
        // Generation compare: a command built from an older observation is refused after any claim
        // has moved the generation on.
        if (command.YardmasterAssignmentGeneration != work.State.AssignmentGeneration)
            return "simulation_yardmaster_assignment_changed";
        if (command.Action is not ("claim-yardmaster" or "accept-yardmaster-handoff") && !work.Assigned)
            return "simulation_yardmaster_assignment_required";
        if (command.Action != "release-yardmaster" && !YardmasterUnstarted(job))
            return "simulation_yardmaster_origin_required";
        if (command.Action == "accept-yardmaster-handoff" &&
            (!job.Assigned || command.EngineerAssignmentGeneration != job.State.AssignmentGeneration))
            return "simulation_operations_assignment_changed";
        if (command.Action is "ready-yardmaster" or "accept-yardmaster-handoff")
        {
            // The command's inspection is checked with the train required stopped; for accept, it
            // must also equal the stored ready inspection, so a newer inspection cannot be swapped
            // in.
            var refusal = YardmasterPreparationRefusal(work.State, job, command.InspectionId);
            if (refusal is not null) return refusal;
            if (command.Action == "accept-yardmaster-handoff" &&
                (work.State.Stage == "preparing" || work.State.ReadyInspectionId != command.InspectionId))
                return "simulation_yardmaster_readiness_required";
        }
        if (!YardmasterActions(work, job).Contains(command.Action))
            return "simulation_yardmaster_action_unavailable";

        RoleClaimCandidate? dutyCandidate = null;
        if (command.Action == "claim-yardmaster")
        {
            // 9_223_372_036_854_775_806 is long.MaxValue minus one, so adding one for the claim
            // cannot overflow.
            if (work.State.AssignmentGeneration >= 9_223_372_036_854_775_806)
                return "simulation_operations_capacity";
            // The duty claim is only prepared here; it is committed after the capacity check so a
            // refused command leaves crew duty untouched.
            var claimRefusal = PrepareRoleClaim(
                operatorId,
                NativeCrewDutyPrincipalKind.Human,
                "Yardmaster",
                work.State.YardmasterJobId,
                work.State.TrainId,
                work.State.AssignmentGeneration + 1,
                dutyEra,
                out dutyCandidate);
            if (claimRefusal is not null) return claimRefusal;
        }
        else if (command.Action is "plan-yardmaster" or "ready-yardmaster")
        {
            var dutyRefusal = ObserveRoleDuty(
                operatorId,
                NativeCrewDutyPrincipalKind.Human,
                "Yardmaster",
                work.State.YardmasterJobId,
                work.State.TrainId,
                dutyEra);
            if (dutyRefusal is not null) return dutyRefusal;
        }

        // Changes go into local copies so nothing is written if a later refusal returns.
        var next = work.State;
        var assigned = work.Assigned;
        long? acceptedEngineer = work.AcceptedEngineerGeneration;
        switch (command.Action)
        {
            case "claim-yardmaster":
                if (next.AssignmentGeneration >= 9_223_372_036_854_775_806)
                    return "simulation_operations_capacity";
                next = next with
                {
                    AssignmentGeneration = next.AssignmentGeneration + 1,
                    LastAssignedOperatorId = operatorId
                };
                assigned = true;
                break;
            case "plan-yardmaster":
                var planRefusal = YardmasterPlanRefusal(command.YardmasterPlan, next.Power, job);
                if (planRefusal is not null) return planRefusal;
                (next, acceptedEngineer) = (
                    next with { Plan = command.YardmasterPlan, Stage = "preparing", ReadyInspectionId = null },
                    null);
                break;
            case "ready-yardmaster":
                (next, acceptedEngineer) = (
                    next with { Stage = "ready", ReadyInspectionId = command.InspectionId },
                    null);
                break;
            case "release-yardmaster":
                // Release keeps the generation unchanged; only the next claim raises it.
                assigned = false;
                break;
            case "accept-yardmaster-handoff":
                (next, acceptedEngineer) = (
                    next with { Stage = "handed-off" },
                    job.State.AssignmentGeneration);
                break;
        }
        // The event is added before the room check, so the room check counts it.
        next = YardmasterEvent(next, command);
        // The capacity check runs on a projected session with the revision plus one, this row
        // replaced and the candidate duty applied.
        if (!YardmasterRoom(next, command.Action) ||
            !Capacity(CaptureState() with
            {
                Revision = revision + 1,
                YardmasterJobs = YardmasterState()
                    .Select(row => row.YardmasterJobId == next.YardmasterJobId ? next : row)
                    .ToImmutableArray(),
                CrewDuty = RoleDuty(dutyCandidate)
            }))
            return "simulation_operations_capacity";
        // Reached only after every refusal; work state, assignment, acceptance, duty and revision
        // are then all updated together.
        work.State = next;
        work.Assigned = assigned;
        work.AcceptedEngineerGeneration = acceptedEngineer;
        if (command.Action == "claim-yardmaster") CommitRoleClaim(dutyCandidate);
        else if (command.Action == "release-yardmaster") EndRoleTenure(operatorId, work.State.YardmasterJobId);
        revision++;
        PrepareProtection();
        return null;
    }

    /// <summary>
    /// Creation needs a running session, an unstarted job and a stopped train; one yardmaster job
    /// per engineer job and at most 128 in total.
    /// </summary>
    private string? CreateYardmaster(SimulationOperationsCommand command, Job job)
    {
        if (paused || !YardmasterUnstarted(job) || !ConductorStopped(job.State.TrainId))
            return "simulation_yardmaster_origin_required";
        var id = command.YardmasterJobId!.Value;
        if (yardmasterJobs.ContainsKey(id) || yardmasterJobs.Values.Any(work => work.State.EngineerJobId == job.State.JobId))
            return "simulation_yardmaster_job_exists";
        if (yardmasterJobs.Count >= 128) return "simulation_operations_capacity";
        // Locomotives are taken from the train as it stands now and stored as the job's power;
        // later plan checks use this stored list.
        var power = trains.CaptureEquipment(job.State.TrainId).Where(car => car.IsLocomotive).ToImmutableArray();
        var refusal = YardmasterPlanRefusal(command.YardmasterPlan, power, job);
        if (refusal is not null) return refusal;
        // The new job starts in the preparing stage at generation zero, and its first event is the
        // create command.
        var state = YardmasterEvent(new OrganizationYardmasterJobState(
            id,
            job.State.JobId,
            job.State.TrainId,
            power,
            command.YardmasterPlan,
            "preparing",
            null,
            0,
            null,
            ImmutableArray<SimulationYardmasterEvent>.Empty), command);
        if (!Capacity(CaptureState() with { Revision = revision + 1, YardmasterJobs = YardmasterState().Add(state) }))
            return "simulation_operations_capacity";
        yardmasterJobs.Add(id, new YardmasterWork(state));
        revision++;
        PrepareProtection();
        return null;
    }

    /// <summary>
    /// Structural plan checks come first; yard rules are evaluated only if those pass and the
    /// operating clock is valid.
    /// </summary>
    private string? YardmasterPlanRefusal(
        SimulationYardmasterPlan? plan,
        ImmutableArray<SimulationConductorEquipment> power,
        Job job)
    {
        // ToDictionary throws if the roster holds duplicate car ids.
        var roster = definition.Roster.Inventory.ToDictionary(car => car.Id);
        var base_refusal = OrganizationYardmasterBuild.PlanRefusal(
            plan, power, roster, EngineerTripStops(job));
        if (base_refusal is not null) return base_refusal;
        // A missing operating time or one flagged as future is refused, since yard rules are
        // evaluated at that time.
        if (!TryOperatingUtc(out var now, out var future) || future)
            return "yard_rule_context_invalid";
        try
        {
            var itineraryRefusal = Itinerary(job.State.ScheduleId, out _, out var schedule);
            if (itineraryRefusal is not null) return itineraryRefusal;
            var decision = yardRules.Evaluate(
                job.State.TrainId,
                plan!,
                power,
                roster,
                now,
                schedule.FirstOrDefault()?.OriginBlockId);
            // The general yard rule denial is reported as the yardmaster consist limit, while
            // other reasons pass through unchanged.
            return decision.Allowed ? null :
                decision.Reason == "yard_rule_denied" ? "simulation_yardmaster_consist_limit" : decision.Reason;
        }
        catch (InvalidDataException expired) { return expired.Message; }
    }

    /// <summary>
    /// Maps each itinerary leg to its index, destination block and stop flag, naming blocks from
    /// the definition with "Unnamed block" as fallback; an unresolved itinerary gives no stops.
    /// </summary>
    private ImmutableArray<SimulationConductorStop> EngineerTripStops(Job job)
    {
        if (Itinerary(job.State.ScheduleId, out _, out var schedule) is null && schedule is not null)
            return OrganizationYardmasterBuild.TripStops(
                schedule.Select((leg, index) => (index, leg.DestinationBlockId, leg.StopAtDestination)),
                id => definition.Nodes.FirstOrDefault(node => node.Id == id)?.Name ?? "Unnamed block");
        return [];
    }

    private ImmutableArray<SimulationConductorFreightOrder> YardmasterConductorOrders(Job job)
    {
        // Only non-terminal conductor work counts; a default Orders array is treated as no orders.
        var freight = (ConductorFor(job) is { } work && !ConductorTerminal(work.State.Stage)
            ? work.State.Freight : null);
        return freight?.Orders.IsDefault == false
            ? freight.Orders.Select(row => row.Order).ToImmutableArray()
            : [];
    }

    /// <summary>
    /// Event sequence numbers start at 1 and follow the list length; the generation recorded is the
    /// one in the passed state, so a claim logs the raised generation.
    /// </summary>
    private OrganizationYardmasterJobState YardmasterEvent(
        OrganizationYardmasterJobState state,
        SimulationOperationsCommand command) => state with
    {
        Events = state.Events.Add(new SimulationYardmasterEvent(
            state.Events.Length + 1,
            scope.SessionId,
            tick,
            command.Action,
            operatorId,
            state.AssignmentGeneration,
            command.YardmasterPlan,
            command.InspectionId,
            command.EngineerAssignmentGeneration,
            command.Text))
    };

    /// <summary>
    /// Keeps the event log at 64 or fewer while leaving space for later steps: 4 more while
    /// preparing, 2 otherwise, none after release. With 60 events including this one in preparing,
    /// 60 + 4 = 64 passes; with 61 it fails.
    /// </summary>
    private static bool YardmasterRoom(OrganizationYardmasterJobState next, string action) =>
        next.Events.Length + (action == "release-yardmaster" ? 0 : next.Stage == "preparing" ? 4 : 2) <= 64;

    /// <summary>
    /// Throws InvalidDataException when stored jobs no longer match the engineer jobs, roster,
    /// itinerary or inspection records.
    /// </summary>
    private void ValidateYardmasterSources()
    {
        var inspections = trains.CaptureInspectionState().Work;
        foreach (var work in yardmasterJobs.Values)
        {
            if (!jobs.TryGetValue(work.State.EngineerJobId, out var engineer) ||
                OrganizationYardmasterBuild.PlanRefusal(
                    work.State.Plan,
                    work.State.Power,
                    definition.Roster.Inventory.ToDictionary(car => car.Id),
                    EngineerTripStops(engineer)) is not null)
                throw new InvalidDataException("simulation_yardmaster_source_changed");
            SimulationYardmasterPlan? target = null;
            // Replays events in order; target is the most recent plan seen so far, and each
            // inspection is checked against it.
            foreach (var entry in work.State.Events)
            {
                if (entry.Plan is { } plan)
                {
                    if (OrganizationYardmasterBuild.PlanRefusal(
                        plan,
                        work.State.Power,
                        definition.Roster.Inventory.ToDictionary(car => car.Id),
                        EngineerTripStops(engineer)) is not null)
                        throw new InvalidDataException("simulation_yardmaster_source_changed");
                    target = plan;
                }
                // A recorded inspection is only valid after a plan and must match a completed
                // inspection of the same train: locomotives equal to the stored power and other
                // cars equal to the plan's car ids, both in order.
                if (entry.InspectionId is { } report &&
                    (target is null || !inspections.Any(row => row.InspectionId == report &&
                        row.TrainId == work.State.TrainId &&
                        row.Equipment.Where(car => car.IsLocomotive).Select(car => car.RollingStockId)
                            .SequenceEqual(work.State.Power.Select(car => car.RollingStockId)) &&
                        row.Equipment.Where(car => !car.IsLocomotive).Select(car => car.RollingStockId)
                            .SequenceEqual(target.CarIds) &&
                        row.Events.Any(entry => entry.Kind == "complete"))))
                    throw new InvalidDataException("simulation_yardmaster_source_changed");
            }
        }
    }

    /// <summary>
    /// The job is claimable while unassigned and not in a terminal stage; freight is copied into a
    /// new observation object that carries the returning flag.
    /// </summary>
    private RenvaTor.Runtime.Contracts.SimulationConductorJobObservation CaptureConductor(ConductorWork work)
    {
        var state = work.State;
        var observation = new SimulationConductorJobObservation(
            state.ConductorJobId, state.EngineerJobId, state.TrainId, state.Stage,
            work.Assigned ? operatorId : null, state.AssignmentGeneration,
            !work.Assigned && !ConductorTerminal(state.Stage), state.BriefingReviewed,
            state.ConsistConfirmed, state.ConsistSha256, state.Equipment, state.Events,
            ConductorActions(work), state.HoldText, retired ? "simulation_operations_retired" : ConductorDepartureRefusal(state.EngineerJobId))
        {
            Freight = state.Freight is null
                ? null
                : new SimulationConductorFreightWork(state.Freight.Orders, state.Freight.ActiveLegIndex)
                {
                    Returning = state.Freight.Returning
                },
            GroundWork = CaptureGround(work),
            StationCargo = CaptureCargo(state),
            ServiceEquipment = CaptureServiceEquipment(state),
            Stops = ConductorStops(state.EngineerJobId),
            Passenger = CapturePassenger(state)
        };
        return observation;
    }

    /// <summary>
    /// Both predicates match tenure rows for this session's operator only, one for rest status and
    /// one for active status.
    /// </summary>
    private bool OperatorRestTenure(OrganizationCrewDutyTenureState row) => row.PrincipalId == operatorId && row.Status == "Rest";

    private bool OperatorActiveTenure(OrganizationCrewDutyTenureState row) => row.PrincipalId == operatorId && row.Status == "Active";
}
