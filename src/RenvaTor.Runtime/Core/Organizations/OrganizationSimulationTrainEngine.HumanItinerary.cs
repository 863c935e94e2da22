/*
 * Runs human-driven schedule itineraries, checks hostler jobs, and keeps the industry-work and
 * car-inspection state for the train engine. Each internal method takes the shared `gate` lock
 * before it reads or changes `trains`, schedule objectives, `industryState` or `inspection`; the
 * private helpers do not lock. An itinerary follows a fixed order of calls: it starts with a
 * `ScheduleObjective` flagged `HumanItinerary`, is driven by throttle and permission-window calls,
 * moves forward one objective leg at a time once the train has arrived, and ends when it is
 * released. Refusals are string codes, and null means the request was accepted.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Steps 0 and 1 both count as stopped here, because a throttle step of 1 is stored as 0.
    /// `Service` and `Ready` report whether the whole footprint lies inside the plan's service or
    /// ready range. `Refusal` reports a changed source when the train's equipment list no longer
    /// matches the job's, in order and content. An unknown train gives false for all three flags.
    /// </summary>
    internal (bool AwayFromPointDispatch, bool Service, bool Ready, string Refusal) CaptureHostlerCondition(OrganizationHostlerJobState state)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(state.TrainId, out var train))
                return (false, false, false, "simulation_train_unknown");
            return (
                train.RequestedStep <= 1 && train.EffectiveStep <= 1,
                HostlerAt(train, state.Plan.ServiceEdgeId, state.Plan.ServiceFromMm, state.Plan.ServiceToMm),
                HostlerAt(train, state.Plan.ReadyEdgeId, state.Plan.ReadyFromMm, state.Plan.ReadyToMm),
                state.Equipment.SequenceEqual(train.Equipment) ? TrainMovementRefusal(train) : "simulation_hostler_source_changed");
        }
    }

    /// <summary>
    /// An empty footprint never counts as present. Each span is normalised with Min/Max because its
    /// From may exceed its To. For example, a span 120..80 against the range 100..200 has a minimum
    /// of 80, below 100 - Epsilon, so the check fails.
    /// </summary>
    private static bool HostlerAt(Train train, Guid edge, double from, double to) =>
        train.Footprint.Count > 0 && train.Footprint.All(span => span.EdgeId == edge && Math.Min(span.FromMm, span.ToMm) >= from - Epsilon && Math.Max(span.FromMm, span.ToMm) <= to + Epsilon);

    /// <summary>
    /// A train with no hostler owner is unrestricted (null). Otherwise the checks run in this
    /// order: servicing hold, missing assignment or ready hold, changed equipment, and any
    /// footprint span outside the owner's edge set.
    /// </summary>
    private string HostlerMovementRefusal(Train train)
    {
        if (!hostlerOwners.TryGetValue(train.Id, out var owner))
            return null;
        if (owner.State.Stage == "servicing") return "simulation_hostler_service_hold";
        // An unassigned owner is refused before the ready stage is tested, so
        // `simulation_hostler_ready_hold` applies only to an assigned owner.
        if (!owner.Assigned || owner.State.Stage == "ready") return owner.Assigned ? "simulation_hostler_ready_hold" : "simulation_hostler_assignment_required";
        return !owner.State.Equipment.SequenceEqual(train.Equipment) ? "simulation_hostler_source_changed"
            : train.Footprint.Any(span => !owner.EdgeIds.Contains(span.EdgeId)) ? "simulation_hostler_terminal_required" : null;
    }

    /// <summary>
    /// A caller that names a job for a train that no longer has an owner is told the assignment
    /// changed. A call with no job on an unowned train passes. Both the job id and the assignment
    /// generation must match before movement rules are applied.
    /// </summary>
    private string HostlerThrottleRefusal(Train train, Guid? job, long? generation)
    {
        if (!hostlerOwners.TryGetValue(train.Id, out var owner))
            return job.HasValue ? "simulation_hostler_assignment_changed" : null;
        return job != owner.State.HostlerJobId || generation != owner.State.AssignmentGeneration ? "simulation_hostler_assignment_changed" : HostlerMovementRefusal(train);
    }

    private string HostlerOwnershipRefusal(Guid trainId) =>
        hostlerOwners.ContainsKey(trainId) ? "simulation_hostler_train_owned" : null;

    /// <summary>
    /// Checks run in a fixed order and return the first refusal before any state changes. Only
    /// after all of them pass is the schedule attached and travel committed.
    /// </summary>
    internal string BeginHumanItinerary(Guid jobId, Guid trainId, NativeSimulationSchedulePathPlan plan)
    {
        lock (gate)
        {
            if (jobId == Guid.Empty || !trains.TryGetValue(trainId, out var train)) return "simulation_schedule_train_invalid";
            if (HostlerOwnershipRefusal(trainId) is { } owned) return owned;
            // The plan must be the one issued for this train, and its recorded traversal must
            // still match the train's position.
            if (!IssuedPlan(train, plan) || plan.TraversalState is not { } traversal || !TraversalMatches(train, plan, traversal))
                return "simulation_schedule_path_changed";
            if (train.Schedule is not null) return "simulation_schedule_train_owned";
            if (train.RequestedStep > 1 || train.EffectiveStep > 1) return "train_must_be_stopped";
            if (committingDispatchPoint || dispatchMovement?.HoldReason is not null) return "simulation_dispatch_changing";
            // A probe at step 2 tests whether the smallest real movement in the current direction
            // would be allowed.
            if (MotionRefusal(train, 2, train.Forward) is { } refusal) return refusal;
            // Every edge under the train must meet its requirements, not only the head edge.
            foreach (var span in train.Footprint)
                if (!RequirementsAllow(edges[span.EdgeId], out var requirement)) return requirement;
            if (Blocked(trainId, train.Footprint, train.CurrentBlockId, out var detail, false, null, null, jobId)) return detail;
            // The schedule starts at leg 0 with the head position taken from the traversal. The
            // objective leg is one below `ObjectiveOccurrence`, so an occurrence of 3 gives leg
            // index 2.
            train.Schedule = new ScheduleObjective(jobId, plan, 0, traversal.HeadOccurrence, traversal.HeadSpanIndex,
                traversal.HeadOffsetMm, traversal.ObjectiveOccurrence - 1L) { HumanItinerary = true };
            // The requested direction is pinned to the current one and both steps are zeroed, so
            // the itinerary begins from a stop.
            train.RequestedForward = train.Forward;
            train.RequestedStep = train.EffectiveStep = 0;
            CommitScheduleTravel(train, 0);
            return null;
        }
    }

    /// <summary>
    /// Steps run from 0 to 128. Every movement check applies only to steps above 1, so a stop
    /// request passes once the assignment, range, direction and dispatch-commit checks are met.
    /// </summary>
    internal NativeSimulationTrainResult SetHumanItineraryThrottle(Guid jobId, Guid trainId, int step, bool forward)
    {
        lock (gate)
        {
            if (!Human(jobId, trainId, out var train, out var objective)) return Result("simulation_operations_assignment_changed");
            if (step is < 0 or > 128) return Result("simulation_speed_step_invalid");
            // A conductor-return leg uses the plain train movement rules. Other legs also require
            // inspection departure clearance.
            if (step > 1 && (objective.ConductorReturn ? TrainMovementRefusal(train) : InspectionDepartureRefusal(train)) is { } movement) return Result(movement);
            // This call cannot reverse the train; the direction must equal the current one.
            if (forward != train.Forward) return Result("simulation_operations_direction_changed");
            if (committingDispatchPoint) return Result("simulation_dispatch_changing");
            if (step > 1 && (objective.Paused || objective.Arrived)) return Result("simulation_operations_departure_required");
            if (step > 1 && dispatchMovement?.HoldReason is { } dispatchHold) return Result(dispatchHold);
            if (step > 1 && MotionRefusal(train, step, forward) is { } refusal) return Result(refusal);
            // Step 1 becomes a request of 0 and also zeroes the effective step at once. Step 0
            // only sets the request and leaves `EffectiveStep` unchanged.
            train.RequestedStep = step == 1 ? 0 : step;
            if (step == 1) train.EffectiveStep = 0;
            train.HoldReason = null;
            return Result(null);
        }
    }

    internal string SetHumanItineraryWindow(Guid jobId, Guid trainId, long permittedThrough)
    {
        lock (gate)
        {
            if (!Human(jobId, trainId, out var train, out var objective)) return "simulation_operations_assignment_changed";
            // The valid range is -1 to `OccurrenceCount - 1`, where -1 permits no leg at all.
            if (permittedThrough < -1 || permittedThrough >= objective.Plan.OccurrenceCount) return "simulation_schedule_permission_required";
            objective.PermittedThroughLegIndex = permittedThrough;
            // Permission below the current or objective leg stops the train immediately. For
            // example, with LegIndex 2 and ObjectiveLegIndex 3, a permission of 2 is below 3, so
            // the train is held.
            if (permittedThrough < Math.Max(objective.LegIndex, objective.ObjectiveLegIndex))
            {
                train.EffectiveStep = 0;
                train.HoldReason = "simulation_schedule_permission_required";
            }
            return null;
        }
    }

    internal string AdvanceHumanItinerary(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            if (!Human(jobId, trainId, out var train, out var objective)) return "simulation_operations_assignment_changed";
            // A next leg must exist. With `OccurrenceCount` 4 and `ObjectiveLegIndex` 3, the sum 3
            // + 1 is not below 4, so the call reports not arrived.
            if (!HumanArrival(train, objective) || objective.Paused || objective.ObjectiveLegIndex + 1 >= objective.Plan.OccurrenceCount) return "simulation_operations_not_arrived";
            if (InspectionDepartureRefusal(train) is { } refusal) return refusal;
            // Permission must reach past the current objective leg before the objective moves on
            // by one.
            if (objective.PermittedThroughLegIndex <= objective.ObjectiveLegIndex) return "simulation_schedule_permission_required";
            objective.ObjectiveLegIndex++;
            // `Arrived` is cleared and the steps are zeroed before travel is committed, so the
            // next leg starts from a stop.
            objective.Arrived = false;
            train.RequestedStep = train.EffectiveStep = 0;
            CommitScheduleTravel(train, 0);
            return null;
        }
    }

    internal NativeHumanItineraryProgress CaptureHumanItinerary(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            // Returns null when the job does not own a human itinerary on this train. Departures
            // are returned in sorted order.
            return Human(jobId, trainId, out var train, out var objective)
                ? new NativeHumanItineraryProgress(TraversalState(objective), ScheduleRemaining(train), HumanArrival(train, objective), objective.Paused,
                    [.. objective.HumanDepartures.Order()])
                : null;
        }
    }

    internal void PauseHumanItinerary(Guid jobId, Guid trainId, bool paused)
    {
        lock (gate)
        {
            if (!Human(jobId, trainId, out var train, out var objective)) return;
            // The train is stopped whether pausing or resuming; resuming does not restart motion.
            objective.Paused = paused;
            train.RequestedStep = train.EffectiveStep = 0;
        }
    }

    internal void ReleaseHumanItinerary(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            if (!Human(jobId, trainId, out var train, out _)) return;
            train.RequestedStep = train.EffectiveStep = 0;
            // Steps are zeroed before the schedule is cleared, so the train is left standing.
            ClearSchedule(train);
        }
    }

    /// <summary>
    /// Only the requested step is lowered, and the effective step is left to wind down, unlike the
    /// pause and release calls. This covers human itineraries and also conductor switching trips
    /// owned by the same job.
    /// </summary>
    internal NativeSimulationTrainResult RequestEngineerGracefulStop(Guid jobId, Guid trainId)
    {
        lock (gate)
        {
            if (Human(jobId, trainId, out var train, out _))
            {
                train.RequestedStep = 0;
                train.RequestedForward = train.Forward;
                return Result(null);
            }
            if (conductorSwitching.TryGetValue(trainId, out var trip) && trip.JobId == jobId && trains.TryGetValue(trainId, out train))
            {
                train.RequestedStep = 0;
                train.RequestedForward = train.Forward;
                return Result(null);
            }
            return Result("simulation_operations_assignment_changed");
        }
    }

    /// <summary>
    /// The out parameters are reset to null on failure, so a plain traversal that is not human is
    /// treated as not found.
    /// </summary>
    private bool Human(Guid jobId, Guid trainId, out Train train, out ScheduleObjective objective)
    {
        if (TryTraversal(jobId, trainId, out train, out objective) && objective.HumanItinerary) return true;
        train = null; objective = null; return false;
    }

    /// <summary>
    /// Arrival requires the arrived flag, a stopped train, and a traversal that still matches the
    /// train's current position.
    /// </summary>
    private bool HumanArrival(Train train, ScheduleObjective objective) =>
        objective.Arrived && train.RequestedStep <= 1 && train.EffectiveStep <= 1 && TraversalMatches(train, objective.Plan, TraversalState(objective));

    internal NativeSimulationIndustryState CaptureIndustryState()
    {
        // Returns the current state object. `ChangeIndustry` replaces this object as a whole
        // instead of editing it.
        lock (gate) return industryState;
    }

    internal SimulationIndustrySnapshot CaptureIndustry(Guid sessionId, long savedRevision)
    {
        lock (gate)
        {
            // Sites are ordered by node id, and labels are cleaned and capped at 80 characters.
            // Each site lists only the spots defined for its own node.
            var sites = nodes.Values.Where(node => node.Kind == RuntimeGraphNodeKind.Industry).OrderBy(node => node.Id)
                .Select(node => new SimulationIndustrySite(node.Id, IndustryLabel(node.Name, 80),
                    // Only measured edges are offered for placement, as in the spot catalog.
                    [.. adjacency.GetValueOrDefault(node.Id, []).Where(edge => edge.IsMeasured).Select(Edge)])
                {
                    Spots = [.. (definition.IndustrySpots?.Spots ?? []).Where(spot => spot.IndustryNodeId == node.Id)
                        .OrderBy(spot => spot.SpotId)]
                }).ToImmutableArray();
            return new SimulationIndustrySnapshot(sessionId,
                industryState.Revision, savedRevision, sites, [.. industryState.Work.Select(entry => entry.Work)],
                industryState.Cars, industryState.Cycles);
        }
    }

    internal string ChangeIndustry(SimulationIndustryCommand command, Guid operatorId, DateTimeOffset operationsTime)
    {
        lock (gate)
        {
            // The service validator chains its checks, and the first non-null refusal wins: ground
            // equipment, passenger reservations, location, spot profile, then pickup conflicts.
            var refusal = NativeIndustryWorkOwner.Propose(industryState, command, operatorId, tickSequence, operationsTime,
                service => GroundEquipmentRefusal(service.CarIds) ?? (service.CarIds.Any(passengerReservations.ContainsKey) ? "simulation_passenger_equipment_reserved" : null) ?? IndustryLocationRefusal(service)
                    ?? IndustryProfileRefusal(service) ?? NativeIndustryWorkOwner.PickupRefusal(industryState, service.CarIds),
                IndustryLocationRefusal,
                out var next);
            // A proposal that returns neither a refusal nor a next state is reported as an invalid
            // command.
            if (refusal is not null || next is null) return refusal ?? "simulation_industry_command_invalid";
            industryState = next;
            return null;
        }
    }

    /// <summary>
    /// A null input starts a fresh state at revision 1. Any violation throws instead of returning a
    /// code, because restore has no caller to refuse.
    /// </summary>
    private NativeSimulationIndustryState RestoreIndustry(NativeSimulationIndustryState restored)
    {
        var state = restored ?? new(1, definition.LayoutId, 1, [], [], []);
        NativeSimulationIndustryState.Validate(state, definition.LayoutId);
        var inventory = definition.Roster.Inventory.Where(car => !car.IsLocomotive).Select(car => car.Id).ToHashSet();
        // Cars must be non-locomotive roster entries.
        if (state.Cars.Any(car => !inventory.Contains(car.RollingStockId))) throw Invalid("simulation_industry_car_unknown");
        foreach (var entry in state.Work)
        {
            if (IndustrySiteRefusal(entry.Work.Service) is { } siteError) throw Invalid(siteError);
            // Only work in the `working` or `ready` state needs its cut still standing on the
            // spot; other work is checked for its site only.
            if (entry.Work.Status is "working" or "ready" && IndustryLocationRefusal(entry.Work.Service) is { } locationError) throw Invalid(locationError);
        }
        return state;
    }

    private string IndustrySiteRefusal(SimulationIndustryServiceRequest service)
    {
        if (!nodes.TryGetValue(service.IndustryNodeId, out var node) || node.Kind != RuntimeGraphNodeKind.Industry) return "simulation_industry_site_unknown";
        // The edge must touch the industry node at one end, and the spot must not run past the
        // edge's length.
        if (!edges.TryGetValue(service.EdgeId, out var edge) || (edge.SourceNodeId != node.Id && edge.TargetNodeId != node.Id) || service.ToMm > edge.LengthMm) return "simulation_industry_spot_invalid";
        return null;
    }

    private string IndustryLocationRefusal(SimulationIndustryServiceRequest service)
    {
        if (IndustrySiteRefusal(service) is { } refusal) return refusal;
        // The cut must be an engineless train that is on the track and carries every requested
        // car.
        if (!trains.TryGetValue(service.CutId, out var standing) || !Engineless(standing) || standing.Footprint.Count == 0 || service.CarIds.Any(id => standing.Equipment.All(car => car.RollingStockId != id)))
            return "simulation_industry_cut_changed";
        // Every span must lie on the spot edge within [FromMm - Epsilon, ToMm + Epsilon], using
        // the same normalisation as `HostlerAt`.
        if (standing.Footprint.Any(span => span.EdgeId != service.EdgeId || Math.Min(span.FromMm, span.ToMm) < service.FromMm - Epsilon || Math.Max(span.FromMm, span.ToMm) > service.ToMm + Epsilon))
            return "simulation_industry_spot_required";
        return null;
    }

    private string IndustryPickupRefusal(IEnumerable<Guid> selectedCars) => NativeIndustryWorkOwner.PickupRefusal(industryState, selectedCars);

    private static string IndustryLabel(string value, int maximum)
    {
        // Control characters are dropped before trimming. For example, "  Mill\n " becomes "Mill".
        // An empty result falls back to a default name, and longer labels are cut to `maximum`
        // characters.
        var label = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        return label.Length == 0 ? "Industry track" : label.Length > maximum ? label[..maximum] : label;
    }

    private string IndustryProfileRefusal(SimulationIndustryServiceRequest service)
    {
        var profiles = (definition.IndustrySpots?.Spots.Where(spot => spot.IndustryNodeId == service.IndustryNodeId).ToArray()) ?? [];
        // Leaving out a spot id is allowed only when the node has no spot profiles.
        if (service.SpotId is null) return profiles.Length == 0 ? null : "simulation_industry_spot_selection_required";
        var profile = profiles.SingleOrDefault(spot => spot.SpotId == service.SpotId);
        if (profile is null) return "simulation_industry_spot_unknown";
        // Every field of the request must equal the profile exactly, including the range in
        // millimetres and the cycle limits.
        if (profile.EdgeId != service.EdgeId || profile.FromMm != service.FromMm || profile.ToMm != service.ToMm
            || profile.Operation != service.Operation || profile.Commodity != service.Commodity
            || profile.MinimumCycles != service.MinimumCycles || profile.MaximumCycles != service.MaximumCycles)
            return "simulation_industry_spot_changed";
        // Type and capacity are counted over the non-locomotive cars of the requested cut and of
        // every other engineless train standing on the spot.
        var selected = trains.Values.Where(train => train.Id == service.CutId || train.Footprint.Any(span => span.EdgeId == service.EdgeId
            && Math.Max(span.FromMm, span.ToMm) > service.FromMm + Epsilon && Math.Min(span.FromMm, span.ToMm) < service.ToMm - Epsilon)).Where(Engineless).SelectMany(train => train.Equipment).Where(car => !car.IsLocomotive).Select(car => car.RollingStockId).Distinct().ToArray();
        var inventory = definition.Roster.Inventory.ToDictionary(car => car.Id);
        // A car passes if any accepted type matches its rolling-stock type, its model number, or
        // "type/model", ignoring case. For example, type Boxcar with model X1 matches "boxcar/x1".
        // A car missing from the roster is refused.
        if (!profile.AcceptedCarTypes.IsEmpty && selected.Any(id => !inventory.TryGetValue(id, out var car) || !(profile.AcceptedCarTypes.Any(type => type.Equals(car.RollingStockType, StringComparison.OrdinalIgnoreCase))
            || ((car.ModelNumber is not null && profile.AcceptedCarTypes.Any(type => type.Equals(car.ModelNumber, StringComparison.OrdinalIgnoreCase)))
                || profile.AcceptedCarTypes.Any(type => type.Equals(car.RollingStockType + "/" + car.ModelNumber, StringComparison.OrdinalIgnoreCase))))))
            return "simulation_industry_spot_car_type_refused";
        // Capacity counts distinct car ids. Trains that only touch a spot end within Epsilon are
        // not counted, because the overlap test is strict.
        return selected.Length > profile.CapacityCars ? "simulation_industry_spot_capacity_exceeded" : null;
    }

    internal NativeSimulationInspectionState CaptureInspectionState() { lock (gate) return inspection.State; }

    internal void ReleaseInspectionAssignments() { lock (gate) inspection.ReleaseAssignments(); }

    internal SimulationInspectionSnapshot CaptureInspection(Guid sessionId, Guid trainId, long savedRevision, Guid operatorId)
    {
        // Unknown trains give null. The departure refusal is added on top of the inspection
        // snapshot.
        lock (gate)
            return trains.TryGetValue(trainId, out var train)
                ? inspection.Capture(sessionId, trainId, savedRevision, operatorId, Context(train), Resolve) with { DepartureRefusal = InspectionDepartureRefusal(train) }
                : null;
    }

    internal string ChangeInspection(SimulationInspectionCommand command, Guid operatorId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(command.TrainId, out var train)) return "simulation_train_unknown";
            if (inspection.Change(command, operatorId, Context(train), tickSequence) is { } invalid) return invalid;
            // An inspection refusal stops the train and holds it. Without one, only a hold set by
            // inspection is cleared, and other hold reasons stay in place.
            if (InspectionMovementRefusal(train) is { } movement)
            {
                train.RequestedStep = train.EffectiveStep = 0;
                train.HoldReason = movement;
            }
            else if (train.HoldReason?.StartsWith("simulation_inspection_", StringComparison.Ordinal) == true) train.HoldReason = null;
            return null;
        }
    }

    private NativeSimulationInspectionState RestoreInspection(NativeSimulationInspectionState restored)
    {
        inspection.Restore(restored, definition.Roster.Inventory.ToDictionary(car => car.Id), trains.Keys);
        // After a restore, every train is checked again, and any that inspection forbids from
        // moving are stopped and held.
        foreach (var train in trains.Values)
            if (InspectionMovementRefusal(train) is { } movement)
            {
                train.RequestedStep = train.EffectiveStep = 0;
                train.HoldReason = movement;
            }
        return inspection.State;
    }

    private NativeInspectionTrainContext Context(Train train) =>
        new(train.Id, train.Equipment, train.RequestedStep <= 1 && train.EffectiveStep <= 1, train.Footprint.Count > 0);
    private NativeInspectionTrainContext? Resolve(Guid trainId) => trains.TryGetValue(trainId, out var train) ? Context(train) : null;
    private string InspectionProtectionRefusal(IEnumerable<Guid> equipment) => inspection.ProtectionRefusal(equipment);
    private bool InspectionBadOrder(Guid carId) => inspection.BadOrder(carId);
    private string InspectionMovementRefusal(Train train) => inspection.MovementRefusal(Context(train));

    internal string InspectionDepartureRefusal(Guid trainId)
    {
        lock (gate)
            return trains.TryGetValue(trainId, out var train) ? InspectionDepartureRefusal(train) : "simulation_train_unknown";
    }

    private string InspectionDepartureRefusal(Train train) =>
        TrainMovementRefusal(train) ?? inspection.DepartureRefusal(Context(train));

    private string InspectionFormationRefusal(Train train, IEnumerable<Guid> nextCars)
    {
        // Duplicates are removed within `nextCars` only, not between them and the train's current
        // cars.
        var all = train.Equipment.Select(car => car.RollingStockId).Concat(nextCars.ToHashSet());
        if (GroundEquipmentRefusal(all) is { } ground) return ground;
        return inspection.FormationRefusal(train.Equipment, nextCars);
    }
}
