/*
 * Handles freight moves on simulated trains and restores converted freight cuts when saved state
 * loads. Setting out uncouples a tail of cars as a standing engineless train, and picking up
 * couples cars from such a cut onto a train. ChangeFreightCore checks a request under the gate
 * lock and builds the next move, the kept equipment, the hold list and a commit closure, and it
 * changes nothing until an optional beforeCommit callback declines to veto. The commit replaces
 * train fields, composition, formation, footprint totals and freightState together. RestoreFreight
 * validates saved freight, places each converted cut through ConvertCut, then checks every
 * recorded move against current edges, trains and inventory.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns null on success or a refusal code. Every check runs before any field changes, so a
    /// refusal leaves trains and all three states as they were.
    /// </summary>
    private string? ChangeFreightCore(
        Guid sessionId,
        Guid operatorId,
        string action,
        Guid trainId,
        SimulationFreightRequest request,
        SimulationConductorFreightOrder? order,
        Guid? conductorJobId,
        Func<SimulationFreightMove, ImmutableArray<SimulationConductorEquipment>, ImmutableArray<NativeEnginelessTrain>, string?>? beforeCommit,
        Guid? groundJobId = default)
    {
        // Revision checks, preparation and commit all happen inside one lock, so no other call
        // holding gate can change freight or formation state between the checks and the commit.
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train)) return "simulation_train_unknown";
            var refusal = FreightRefusal(train, groundJobId, operatorId, order?.OrderId);
            if (refusal is not null) return refusal;
            // The cut id is required by both actions: it names the new standing train on setout
            // and the cut being taken on pickup.
            if (sessionId == Guid.Empty || operatorId == Guid.Empty || !request.Confirmed ||
                request.CutId is not { } cutId || cutId == Guid.Empty) return "simulation_freight_confirmation_required";
            // The caller must echo both current revisions, so any freight or formation change
            // since the request was built refuses it.
            if (request.ExpectedRevision != freightState.Revision ||
                request.ExpectedFormationRevision != formationState.Revision) return "simulation_freight_revision_changed";
            // Only car ids are kept here, in equipment order, so tail counts and appended pickups
            // index cars and never locomotives.
            var cars = train.Equipment.Where(row => !row.IsLocomotive).Select(row => row.RollingStockId).ToImmutableArray();
            // Existing standing engineless trains linked to this train go into the hold list
            // passed to beforeCommit.
            var locomotives = StandingEngineless(trainId).Select(Standing).ToArray();
            SimulationFreightMove move;
            ImmutableArray<SimulationConductorEquipment> keptEquipment;
            ImmutableArray<NativeEnginelessTrain> hold;
            Action commit;
            if (action == "setout-cars")
            {
                // The count must lie from 1 to the car total, e.g. 1..5 for five cars. The cut
                // length must lie strictly between Epsilon and the train length minus Epsilon, so
                // both parts keep some length. The cut id must not already be used by a move or a
                // train.
                if (request.PickupCarIds is not null ||
                    request.TailCarCount is not { } count || count <= 0 || count > cars.Length ||
                    request.CutLengthMm is not { } cutLength ||
                    !double.IsFinite(cutLength) || cutLength <= Epsilon ||
                    cutLength >= train.LengthMm - Epsilon ||
                    freightState.Moves.Any(row => row.CutId == cutId) || trains.ContainsKey(cutId)) return "simulation_freight_setout_invalid";
                // TakeLast runs over all equipment here, not just cars, so a locomotive among the
                // last count rows refuses the setout.
                if (train.Equipment.TakeLast(count).Any(row => row.IsLocomotive)) return "simulation_freight_setout_invalid";
                var passengerRefusal = PassengerEquipmentRefusal(cars.TakeLast(count), trainId, conductorJobId);
                if (passengerRefusal is not null) return passengerRefusal;
                // The split index counts equipment rows: eight rows with a count of 3 split at
                // index 5.
                if (PrepareSplit(train, train.Equipment.Length - count, cutId, cutLength, null, false,
                        conductorJobId, out var plan) is { } planRefusal) return planRefusal;
                move = SetoutMove(sessionId, operatorId, plan);
                keptEquipment = plan.Kept.Equipment;
                // The leaving cut is held as a new engineless train that records this train as the
                // one that left it, with its occupied block ids sorted.
                hold = [.. locomotives, new NativeEnginelessTrain(
                    cutId, trainId, plan.LeavingCars,
                    cutLength,
                    plan.Leaving.CurrentBlockId,
                    Occupied(plan.Leaving).Order().ToImmutableArray(),
                    plan.LeavingBody, false)];
                // The split is only applied inside Committed, after the order checks and
                // beforeCommit.
                commit = () => CommitSplit(plan);
            }
            else if (action == "pickup-cars")
            {
                // The target must be another train that exists, has no locomotive and has been
                // placed on track.
                if (request.TailCarCount is not null || cutId == trainId ||
                    !trains.TryGetValue(cutId, out var target) || !Engineless(target) || target.Footprint.Count == 0)
                {
                    return "simulation_freight_cut_unknown";
                }
                var source = Standing(target);
                if (GroundEquipmentRefusal(source.CarIds, groundJobId, operatorId, order?.OrderId) is { } sourceRefusal)
                    return sourceRefusal;
                if (PassengerEquipmentRefusal(source.CarIds, trainId, conductorJobId, true) is { } passengerRefusal)
                    return passengerRefusal;
                // PreparePickup chooses which cars move and gives a residual when part of the cut
                // stays behind.
                if (PreparePickup(train, source, request.PickupCarIds, request.CutLengthMm,
                        out var mutation) is { } pickupRefusal) return pickupRefusal;
                var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
                // Picked cars are appended after the train's own cars, so the new formation keeps
                // the existing order first.
                var carIds = cars.AddRange(mutation.CarIds);
                if (FormationEquipment(train, carIds, inventory,
                        out keptEquipment) is { } equipmentRefusal)
                {
                    return equipmentRefusal;
                }
                var pickupResidual = mutation.Residual;
                NativeSimulationTrackSpan contactFace;
                NativeCompositionState nextComposition;
                NativeSimulationFormationState nextFormation;
                try
                {
                    // With a residual, the cut stays in the composition as a standing train.
                    // Without one, the cut joins this train.
                    nextComposition = pickupResidual is not null
                        ? NativeCompositionFold.Standing(
                            compositionStarting, compositionState, cutId, trainId,
                            ImmutableArray<NativeSimulationTrackSpan>.Empty)
                        : NativeCompositionFold.Join(
                            compositionStarting, compositionState, trainId, cutId,
                            Makeup(train).Locomotives, null, Makeup(train).LeadControllingLocomotive);
                    // Both old rows are dropped, then the train's new row and any residual row for
                    // the cut are added, sorted by TrainId.
                    var trainRows = formationState.Trains.Where(
                            row => row.TrainId != trainId && row.TrainId != cutId)
                        .Append(new NativeSimulationTrainFormation(
                            trainId, carIds, mutation.TrainLengthMm));
                    if (pickupResidual is not null)
                    {
                        trainRows = trainRows.Append(new NativeSimulationTrainFormation(
                            cutId, pickupResidual.CarIds,
                            pickupResidual.LengthMm));
                    }
                    nextFormation = formationState with
                    {
                        Revision = formationState.Revision + 1,
                        Trains = trainRows.OrderBy(row => row.TrainId).ToImmutableArray(),
                    };
                    // Validate and the composition fold report problems as InvalidDataException,
                    // and its message is returned as the refusal code.
                    NativeSimulationFormationState.Validate(nextFormation, definition.LayoutId);
                }
                catch (InvalidDataException exception)
                {
                    return exception.Message;
                }
                // The world edge count swaps out both old footprints for the new ones. For
                // example, a total of 100 with train 4, target 2, body 5 and residual 1 stays 100.
                var total = totalFootprintEdges - train.Footprint.Count - target.Footprint.Count +
                    mutation.Body.Count + (pickupResidual?.Footprint.Length ?? 0);
                if (mutation.Body.Count > MaximumFootprintEdges || total > 4096) return "simulation_world_footprint_limit";
                contactFace = mutation.ContactFace;
                // Move ids are the next position in the move list. The contact face edge and its
                // ToMm form the move's location.
                move = new SimulationFreightMove(
                    freightState.Moves.Length + 1L, sessionId, tickSequence, operatorId,
                    action, trainId, cutId, mutation.CarIds, mutation.PickedLengthMm,
                    contactFace.EdgeId, contactFace.ToMm)
                {
                    Remainder = pickupResidual is null ? null : FreightRemainder(pickupResidual)
                };
                // The taken cut leaves the hold list, and any residual is re-added with its
                // reduced cars, length, block and footprint.
                hold = locomotives.Where(row => row.TrainId != cutId).ToImmutableArray();
                if (pickupResidual is not null) hold = hold.Add(source with
                {
                    LeftBy = trainId, CarIds = pickupResidual.CarIds,
                    LengthMm = pickupResidual.LengthMm,
                    CurrentBlockId = pickupResidual.CurrentBlockId,
                    BlockIds = Occupied(pickupResidual.Footprint, pickupResidual.CurrentBlockId).Order().ToImmutableArray(),
                    Footprint = pickupResidual.Footprint
                });
                var nextBlock = FindCurrentBlock(mutation.Body, train.CurrentBlockId);
                // Copies of the prepared values are captured so the commit closure only assigns
                // and does no further computation.
                var picked = keptEquipment;
                var pickedLength = mutation.TrainLengthMm;
                var pickedBody = mutation.Body;
                commit = () =>
                {
                    train.Footprint = pickedBody;
                    train.CurrentBlockId = nextBlock;
                    train.LengthMm = pickedLength;
                    train.Equipment = picked;
                    // If the whole cut was taken, its train entry is removed. Otherwise the target
                    // shrinks to the residual, and its equipment positions are renumbered from
                    // zero.
                    if (pickupResidual is null) trains.Remove(cutId);
                    else
                    {
                        target.Footprint = [.. pickupResidual.Footprint];
                        target.CurrentBlockId = pickupResidual.CurrentBlockId;
                        target.LengthMm = pickupResidual.LengthMm;
                        target.Equipment = pickupResidual.CarIds.Select(
                            (id, position) => Equipment(inventory[id], position)).ToImmutableArray();
                    }
                    compositionState = nextComposition;
                    formationState = nextFormation;
                    totalFootprintEdges = total;
                    pairEndings.Remove(trainId);
                };
            }
            else
            {
                return "simulation_freight_action_invalid";
            }
            // A conductor order must match the action, the cut, the exact car id sequence, and the
            // location within Epsilon, or the move is refused.
            if (order is not null)
            {
                if (order.Action != action || order.CutId != cutId ||
                    order.CarIds.IsDefaultOrEmpty || !order.CarIds.SequenceEqual(move.CarIds)) return "simulation_conductor_order_equipment_changed";
                if (order.EdgeId != move.EdgeId ||
                    !double.IsFinite(order.OffsetMm) ||
                    Math.Abs(order.OffsetMm - move.OffsetMm) > Epsilon) return "simulation_conductor_order_location_required";
            }
            // Capacity is checked again here, because appending this move must not exceed the
            // retained limit.
            if (freightState.Moves.Length >= MaximumRetainedCycleOccurrences)
                return "simulation_freight_capacity_exceeded";
            var nextFreight = WithMove(move);
            if (nextFreight is null) return "simulation_freight_state_invalid";
            // beforeCommit runs inside the lock and can veto by returning a code. Only a null
            // result lets Committed apply the change.
            return beforeCommit?.Invoke(move, keptEquipment, hold) is { } refused ? refused : Committed();
            string? Committed()
            {
                commit();
                freightState = nextFreight;
                return null;
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order, starting with the formation refusal, so the first failing rule
    /// decides the returned code.
    /// </summary>
    private string? FreightRefusal(
        Train train, Guid? groundJobId = null, Guid? actor = null,
        Guid? orderId = null)
    {
        if (FormationRefusal(train, groundJobId, actor, orderId) is { } refusal) return refusal;
        if (train.Footprint.Count == 0) return "simulation_placement_required";
        if (train.Forward != train.RequestedForward) return "simulation_freight_direction_changing";
        if (!MakeupMatches(train)) return "simulation_freight_makeup_required";
        if (freightState.Moves.Length >=
            MaximumRetainedCycleOccurrences)
            return "simulation_freight_capacity_exceeded";
        return null;
    }

    /// <summary>
    /// On one edge, both spans must run the same way, and the gap from the cut's end to the train's
    /// start, measured along that direction, must be from -Epsilon to 1+Epsilon mm. For example, a
    /// cut 0→100 and a train 100.5→300 give a gap of 0.5, so the test passes. Across edges, the cut
    /// must end at its edge end, the train must start at its edge start, and both must meet at the
    /// same node.
    /// </summary>
    private bool CouplingGap(NativeSimulationTrackSpan cut,
        NativeSimulationTrackSpan train, out double gap)
    {
        gap = 0;
        if (cut.EdgeId == train.EdgeId)
        {
            if (Math.Sign(cut.ToMm - cut.FromMm) != Math.Sign(train.ToMm - train.FromMm)) return false;
            gap = (train.FromMm - cut.ToMm) * Math.Sign(cut.ToMm - cut.FromMm);
            return gap >= -Epsilon && gap <= 1 + Epsilon;
        }
        var cutEdge = edges[cut.EdgeId];
        var trainEdge = edges[train.EdgeId];
        var cutForward = cut.ToMm > cut.FromMm;
        var trainForward = train.ToMm > train.FromMm;
        return Math.Abs(cut.ToMm - (cutForward ? cutEdge.LengthMm : 0)) <= Epsilon &&
            Math.Abs(train.FromMm - (trainForward ? 0 : trainEdge.LengthMm)) <= Epsilon &&
            (cutForward ? cutEdge.TargetNodeId : cutEdge.SourceNodeId) ==
            (trainForward ? trainEdge.SourceNodeId : trainEdge.TargetNodeId);
    }

    /// <summary>
    /// Returns the footprint in locomotive-end order, reversing it when the train faces backward.
    /// </summary>
    private static List<NativeSimulationTrackSpan> LocomotiveEndBody(Train train) =>
        train.Forward ? train.Footprint.ToList() : ReverseFreightBody(train.Footprint);
    /// <summary>
    /// Reverses both the span order and each span's direction by swapping From and To.
    /// </summary>
    private static List<NativeSimulationTrackSpan> ReverseFreightBody(
        IEnumerable<NativeSimulationTrackSpan> body) =>
        body.Reverse().Select(span => new NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm))
            .ToList();
    /// <summary>
    /// Takes the first tailLength mm of the body into detached and puts the rest into retained,
    /// splitting the span that straddles the boundary. For example, spans of 60 and 80 mm with a
    /// tail of 100 give detached spans of 60 and 40 and a retained span of 40. Pieces no longer
    /// than Epsilon are dropped.
    /// </summary>
    private static void SplitFreightBody(
        IEnumerable<NativeSimulationTrackSpan> body, double tailLength,
        out List<NativeSimulationTrackSpan> detached,
        out List<NativeSimulationTrackSpan> retained)
    {
        detached = new();
        retained = new();
        foreach (var span in body)
        {
            var length = Math.Min(tailLength, Math.Abs(span.ToMm - span.FromMm));
            var split = span.FromMm + Math.Sign(span.ToMm - span.FromMm) * length;
            if (length > Epsilon) detached.Add(span with { ToMm = split });
            if (Math.Abs(span.ToMm - split) > Epsilon) retained.Add(span with { FromMm = split });
            tailLength -= length;
        }
    }

    private NativeSimulationFreightState RestoreFreight(
        NativeSimulationFreightState? saved)
    {
        // With no saved state, an empty freight state for this layout is used. Invalid saved data
        // throws instead of being repaired silently.
        var state = saved ?? NativeSimulationFreightState.Empty(definition.LayoutId);
        NativeSimulationFreightState.Validate(state, definition.LayoutId);
        var inventory = definition.Roster.Inventory.ToDictionary(row => row.Id);
        var (repaired, converted) = NativeFreightConversion.Convert(
            state, inventory, trains.ContainsKey, false);
        // This set holds every car already in a train, so ConvertCut can refuse a car that would
        // end up in two trains.
        var assigned = trains.Values.SelectMany(train => train.Equipment)
            .Select(row => row.RollingStockId).ToHashSet();
        foreach (var item in converted)
        {
            // Each converted cut is logged with its outcome. The first refusal aborts the restore,
            // and each success is recorded in convertedCuts.
            if (ConvertCut(item, inventory, assigned) is { } refusal)
            {
                NativeFreightConversion.Log(item, definition.LayoutId, refusal);
                throw Invalid(refusal);
            }
            NativeFreightConversion.Log(item, definition.LayoutId, null);
            convertedCuts.Add(item.Cut.CutId);
        }
        // Moves may name trains retired by composition, and these count as known here.
        var retired = NativeCompositionFold.Apply(compositionStarting, compositionState).Retired;
        foreach (var move in repaired.Moves)
        {
            // A move is rejected when its train is neither present nor retired, its edge or offset
            // is off the layout, or it names unknown cars. The same edge, offset and car checks
            // apply to any remainder.
            if (!trains.ContainsKey(move.TrainId) && !retired.Contains(move.TrainId) ||
                !edges.TryGetValue(move.EdgeId, out var edge) ||
                move.OffsetMm > edge.LengthMm ||
                move.CarIds.Any(id => !inventory.ContainsKey(id)) ||
                move.Remainder is { } residual &&
                (!edges.TryGetValue(residual.EdgeId, out var residualEdge) ||
                    residual.OffsetMm > residualEdge.LengthMm ||
                    residual.CarIds.Any(id => !inventory.ContainsKey(id))))
                throw Invalid("simulation_freight_source_changed");
        }
        return repaired;
    }

    private string? ConvertCut(
        NativeFreightConversion.Converted item,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        HashSet<Guid> assigned)
    {
        var cut = item.Cut;
        // The cut must be new, sit in a known block, and hold only inventory cars that are not
        // locomotives and not already assigned.
        if (trains.ContainsKey(cut.CutId) || !blocks.Contains(cut.CurrentBlockId) ||
            cut.CarIds.Any(id => !inventory.TryGetValue(id, out var row) ||
                row.IsLocomotive || assigned.Contains(id)))
            return "simulation_freight_source_changed";
        var edgeIds = new HashSet<Guid>();
        NativeSimulationTrackSpan? previous = null;
        // Each footprint edge may appear only once and must lie within its edge length.
        // Consecutive spans must couple across different edges.
        foreach (var row in cut.Footprint)
        {
            if (!edges.TryGetValue(row.EdgeId, out var edge) ||
                !edgeIds.Add(row.EdgeId) ||
                row.FromMm > edge.LengthMm || row.ToMm > edge.LengthMm)
                return "simulation_freight_geometry_invalid";
            if (previous is not null && (!CouplingGap(
                    previous, row, out _) ||
                previous.EdgeId == row.EdgeId))
                return "simulation_freight_geometry_invalid";
            previous = row;
        }
        // The cut's current block must be one that its own footprint occupies.
        if (!Occupied(cut.Footprint, Guid.Empty).Contains(cut.CurrentBlockId))
            return "simulation_freight_geometry_invalid";
        // Both the train count and the world footprint edge count are capped at 4096.
        if (trains.Count >= 4096 || totalFootprintEdges + cut.Footprint.Length > 4096)
            return "simulation_world_footprint_limit";
        // Composition and formation are updated here. A validation failure returns its message,
        // which RestoreFreight turns into an exception.
        try
        {
            compositionState = NativeCompositionFold.Converted(
                compositionStarting, compositionState, item.Row);
            formationState = formationState with
            {
                Revision = formationState.Revision + 1,
                Trains = formationState.Trains.Append(new NativeSimulationTrainFormation(
                    cut.CutId, cut.CarIds, cut.LengthMm)).OrderBy(row => row.TrainId).ToImmutableArray(),
            };
            NativeSimulationFormationState.Validate(formationState, definition.LayoutId);
        }
        catch (InvalidDataException exception) { return exception.Message; }
        var composed = NativeCompositionFold.Apply(compositionStarting, compositionState);
        // The restored cut is placed on its footprint facing forward, with no pending direction
        // change, and held stopped.
        var entering = ComposedTrain(composed.Trains[cut.CutId],
            null, cut.CarIds, cut.LengthMm, inventory);
        entering.Footprint = cut.Footprint.ToList();
        entering.CurrentBlockId = cut.CurrentBlockId;
        entering.Forward = entering.RequestedForward = true;
        entering.HoldReason = "simulation_restored_stopped";
        trains.Add(cut.CutId, entering);
        totalFootprintEdges += cut.Footprint.Length;
        // Its cars are marked as assigned, so later cuts in the same restore cannot claim them.
        foreach (var id in cut.CarIds) assigned.Add(id);
        return null;
    }
}
