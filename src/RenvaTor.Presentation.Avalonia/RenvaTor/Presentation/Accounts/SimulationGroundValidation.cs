/*
 * Checks Ground work on a conductor job in two ways: by replaying its whole stored event history,
 * and by matching one command against the state it left behind. IsValid rebuilds each order's
 * stage from waiting by walking the events in sequence, tracking the current claim and the one
 * outstanding protection. It then requires the rebuilt orders, protection, active order and
 * assignment fields to equal the stored ones, and pairs the ground events with the conductor's own
 * order-executed and ground-order-accepted facts. MatchesAcknowledgement finds the command's
 * conductor and ground job in a session snapshot whose revisions moved past the command's expected
 * one. MatchesTransition then checks the newest event against the command and, when an earlier
 * observation is given, that this event was the only one appended.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Validates the durable Ground committed by a conductor aggregate
/// against its exact paired advance.
/// </summary>
public static partial class SimulationGroundValidation
{
    /// <summary>
    /// Determines whether a Ground command matches the nested conductor
    /// and optional Freight observation in the paired request.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state,
        SimulationFreightSnapshot freight,
        SimulationOperationsCommand command, Guid? operatorId,
        SimulationConductorJobObservation previous = null)
    {
        // Rejects before any event is read. The operator must be a non-empty id, and the snapshot
        // must be an operating session for the command's session. Both Revision and SavedRevision
        // must be past ExpectedRevision, so a command expecting revision 7 needs both at 8 or
        // more. The conductor job must match on both the conductor and the engineer job id, and
        // its ground work must carry the command's ground job.
        if (!SimulationGroundProtocol.ValidCommand(command) ||
            operatorId is not { } owner || owner == Guid.Empty ||
            state.SessionId != command.SessionId ||
            state.Profile != "OperatingSession" ||
            state.Operations is not { } operations ||
            operations.Revision <= command.ExpectedRevision ||
            operations.SavedRevision <= command.ExpectedRevision ||
            !SimulationConductorValidation.IsValid(operations, state) ||
            operations.ConductorJobs.FirstOrDefault(row =>
                row.ConductorJobId == command.ConductorJobId &&
                row.EngineerJobId == command.JobId) is not { } child ||
            child.GroundWork is not { } work ||
            work.GroundJobId != command.GroundJobId)
            return false;
        // Every action needs a matching ground transition; only execute-ground-order also has its
        // execution checked against the freight snapshot. operatorId.Value cannot fail here
        // because the first check rejected a null operator.
        return MatchesTransition(child, command, operatorId, previous) &&
            (command.Action != "execute-ground-order" ||
             SimulationConductorFreightValidation.MatchesExecution(state,
                freight, command.GroundExecution, operatorId.Value, child,
                previous));
    }

    /// <summary>
    /// The ground work a command left behind: the command's ground job with exactly one event
    /// appended to the earlier history when that is known, naming the command's action, operator
    /// and session. A claim moves the generation the command saw on by one and leaves the claimant
    /// assigned; a release keeps the generation and leaves nobody assigned; an accept names the
    /// command's order; every other order action keeps the generation and carries the command's
    /// order, evidence and execution.
    /// </summary>
    internal static bool MatchesTransition(
        SimulationConductorJobObservation child,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationConductorJobObservation previous = null)
    {
        // An operator and at least one ground event are required, since the last event is the one
        // compared with the command.
        if (child?.GroundWork is not { } work || work.GroundJobId != command.GroundJobId ||
            operatorId is not { } actor || actor == Guid.Empty || work.Events.IsDefaultOrEmpty)
            return false;
        // When the earlier observation has ground work, the history may grow by exactly one: four
        // earlier events need exactly five now, with the first four equal under Same. Without
        // earlier ground work the prefix is not checked.
        if (previous?.GroundWork is { } before &&
            (before.GroundJobId != work.GroundJobId || before.Events.IsDefault ||
             work.Events.Length != before.Events.Length + 1 ||
             !Same(work.Events.Take(before.Events.Length).ToArray(), before.Events.ToArray())))
            return false;
        // The appended event is the last one because events are held in sequence order.
        var entry = work.Events[^1];
        // The event must name the command's action, operator and session before any
        // action-specific field is compared.
        if (entry is null || entry.Kind != command.Action || entry.OperatorId != actor ||
            entry.SessionId != command.SessionId)
            return false;
        // Enable is only matched as sequence 1, which is where IsValid requires it. Accept is
        // compared on its order id alone; IsValid lets accepts carry a generation other than the
        // claim's and come from an operator who holds no claim.
        return command.Action switch
        {
            SimulationGroundProtocol.Enable => work.Role == command.GroundRole && entry.Sequence == 1,
            SimulationGroundProtocol.Claim => entry.AssignmentGeneration == command.GroundAssignmentGeneration + 1 &&
                work.AssignedOperatorId == actor,
            SimulationGroundProtocol.Release => entry.AssignmentGeneration == command.GroundAssignmentGeneration &&
                work.AssignedOperatorId is null,
            SimulationGroundProtocol.Accept => entry.OrderId == command.GroundOrderId,
            _ => entry.AssignmentGeneration == command.GroundAssignmentGeneration &&
                entry.OrderId == command.GroundOrderId && entry.Evidence == command.GroundEvidence &&
                entry.Execution == command.GroundExecution,
        };
    }

    /// <summary>
    /// All equality on events, orders, protection and retained work in this class goes through this
    /// one comparison.
    /// </summary>
    private static bool Same<T>(T left, T right) =>
        SimulationMixedConductorValidation.Same(left, right);

    /// <summary>
    /// An equipment list must be present, though an empty list passes. It holds at most 1024
    /// non-null rows, each accepted by the formation check, and names each rolling stock id once;
    /// two rows for the same car make the distinct count smaller than the length and fail.
    /// </summary>
    internal static bool ValidEquipment(
        ImmutableArray<SimulationConductorEquipment> equipment) =>
        !equipment.IsDefault && equipment.Length <= 1024 &&
        equipment.All(row => row is not null &&
            SimulationFormationValidation.ValidEquipment(row)) &&
        equipment.Select(row => row.RollingStockId).Distinct().Count() ==
            equipment.Length;

    /// <summary>
    /// A null execution fails because its null order id never equals a Guid. Both expected
    /// revisions must lie between 1 and long.MaxValue - 1, and the execution must be confirmed. A
    /// cut length, if given, must be finite and above zero, so NaN, infinities, 0 and negatives are
    /// refused.
    /// </summary>
    private static bool ValidExecution(
        SimulationConductorFreightExecution execution, Guid orderId) =>
        execution?.OrderId == orderId &&
        execution.ExpectedFreightRevision is >= 1 and < long.MaxValue &&
        execution.ExpectedFormationRevision is >= 1 and < long.MaxValue &&
        execution.Confirmed &&
        (execution.CutLengthMm is null ||
            (double.IsFinite(execution.CutLengthMm.Value) &&
             execution.CutLengthMm > 0));
    /// <summary>
    /// Domain-validates a committed Ground work record and its retained
    /// event relationship before any paired advance is compared.
    /// </summary>
    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationSessionSnapshot session = null)
    {
        // Without ground work the job is valid only if the conductor never recorded a
        // ground-order-accepted fact, since such a fact needs a ground accept to pair with.
        if (child.GroundWork is not { } work)
            return !child.Events.Any(entry => entry is not null &&
                entry.Kind == "ground-order-accepted");
        // Ground work needs a non-empty freight master bill of valid orders. The ground job id
        // must be non-empty and differ from every other job id on the observation.
        // SourceOrdersSha256 must be the lowercase hex SHA-256 of the master bill's orders
        // serialized with the account JSON options, so the stored hash pins that exact order list.
        // An assigned operator may be absent but not Guid.Empty.
        if (child.Freight is not { Orders.IsDefaultOrEmpty: false } masterBill ||
            masterBill.Orders.Any(row => row is null) ||
            !SimulationConductorFreightValidation.ValidOrders(
                masterBill.Orders.Select(row => row.Order).ToImmutableArray()) ||
            work.GroundJobId == Guid.Empty ||
            work.GroundJobId == child.ConductorJobId ||
            work.GroundJobId == child.EngineerJobId ||
            work.GroundJobId == child.StationCargo?.CargoJobId ||
            work.GroundJobId == child.Passenger?.Baggage?.BaggageJobId ||
            work.Role is not ("Switchman" or "Brakeman") ||
            work.SourceOrdersSha256 != Convert.ToHexStringLower(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                        masterBill.Orders.Select(row => row.Order).ToImmutableArray(),
                        AccountProtocol.Json))) ||
            work.AssignedOperatorId == Guid.Empty) return false;
        // Generation lies between 0 and long.MaxValue - 1 and is at least 1 while someone is
        // assigned. The work's orders must line up one to one with the master bill by order id, in
        // the same order. There are 1 to 256 events and up to 8 distinct allowed actions, all
        // known and none of them enable. A reason, if any, has 1 to 120 lowercase ASCII letters,
        // digits or underscores.
        if (work.AssignmentGeneration < 0 ||
            work.AssignmentGeneration == long.MaxValue ||
            work.AssignedOperatorId is not null &&
            work.AssignmentGeneration == 0 ||
            work.Orders.IsDefault ||
            work.Orders.Any(row => row is null) ||
            work.Orders.Length != masterBill.Orders.Length ||
            !work.Orders.Select(row => row.OrderId).SequenceEqual(
                masterBill.Orders.Select(row => row.Order.OrderId)) ||
            work.Events.IsDefaultOrEmpty || work.Events.Length > 256 ||
            work.AllowedActions.IsDefault ||
            work.AllowedActions.Length > 8 ||
            work.AllowedActions.Distinct().Count() !=
                work.AllowedActions.Length ||
            work.AllowedActions.Any(action =>
                !SimulationGroundProtocol.IsAction(action) ||
                action == "enable-ground-work") ||
            work.Reason is not null && (work.Reason.Length is < 1 or > 120 ||
                !work.Reason.All(c => char.IsAsciiLetterLower(c) ||
                    char.IsAsciiDigit(c) || c == '_'))) return false;
        // The replay starts every order back at waiting with no equipment or evidence; the events
        // must then rebuild the stored stages exactly, which the final comparison checks.
        var orders = work.Orders.Select(row => row with {
            Stage = "waiting", Equipment = [], SetupEvidence = null,
            CompletedMoveSequence = null, CompletionEvidence = null
        }).ToArray();
        // Replay state: the one outstanding protection and the execution given with it, the
        // current claimant with its session and generation, and whether that claim is still held
        // after releases.
        SimulationGroundProtection protection = null;
        SimulationConductorFreightExecution protectionExecution = null;
        Guid? claimedOperator = null;
        Guid? sessionId = null;
        long claimedGeneration = 0;
        var claimed = false;
        foreach (var entryAndIndex in work.Events.Select((entry, index) =>
            (entry, index)))
        {
            var entry = entryAndIndex.entry;
            var index = entryAndIndex.index;
            // Each event's sequence must equal its position plus one, so the third event carries
            // 3. Events from the given session may not pass its completed tick; events from other
            // sessions are not bounded this way. Enable must be exactly the first event and
            // nowhere else.
            if (entry is null || entry.Sequence != index + 1L ||
                entry.SessionId == Guid.Empty ||
                entry.OperatorId == Guid.Empty ||
                entry.Tick < 0 ||
                session is not null &&
                    entry.SessionId == session.SessionId &&
                    entry.Tick > session.CompletedTick ||
                entry.AssignmentGeneration < 0 ||
                !SimulationGroundProtocol.IsAction(entry.Kind) ||
                !ValidEquipment(entry.Equipment) ||
                entry.Kind == "enable-ground-work" != (index == 0)) return false;
            if (entry.Kind == "claim-ground-work")
            {
                // A claim must raise the generation by exactly one from the last claim and carry
                // no order payload. The first claim is therefore 1, and a reclaim after a release
                // is 2.
                if (entry.AssignmentGeneration !=
                        claimedGeneration + 1 || !EmptyEvent(entry)) return false;
                claimedOperator = entry.OperatorId;
                sessionId = entry.SessionId;
                claimedGeneration = entry.AssignmentGeneration;
                claimed = true;
                continue;
            }
            // Apart from accepts, every later event must carry the current claim's generation;
            // enable, coming before any claim, therefore needs 0.
            if (entry.Kind != "accept-ground-order" &&
                entry.AssignmentGeneration != claimedGeneration) return false;
            if (entry.Kind == "enable-ground-work")
            {
                if (!EmptyEvent(entry)) return false;
                continue;
            }
            // Order steps and release need a held claim by the same operator in the same session;
            // accepts are exempt from both this and the generation check.
            if (entry.Kind != "accept-ground-order" &&
                (!claimed || entry.OperatorId != claimedOperator ||
                 entry.SessionId != sessionId)) return false;
            if (entry.Kind == "release-ground-work")
            {
                if (!EmptyEvent(entry)) return false;
                // Release drops the claim but keeps the generation, so the next claim must go one
                // higher.
                claimed = false;
                continue;
            }
            // Orders are worked strictly in master-bill order: an event always targets the first
            // order not yet accepted. Once every order is accepted, no further order event is
            // allowed.
            var position = Array.FindIndex(orders,
                row => row.Stage != "accepted");
            if (position < 0 || entry.OrderId != orders[position].OrderId)
                return false;
            var order = orders[position];
            var masterOrder = masterBill.Orders[position];
            // Only protect and execute may carry equipment or an execution, and only execute and
            // accept may carry a completed move sequence.
            if (entry.Kind is not ("protect-ground-order" or
                    "execute-ground-order") &&
                (!entry.Equipment.IsEmpty || entry.Execution is not null ||
                 entry.Kind != "accept-ground-order" &&
                    entry.CompletedMoveSequence is not null)) return false;
            switch (entry.Kind)
            {
                case "protect-ground-order":
                    // Protection needs a waiting order, no other order under protection, and
                    // equipment covering every car the master order lists; extra units are
                    // allowed. The protection record keeps the order, train, owner, the event's
                    // sequence and the rolling stock ids.
                    if (order.Stage != "waiting" || protection is not null ||
                        entry.Equipment.IsEmpty ||
                        entry.Evidence is not null ||
                        entry.CompletedMoveSequence is not null ||
                        !ValidExecution(entry.Execution, order.OrderId) ||
                        !masterOrder.Order.CarIds.All(id => entry.Equipment.Any(
                            unit => unit.RollingStockId == id))) return false;
                    orders[position] = order with {
                        Stage = "protected", Equipment = entry.Equipment
                    };
                    protection = new(order.OrderId, child.TrainId,
                        entry.OperatorId, entry.Sequence,
                        [.. entry.Equipment.Select(row => row.RollingStockId)]);
                    // The protect execution's cut length is the one the execute step must repeat.
                    protectionExecution = entry.Execution;
                    break;
                case "prepare-ground-order":
                    // Preparing needs the protection held for this very order, owned by the
                    // event's operator, plus evidence text.
                    if (order.Stage != "protected" || protection?.OrderId !=
                            order.OrderId || protection.OwnerOperatorId !=
                                entry.OperatorId ||
                        !SimulationGroundProtocol.Text(entry.Evidence))
                        return false;
                    orders[position] = order with {
                        Stage = "prepared", SetupEvidence = entry.Evidence
                    };
                    break;
                case "execute-ground-order":
                    // Execution must follow preparation and be done by the protection owner. It
                    // repeats the protected equipment in the same order and the protect cut
                    // length, and carries the master bill's positive completed move sequence. A
                    // conductor order-executed fact with the same session, tick and operator must
                    // exist.
                    if (order.Stage != "prepared" ||
                        protection?.OrderId != order.OrderId ||
                        protection.OwnerOperatorId != entry.OperatorId ||
                        entry.Evidence is not null ||
                        !ValidExecution(entry.Execution, order.OrderId) ||
                        entry.Execution.CutLengthMm !=
                            protectionExecution?.CutLengthMm ||
                        !entry.Equipment.SequenceEqual(order.Equipment) ||
                        entry.CompletedMoveSequence is not > 0 ||
                        entry.CompletedMoveSequence !=
                        masterOrder.CompletedMoveSequence ||
                        !child.Events.Any(fact => fact is not null &&
                            fact.Kind == "order-executed" &&
                            fact.SessionId == entry.SessionId &&
                            fact.Tick == entry.Tick &&
                            fact.OperatorId == entry.OperatorId))
                        return false;
                    orders[position] = order with {
                        Stage = "performed",
                        CompletedMoveSequence = entry.CompletedMoveSequence
                    };
                    break;
                case "clear-ground-order":
                    // Clearing a performed order frees its protection, so the next order can be
                    // protected; only the owner can clear.
                    if (order.Stage != "performed" ||
                        protection?.OwnerOperatorId != entry.OperatorId ||
                        !SimulationGroundProtocol.Text(entry.Evidence))
                        return false;
                    orders[position] = order with {
                        Stage = "clear", CompletionEvidence = entry.Evidence
                    };
                    protection = null;
                    protectionExecution = null;
                    break;
                case "cancel-ground-order":
                    // Cancel works only before execution, from protected or prepared. It returns
                    // the order to a fresh waiting state and frees the protection; a performed
                    // order can only be cleared.
                    if (order.Stage is not ("protected" or "prepared") ||
                        protection?.OwnerOperatorId != entry.OperatorId ||
                        !SimulationGroundProtocol.Text(entry.Evidence))
                        return false;
                    orders[position] = order with {
                        Stage = "waiting", Equipment = [],
                        SetupEvidence = null, CompletedMoveSequence = null,
                        CompletionEvidence = null
                    };
                    protection = null;
                    protectionExecution = null;
                    break;
                case "accept-ground-order":
                    // Acceptance needs a cleared order with no protection outstanding, and it
                    // repeats the move sequence recorded at execution. It must match a conductor
                    // ground-order-accepted fact whose text is the order id in D format, with the
                    // same session, tick, operator and generation.
                    if (order.Stage != "clear" || protection is not null ||
                        entry.Evidence is not null ||
                        entry.CompletedMoveSequence !=
                            order.CompletedMoveSequence ||
                        !child.Events.Any(fact =>
                            fact is not null &&
                            fact.Kind == "ground-order-accepted" &&
                            fact.Text == order.OrderId.ToString("D") &&
                            fact.SessionId == entry.SessionId &&
                            fact.Tick == entry.Tick &&
                            fact.OperatorId == entry.OperatorId &&
                            fact.AssignmentGeneration ==
                                entry.AssignmentGeneration))
                        return false;
                    orders[position] = order with { Stage = "accepted" };
                    break;
                // Kinds not handled above are refused.
                default: return false;
            }
        }
        // The searches inside the loop would let one conductor fact serve several events. Counts
        // and in-order pairings are therefore checked here: the nth ground execution must share
        // session, tick and operator with the nth conductor order-executed fact.
        var workAccepts = work.Events.Where(entry =>
            entry.Kind == "accept-ground-order").ToArray();
        var workExecutions = work.Events.Where(entry =>
            entry.Kind == "execute-ground-order").ToArray();
        var conductorAccepts = child.Events.Where(entry =>
            entry is not null && entry.Kind == "ground-order-accepted").ToArray();
        var conductorExecutions = child.Events.Where(entry =>
            entry is not null && entry.Kind == "order-executed").ToArray();
        if (workAccepts.Length != conductorAccepts.Length ||
            workExecutions.Length != conductorExecutions.Length ||
            !workExecutions.Zip(conductorExecutions).All(pair =>
                pair.First.SessionId == pair.Second.SessionId &&
                pair.First.Tick == pair.Second.Tick &&
                pair.First.OperatorId == pair.Second.OperatorId))
            return false;
        // Each accept is paired in order with a conductor fact, which must agree on session, tick,
        // operator, generation and order id. The conductor's latest claimed or released event
        // before that fact must be a claim by the same operator at the same generation. For
        // example, an accept at generation 2 needs a conductor claimed event at generation 2 with
        // no release after it.
        foreach (var ground in workAccepts.Zip(conductorAccepts))
        {
            var fact = ground.Second;
            var previous = child.Events.LastOrDefault(row =>
                row is not null && row.Sequence < fact.Sequence &&
                row.Kind is "claimed" or "released");
            if (fact.SessionId != ground.First.SessionId ||
                fact.Tick != ground.First.Tick ||
                fact.OperatorId != ground.First.OperatorId ||
                fact.AssignmentGeneration != ground.First.AssignmentGeneration ||
                fact.Text != ground.First.OrderId!.Value.ToString("D") ||
                previous is null || previous.Kind != "claimed" ||
                previous.OperatorId != fact.OperatorId ||
                previous.AssignmentGeneration != fact.AssignmentGeneration)
                return false;
        }
        // The active order is the first one in a stage from protected to clear, or null when every
        // order is waiting or accepted.
        var active = orders.FirstOrDefault(row =>
            row.Stage is "protected" or "prepared" or "performed" or "clear")
            ?.OrderId;
        // The stored record must equal the replay in its orders, protection, active order and
        // generation, and its move sequences must match the master bill. AssignmentRequired holds
        // exactly when some order is unaccepted and nobody is assigned. With no assignee only
        // claim and accept may be offered; with one, the replay must end with that operator's
        // claim still held and, when a session is given, made in it.
        return Same(orders, work.Orders.ToArray()) &&
            Same(protection, work.Protection) &&
            active == work.ActiveOrderId &&
            orders.Select(row => row.CompletedMoveSequence).SequenceEqual(
                masterBill.Orders.Select(row => row.CompletedMoveSequence)) &&
            claimedGeneration == work.AssignmentGeneration &&
            work.AssignmentRequired == (orders.Any(row =>
                row.Stage != "accepted") && work.AssignedOperatorId is null) &&
            (work.AssignedOperatorId is null
                ? work.AllowedActions.All(action => action is
                    "claim-ground-work" or "accept-ground-order")
                : claimed &&
                    work.AssignedOperatorId == claimedOperator &&
                    (session is null || sessionId == session.SessionId));
    }

    /// <summary>
    /// An event with no order, evidence, move sequence, execution or equipment; enable, claim and
    /// release must all have this shape.
    /// </summary>
    private static bool EmptyEvent(SimulationGroundEvent entry) =>
        entry.OrderId is null && entry.Evidence is null &&
        entry.CompletedMoveSequence is null && entry.Execution is null &&
        entry.Equipment.IsEmpty;

    internal static bool SameRetained(
        SimulationConductorJobObservation before,
        SimulationConductorJobObservation after)
    {
        // The assignment must stand as it was, held or not. Assignment, actions and reason are
        // blanked so that only the retained history is compared.
        if (before.GroundWork?.AssignedOperatorId != after.GroundWork?.AssignedOperatorId) return false;
        // A missing ground work stays null on that side. In the blanked copies, events, orders,
        // protection and generation are left to be compared by Same.
        var left = before.GroundWork is null ? null : before.GroundWork with {
            AssignedOperatorId = null, AssignmentRequired = false,
            AllowedActions = [], Reason = null
        };
        var right = after.GroundWork is null ? null : after.GroundWork with {
            AssignedOperatorId = null, AssignmentRequired = false,
            AllowedActions = [], Reason = null
        };
        return Same(left, right);
    }
}
