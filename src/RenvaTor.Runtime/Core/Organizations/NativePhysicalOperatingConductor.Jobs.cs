/*
 * Handles a conductor job's ground-work commands and the checks that let freight and passenger
 * plans run on the same job. PreviewGround validates a command against the stored job in `jobs`
 * and builds the next job state without writing anything. CommitGround then stores that state and
 * updates `groundAssignments`, so a caller runs PreviewGround first and passes its `next` to
 * CommitGround. The static plan checks test a proposed freight or passenger plan against the other
 * plan already on the job. The parked-coach members list and perform passenger actions, gated by
 * `retired`, the job's assignment and the engineer context.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Returns a refusal code, or null with `next` set to the proposed job state; `jobs` itself is
    /// left unchanged here.
    /// </summary>
    internal string? PreviewGround(
        SimulationOperationsCommand command, Guid actor,
        ImmutableArray<SimulationConductorEquipment> equipment,
        SimulationFreightMove? receipt, OrganizationConductorJobState? freightNext,
        out OrganizationConductorJobState? next)
    {
        // Cleared first so that every refusal leaves `next` null.
        next = null;
        // Any refusal from GroundAdmission is returned as is; the steps below index `jobs` with
        // ConductorJobId.Value without checking it again.
        if (GroundAdmission(command, actor) is { } refused) return refused;
        var work = jobs[command.ConductorJobId!.Value].State.GroundWork;
        SimulationGroundOrderProgress progress;
        OrganizationGroundWorkState ground;
        // Enabling starts a fresh ground state: the freight-orders digest, generation 0, an empty
        // event list, and one "waiting" row with no equipment or evidence for each freight order,
        // kept in freight order.
        if (command.Action == "enable-ground-work")
            ground = new(command.GroundJobId!.Value,
                command.GroundRole,
                OrganizationOperatingSessionStateReader.GroundOrdersDigest(
                    jobs[command.ConductorJobId!.Value].State.Freight),
                null, 0, [.. jobs[command.ConductorJobId!.Value].State
                    .Freight.Orders.Select(row => new SimulationGroundOrderProgress(
                        row.Order.OrderId, "waiting", [],
                        null, null, null))],
                null, []);
        else
        {
            ground = work;
            // Claiming bumps AssignmentGeneration and records the operator; releasing leaves the
            // state as is, so only the event and CommitGround's map removal reflect it.
            if (command.Action == "claim-ground-work")
                ground = ground with {
                    AssignmentGeneration = ground.AssignmentGeneration + 1,
                    LastAssignedOperatorId = actor };
            else if (command.Action == "release-ground-work") { }
            else
            {
                // Order actions apply to the first order not yet accepted, so orders are worked
                // through in list order; First throws if every order is accepted.
                progress = ground.Orders.First(row => row.Stage != "accepted");
                switch (command.Action)
                {
                    case "protect-ground-order":
                        // IsDefaultOrEmpty refuses both a default array and an empty one.
                        if (equipment.IsDefaultOrEmpty)
                            return "simulation_ground_equipment_changed";
                        progress = progress with { Stage = "protected", Equipment = equipment };
                        // The protection's sequence is Events.Length + 1, the same number the
                        // event appended below receives.
                        var protectedWork = ground with
                        {
                            Protection = new(
                                progress.OrderId,
                                jobs[command.ConductorJobId!.Value].State.TrainId,
                                actor, ground.Events.Length + 1,
                                [.. equipment.Select(car => car.RollingStockId)])
                        };
                        ground = protectedWork;
                        break;
                    case "prepare-ground-order":
                        progress = progress with { Stage = "prepared",
                            SetupEvidence = command.GroundEvidence };
                        break;
                    case "execute-ground-order":
                    {
                        // Uses the latest protect event for this order; Last throws if there is
                        // none.
                        var protection = ground.Events.Last(row =>
                            row.Kind == "protect-ground-order" &&
                            row.OrderId == progress.OrderId);
                        // Equipment must match what was stored at protect time in the same order,
                        // and the cut length must equal the one recorded on the protect event.
                        if (!equipment.SequenceEqual(progress.Equipment) ||
                            command.GroundExecution.CutLengthMm !=
                                protection.Execution.CutLengthMm ||
                            receipt is null || freightNext is null ||
                            receipt.OperatorId != actor)
                            return "simulation_ground_equipment_changed";
                        // Stores the receipt's sequence, which accept-ground-order later requires
                        // to match.
                        progress = progress with { Stage = "performed",
                            CompletedMoveSequence = receipt.Sequence };
                        break;
                    }
                    case "clear-ground-order":
                        progress = progress with { Stage = "clear",
                            CompletionEvidence = command.GroundEvidence };
                        ground = ground with { Protection = null };
                        break;
                    case "cancel-ground-order":
                        // Cancelling resets the order to waiting with no equipment or evidence and
                        // drops the protection, so the order must be protected again.
                        progress = new(progress.OrderId, "waiting", [], null,
                            null, null);
                        ground = ground with { Protection = null };
                        break;
                    case "accept-ground-order":
                        // Acceptance needs a receipt whose sequence equals the recorded completed
                        // move and whose train is this job's train.
                        if (receipt is null ||
                            receipt.Sequence != progress.CompletedMoveSequence ||
                            receipt.TrainId !=
                                jobs[command.ConductorJobId!.Value].State.TrainId)
                            return "simulation_ground_receipt_changed";
                        progress = progress with { Stage = "accepted" };
                        break;
                }
                // Replaces only the row with the matching OrderId; other rows keep their order and
                // content.
                ground = ground with { Orders = [.. ground.Orders.Select(row =>
                    row.OrderId == progress.OrderId ? progress : row)] };
            }
        }
        // For accept the event records the job's AssignmentGeneration, otherwise the ground one;
        // the receipt sequence is written only for accept and execute, both of which have already
        // refused a null receipt.
        var events = ground.Events.Add(new(ground.Events.Length + 1, sessionId,
            completedTick(), command.Action, actor,
            command.Action == "accept-ground-order"
                ? jobs[command.ConductorJobId!.Value].State.AssignmentGeneration
                : ground.AssignmentGeneration,
            command.GroundOrderId, command.GroundEvidence,
            command.Action is "accept-ground-order" or "execute-ground-order"
                ? receipt!.Sequence : null,
            command.GroundExecution,
            equipment.IsDefault ? [] : equipment));
        ground = ground with { Events = events };
        // When freightNext is given, the freight changes behind the receipt are carried into the
        // new state together with the ground work.
        var updated = (freightNext ?? jobs[command.ConductorJobId!.Value].State) with {
            GroundWork = ground };
        // Acceptance also adds a job-level event carrying the order id in "D" format.
        if (command.Action == "accept-ground-order")
            updated = Event(updated, "ground-order-accepted", actor,
                command.GroundOrderId!.Value.ToString("D"));
        // Reserves room for the events still to come: 2 plus a count per order by stage. One
        // waiting and one prepared order give 2 + 6 + 4 = 12, so 240 stored events pass (252) and
        // 250 are refused (262 > 256).
        int eventsAdded = 2 + ground.Orders.Sum(
            order => order.Stage switch
            {
                "waiting" => 6, "protected" => 5, "prepared" => 4,
                "performed" => 2, "clear" => 1, _ => 0
            });
        if (ground.Events.Length + eventsAdded > 256 ||
            !FreightFits(updated))
            return "simulation_operations_capacity";
        next = updated;
        return null;
    }

    /// <summary>
    /// Applies a state returned by PreviewGround for the same command; the assignment map is keyed
    /// by GroundJobId.
    /// </summary>
    internal void CommitGround(SimulationOperationsCommand command, Guid actor,
        OrganizationConductorJobState next)
    {
        CommitState(command.ConductorJobId!.Value, next);
        if (command.Action == "claim-ground-work")
            groundAssignments[command.GroundJobId!.Value] = actor;
        else if (command.Action == "release-ground-work")
            groundAssignments.Remove(command.GroundJobId!.Value);
    }

    /// <summary>
    /// True when freight is active at this stop or an order for this leg has no completed move yet;
    /// false when the job has no freight.
    /// </summary>
    private static bool PassengerFreightPending(
        OrganizationConductorJobState state, int stop)
    {
        var freight = state.Freight;
        return freight is not null && (freight.ActiveLegIndex == stop ||
            freight.Orders.Any(progress => progress.Order.LegIndex == stop &&
                progress.CompletedMoveSequence is null));
    }

    /// <summary>
    /// True whenever the freight state has an active leg, whatever its value.
    /// </summary>
    private static bool SwitchingOrReturning(
        OrganizationConductorJobState state) => state.Freight is { ActiveLegIndex: not null };

    /// <summary>
    /// With no service units, any proposal passes; otherwise the service units must keep their
    /// current relative order. Current [A, X, B] with units {A, B} and proposal [B, A] compares [A,
    /// B] with [B, A] and fails.
    /// </summary>
    internal static bool PassengerEquipmentRetained(
        OrganizationConductorJobState state, IEnumerable<Guid> proposed)
    {
        var protectedIds = OrganizationOperatingSessionStateReader
            .ServiceEquipmentIds(state).ToHashSet();
        return protectedIds.Count == 0 ||
            state.Equipment.Where(car => protectedIds.Contains(
                car.RollingStockId)).Select(
                car => car.RollingStockId).SequenceEqual(
                proposed.Where(protectedIds.Contains));
    }

    /// <summary>
    /// A job with neither passenger nor station cargo needs no check. Otherwise the proposed
    /// freight, built with no progress, must not reach a cleared stop and must stay within 16
    /// service stops. It also must not drop a passenger stop once passenger events exist, and it
    /// must return the coaches.
    /// </summary>
    internal static string? MixedFreightPlanRefusal(
        OrganizationConductorJobState state, SimulationConductorFreightPlan plan)
    {
        if (state.Passenger is null && state.StationCargo is null) return null;
        if (state.Passenger is not null && plan.Orders.Any(order =>
                state.Passenger.ClearedStops.Any(stop => order.LegIndex <= stop)))
            return "simulation_passenger_stop_history_locked";
        var freight = new OrganizationConductorFreightState(
            [.. plan.Orders.Select(order => new SimulationConductorFreightProgress(
                order, null))], null, null, false);
        OrganizationConductorJobState updated = state with { Freight = freight };
        if (OrganizationOperatingSessionStateReader.ServiceStops(updated).Length > 16)
            return "simulation_passenger_stop_limit";
        // Stops can no longer be removed once boarding, alighting or platform work has been
        // recorded.
        if (state.Events.Any(entry => entry.Kind is
                "passengers-boarded" or "passengers-alighted" or
                "platform-cleared" or "platform-secured-for-switching") &&
            PassengerStops(state).Except(PassengerStops(updated)).Any())
            return "simulation_passenger_stop_history_locked";
        if (!PassengerPlanReturnsCoaches(
            OrganizationOperatingSessionStateReader.ServiceEquipmentIds(state),
            plan.Orders, state.Equipment))
            return "simulation_passenger_capacity_equipment_required";
        return null;
    }

    /// <summary>
    /// Mirrors the freight check from the passenger side; the history and coach checks run only
    /// when freight exists, and "switching-begun" also locks stops here.
    /// </summary>
    private static string? MixedPassengerPlanRefusal(
        OrganizationConductorJobState state, SimulationPassengerPlan plan)
    {
        OrganizationConductorJobState updated = state with {
            Passenger = new(plan.Capacity, [.. plan.Groups.Select(group => new
                SimulationPassengerProgress(group, "waiting"))], []) };
        if (OrganizationOperatingSessionStateReader.ServiceStops(updated).Length > 16)
            return "simulation_passenger_stop_limit";
        if (state.Freight is not null &&
            state.Events.Any(entry => entry.Kind is "passengers-boarded" or
                "passengers-alighted" or "platform-cleared" or
                "platform-secured-for-switching" or "switching-begun") &&
            PassengerStops(state).Except(PassengerStops(updated)).Any())
            return "simulation_passenger_stop_history_locked";
        if (state.Freight is not null && !PassengerPlanReturnsCoaches(
            OrganizationOperatingSessionStateReader.ServiceEquipmentIds(updated),
            state.Freight.Orders.Select(progress => progress.Order), state.Equipment))
            return "simulation_passenger_capacity_equipment_required";
        return null;
    }

    /// <summary>
    /// Replays the orders leg by leg and requires the service units to be back in their starting
    /// order after each leg. Setouts remove cars; any other action adds back only service units, at
    /// the end. Start [A, B], with a leg that sets out A and picks up A, gives [B, A] and fails.
    /// </summary>
    private static bool PassengerPlanReturnsCoaches(
        IEnumerable<Guid> unitIds,
        IEnumerable<SimulationConductorFreightOrder> orders,
        ImmutableArray<SimulationConductorEquipment> equipment)
    {
        var ids = unitIds.ToHashSet();
        Guid[] initial = equipment.Where(car => ids.Contains(car.RollingStockId))
            .Select(car => car.RollingStockId).ToArray();
        // Fails when any service unit is not in the current equipment.
        if (initial.Length != ids.Count) return false;
        var members = initial.ToList();
        // Legs are grouped in order of first appearance, not sorted by index.
        foreach (var group in orders.GroupBy(order => order.LegIndex))
        {
            foreach (var order in group)
            {
                if (order.Action == "setout-cars") members.RemoveAll(order.CarIds.Contains);
                else members.AddRange(order.CarIds.Where(ids.Contains));
            }
            if (!members.SequenceEqual(initial)) return false;
        }
        return true;
    }

    /// <summary>
    /// Clears the switching-secure mark; a null passenger stays null.
    /// </summary>
    private static OrganizationConductorPassengerState? ConsumeSecure(
        OrganizationConductorPassengerState? passenger)
    {
        return passenger is null ? null : passenger with {
            SecuredForSwitchingLegIndex = null };
    }

    /// <summary>
    /// Jobs counted are assigned, not terminal, not holding, and carrying service units, passengers
    /// or station cargo; none once retired.
    /// </summary>
    internal ImmutableHashSet<Guid> LivePassengerConductorIds()
    {
        if (retired) return [];
        return [.. jobs.Values.Where(work =>
            work.AssignedOperatorId is not null &&
            !Terminal(work.State.Stage) && work.State.HoldText is null &&
            (!ServiceIds(work.State).IsEmpty ||
                work.State.Passenger is not null ||
                work.State.StationCargo is not null)).Select(
            work => work.State.ConductorJobId)];
    }

    /// <summary>
    /// Appends the passenger actions available now. Allocate and secure-parked need only authority;
    /// the others need an active freight leg.
    /// </summary>
    private void AddParkedPassengerActions(Work work,
        NativePhysicalConductorContext context,
        ImmutableArray<string>.Builder actions)
    {
        OrganizationConductorPassengerState? passenger = work.State.Passenger;
        if (passenger is null || !ParkedPassengerAuthority(work, context)) return;
        if (passenger.Groups.Any(group => CanAllocatePassenger(work.State,
                context, group)))
            actions.Add("allocate-conductor-passengers");
        if (ParkedCuts(work.State).Any(cut => !cut.SecuredForPickup
            && ParkedCutAtServiceStop(work.State, context, cut)))
            actions.Add("secure-conductor-parked-coaches");
        if (work.State.Freight?.ActiveLegIndex is not { } leg) return;
        if (passenger.Groups.Any(group => group.Status == "onboard" &&
                group.Group.AlightLegIndex == leg &&
                PassengerGroupStop(work.State, context,
                    group) == leg))
            actions.Add("alight-conductor-passengers");
        // Boarding waits until no group still onboard is due to alight at this leg and station
        // acceptance is finished.
        if (!passenger.Groups.Any(group => group.Status == "onboard" &&
                group.Group.AlightLegIndex == leg) &&
            !StationAcceptancePending(passenger, leg) &&
            passenger.Groups.Any(
                group => group.Status == "waiting" &&
                    group.Group.BoardLegIndex == leg &&
                    PassengerGroupStop(work.State, context,
                        group) == leg))
            actions.Add("board-conductor-passengers");
        // Offered only when the attached stop is this leg, an unsecured capacity unit is still in
        // the consist, the consist is confirmed, and the stage is "ready".
        if (AttachedPassengerStop(work.State, context) == leg &&
            ServiceState(work.State).UnsecuredUnitIds.Any(id =>
                ServiceCapacityIds(passenger).Contains(id) &&
                work.State.Equipment.Any(car =>
                    car.RollingStockId == id)) &&
            work.State.ConsistConfirmed && work.State.Stage == "ready")
            actions.Add("secure-conductor-platform-for-switching");
    }

    /// <summary>
    /// Requires an assigned, live, unheld, briefed job with an engineer who is assigned and not
    /// terminal, and a current state.
    /// </summary>
    private bool ParkedPassengerAuthority(Work work,
        NativePhysicalConductorContext context)
    {
        return !retired && work.AssignedOperatorId is not null &&
            !Terminal(work.State.Stage) && work.State.Stage != "held" &&
            work.State.HoldText is null && work.State.BriefingReviewed &&
            context.EngineerAssigned && !context.EngineerTerminal &&
            Current(work.State, context);
    }

    /// <summary>
    /// Re-checks authority because the command can arrive after the actions were listed.
    /// </summary>
    private NativePhysicalConductorResult SecureParkedCoaches(Work work,
        Guid actor, SimulationOperationsCommand command,
        NativePhysicalConductorContext context)
    {
        if (!ParkedPassengerAuthority(work, context))
            return Refused("simulation_passenger_action_unavailable");
        OrganizationConductorPassengerState passenger = work.State.Passenger!;
        SimulationPassengerParkedCut? cut = ParkedCuts(work.State).FirstOrDefault(
            row => row.CutId == command.PassengerCutId);
        // The cut must exist, be unsecured and be at a service stop; securing the same cut again
        // is refused.
        if (cut is null || cut.SecuredForPickup ||
            !ParkedCutAtServiceStop(work.State, context, cut))
            return Refused("simulation_passenger_parked_location_required");
        // Only cars that are capacity units leave the unsecured list; other cars in the cut are
        // ignored.
        var required = ServiceCapacityIds(passenger);
        OrganizationConductorServiceEquipmentState service =
            ServiceState(work.State);
        OrganizationConductorJobState next = WithService(
            work.State, service with { ParkedCuts =
                [.. service.ParkedCuts.Select(row => row.CutId ==
                    cut.CutId ? row with { SecuredForPickup = true } : row)],
                UnsecuredUnitIds = [.. service.UnsecuredUnitIds.Except(
                cut.CarIds.Where(required.Contains))] });
        return CommitPassenger(work, Event(next,
            "parked-coaches-secured", actor,
            cut.CutId.ToString("D")));
    }
}
