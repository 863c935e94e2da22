/*
 * Checks conductor freight commands before they are sent, and afterwards checks that the observed
 * session snapshot reflects the acknowledged command. ValidCommand checks each action's payload
 * shape, using ValidOrders and ValidInstructions to bound order lists. MatchesAcknowledgement
 * first re-runs ValidCommand, then finds the conductor job and checks its newest audit event. When
 * a previous observation is given, it also confirms that unrelated parts of the job stayed the
 * same, then branches on the action. Only execute-conductor-order goes on to MatchesExecution,
 * which ties the completed order to one recorded freight move.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Validates conductor freight commands and their acknowledged observations.</summary>
public static class SimulationConductorFreightValidation
{
    /// <summary>
    /// Every field that belongs to other command kinds must be null, and the conductor job must be
    /// a different job from the engineer job it is attached to. Any action not listed here is
    /// rejected.
    /// </summary>
    public static bool ValidCommand(SimulationOperationsCommand command) =>
        command.SessionId != Guid.Empty && command.JobId != Guid.Empty &&
        command.ExpectedRevision is > 0 and < long.MaxValue &&
        command.ConductorJobId is { } conductor && conductor != Guid.Empty && conductor != command.JobId &&
        command.ScheduleId is null && command.TrainId is null && command.Text is null &&
        command.NpcPersonaId is null && command.NpcEra is null && command.DispatcherRequestId is null &&
        (command.Action switch
        {
            "save-conductor-orders" => command.FreightPlan is { } plan && ValidOrders(plan.Orders) &&
                command.FreightExecution is null,
            "execute-conductor-order" => command.FreightPlan is null &&
                command.FreightExecution is {
                    // Both revisions stay below long.MaxValue, so MatchesExecution can compare
                    // against revision + 1 without overflow. A cut length is optional, but when
                    // given it must be finite and strictly between 0 and 1e6.
                    ExpectedFreightRevision: > 0 and < long.MaxValue,
                    ExpectedFormationRevision: > 0 and < long.MaxValue, Confirmed: true } execution &&
                execution.OrderId != Guid.Empty &&
                (execution.CutLengthMm is not { } length ||
                    (length is > 0 and < 1e6 && double.IsFinite(length))),
            "begin-conductor-switching" or "return-conductor-stop" or "finish-conductor-switching" =>
                command.FreightPlan is null && command.FreightExecution is null,
            _ => false
        });

    /// <summary>One atomic observation is at most 32 orders and 1024 cars.</summary>
    public static bool ValidOrders(ImmutableArray<SimulationConductorFreightOrder> orders)
    {
        // A default array is rejected, but an empty one passes and yields true, so an empty plan
        // is a valid save.
        if (orders.IsDefault || orders.Length > 32) return false;
        // HashSet.Add returns false on a repeated ID, which rejects duplicate orders within the
        // same check.
        var orderIds = new HashSet<Guid>();
        var carCount = 0;
        foreach (var order in orders)
        {
            // LegIndex may range from -1 to 63. Each order also needs 1 to 512 distinct, non-empty
            // car IDs and a finite, non-negative offset.
            if (order is null || order.OrderId == Guid.Empty || !orderIds.Add(order.OrderId) ||
                order.LegIndex < -1 || order.LegIndex >= 64 ||
                order.Action is not ("setout-cars" or "pickup-cars") ||
                order.CutId == Guid.Empty || order.EdgeId == Guid.Empty || !double.IsFinite(order.OffsetMm) ||
                order.OffsetMm < 0 || !ValidInstructions(order.Instructions) || order.CarIds.IsDefaultOrEmpty ||
                order.CarIds.Length > 512 ||
                order.CarIds.Any(id => id == Guid.Empty) || order.CarIds.Distinct().Count() != order.CarIds.Length)
                return false;
            // The running total caps the whole plan at 1024 cars. For example, three orders of 400
            // cars reach 1200 on the third order and fail.
            carCount = checked(carCount + order.CarIds.Length);
            if (carCount > 1024) return false;
        }
        return true;
    }

    /// <summary>
    /// A conductor instruction is at most 240 UTF-16 code units and holds no
    /// control or surrogate characters.
    /// </summary>
    public static bool ValidInstructions(string? text) =>
        text is { Length: <= 240 } &&
        !text.Any(character => char.IsControl(character) || char.IsSurrogate(character));

    /// <summary>
    /// The with-expression copies right's CarIds into left, so record equality compares every other
    /// member. SequenceEqual then compares the car IDs element by element, because ImmutableArray
    /// equality compares array references.
    /// </summary>
    public static bool SameOrder(SimulationConductorFreightOrder left, SimulationConductorFreightOrder? right) =>
        left with { CarIds = right!.CarIds } == right && left.CarIds.SequenceEqual(right.CarIds);

    /// <summary>
    /// Checks that the observed conductor job reflects exactly the acknowledged
    /// command, and, when a previous observation is given, that only the expected
    /// parts of the job changed.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state,
        SimulationFreightSnapshot? freight, SimulationOperationsCommand command, Guid? operatorId,
        SimulationConductorJobObservation? previous = null)
    {
        // Both the live revision and the saved revision must have moved past the command's
        // expected revision. The job must match on both the conductor job ID and the engineer job
        // ID, and it must carry freight work.
        if (!ValidCommand(command) || operatorId is not { } signedOperator || signedOperator == Guid.Empty ||
            state.SessionId != command.SessionId || state.Operations is not { } snapshot ||
            snapshot.Revision <= command.ExpectedRevision || snapshot.SavedRevision <= command.ExpectedRevision ||
            !SimulationConductorValidation.IsValid(snapshot, state) ||
            snapshot.ConductorJobs.FirstOrDefault(job => job.ConductorJobId == command.ConductorJobId &&
                job.EngineerJobId == command.JobId) is not { } child || child.Freight is not { } work)
            return false;
        // The default arm stands for finish-conductor-switching, because ValidCommand has already
        // limited the action to five values.
        var expected = command.Action switch
        {
            "save-conductor-orders" => "orders-saved",
            "begin-conductor-switching" => "switching-begun",
            "execute-conductor-order" => "order-executed",
            "return-conductor-stop" => "return-started",
            _ => "switching-finished"
        };
        // The last event must be this acknowledgement, with the right session, signing operator,
        // kind, no text and the current assignment generation. With a previous observation,
        // exactly one event must have been appended, and the older events must be unchanged: for
        // example, 4 earlier events require 5 now, with the first 4 equal.
        if (child.Events.IsDefaultOrEmpty || child.Events[^1] is not { SessionId: var eventSession } auditEvent || eventSession != command.SessionId ||
            auditEvent.OperatorId != signedOperator || auditEvent.Kind != expected ||
            auditEvent.Text is not null || auditEvent.AssignmentGeneration != child.AssignmentGeneration ||
            (previous is not null &&
            (previous.ConductorJobId != child.ConductorJobId || previous.EngineerJobId != child.EngineerJobId ||
                previous.TrainId != child.TrainId || previous.Events.IsDefault || child.Events.Length != previous.Events.Length + 1 ||
                !SimulationMixedConductorValidation.SameEvents(child.Events.Take(previous.Events.Length), previous.Events))))
            return false;
        // Retained ground state and station cargo work must be unchanged by any conductor freight
        // action.
        if (previous is not null && !SimulationGroundValidation.SameRetained(previous, child)) return false;
        if (previous is not null && !SimulationStationCargoValidation.SameWork(previous, child)) return false;
        // Executing an order may transfer equipment ownership, so that action is exempt from this
        // check.
        if (previous is not null && command.Action != "execute-conductor-order" &&
            !SimulationServiceEquipmentValidation.SameOwnership(previous, child)) return false;
        // The flag passed here is true only for save and finish.
        if (previous is not null && !SimulationMixedConductorValidation.PassengerPreserved(previous,
                child, command.Action is "save-conductor-orders" or "finish-conductor-switching")) return false;
        // Parked passenger coaches are compared only when both observations have passenger work,
        // and executing an order is exempt.
        if (previous?.Passenger is { } beforePassenger && child.Passenger is { } afterPassenger &&
            command.Action != "execute-conductor-order" &&
            !SimulationPassengerCoachValidation.SameParked(beforePassenger, afterPassenger))
            return false;
        // A save must leave no active leg and no return in progress. It must also leave no
        // completed orders, in the same order and count as the plan.
        if (command.Action is "save-conductor-orders")
            return work.ActiveLegIndex is null && !work.Returning &&
                work.Orders.Length == command.FreightPlan!.Orders.Length &&
                work.Orders.Zip(command.FreightPlan!.Orders).All(pair =>
                    pair.First.CompletedMoveSequence is null && SameOrder(pair.First.Order, pair.Second));
        // Every action other than a save must keep the saved order list identical to the previous
        // observation, apart from progress.
        if (previous?.Freight is { } beforeWork && (beforeWork.Orders.Length != work.Orders.Length ||
            !beforeWork.Orders.Zip(work.Orders).All(pair => SameOrder(pair.First.Order, pair.Second.Order))))
            return false;
        if (command.Action is "begin-conductor-switching")
        {
            // Single requires exactly one engineer job with this ID.
            var engineerJob = snapshot.Jobs.Single(job => job.JobId == command.JobId);
            // The expected leg is -1 only when an uncompleted order has LegIndex -1 and the
            // engineer is at leg 0 without an acknowledged arrival. For example, if the engineer
            // is at leg 0 but arrival is acknowledged, the expected leg is 0.
            var expectedLeg = work.Orders.Any(order =>
                    order.Order.LegIndex == -1 && order.CompletedMoveSequence is null) &&
                engineerJob.LegIndex == 0 && !engineerJob.ArrivalAcknowledged ? -1 : (int?)engineerJob.LegIndex;
            return work.ActiveLegIndex == expectedLeg && !work.Returning;
        }
        // Starting a return keeps the current leg active and sets Returning.
        if (command.Action is "return-conductor-stop")
            return work.ActiveLegIndex is not null && work.Returning;
        if (command.Action is "finish-conductor-switching")
            return work.ActiveLegIndex is null && !work.Returning;
        // Only execute-conductor-order reaches this point.
        return MatchesExecution(state, freight, command.FreightExecution, signedOperator, child, previous);
    }

    /// <summary>Freight owns one exact move and engineer equipment is exactly the car set.</summary>
    internal static bool MatchesExecution(SimulationSessionSnapshot state, SimulationFreightSnapshot? freight,
        SimulationConductorFreightExecution execution, Guid operatorId, SimulationConductorJobObservation child,
        SimulationConductorJobObservation? previous = null)
    {
        // The freight and formation revisions must each be exactly one past the expected values.
        // The executed order's CompletedMoveSequence selects the move, which must come from the
        // same session, operator and train.
        if (child.Freight is not { } work || freight is null || !SimulationFreightValidation.IsValid(freight, state) ||
            freight.TrainId != child.TrainId || freight.Revision != execution.ExpectedFreightRevision + 1 ||
            freight.SavedRevision < freight.Revision || freight.FormationRevision != execution.ExpectedFormationRevision + 1 ||
            work.Orders.FirstOrDefault(progress => progress.Order.OrderId == execution.OrderId) is not
                { CompletedMoveSequence: { } sequence } progress ||
            freight.Moves.FirstOrDefault(move => move.Sequence == sequence) is not { } move ||
            move.SessionId != state.SessionId || move.OperatorId != operatorId || move.TrainId != child.TrainId)
            return false;
        var order = progress.Order;
        // Offsets may differ by at most 1e-6 mm. A cut length is required, and must equal the move
        // length, for setouts or moves with a remainder, and must be absent otherwise. The
        // engineer's equipment order and the train length must match the freight.
        return move.CutId == order.CutId && move.Action == order.Action && move.EdgeId == order.EdgeId &&
            Math.Abs(move.OffsetMm - order.OffsetMm) <= 1e-6 && move.CarIds.SequenceEqual(order.CarIds) &&
            (order.Action is not "setout-cars" && move.Remainder is null ? execution.CutLengthMm is null :
                execution.CutLengthMm == move.LengthMm) &&
            (order.Action is not "pickup-cars" || SimulationFreightValidation.MatchesPickupReceipt(freight, move)) &&
            child.Equipment.Select(member => member.RollingStockId).SequenceEqual(
                freight.Members.Select(member => member.RollingStockId)) &&
            state.Trains.Single(train => train.TrainId == child.TrainId).LengthMm == freight.LengthMm &&
            SimulationPassengerCoachValidation.MatchesFreight(child, previous, freight, move) &&
            SimulationServiceEquipmentValidation.MatchesFreight(child, previous, freight, move);
    }
}
