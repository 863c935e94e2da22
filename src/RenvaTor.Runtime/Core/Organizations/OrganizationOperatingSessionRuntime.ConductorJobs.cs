/*
 * Runs the conductor side of an engineer job: it creates conductor work for a stopped train, lists
 * the actions open to it, applies conductor commands and refuses departure while conductor work is
 * open. ConductorCommand checks the command's shape, the engineer job, the conductor row and the
 * schedule, geometry and consist digests. It then checks crew duty, passes passenger and freight
 * actions to their own handlers and gates every other action through ConductorActions. Each change
 * is built as a new state and tested with Capacity on a candidate snapshot. Only after that does
 * it touch conductorJobs, bump revision and call PrepareProtection.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime {
    /// <summary>
    /// Rows are sorted by engineer job id, so the captured list keeps the same order whatever order
    /// the dictionary returns.
    /// </summary>
    private ImmutableArray<SimulationConductorJobObservation>
        CaptureConductors() =>
        [.. conductorJobs.Values.OrderBy(row =>
            row.State.EngineerJobId).Select(CaptureConductor)];

    /// <summary>
    /// Returns null when the train may depart, or when no open conductor work exists for the job.
    /// Otherwise it returns the first refusal found in this fixed order: hold, assignment, ground,
    /// active freight leg review, cargo, passengers, origin work, final review.
    /// </summary>
    private string ConductorDepartureRefusal(Guid engineerJobId) {
        var row = conductorJobs.Values.FirstOrDefault(row =>
            row.State.EngineerJobId == engineerJobId);
        if (row is null || ConductorTerminal(row.State.Stage)) {
            return null;
        }
        if (row.State.Stage == "held") {
            return "simulation_conductor_hold_active";
        }
        if (!row.Assigned) {
            return "simulation_conductor_readiness_required";
        }
        var ground = GroundDepartureRefusal(row.State);
        if (ground is not null) {
            return ground;
        }
        // Once a freight leg is active the train is mid-trip, so only the briefing review matters.
        // The cargo, passenger and origin checks below are skipped.
        if (row.State.Freight?.ActiveLegIndex is not null) {
            return row.State.BriefingReviewed ? null : "simulation_conductor_review_required";
        }
        var cargoRefusal = CargoDepartureRefusal(row);
        if (cargoRefusal is not null) {
            return cargoRefusal;
        }
        var passenger = PassengerDepartureRefusal(row);
        if (passenger is not null) {
            return passenger;
        }
        if (ConductorOriginPending(row.State)) {
            return "simulation_conductor_origin_work_required";
        }
        // The last gate needs all three flags at once. A reviewed, confirmed job still in
        // "checking" is refused until it is readied.
        return row.State.Stage == "ready" && row.State.BriefingReviewed
            && row.State.ConsistConfirmed
            ? null : "simulation_conductor_review_required";
    }

    /// <summary>
    /// True while any conductor row for this engineer job has not reached a terminal stage, so the
    /// engineer's closeout waits for it.
    /// </summary>
    private bool ConductorCloseoutPending(Guid engineerJobId) =>
        conductorJobs.Values.Any(row =>
            row.State.EngineerJobId == engineerJobId
            && !ConductorTerminal(row.State.Stage));

    /// <summary>
    /// A train counts as stopped only if it is placed and both requested and effective steps are at
    /// most 1. An unknown train id returns false.
    /// </summary>
    private bool ConductorStopped(Guid trainId) {
        var train = trains.Capture(false).Trains
            .FirstOrDefault(row => row.TrainId == trainId);
        return train is not null && train.IsPlaced
            && train.RequestedStep <= 1 && train.EffectiveStep <= 1;
    }

    /// <summary>
    /// The list built here also authorizes commands, because ConductorCommand refuses any lifecycle
    /// action not in it. Adding or removing an entry changes what commands are accepted.
    /// </summary>
    private ImmutableArray<string> ConductorActions(
        ConductorWork work) {
        if (retired || ConductorTerminal(work.State.Stage)) {
            return [];
        }
        var actions = ImmutableArray.CreateBuilder<string>();
        if (CanCreateStation(work)) {
            actions.Add("create-station-passenger-work");
        }
        if (CanCreateTicketBook(work)) {
            actions.Add("create-ticket-book");
        }
        if (CanCreateCargo(work)) {
            actions.Add("create-station-cargo-work");
        }
        // Securing a parked cut needs an assigned, unheld, briefed conductor and at least one
        // parked cut not yet secured for pickup.
        if (work.Assigned && work.State.Stage != "held"
            && work.State.BriefingReviewed
            && ServiceState(work.State).ParkedCuts
                .Any(cut => !cut.SecuredForPickup)) {
            actions.Add("secure-conductor-service-cut");
        }
        if (CanCreateBaggage(work)) {
            actions.Add("create-baggage-work");
        }
        // Unassigned work returns early with only the creation actions, plus claim when the train
        // is stopped.
        if (!work.Assigned) {
            if (ConductorStopped(work.State.TrainId)) {
                actions.Add("claim-conductor");
            }
            return actions.ToImmutable();
        }
        // Hold and release are offered to any assigned conductor, even on a moving train. Both
        // stop the train when they are applied.
        actions.Add("hold-conductor");
        actions.Add("release-conductor");
        if (jobs.TryGetValue(work.State.EngineerJobId, out var job)) {
            AddParkedPassengerActions(work, job, actions);
        }
        // Every later action requires the train to be stopped.
        if (ConductorStopped(work.State.TrainId)) {
            if (!work.State.BriefingReviewed) {
                actions.Add("review-conductor-briefing");
            }
            if (!work.State.ConsistConfirmed) {
                actions.Add("confirm-conductor-consist");
            }
            if (work.State.BriefingReviewed && work.State.ConsistConfirmed) {
                if (work.State.Stage != "ready") {
                    actions.Add("ready-conductor");
                } else {
                    // Cancel is offered only when no freight leg is active and no origin,
                    // passenger, cargo or ground work remains outstanding.
                    if (work.State.Freight?.ActiveLegIndex is null
                        && !ConductorOriginPending(work.State)
                        && !PassengerPending(work.State)
                        && !CargoTripPending(work.State)
                        && !GroundPending(work.State)) {
                        actions.Add("cancel-conductor");
                    }
                    // Complete needs the arrival checks plus no outstanding freight, parked cuts
                    // or passengers.
                    if (ConductorArrived(work.State)
                        && !ConductorPending(work.State)
                        && !PassengerPending(work.State)) {
                        actions.Add("complete-conductor");
                    }
                }
            }
            if (CanEnableGround(work)) {
                actions.Add("enable-ground-work");
            }
            AddConductorFreightActions(work, actions);
            AddPassengerActions(work, actions);
        }
        return actions.ToImmutable();
    }

    /// <summary>
    /// Arrival requires that no freight leg is active, that the engineer job is assigned with
    /// arrival acknowledged, and that its objective is the last leg. For example, with LegCount 3
    /// the occurrence must be 2. The human itinerary must also report Arrived.
    /// </summary>
    private bool ConductorArrived(OrganizationConductorJobState state) =>
        jobs.TryGetValue(state.EngineerJobId, out var job)
        && state.Freight?.ActiveLegIndex is null
        && job.Assigned && job.State.ArrivalAcknowledged
        && job.State.Movement.ObjectiveOccurrence
            == job.State.LegCount - 1
        && trains.CaptureHumanItinerary(job.State.JobId,
            job.State.TrainId) is { Arrived: true };

    /// <summary>
    /// Returns null on success or a refusal code. No state changes unless every check and the
    /// capacity test pass.
    /// </summary>
    private string ConductorCommand(
        SimulationOperationsCommand command) {
        // Shape rules: a non-empty conductor id and no dispatcher, schedule, train or NPC fields.
        // Hold, complete and cancel need text that passes Text. Ready takes no text or valid text.
        // Every other action must carry no text. && binds tighter than ||, so each clause is
        // tested on its own.
        if (command.ConductorJobId is not
                { } id || id == Guid.Empty
            || command.DispatcherRequestId is not null
            || command.ScheduleId is not null
            || command.TrainId is not null
            || command.NpcPersonaId is not null
            || command.NpcEra is not null
            || command.Action is
                "hold-conductor" or
                "complete-conductor" or
                "cancel-conductor" &&
                !OrganizationOperatingSessionStateReader.Text(
                    command.Text)
            || command.Action == "ready-conductor"
            && command.Text is not null &&
                !OrganizationOperatingSessionStateReader.Text(
                    command.Text)
            || command.Action is not ("ready-conductor" or
                "hold-conductor" or "complete-conductor" or
                "cancel-conductor") &&
                command.Text is not null) {
            return "simulation_operations_command_invalid";
        }
        if (!jobs.TryGetValue(command.JobId, out var job)) {
            return "simulation_operations_job_unknown";
        }
        // Freight payloads are allowed only with freight protocol actions. This check runs before
        // create, so create-conductor with a payload is refused.
        if (!SimulationConductorFreightProtocol.IsAction(command.Action)
            && (command.FreightPlan is not null
                || command.FreightExecution is not null)) {
            return "simulation_operations_command_invalid";
        }
        if (command.Action == "create-conductor") {
            return CreateConductor(command, job, id);
        }
        // The conductor row must exist and belong to the engineer job named in the command.
        if (!conductorJobs.TryGetValue(id, out var work)
            || work.State.EngineerJobId != command.JobId) {
            return "simulation_conductor_job_unknown";
        }
        if (ConductorTerminal(work.State.Stage)) {
            return "simulation_conductor_closed";
        }
        // The recorded schedule source and geometry digests must still match the definition. The
        // consist digest is recomputed from the train's current equipment, so any change to the
        // cars refuses every action here.
        if (job.State.SourceSha256
                != definition.AuthoredSchedules.SourceSha256
            || job.State.GeometrySha256 != geometrySha256
            || work.State.ConsistSha256
                != OrganizationOperatingSessionStateReader
                    .ConductorDigest(
                        trains.CaptureEquipment(work.State.TrainId))) {
            return "simulation_conductor_source_changed";
        }
        if (command.Action != "claim-conductor"
            && !work.Assigned) {
            return "simulation_conductor_assignment_required";
        }
        RoleClaimCandidate claim = null;
        if (command.Action == "claim-conductor") {
            // AssignmentGeneration grows by one on each claim. This guard refuses the claim before
            // the increment could overflow.
            if (work.State.AssignmentGeneration
                >= long.MaxValue - 1L) {
                return "simulation_operations_capacity";
            }
            // PrepareRoleClaim only builds a candidate. It is committed at the end, after the
            // capacity and stop checks succeed.
            string dutyRefusal = PrepareRoleClaim(
                operatorId,
                NativeCrewDutyPrincipalKind.Human, "Conductor", id,
                work.State.TrainId,
                work.State.AssignmentGeneration + 1L, dutyEra,
                out claim);
            if (dutyRefusal is not null) {
                return dutyRefusal;
            }
        } else if (command.Action is not ("hold-conductor"
            or "release-conductor" or "complete-conductor"
            or "cancel-conductor")) {
            // Actions other than claim and the four lifecycle actions need the operator to hold
            // conductor duty on this train now. Hold, release, complete and cancel skip this
            // check.
            var dutyRefusal = ObserveRoleDuty(operatorId,
                NativeCrewDutyPrincipalKind.Human, "Conductor", id,
                work.State.TrainId, dutyEra);
            if (dutyRefusal is not null) {
                return dutyRefusal;
            }
        }
        // Passenger and freight actions return their handler's result directly, so none of the
        // checks below apply to them.
        if (SimulationPassengerProtocol.IsAction(command.Action)) {
            return PassengerCommand(command, job, work);
        }
        if (SimulationConductorFreightProtocol.IsAction(command.Action)) {
            return ConductorFreightCommand(command, job, work);
        }
        if (command.FreightPlan is not null
            || command.FreightExecution is not null) {
            return "simulation_operations_command_invalid";
        }
        if (command.Action == "ready-conductor"
            && (!work.State.BriefingReviewed
                || !work.State.ConsistConfirmed)) {
            return "simulation_conductor_review_required";
        }
        // A held job can be readied only with text that resolves the hold.
        if (command.Action == "ready-conductor"
            && work.State.HoldText is not null
            && command.Text is null) {
            return "simulation_conductor_resolution_required";
        }
        if (command.Action == "complete-conductor"
            && !ConductorArrived(work.State)) {
            return "simulation_conductor_arrival_required";
        }
        // The final availability gate, applied after the more specific refusal codes above.
        if (!ConductorActions(work).Contains(command.Action)) {
            return "simulation_conductor_action_unavailable";
        }
        var next = work.State;
        var assigned = work.Assigned;
        var kind = command.Action switch {
            "claim-conductor" => "claimed",
            "review-conductor-briefing" =>
                "briefing-reviewed",
            "confirm-conductor-consist" =>
                "consist-confirmed",
            "ready-conductor" => "ready",
            "hold-conductor" => "held",
            "release-conductor" => "released",
            "complete-conductor" => "completed",
            _ => "cancelled"
        };
        switch (command.Action) {
            case "claim-conductor":
                if (next.AssignmentGeneration >= long.MaxValue - 1L) {
                    return "simulation_operations_capacity";
                }
                // A claim clears briefing and consist, so every new operator redoes both. The
                // stage goes back to "held" if hold text is still recorded, otherwise to
                // "checking".
                next = next with {
                    LastAssignedOperatorId = operatorId,
                    AssignmentGeneration =
                        next.AssignmentGeneration + 1L,
                    BriefingReviewed = false,
                    ConsistConfirmed = false,
                    Stage = next.HoldText is null
                        ? "checking" : "held"
                };
                assigned = true;
                break;
            case "review-conductor-briefing":
                next = next with { BriefingReviewed = true };
                break;
            case "confirm-conductor-consist":
                next = next with { ConsistConfirmed = true };
                break;
            case "ready-conductor":
                next = next with { Stage = "ready",
                    HoldText = null };
                break;
            case "hold-conductor":
                next = next with { Stage = "held",
                    HoldText = command.Text };
                break;
            // Release drops the assignment but keeps the stage and flags. The next claim resets
            // them.
            case "release-conductor":
                assigned = false;
                break;
            case "complete-conductor":
                next = next with { Stage = "completed" };
                assigned = false;
                break;
            case "cancel-conductor":
                next = next with { Stage = "cancelled" };
                assigned = false;
                break;
        }
        // Each command here appends one event, numbered after the existing ones.
        next = ConductorEvent(next, kind, command.Text);
        // Counts the events this job can still add. Terminal jobs add 0. Assigned jobs add one per
        // missing review, consist or ready step plus one closing event. Unassigned jobs add 5.
        // Freight and passenger facts are added on top. Example: just after a claim, 1+1+1+1 gives
        // 4, and the total must stay within 128.
        var additionalEvents = (ConductorTerminal(next.Stage) ? 0
            : (assigned ? (next.BriefingReviewed ? 0 : 1)
                + (next.ConsistConfirmed ? 0 : 1)
                + (next.Stage == "ready" ? 0 : 1) + 1 : 5))
            + RemainingConductorFreightFacts(next)
            + RemainingPassengerFacts(next);
        if (next.Events.Length + additionalEvents > 128) {
            return "simulation_operations_capacity";
        }
        // The candidate snapshot swaps in this row and the new crew duty so Capacity sees the
        // whole result before anything is changed.
        var snapshot = CaptureState() with { Revision = revision + 1L,
            ConductorJobs = ConductorState().Select(row =>
                row.ConductorJobId == id ? next : row).ToImmutableArray(),
            CrewDuty = RoleDuty(claim) };
        if (!Capacity(snapshot)) {
            return "simulation_operations_capacity";
        }
        // Hold and release stop the train first. A throttle refusal aborts the command with no
        // state changed.
        if (command.Action is "hold-conductor"
            or "release-conductor") {
            var stopRefusal = StopConductorTrain(job);
            if (stopRefusal is not null) {
                return stopRefusal;
            }
        }
        // Commit point: the row, the assignment, the duty claim or tenure end, and the revision
        // all change together.
        work.State = next;
        work.Assigned = assigned;
        if (command.Action == "claim-conductor") {
            CommitRoleClaim(claim);
        } else if (command.Action is "release-conductor"
            or "complete-conductor" or "cancel-conductor") {
            EndRoleTenure(operatorId, id);
        }
        revision++;
        PrepareProtection();
        return null;
    }

    /// <summary>
    /// Creates conductor work only for a non-terminal engineer job whose train is stopped. Each
    /// engineer job may have one conductor row, and at most 128 rows exist.
    /// </summary>
    private string CreateConductor(
        SimulationOperationsCommand command, Job job,
        Guid id) {
        if (Terminal(job.State.Stage)
            || !ConductorStopped(job.State.TrainId)) {
            return "simulation_conductor_stopped_job_required";
        }
        if (conductorJobs.ContainsKey(id)
            || conductorJobs.Values.Any(row =>
                row.State.EngineerJobId == command.JobId)) {
            return "simulation_conductor_job_exists";
        }
        if (conductorJobs.Count >= 128) {
            return "simulation_operations_capacity";
        }
        var equipment = trains.CaptureEquipment(job.State.TrainId);
        // The consist must have between 1 and 512 cars with distinct rolling stock ids. A repeated
        // id makes the Distinct count smaller than the length.
        if (equipment.IsDefaultOrEmpty || equipment.Length > 512
            || equipment.Select(row => row.RollingStockId)
                .Distinct().Count() != equipment.Length) {
            return "simulation_conductor_consist_unresolved";
        }
        // New work starts in "checking" at generation 0, with review and consist unconfirmed. It
        // records the consist digest and equipment that later commands compare against, plus a
        // "created" event.
        var value = ConductorEvent(
            new OrganizationConductorJobState(id,
                command.JobId, job.State.TrainId, "checking", null,
                0, false, false,
                OrganizationOperatingSessionStateReader
                    .ConductorDigest(equipment), equipment,
                [], null), "created", null);
        if (!Capacity(CaptureState() with { Revision = revision + 1L,
                ConductorJobs = ConductorState().Add(value) })) {
            return "simulation_operations_capacity";
        }
        conductorJobs.Add(id, new ConductorWork(value));
        revision++;
        PrepareProtection();
        return null;
    }

    /// <summary>
    /// Does nothing when the engineer job is unassigned. Otherwise it sets step 1 in the train's
    /// current direction. An outbound freight leg uses the plain throttle, and any other case goes
    /// through the human itinerary. Single throws if the train is not in the capture.
    /// </summary>
    private string StopConductorTrain(Job job) {
        if (!job.Assigned) { return null; }
        var train = trains.Capture(false).Trains
            .Single(row => row.TrainId == job.State.TrainId);
        var cargo = ActiveConductorFreight(job) is { Returning: false };
        var result = cargo
            ? trains.SetThrottle(job.State.TrainId, 1,
                train.Forward, null, null)
            : trains.SetHumanItineraryThrottle(job.State.JobId,
                job.State.TrainId, 1, train.Forward);
        return result.Success ? null : result.Reason;
    }

    /// <summary>
    /// Event numbers are the current count plus one, so they run 1, 2, 3 and so on. Each event also
    /// stores the session, tick, operator and assignment generation.
    /// </summary>
    private OrganizationConductorJobState ConductorEvent(
        OrganizationConductorJobState state, string kind,
        string text) => state with {
            Events = state.Events.Add(new(state.Events.Length + 1,
                scope.SessionId, tick, kind, operatorId,
                state.AssignmentGeneration, text))
        };

    /// <summary>
    /// Returns the first row matching the engineer job. CreateConductor allows only one such row.
    /// </summary>
    private ConductorWork ConductorFor(Job job) =>
        conductorJobs.Values.FirstOrDefault(
            work => work.State.EngineerJobId == job.State.JobId);

    /// <summary>
    /// Freight state is returned only while a leg is active. Between legs the result is null.
    /// </summary>
    private OrganizationConductorFreightState ActiveConductorFreight(Job job) {
        var freight = ConductorFor(job)?.State.Freight;
        return freight?.ActiveLegIndex is null ? null : freight;
    }

    /// <summary>
    /// True when any freight order has no completed move, a cargo trip is pending, any parked cut
    /// remains or ground work is pending.
    /// </summary>
    private static bool ConductorPending(OrganizationConductorJobState state) =>
        state.Freight?.Orders.Any(progress =>
            progress.CompletedMoveSequence is null) == true
        || CargoTripPending(state)
        || !ServiceState(state).ParkedCuts.IsEmpty
        || GroundPending(state);

    /// <summary>
    /// Origin work is freight orders with LegIndex -1, meaning work done before the first leg
    /// departs.
    /// </summary>
    private static bool ConductorOriginPending(
        OrganizationConductorJobState state) =>
        state.Freight?.Orders.Any(progress =>
            progress.Order.LegIndex == -1
            && progress.CompletedMoveSequence is null) == true;

    /// <summary>
    /// Origin work can proceed only with an assigned engineer job that the state reader marks as at
    /// origin, and a train the itinerary places at its origin.
    /// </summary>
    private bool ConductorOriginAvailable(Job job) =>
        job.Assigned && OrganizationOperatingSessionStateReader
            .ConductorOrigin(job.State)
        && trains.HumanItineraryAtOrigin(job.State.JobId,
            job.State.TrainId);

    /// <summary>
    /// True when open conductor work still has an unfinished freight order for the engineer job's
    /// current objective leg.
    /// </summary>
    private bool ConductorStopPending(Job job) {
        var worker = ConductorFor(job);
        return worker is not null
            && !ConductorTerminal(worker.State.Stage)
            && worker.State.Freight?.Orders.Any(progress =>
                progress.Order.LegIndex
                    == job.State.Movement.ObjectiveOccurrence
                && progress.CompletedMoveSequence is null) == true;
    }

    /// <summary>
    /// Each completed freight order must match the recorded move with its sequence number. Train,
    /// action, cut, edge and car ids must agree, with car ids in the same order, and the offset
    /// within 0.000001 mm. Any mismatch or missing move throws instead of returning a refusal.
    /// </summary>
    private void ValidateConductorFreightReceipts() {
        var moves = trains.CaptureFreightState().Moves;
        foreach (var work in conductorJobs.Values) {
            foreach (var progress in work.State.Freight?.Orders ?? []) {
                if (progress.CompletedMoveSequence is
                        { } sequence) {
                    var order = progress.Order;
                    var move = moves.FirstOrDefault(move =>
                        move.Sequence == sequence);
                    if (move is null
                        || move.TrainId != work.State.TrainId
                        || move.Action != order.Action
                        || move.CutId != order.CutId
                        || move.EdgeId != order.EdgeId
                        || Math.Abs(move.OffsetMm - order.OffsetMm)
                            > 0.000001
                        || !move.CarIds.SequenceEqual(order.CarIds)) {
                        throw new InvalidDataException(
                            "simulation_conductor_freight_receipt_changed");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lists the legs that stop at their destination, keeping each leg's index and node name, or
    /// "Unnamed block" when the node is not found. It is empty when the job is unknown or Itinerary
    /// returns a refusal.
    /// </summary>
    private ImmutableArray<SimulationConductorStop>
        ConductorStops(Guid jobId) {
        if (!jobs.TryGetValue(jobId, out var job)
            || Itinerary(job.State.ScheduleId,
                out _, out var itinerary) is not null) {
            return [];
        }
        var stops = itinerary.Select((leg, index) =>
                (Leg: leg, Index: index))
            .Where(pair => pair.Leg.StopAtDestination)
            .Select(pair => new SimulationConductorStop(pair.Index,
                pair.Leg.DestinationBlockId,
                definition.Nodes.FirstOrDefault(node =>
                    node.Id == pair.Leg.DestinationBlockId)?.Name
                    ?? "Unnamed block"))
            .ToImmutableArray();
        // When there is origin, passenger, station cargo or origin freight work, a stop with index
        // -1 at the start block is put first, matching the LegIndex -1 used for origin orders.
        if (OrganizationOperatingSessionStateReader
                .ConductorOrigin(job.State)
            || ConductorFor(job)?.State.Passenger is not null
            || ConductorFor(job)?.State.StationCargo is not null
            || ConductorFor(job)?.State.Freight?.Orders.Any(
                progress => progress.Order.LegIndex == -1) == true) {
            var block = job.State.Movement.StartBlockId;
            stops = stops.Insert(0, new SimulationConductorStop(-1,
                block, "Before departure: " +
                (definition.Nodes.FirstOrDefault(node =>
                    node.Id == block)?.Name ?? "Unnamed block")));
        }
        return stops;
    }
}
