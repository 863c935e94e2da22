/*
 * Applies operator ground-work commands to a conductor job's ground-work state, and also supplies
 * a consistency check over stored ground work and read-only hostler views. GroundCommand checks a
 * command in layers (protocol, job lookup, pause, ground rules, assignment generation, role duty,
 * action availability). It then builds the next immutable state through ReplaceGroundOrder and
 * GroundEvent and checks event, freight and session capacity. Only after that does it write the
 * conductor state, the assignment set, the role tenure and the revision. Orders are worked one at
 * a time, in list order, through the stages the code assigns. ValidateGroundSources rechecks
 * recorded execute events and protection equipment against train state and throws on any mismatch.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns null on success or an error code string. No field changes before the commit block
    /// near the end, except on the execute path, which hands the outcome to ExecuteConductorOrder.
    /// </summary>
    private string GroundCommand(SimulationOperationsCommand command)
    {
        if (!SimulationGroundProtocol.ValidCommand(command))
            return "simulation_operations_command_invalid";
        // The conductor job must exist and point back at the command's engineer job. Otherwise the
        // two ids do not describe one crew.
        if (!jobs.TryGetValue(command.JobId, out var job)
            || !conductorJobs.TryGetValue(command.ConductorJobId!.Value, out var conductor)
            || conductor.State.EngineerJobId != command.JobId)
            return "simulation_conductor_job_unknown";
        if (paused)
            return "simulation_operations_paused";
        // Release, clear and cancel skip the ground-rule refusal check. Every other action is
        // evaluated against the operating clock. If that clock cannot be read, the command fails
        // before any rule is tried.
        if (command.Action is not ("release-ground-work" or "clear-ground-order"
            or "cancel-ground-order"))
        {
            if (!TryOperatingUtc(out var groundNow, out _))
                return "ground_rule_context_invalid";
            // The role falls back from the command's role to the existing ground work's role, then
            // to an empty string.
            var facts = new NativeGroundWorkFacts(command.GroundJobId!.Value,
                conductor.State.TrainId,
                command.GroundRole ?? conductor.State.GroundWork?.Role ?? "", command.Action,
                command.GroundOrderId, ConductorStopped(conductor.State.TrainId),
                job.Assigned, conductor.Assigned, conductor.State.Stage == "held",
                conductor.State.BriefingReviewed,
                trains.CaptureGroundBlock(conductor.State.TrainId), operatorId, "Human");
            var refusal = groundRules.Refusal(facts, groundNow);
            if (refusal is not null)
                return refusal;
        }
        var work = command.GroundJobId!.Value;
        var old = conductor.State.GroundWork;
        var assignmentActive = groundAssignments.Contains(work);
        RoleClaimCandidate? roleClaim = null;
        OrganizationGroundWorkState state;
        if (command.Action == "enable-ground-work")
        {
            if (!CanEnableGround(conductor))
                return "simulation_ground_enable_unavailable";
            // A new ground job id must not match any engineer, conductor, hostler or yardmaster
            // job id. It also must not match a ground job already attached to any conductor.
            if (jobs.ContainsKey(work) || conductorJobs.ContainsKey(work)
                || hostlerJobs.ContainsKey(work) || yardmasterJobs.ContainsKey(work)
                || conductorJobs.Values.Any(candidate => candidate.State.GroundWork?.GroundJobId ==
                    work))
                return "simulation_ground_job_exists";
            // Seeds one progress entry per freight order, each "waiting" with no equipment or
            // evidence. The state also carries a digest of the current freight orders.
            state = new OrganizationGroundWorkState(work, command.GroundRole!,
                OrganizationOperatingSessionStateReader.GroundOrdersDigest(
                    conductor.State.Freight),
                null, 0, conductor.State.Freight.Orders.Select(
                    new Func<SimulationConductorFreightProgress, SimulationGroundOrderProgress>(
                        order => new SimulationGroundOrderProgress(order.Order.OrderId, "waiting",
                            [], null, null, null))).ToImmutableArray(), null, []);
            state = GroundEvent(state, command);
        }
        else
        {
            if (old is null || old.GroundJobId != work)
                return "simulation_ground_job_unknown";
            // A command carrying an old generation is refused. For example, generation 3 is
            // rejected once a later claim has moved the state to 4.
            if (command.GroundAssignmentGeneration != old.AssignmentGeneration)
                return "simulation_ground_assignment_changed";
            // Claim and accept are the only actions allowed without an active assignment. Accept
            // is instead checked against the conductor's own duty further down.
            if (command.Action is not ("claim-ground-work" or "accept-ground-order")
                && !assignmentActive)
                return "simulation_ground_assignment_required";
            // Clearing or cancelling requires the caller to be the operator recorded as owning the
            // current protection.
            if (command.Action is "clear-ground-order" or "cancel-ground-order"
                && old.Protection?.OwnerOperatorId != operatorId)
                return "simulation_ground_original_operator_required";
            if (!GroundActions(conductor).Contains(command.Action))
                return "simulation_ground_action_unavailable";
            if (command.Action == "claim-ground-work")
            {
                // The new generation is old plus one. This check keeps it at or below
                // long.MaxValue - 1, so the increment cannot overflow.
                if (old.AssignmentGeneration >= long.MaxValue - 1)
                    return "simulation_operations_capacity";
                // Only prepares the claim. It is committed through CommitRoleClaim after every
                // capacity check has passed.
                var error = PrepareRoleClaim(operatorId, NativeCrewDutyPrincipalKind.Human,
                    old.Role, work, conductor.State.TrainId,
                    old.AssignmentGeneration + 1, dutyEra, out roleClaim);
                if (error is not null)
                    return error;
            }
            else if (command.Action is "protect-ground-order" or "prepare-ground-order"
                or "execute-ground-order")
            {
                var error = ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human,
                    old.Role, work, conductor.State.TrainId, dutyEra);
                if (error is not null)
                    return error;
            }
            if (command.Action == "accept-ground-order")
            {
                var error = ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human,
                    "Conductor", conductor.State.ConductorJobId, conductor.State.TrainId,
                    dutyEra);
                if (error is not null)
                    return error;
            }
            if (command.Action == "claim-ground-work")
            {
                if (old.AssignmentGeneration >= long.MaxValue - 1)
                    return "simulation_operations_capacity";
                state = old with
                {
                    AssignmentGeneration = old.AssignmentGeneration + 1,
                    LastAssignedOperatorId = operatorId,
                };
                state = GroundEvent(state, command);
                assignmentActive = true;
            }
            else if (command.Action == "release-ground-work")
            {
                state = GroundEvent(old, command);
                assignmentActive = false;
            }
            else
            {
                // The current order is the first one not yet accepted. A command naming any other
                // order is refused, so orders cannot be worked out of sequence.
                var progress = old.Orders.FirstOrDefault(order => order.Stage != "accepted");
                if (progress is null || progress.OrderId != command.GroundOrderId)
                    return "simulation_ground_order_required";
                var order = conductor.State.Freight.Orders.Single(entry =>
                    entry.Order.OrderId == progress.OrderId).Order;
                if (command.Action is "protect-ground-order" or "execute-ground-order")
                {
                    var execution = command.GroundExecution!;
                    // Execute passes the ground job id to the train layer, while protect passes
                    // null.
                    var error = trains.PrepareConductorGround(scope.SessionId, operatorId,
                        conductor.State.TrainId, conductor.State.ConductorJobId, order,
                        execution, out var equipment, command.Action == "execute-ground-order"
                            ? work : null);
                    if (error is not null)
                        return error;
                    if (command.Action == "protect-ground-order")
                    {
                        var next = progress with { Stage = "protected", Equipment = equipment };
                        // The protection's event index is old.Events.Length + 1. That matches the
                        // sequence number GroundEvent gives the protect event appended just below;
                        // with 4 existing events, protection points at event 5.
                        state = ReplaceGroundOrder(old, next) with
                        {
                            Protection = new(progress.OrderId, conductor.State.TrainId,
                                operatorId, old.Events.Length + 1, [.. equipment.Select(
                                    car => car.RollingStockId)]),
                        };
                        state = GroundEvent(state, command, equipment: equipment);
                    }
                    else
                    {
                        // Execution must use the same equipment as the protected order, and the
                        // same cut length as the most recent protect event.
                        var exact = old.Events.Last(entry => entry.Kind == "protect-ground-order");
                        if (!equipment.SequenceEqual(progress.Equipment)
                            || execution.CutLengthMm != exact.Execution!.CutLengthMm)
                            return "simulation_ground_equipment_changed";
                        // Returns ExecuteConductorOrder's result directly, so this path does not
                        // reach the capacity check and commit below. The callback sets the order
                        // to "performed" with the move's sequence and records the execute event on
                        // the queued conductor state.
                        return ExecuteConductorOrder(job, conductor, order, execution,
                            work, (queued, move) => queued with
                            {
                                GroundWork = GroundEvent(ReplaceGroundOrder(old, progress with
                                {
                                    Stage = "performed", CompletedMoveSequence = move.Sequence,
                                }), command, move.Sequence, equipment),
                            });
                    }
                }
                else if (command.Action == "prepare-ground-order")
                {
                    state = ReplaceGroundOrder(old, progress with
                    {
                        Stage = "prepared", SetupEvidence = command.GroundEvidence,
                    });
                    state = GroundEvent(state, command);
                }
                else if (command.Action == "clear-ground-order")
                {
                    // Clearing stores completion evidence and drops the protection.
                    state = ReplaceGroundOrder(old, progress with
                    {
                        Stage = "clear", CompletionEvidence = command.GroundEvidence,
                    }) with { Protection = null };
                    state = GroundEvent(state, command);
                }
                else if (command.Action == "cancel-ground-order")
                {
                    // Cancelling resets the order to a fresh "waiting" entry, discarding equipment
                    // and evidence, and drops the protection.
                    state = ReplaceGroundOrder(old, new(progress.OrderId, "waiting",
                        [], null, null, null)) with { Protection = null };
                    state = GroundEvent(state, command);
                }
                else
                {
                    // Acceptance rereads the move recorded at execution. It needs that move to
                    // belong to this train and carry exactly the order's cars. The conductor's
                    // stored equipment must also still match the train's current equipment.
                    var move = trains.CaptureFreightState().Moves.FirstOrDefault(
                        candidate => candidate.Sequence
                            == progress.CompletedMoveSequence);
                    if (move is null || move.TrainId != conductor.State.TrainId
                        || !move.CarIds.SequenceEqual(order.CarIds)
                        || !conductor.State.Equipment.SequenceEqual(
                            trains.CaptureEquipment(conductor.State.TrainId)))
                        return "simulation_ground_receipt_changed";
                    state = ReplaceGroundOrder(old, progress with { Stage = "accepted" });
                    // The accept event records the conductor's assignment generation rather than
                    // the ground work's.
                    state = GroundEvent(state, command, move: progress.CompletedMoveSequence,
                        generation: conductor.State.AssignmentGeneration);
                }
            }
        }
        var nextConductor = conductor.State with { GroundWork = state };
        if (command.Action == "accept-ground-order")
            nextConductor = ConductorEvent(nextConductor, "ground-order-accepted",
                command.GroundOrderId!.Value.ToString("D"));
        // The stored events plus RemainingGroundEvents may not exceed 256. For example, 240 events
        // with one waiting order gives 240 + 2 + 6 = 248, which passes. Session capacity is tested
        // on a projected snapshot with the next revision and the pending role duty.
        if (state.Events.Length + RemainingGroundEvents(state) > 256
            || !ConductorFreightFits(conductor, nextConductor)
            || !Capacity(CaptureState() with { Revision = revision + 1,
                CrewDuty = RoleDuty(roleClaim) }))
            return "simulation_operations_capacity";
        // Commit block: nothing above this line has changed runtime fields on this path.
        conductor.State = nextConductor;
        if (assignmentActive) groundAssignments.Add(work); else groundAssignments.Remove(work);
        if (command.Action == "claim-ground-work") CommitRoleClaim(roleClaim!);
        else if (command.Action == "release-ground-work") EndRoleTenure(operatorId, work);
        revision++;
        RefreshPassengerReservations();
        return null;
    }

    /// <summary>
    /// Throws InvalidDataException rather than returning a code. Each execute event must match a
    /// freight move with the same sequence, operator, session and train. Every protected equipment
    /// id must still resolve through CapturePassengerEquipment.
    /// </summary>
    private void ValidateGroundSources()
    {
        foreach (var conductor in conductorJobs.Values.Where(work =>
            work.State.GroundWork is not null))
        {
            var ground = conductor.State.GroundWork!;
            foreach (var entry in ground.Events.Where(entry => entry.Kind == "execute-ground-order"))
            {
                var move = trains.CaptureFreightState().Moves.FirstOrDefault(
                    candidate => candidate.Sequence == entry.CompletedMoveSequence);
                if (move is null || move.OperatorId != entry.OperatorId
                    || move.SessionId != entry.SessionId
                    || move.TrainId != conductor.State.TrainId)
                    throw new InvalidDataException("simulation_ground_receipt_changed");
            }
            if (ground.Protection is not null && ground.Protection.EquipmentIds.Any(id =>
                trains.CapturePassengerEquipment(id) is null))
                throw new InvalidDataException("simulation_ground_equipment_changed");
        }
    }

    /// <summary>
    /// Appends an event numbered one past the current count, so numbers run 1, 2, 3 in order. The
    /// event takes the assignment generation from the state unless one is given. Default equipment
    /// is stored as an empty array.
    /// </summary>
    private OrganizationGroundWorkState GroundEvent(OrganizationGroundWorkState state,
        SimulationOperationsCommand command, long? move = null,
        ImmutableArray<SimulationConductorEquipment> equipment = default,
        long? generation = null) => state with
    {
        Events = state.Events.Add(new(state.Events.Length + 1, scope.SessionId, tick,
            command.Action, operatorId, generation ?? state.AssignmentGeneration,
            command.GroundOrderId, command.GroundEvidence, move, command.GroundExecution,
            equipment.IsDefault ? [] : equipment)),
    };

    /// <summary>
    /// Replaces the entry whose OrderId matches and keeps the order of the list. If no entry
    /// matches, the orders come back unchanged.
    /// </summary>
    private static OrganizationGroundWorkState ReplaceGroundOrder(
        OrganizationGroundWorkState state, SimulationGroundOrderProgress next) =>
        state with
        {
            Orders = [.. state.Orders.Select(
                order => order.OrderId == next.OrderId ? next : order)],
        };

    /// <summary>
    /// An allowance for events still to come: 2 for the job plus a count per order that shrinks as
    /// the order advances. For example, one waiting and one performed order gives 2 + 6 + 2 = 10.
    /// </summary>
    private static int RemainingGroundEvents(OrganizationGroundWorkState state) =>
        2 + state.Orders.Sum(order => order.Stage switch
        {
            "waiting" => 6, "protected" => 5, "prepared" => 4, "performed" => 2,
            "clear" => 1, _ => 0,
        });

    /// <summary>
    /// Charges 1024 bytes per remaining event plus 1024 per equipment entry on protected or
    /// prepared orders. For one protected order with 3 cars: (2 + 5) × 1024 + 3 × 1024 = 10240.
    /// With no ground work the charge is 0.
    /// </summary>
    private static long RemainingGroundBytes(OrganizationConductorJobState state) =>
        state.GroundWork is null ? 0 : RemainingGroundEvents(state.GroundWork) * 1024L
            + state.GroundWork.Orders.Where(order => order.Stage is "protected"
                or "prepared").Sum(order => order.Equipment.Length * 1024L);

    /// <summary>
    /// Sorted by HostlerJobId so the snapshot order does not depend on dictionary order.
    /// </summary>
    private ImmutableArray<OrganizationHostlerJobState> HostlerState() =>
        [.. hostlerJobs.Values.Select(work => work.State).OrderBy(work => work.HostlerJobId)];

    /// <summary>
    /// A hostler job counts as owning its train until it reaches "handed-off".
    /// </summary>
    private bool HostlerOwns(Guid trainId) => hostlerJobs.Values.Any(work =>
        work.State.TrainId == trainId && work.State.Stage != "handed-off");

    private ImmutableArray<SimulationHostlerJobObservation> CaptureHostlers() =>
        [.. hostlerJobs.Values.OrderBy(work => work.State.HostlerJobId).Select(work =>
        {
            var state = work.State;
            // Items 2 and 3 of the tuple go into the observation, and Item4 is a blocking reason
            // from the train layer.
            var condition = trains.CaptureHostlerCondition(state);
            return new SimulationHostlerJobObservation(state.HostlerJobId, state.TrainId,
                state.Plan, state.Stage, state.Equipment, condition.Item2, condition.Item3,
                OrganizationOperatingSessionStateReader.HostlerServices(state),
                work.Assigned ? operatorId : null, state.AssignmentGeneration,
                !retired && !work.Assigned && state.Stage != "handed-off", state.Events,
                HostlerActions(work), retired ? "simulation_operations_retired"
                    : state.Stage == "handed-off" ? null
                    : condition.Item4 ?? (state.Stage == "servicing"
                        ? "simulation_hostler_service_hold"
                        : !work.Assigned ? "simulation_hostler_assignment_required"
                        : state.Stage == "ready" ? "simulation_hostler_ready_hold" : null));
        })];
}
