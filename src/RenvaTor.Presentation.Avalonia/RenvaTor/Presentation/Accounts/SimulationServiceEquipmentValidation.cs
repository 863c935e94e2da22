/*
 * Checks that the service-equipment part of a conductor job observation is consistent on its own
 * and that it changed correctly between two observations. The single-observation check builds the
 * set of service units from passenger service ids and station-cargo capacity. It then tests
 * per-car piece capacity across leg boundaries and ties every parked cut and location row back to
 * freight orders, baggage, cargo and passenger data. The transition checks take a previous and a
 * current observation: one accepts a single appended service-cut-secured event that flips one
 * parked cut to secured, the other replays one freight move receipt against the parked cuts and
 * the unsecured-unit set. Record and event equality is delegated to shared validators, so these
 * methods only decide which parts must match.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Holds no state; every method reads its arguments and returns a boolean or a sequence.
/// </summary>
public static class SimulationServiceEquipmentValidation
{
    /// <summary>
    /// Accepts a secure-cut acknowledgement only if the snapshot shows the command applied: the job
    /// is still held by the same operator, the named cut is now secured with none of its cars left
    /// unsecured, and the newest event records that securing. Given a previous observation, it also
    /// requires that nothing else changed beyond that one event and that cut's flag.
    /// </summary>
    public static bool MatchesAcknowledgement(
        SimulationSessionSnapshot state,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationConductorJobObservation? previous = null)
    {
        // Both the live revision and the saved revision must have moved past the revision the
        // command expected, so a snapshot that has not yet saved the change is rejected. The job
        // is found by both conductor and engineer job ids and must carry service equipment.
        if (!SimulationStationCargoProtocol.ValidSecureCut(command)
            || operatorId is null
            || operatorId == Guid.Empty
            || state.SessionId != command.SessionId
            || state.Profile != "OperatingSession"
            || state.Operations is not { } base_
            || base_.Revision <= command.ExpectedRevision
            || base_.SavedRevision <= command.ExpectedRevision
            || !SimulationConductorValidation.IsValid(base_, state)
            || base_.ConductorJobs.FirstOrDefault(row =>
                row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId)
                is not { ServiceEquipment: { } child } current
            || current.AssignedOperatorId != operatorId)
            return false;
        var cut = child.ParkedCuts.FirstOrDefault(row => row.CutId == command.ServiceCutId);
        // Only the newest event is inspected; it must be this acknowledgement, with no
        // allocations, tied to the same operator, session and assignment generation.
        var last = current.Events[^1];
        // The event text must be the cut id in the hyphenated D format, i.e. groups of 8, 4, 4, 4
        // and 12 hex digits.
        if (cut?.SecuredForPickup != true
            || cut.CarIds.Any(child.UnsecuredUnitIds.Contains)
            || last.Kind != "service-cut-secured"
            || last.Text != command.ServiceCutId?.ToString("D")
            || last.Allocations is not null
            || last.OperatorId != operatorId
            || last.SessionId != command.SessionId
            || last.AssignmentGeneration != current.AssignmentGeneration)
            return false;
        // Without a previous observation only the end state is checked, not how it was reached.
        if (previous is null)
            return true;
        // Every identity, stage, location, freight and work field must be unchanged, and the event
        // list must be the previous list plus exactly one appended event, e.g. 5 events before and
        // 6 now, with the first 5 equal.
        if (!SimulationGroundValidation.SameRetained(previous, current)
            || previous.ConductorJobId != current.ConductorJobId
            || previous.EngineerJobId != current.EngineerJobId
            || previous.TrainId != current.TrainId
            || previous.ConsistSha256 != current.ConsistSha256
            || previous.AssignmentGeneration != current.AssignmentGeneration
            || previous.AssignedOperatorId != current.AssignedOperatorId
            || previous.Stage != current.Stage
            || !SameLocationIdentity(previous, current)
            || !Same(previous.Freight, current.Freight)
            || previous.Events.Length + 1 != current.Events.Length
            || !SimulationMixedConductorValidation.SameEvents(
                previous.Events, current.Events.Take(previous.Events.Length))
            || !SimulationStationCargoValidation.SameWork(previous, current)
            || !SimulationMixedConductorValidation.PassengerPreserved(previous, current, consumeSecure: false))
            return false;
        // The cut must have been unsecured before. The parked-cut list must equal the old list in
        // the same order with only that cut's flag set, and the unsecured set must lose exactly
        // the cut's cars, e.g. before {A,B,C} with cut cars {B,C} leaves {A}. If the previous
        // observation had passenger data, the current one must too, with coach parking and
        // security changed only for this cut.
        return previous.ServiceEquipment is { } before
            && before.ParkedCuts.Any(row => row.CutId == cut.CutId && !row.SecuredForPickup)
            && Same(
                before.ParkedCuts.Select(row => row with
                {
                    SecuredForPickup = row.CutId == cut.CutId || row.SecuredForPickup
                }).ToArray(),
                current.ServiceEquipment.ParkedCuts.ToArray())
            && before.UnsecuredUnitIds.Except(cut.CarIds).ToHashSet()
                .SetEquals(current.ServiceEquipment.UnsecuredUnitIds)
            && (previous.Passenger is not { } oldPassenger || current.Passenger is { } nextPassenger
                && SimulationPassengerCoachValidation.SameParked(oldPassenger, nextPassenger,
                    secure: cut.CutId)
                && SimulationPassengerCoachValidation.SameSecurity(
                    oldPassenger, nextPassenger, secure: cut.CarIds)
                && SimulationPassengerCoachValidation.SameCoachIdentity(
                    oldPassenger, nextPassenger));
    }

    /// <summary>
    /// Routes every record and array comparison through one shared comparer, so all checks here use
    /// the same notion of equality.
    /// </summary>
    private static bool Same<T>(T left, T right)
    {
        return SimulationMixedConductorValidation.Same(left, right);
    }

    /// <summary>
    /// Service units are the passenger service ids plus every station-cargo capacity car,
    /// deduplicated, so a car offering both baggage and cargo space counts once.
    /// </summary>
    internal static IEnumerable<Guid> UnitIds(SimulationConductorJobObservation child)
    {
        return (child.Passenger is { } passenger
            ? SimulationPassengerCoachValidation.ServiceIds(passenger)
            : Array.Empty<Guid>())
            .Concat(child.StationCargo?.Capacity.Select(row => row.RollingStockId)
                ?? Array.Empty<Guid>())
            .Distinct();
    }

    /// <summary>
    /// Checks one observation on its own. An observation without service equipment is valid only
    /// when it also has no station cargo. Setting physicalWork lets a row that sits on a train with
    /// no cut, service leg or footprint skip the footprint check and match the consist by rolling
    /// stock id instead of by full equipment equality.
    /// </summary>
    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        bool physicalWork = false)
    {
        if (child.ServiceEquipment is not { } work)
            return child.StationCargo is null;
        var ids = UnitIds(child).ToHashSet();
        if (!PieceCommitmentsFit(child))
            return false;
        // The location count equals the unit count and the sorted location ids equal the sorted
        // unit set, so each service unit has exactly one location row and no row names another
        // car. Both lists are capped at 96, and default immutable arrays are rejected before
        // anything enumerates them.
        if (ids.Count > 96
            || work.ParkedCuts.IsDefault
            || work.ParkedCuts.Length > 96
            || work.ParkedCuts.Any(cut => cut is null)
            || work.ParkedCuts.Select(cut => cut.CutId).Distinct().Count()
                != work.ParkedCuts.Length
            || work.UnsecuredUnitIds.IsDefault
            || work.UnsecuredUnitIds.Length > ids.Count
            || work.UnsecuredUnitIds.Any(id => !ids.Contains(id))
            || work.UnsecuredUnitIds.Distinct().Count() != work.UnsecuredUnitIds.Length
            || work.Locations.IsDefault
            || work.Locations.Length != ids.Count
            || work.Locations.Any(row => row is null || row.Equipment is null)
            || !work.Locations.Select(row => row.Equipment.RollingStockId).Order()
                .SequenceEqual(ids.Order()))
            return false;
        // Collects every car already claimed by a cut, so a car listed twice, whether in one cut
        // or across two, fails.
        var parkedIds = new HashSet<Guid>();
        foreach (var cut in work.ParkedCuts)
        {
            // Each cut must lie on the freight's active leg, hold at least one service unit and
            // have no car still in the job's consist. It must trace back to a completed
            // setout-cars order with the same cut id, leg and move sequence whose car list covers
            // all of the cut's cars. A secured cut may not contain an unsecured car.
            if (cut.CutId == Guid.Empty
                || cut.LegIndex is < -1 || cut.LegIndex >= parent.LegCount
                || !SimulationFreightValidation.ValidCarIds(cut.CarIds)
                || !cut.CarIds.Any(ids.Contains)
                || cut.CarIds.Any(id => !parkedIds.Add(id)
                    || child.Equipment.Any(unit => unit.RollingStockId == id))
                || !SimulationPassengerCoachValidation.ValidSpans(cut.Footprint)
                || cut.SetoutMoveSequence <= 0
                || child.Freight is not { ActiveLegIndex: { } activeLeg } activeFreight
                || activeLeg != cut.LegIndex
                || !activeFreight.Orders.Any(progress =>
                    progress.CompletedMoveSequence == cut.SetoutMoveSequence
                    && progress.Order.CutId == cut.CutId
                    && progress.Order.Action == "setout-cars"
                    && progress.Order.LegIndex == cut.LegIndex
                    && cut.CarIds.All(progress.Order.CarIds.Contains))
                || cut.SecuredForPickup && cut.CarIds.Any(work.UnsecuredUnitIds.Contains))
                return false;
        }
        foreach (var row in work.Locations)
        {
            var unit = row.Equipment.RollingStockId;
            var pieces = child.Passenger?.Baggage?.Capacity
                .FirstOrDefault(capacity => capacity.RollingStockId == unit)?.MaximumPieces;
            var cargoPieces = child.StationCargo?.Capacity
                .FirstOrDefault(capacity => capacity.RollingStockId == unit)?.MaximumPieces;
            // Baggage capacity is taken when both exist, but the row is rejected below if the two
            // maximums differ. A car with neither leaves capacity null, so loaded > capacity is
            // false and the row's MaximumPieces must also be null.
            var capacity = pieces ?? cargoPieces;
            // Counts only items in the loaded stage on this car, baggage and cargo together, e.g.
            // 2 loaded bag pieces and 3 loaded consignment pieces give 5.
            var loaded = (child.Passenger?.Baggage is { } checkedBaggage
                ? checkedBaggage.Items.Where(item =>
                    item.Stage == "loaded" && item.RollingStockId == unit)
                    .Sum(item => item.Check.Pieces)
                : 0)
                + (child.StationCargo is { } loadedCargo
                    ? loadedCargo.Items.Where(item =>
                        item.Stage == "loaded" && item.RollingStockId == unit)
                        .Sum(item => item.Consignment.Pieces)
                    : 0);
            var cut = work.ParkedCuts.FirstOrDefault(cut => cut.CutId == row.CutId);
            // Can only be true when physicalWork is set; such a row must still belong to the job's
            // own train.
            var physicalBody = physicalWork
                && row.TrainId is { } bodyTrain && bodyTrain != Guid.Empty
                && row.CutId is null
                && row.ServiceLegIndex is null
                && row.Footprint.IsDefaultOrEmpty;
            // A row is on a train or in a cut, never both or neither. Its reservation names this
            // conductor job until the job is completed or cancelled, and is null after that.
            // SecuredForPickup is derived, e.g. a car not in the unsecured set, on the train and
            // with no open handling window must be true, and opening a baggage window on it must
            // make it false. Cut rows must copy the cut's footprint and may only name the cut's
            // leg.
            if (!SimulationFormationValidation.ValidEquipment(row.Equipment)
                || row.Equipment.IsLocomotive
                || !physicalBody && !SimulationPassengerCoachValidation.ValidSpans(row.Footprint)
                || (row.TrainId is null) == (row.CutId is null)
                || row.TrainId == Guid.Empty
                || row.CutId == Guid.Empty
                || row.ServiceLegIndex is { } leg && !child.Stops.Any(stop => stop.LegIndex == leg)
                || row.ReservedConductorJobId != (child.Stage is "completed" or "cancelled"
                    ? (Guid?)null
                    : child.ConductorJobId)
                || pieces is not null && cargoPieces is not null && pieces != cargoPieces
                || loaded > capacity
                || row.MaximumPieces != capacity
                || row.LoadedPieces != loaded
                || row.BaggageHandlingOpen != (child.Passenger?.Baggage?.Handling
                    .Any(window => window.RollingStockId == unit && window.Open) ?? false)
                || row.CargoHandlingOpen != (child.StationCargo?.Handling
                    .Any(window => window.RollingStockId == unit && window.Open) ?? false)
                || row.SecuredForPickup != (!work.UnsecuredUnitIds.Contains(unit)
                    && (row.CutId is null || cut?.SecuredForPickup == true)
                    && !row.BaggageHandlingOpen && !row.CargoHandlingOpen)
                || row.CutId is null && (row.TrainId != child.TrainId || !(physicalBody
                    ? child.Equipment.Any(unit => unit.RollingStockId
                        == row.Equipment.RollingStockId && !unit.IsLocomotive)
                    : child.Equipment.Contains(row.Equipment)))
                || row.CutId is not null
                    && (cut is null || !cut.CarIds.Contains(unit)
                        || !row.Footprint.SequenceEqual(cut.Footprint)
                        || row.ServiceLegIndex is not null
                            && row.ServiceLegIndex != cut.LegIndex))
                return false;
            // A passenger coach location for the same car must describe the same body, and its
            // secured flag must be the opposite of the car's membership in the unsecured set.
            if (child.Passenger?.CoachLocations.FirstOrDefault(location =>
                    location.Equipment.RollingStockId == unit) is { } car
                && (!SameBody(row, car.Equipment, car.TrainId, car.CutId,
                        car.ServiceLegIndex, car.Footprint)
                    || car.SecuredForPickup == work.UnsecuredUnitIds.Contains(unit)))
                return false;
            // A baggage location for the car must describe the same body as well.
            if (child.Passenger?.Baggage?.Locations.FirstOrDefault(location =>
                    location.Equipment.RollingStockId == unit) is { } bags
                && !SameBody(row, bags.Equipment, bags.TrainId, bags.CutId,
                    bags.ServiceLegIndex, bags.Footprint))
                return false;
        }
        // The cuts holding any passenger service car, reshaped as passenger parked cuts, must
        // equal the passenger's own parked cuts in the same order.
        if (child.Passenger is { } passenger)
        {
            var family = SimulationPassengerCoachValidation.ServiceIds(passenger).ToHashSet();
            if (!Same(work.ParkedCuts.Where(cut => cut.CarIds.Any(family.Contains))
                .Select(cut => new SimulationPassengerParkedCut(
                    cut.CutId, cut.LegIndex, cut.CarIds, cut.SetoutMoveSequence,
                    cut.SecuredForPickup, cut.Footprint)).ToArray(),
                passenger.ParkedCuts.ToArray()))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks that promised baggage and cargo pieces fit the cars. The dictionary holds one maximum
    /// per car: a duplicate baggage car fails, and a cargo row for a car already seen must repeat
    /// the same maximum.
    /// </summary>
    private static bool PieceCommitmentsFit(SimulationConductorJobObservation child)
    {
        var available = new Dictionary<Guid, int>();
        // A duplicate baggage car id is rejected, so each car may appear only once in baggage
        // capacity.
        foreach (var row in child.Passenger?.Baggage?.Capacity
            ?? ImmutableArray<SimulationBaggageCapacity>.Empty)
            if (!available.TryAdd(row.RollingStockId, row.MaximumPieces))
                return false;
        foreach (var row in child.StationCargo?.Capacity
            ?? ImmutableArray<SimulationStationCargoCapacity>.Empty)
        {
            if (available.TryGetValue(row.RollingStockId, out var maximum)
                && maximum != row.MaximumPieces)
                return false;
            available[row.RollingStockId] = row.MaximumPieces;
        }
        // Each commitment becomes (origin leg, destination leg, pieces) and occupies space from
        // its origin leg up to but not including its destination leg.
        var bags = (child.Passenger?.Baggage?.Items
            ?? ImmutableArray<SimulationBaggageItem>.Empty)
            .Select(item => (item.Check.OriginLegIndex, item.Check.DestinationLegIndex,
                item.Check.Pieces)).ToArray();
        var cargo = (child.StationCargo?.Items
            ?? ImmutableArray<SimulationStationCargoProgress>.Empty)
            .Select(item => (item.Consignment.OriginLegIndex,
                item.Consignment.DestinationLegIndex, item.Consignment.Pieces)).ToArray();
        var allocations = bags.Concat(cargo).ToArray();
        // Load only rises at an origin leg, so testing every origin finds the peak; destinations,
        // freight order legs, passenger board and alight legs and -1 are tested too. E.g. a bag
        // (0,2,3) and cargo (1,3,4) give legs {0,2,1,3,-1}: at leg 1 both are aboard with 7
        // pieces, and at leg 2 only the 4 cargo pieces remain.
        var boundaries = allocations.SelectMany(row => new[]
                { row.Item1, row.Item2 })
            .Concat(child.Freight?.Orders.Select(row => row.Order.LegIndex)
                ?? Array.Empty<int>())
            .Concat(child.Passenger?.Groups.SelectMany(row =>
                new[] { row.Group.BoardLegIndex, row.Group.AlightLegIndex })
                ?? Array.Empty<int>())
            .Append(-1)
            .Distinct().ToArray();
        // More than 16 distinct legs is rejected outright, which also bounds the loop below.
        if (boundaries.Length > 16) return false;
        foreach (var leg in boundaries)
        {
            // The combined load is compared with the deduplicated per-car total, so a car offering
            // both baggage and cargo space is counted once.
            if (allocations.Where(row => row.Item1 <= leg && row.Item2 > leg)
                .Sum(row => row.Item3) > available.Values.Sum())
                return false;
            // Each kind must also fit the sum of its own capacity rows.
            if (cargo.Where(row => row.Item1 <= leg && row.Item2 > leg)
                .Sum(row => row.Item3)
                > (child.StationCargo?.Capacity.Sum(unit => unit.MaximumPieces) ?? 0)
                || bags.Where(row => row.Item1 <= leg && row.Item2 > leg)
                .Sum(row => row.Item3)
                > (child.Passenger?.Baggage?.Capacity.Sum(unit => unit.MaximumPieces) ?? 0))
                return false;
        }
        // Every consignment's piece count must not exceed the largest single cargo car capacity;
        // with no station cargo there are no consignments to test.
        return cargo.All(item => item.Item3
            <= (child.StationCargo?.Capacity.Max(unit => unit.MaximumPieces) ?? 0));
    }

    /// <summary>
    /// Compares a location row with a passenger or baggage copy of the same car; the service leg
    /// must match only when both sides set it.
    /// </summary>
    private static bool SameBody(
        SimulationServiceEquipmentLocation row,
        SimulationConductorEquipment equipment,
        Guid? trainId,
        Guid? cutId,
        int? leg,
        ImmutableArray<SimulationPassengerTrackSpan> footprint)
    {
        return row.Equipment == equipment && row.TrainId == trainId && row.CutId == cutId
            && (row.ServiceLegIndex is null || leg is null || row.ServiceLegIndex == leg)
            && row.Footprint.SequenceEqual(footprint);
    }

    /// <summary>
    /// Every location present before must still exist afterwards with the same equipment, train,
    /// cut and reservation; new locations are allowed and other fields may change. An observation
    /// that had no service equipment before passes whatever follows.
    /// </summary>
    internal static bool SameLocationIdentity(
        SimulationConductorJobObservation before,
        SimulationConductorJobObservation after)
    {
        if (before.ServiceEquipment is { } prior)
            return after.ServiceEquipment is { } current && prior.Locations.All(prior =>
                current.Locations.Any(row => row.Equipment == prior.Equipment
                    && row.TrainId == prior.TrainId && row.CutId == prior.CutId
                    && row.ReservedConductorJobId == prior.ReservedConductorJobId));
        return true;
    }

    /// <summary>
    /// Compares the whole service-equipment work except its location rows, so location changes
    /// alone never count as a difference.
    /// </summary>
    internal static bool SameOwnership(
        SimulationConductorJobObservation before,
        SimulationConductorJobObservation after)
    {
        return Same(
            before.ServiceEquipment is { } left
                ? left with { Locations = ImmutableArray<SimulationServiceEquipmentLocation>.Empty }
                : null,
            after.ServiceEquipment is { } right
                ? right with { Locations = ImmutableArray<SimulationServiceEquipmentLocation>.Empty }
                : null);
    }

    /// <summary>
    /// Like the ownership comparison, but it also ignores which coaches are secured. Current
    /// passenger capacity cars are dropped from the unsecured set and clear the secured flag of any
    /// cut holding one. The remaining unsecured ids are sorted, so their order does not matter.
    /// </summary>
    internal static bool SamePassengerOwnership(
        SimulationConductorJobObservation before,
        SimulationConductorJobObservation after)
    {
        var ids = (after.Passenger?.Capacity.Select(row => row.RollingStockId)
            ?? Enumerable.Empty<Guid>()).ToHashSet();
        static SimulationServiceEquipmentWork? Coaches(
            SimulationServiceEquipmentWork? work,
            HashSet<Guid> coaches) => work is null ? null : work with
        {
            Locations = ImmutableArray<SimulationServiceEquipmentLocation>.Empty,
            UnsecuredUnitIds = [.. work.UnsecuredUnitIds.Where(id => !coaches.Contains(id))
                .Order().ToArray()],
            ParkedCuts = [.. work.ParkedCuts.Select(cut => cut.CarIds.Any(coaches.Contains)
                ? cut with { SecuredForPickup = false } : cut).ToArray()]
        };
        return Same(Coaches(before.ServiceEquipment, ids),
            Coaches(after.ServiceEquipment, ids));
    }

    /// <summary>
    /// Checks service equipment against the freight snapshot and, given a previous observation,
    /// against the single freight move receipt that led to the current one.
    /// </summary>
    internal static bool MatchesFreight(
        SimulationConductorJobObservation child,
        SimulationConductorJobObservation? previous,
        SimulationFreightSnapshot freight,
        SimulationFreightMove receipt)
    {
        if (child.ServiceEquipment is null) return true;
        var ids = UnitIds(child).ToHashSet();
        // Every parked cut must exist in freight with the same car order and carry a reservation
        // for this job and train, secured only when the cut and all its location rows are secured.
        // The reservation lists only service units, e.g. cut cars [A,B,C] with service units {A,C}
        // must reserve {A,C}. Span lengths, taken regardless of direction, must sum to the cut
        // length within 1e-6 mm.
        if (child.ServiceEquipment.ParkedCuts.Any(parked =>
            {
                var cut = freight.Cuts.FirstOrDefault(row => row.CutId == parked.CutId);
                return cut is null
                    || !cut.Cars.Select(row => row.RollingStockId).SequenceEqual(parked.CarIds)
                    || cut.PassengerReservation is not { } reservation
                    || reservation.ConductorJobId != child.ConductorJobId
                    || reservation.EngineerJobId != child.EngineerJobId
                    || reservation.TrainId != child.TrainId
                    || reservation.SecuredForPickup
                        != (parked.SecuredForPickup && child.ServiceEquipment.Locations
                            .Where(row => row.CutId == parked.CutId)
                            .All(row => row.SecuredForPickup))
                    || !reservation.RollingStockIds.Order().SequenceEqual(parked.CarIds
                        .Where(ids.Contains).Order())
                    || Math.Abs(parked.Footprint.Sum(span => Math.Abs(span.ToMm - span.FromMm))
                        - cut.LengthMm) > 1e-6;
            }))
            return false;

        // Without a previous service-equipment state there is no transition to replay.
        if (previous?.ServiceEquipment is not { } before) return true;
        // Cuts not named by the receipt must be unchanged and in the same order.
        if (!Same(before.ParkedCuts.Where(cut => cut.CutId != receipt.CutId).ToArray(),
            child.ServiceEquipment.ParkedCuts.Where(cut => cut.CutId != receipt.CutId)
                .ToArray()))
            return false;
        // A setout adds the receipt's service cars to the unsecured set; any other action removes
        // all the receipt's cars from it.
        var unsecured = before.UnsecuredUnitIds.ToHashSet();
        if (receipt.Action == "setout-cars")
            unsecured.UnionWith(receipt.CarIds.Where(ids.Contains));
        else
            unsecured.ExceptWith(receipt.CarIds);
        if (!unsecured.SetEquals(child.ServiceEquipment.UnsecuredUnitIds))
            return false;
        var old = before.ParkedCuts.FirstOrDefault(cut => cut.CutId == receipt.CutId);
        var now = child.ServiceEquipment.ParkedCuts.FirstOrDefault(cut =>
            cut.CutId == receipt.CutId);
        // A setout must create a new cut. If it moved no service car, no cut may appear. Otherwise
        // the new cut starts unsecured with the receipt's sequence and car order, and the receipt
        // offset must fall within 1e-6 mm of a span on the receipt edge in either direction, e.g.
        // a span from 500 to 100 mm accepts an offset of 300.
        if (receipt.Action == "setout-cars")
        {
            if (old is not null) return false;
            if (!receipt.CarIds.Any(ids.Contains)) return now is null;
            return now is not null
                && !now.SecuredForPickup
                && now.SetoutMoveSequence == receipt.Sequence
                && now.CarIds.SequenceEqual(receipt.CarIds)
                && now.Footprint.Any(span => span.EdgeId == receipt.EdgeId
                    && receipt.OffsetMm
                        >= Math.Min(span.FromMm, span.ToMm) - 1e-6
                    && receipt.OffsetMm
                        <= Math.Max(span.FromMm, span.ToMm) + 1e-6);
        }
        // Any other move naming a cut that was not parked must not create one.
        if (old is null) return now is null;
        // Any other move of a parked cut requires that cut and all its location rows to have been
        // secured beforehand.
        if (!old.SecuredForPickup
            || before.Locations.Any(row =>
                row.CutId == old.CutId && !row.SecuredForPickup))
            return false;
        // Service cars left behind keep the cut with its sequence, leg and secured flag, holding
        // exactly the remainder's cars; if no service car is left behind, the cut must be gone.
        var rejoin = receipt.Remainder;
        if (rejoin is null || !rejoin.CarIds.Any(ids.Contains))
            return now is null;
        return now is not null && now.SetoutMoveSequence == old.SetoutMoveSequence
            && now.LegIndex == old.LegIndex && now.SecuredForPickup == old.SecuredForPickup
            && now.CarIds.SequenceEqual(rejoin.CarIds);
    }
}
