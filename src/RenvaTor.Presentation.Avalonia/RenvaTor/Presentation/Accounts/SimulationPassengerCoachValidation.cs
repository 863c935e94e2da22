/*
 * Checks a conductor job's passenger work against its engineer parent, its own event log, freight
 * snapshots and earlier observations, using only pure static predicates with no shared state.
 * IsValid first checks sizes and nulls, then replays the job's events to rebuild each group's
 * expected allocations, then checks seat capacity at each stop, then parked cuts, then individual
 * coach locations. MatchesFreight checks parked cuts against freight cut reservations and, when an
 * earlier observation exists, checks that one freight move changed only the cut named by its
 * receipt. The smaller helpers answer location and security questions for callers and for these
 * two.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal static class SimulationPassengerCoachValidation
{
    /// <summary>
    /// A span may run in either direction, since only ToMm != FromMm is required: FromMm 500 with
    /// ToMm 200 passes, but 200 with 200 fails as zero length.
    /// </summary>
    internal static bool ValidSpans(ImmutableArray<SimulationPassengerTrackSpan> spans)
        => !spans.IsDefaultOrEmpty && spans.Length <= 65_536 && spans.All(span => span is not null &&
           span.EdgeId != Guid.Empty && double.IsFinite(span.FromMm) && double.IsFinite(span.ToMm) &&
           span.FromMm >= 0 && span.ToMm >= 0 && span.ToMm != span.FromMm);

    /// <summary>
    /// Unlike spans, an empty allocation list passes here. Each count must be 1 to 10,000, and two
    /// rows for the same coach fail the distinct-count comparison.
    /// </summary>
    internal static bool ValidAllocations(ImmutableArray<SimulationPassengerAllocation> allocations)
        => !allocations.IsDefault && allocations.Length <= 32
           && allocations.All(row => row is not null && row.RollingStockId != Guid.Empty
                  && row.Count is > 0 and <= 10_000)
           && allocations.Select(row => row.RollingStockId).Distinct().Count() == allocations.Length;

    /// <summary>
    /// allowUnknownAttachedFootprint lets a coach attached to a train have no footprint and be
    /// matched by id alone. physicalWork makes parked cuts be checked even when no coach locations
    /// exist.
    /// </summary>
    internal static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        bool allowUnknownAttachedFootprint = false,
        bool physicalWork = false)
    {
        var passenger = child.Passenger;
        // Jobs without passenger work have nothing to check here.
        if (passenger is null) return true;
        if (passenger.Baggage is { } bagInput &&
            !SimulationBaggageProtocol.ValidPlan(new SimulationBaggagePlan(bagInput.Capacity))) return false;
        // These limits and null checks run before any later lambda dereferences cuts or location
        // equipment. Cut ids must also be unique.
        if (passenger.ParkedCuts.IsDefault || passenger.ParkedCuts.Length > 64
            || passenger.CoachLocations.IsDefault || passenger.CoachLocations.Length > 32
            || passenger.ParkedCuts.Any(cut => cut is null)
            || passenger.CoachLocations.Any(row => row is null || row.Equipment is null)
            || passenger.ParkedCuts.Select(cut => cut.CutId).Distinct().Count() != passenger.ParkedCuts.Length) return false;
        // Keyed by coach id for the membership tests below. ToDictionary throws if two capacity
        // rows share an id.
        var capacity = passenger.Capacity.ToDictionary(row => row.RollingStockId);
        // Non-empty allocations must add up to AcceptedCount, or to the group size when that is
        // null. For example, a group of 5 with 3 accepted passes with 2 + 1 and fails with 2 + 2.
        if (passenger.Groups.Any(group =>
                !ValidAllocations(group.Allocations)
                || group.Allocations.Any(row => !capacity.ContainsKey(row.RollingStockId))
                || !group.Allocations.IsEmpty
                   && group.Allocations.Sum(row => row.Count) != (group.AcceptedCount ?? group.Group.Count)))
            return false;
        // Replays the events in order to get the allocation that should now be stored for each
        // group.
        foreach (var group in passenger.Groups)
        {
            var full = ImmutableArray<SimulationPassengerAllocation>.Empty;
            var present = group.Group.Count;
            foreach (var entry in child.Events)
            {
                // A save resets the replay, so only allocations made after the last save count.
                if (entry.Kind == "passengers-saved")
                {
                    full = ImmutableArray<SimulationPassengerAllocation>.Empty;
                    present = group.Group.Count;
                }
                // The group is matched by its id written in "D" format, the hyphenated form.
                if (entry.Kind == "passengers-allocated" && entry.Text == group.Group.GroupId.ToString("D"))
                {
                    if (entry.Allocations is not { } saved
                        || !SimulationPassengerProtocol.ValidAllocations(saved)) return false;
                    full = saved;
                }
                if (entry.Kind == "station-passengers-accepted")
                {
                    var station = passenger.Stations.FirstOrDefault(row => row.StationJobId.ToString("D") == entry.Text);
                    var accepted = station?.Report?.Groups.FirstOrDefault(row => row.GroupId == group.Group.GroupId);
                    if (accepted is not null)
                    {
                        // A station acceptance that changes the present count voids the earlier
                        // allocation. For example, going from 5 to 4 clears it, while 5 to 5 keeps
                        // it.
                        if (present != accepted.PresentCount) full = ImmutableArray<SimulationPassengerAllocation>.Empty;
                        present = accepted.PresentCount;
                    }
                }
            }
            // The stored allocations must equal the replayed result element by element, in the
            // same order.
            if (!full.SequenceEqual(group.Allocations)) return false;
        }
        // Capacity is tested only at stops where some group boards or alights. A group counts at a
        // stop when board <= stop < alight. For example, A (legs 0→2, 30 on coach X) and B (legs
        // 1→3, 25 on X) total 55 at stop 1, which fails against 50 seats. At stop 2 only B counts.
        foreach (var stop in passenger.Groups.SelectMany(row => new[] { row.Group.BoardLegIndex, row.Group.AlightLegIndex }).Distinct())
            foreach (var seat in passenger.Capacity)
                if (passenger.Groups.Where(row => row.Status != "not-traveling"
                       && row.Group.BoardLegIndex <= stop && row.Group.AlightLegIndex > stop)
                    .SelectMany(row => row.Allocations)
                    .Where(row => row.RollingStockId == seat.RollingStockId).Sum(row => row.Count) > seat.Seats) return false;
        // With no coach locations, every capacity coach must be a non-locomotive unit of the job's
        // equipment. Without physicalWork the result is then just whether there are no parked
        // cuts. With physicalWork and no cuts the result is true. With physicalWork and cuts, the
        // cut checks below still run.
        if (passenger.CoachLocations.IsEmpty)
        {
            if (!passenger.Capacity.All(row => child.Equipment.Any(unit => unit.RollingStockId == row.RollingStockId && !unit.IsLocomotive)))
                return false;
            if (!physicalWork || passenger.ParkedCuts.IsEmpty) return passenger.ParkedCuts.IsEmpty;
        }
        else if (!passenger.CoachLocations.Select(row => row.Equipment.RollingStockId).Order()
                .SequenceEqual(capacity.Keys.Order())) return false;
        // The service set is the passenger capacity coaches plus the baggage coaches.
        var services = ServiceIds(passenger).ToHashSet();
        var parkedIds = new HashSet<Guid>();
        foreach (var cut in passenger.ParkedCuts)
        {
            // LegIndex may be -1 up to LegCount - 1. A cut must hold at least one service car. The
            // shared parkedIds set rejects a car that appears in two cuts, because Add returns
            // false on a repeat.
            if (cut.CutId == Guid.Empty || cut.LegIndex is < -1 || cut.LegIndex >= parent.LegCount
                || passenger.ClearedStops.Contains(cut.LegIndex) || !SimulationFreightValidation.ValidCarIds(cut.CarIds)
                || !cut.CarIds.Any(services.Contains) || cut.CarIds.Any(id => !parkedIds.Add(id))
                || !ValidSpans(cut.Footprint) || cut.SetoutMoveSequence <= 0) return false;
            // Each cut needs a completed setout-cars order on the freight's active leg with the
            // same move sequence, cut and leg, whose cars cover all of the cut's cars. Any cut
            // without one fails below.
            if (child.Freight is { ActiveLegIndex: var active } freight && active == cut.LegIndex
                && freight.Orders.Any(progress => progress.CompletedMoveSequence == cut.SetoutMoveSequence
                    && progress.Order.CutId == cut.CutId && progress.Order.Action == "setout-cars"
                    && progress.Order.LegIndex == cut.LegIndex && cut.CarIds.All(progress.Order.CarIds.Contains)))
                continue;
            return false;
        }
        foreach (var location in passenger.CoachLocations)
        {
            // Only a train-attached coach with no cut, no service leg and no footprint gets the
            // footprint exemption.
            var unattachedUnknown = allowUnknownAttachedFootprint
                && location.TrainId is not null && location.TrainId != Guid.Empty
                && location.CutId is null && location.ServiceLegIndex is null && location.Footprint.IsDefaultOrEmpty;
            // The null-equality test requires exactly one of TrainId and CutId. The reservation
            // must be cleared once the job is completed or cancelled. Onboard must be null if any
            // onboard group has no allocations; otherwise it must equal this coach's onboard
            // allocation total. For example, onboard groups with 4 and 6 on this coach need 10.
            if (!SimulationFormationValidation.ValidEquipment(location.Equipment)
                || location.Equipment.IsLocomotive
                || !(unattachedUnknown || ValidSpans(location.Footprint))
                || location.TrainId is null == (location.CutId is null)
                || location.TrainId == Guid.Empty
                || location.CutId == Guid.Empty
                || location.ServiceLegIndex is { } cutLeg && cut_leg_out_of_range(cutLeg, parent.LegCount)
                || location.ReservedConductorJobId != (child.Stage is "completed" or "cancelled" ? null : child.ConductorJobId)
                || location.Onboard != (passenger.Groups.Any(group => group.Status == "onboard"
                       && group.Allocations.IsEmpty)
                    ? null
                    : passenger.Groups.Where(group => group.Status == "onboard")
                        .SelectMany(group => group.Allocations)
                        .Where(row => row.RollingStockId == location.Equipment.RollingStockId).Sum(row => row.Count)))
                return false;
            // A parked coach must belong to its cut and must not also be in the train's equipment.
            // Its service leg, if set, must be the cut's leg. It cannot be unsecured while its cut
            // is secured, and its footprint must equal the cut's.
            if (location.CutId is { } cutId)
            {
                var parked = passenger.ParkedCuts.FirstOrDefault(row => row.CutId == cutId);
                if (parked is null || !parked.CarIds.Contains(location.Equipment.RollingStockId)
                    || child.Equipment.Any(row => row.RollingStockId == location.Equipment.RollingStockId)
                    || location.ServiceLegIndex is not null && location.ServiceLegIndex != parked.LegIndex
                    || parked.SecuredForPickup && !location.SecuredForPickup
                    || !location.Footprint.SequenceEqual(parked.Footprint)) return false;
                continue;
            }
            // An attached coach must be on this job's train. In loose mode it is matched by id as
            // a non-locomotive; otherwise the equipment record must match exactly.
            if (location.TrainId != child.TrainId
                || !(allowUnknownAttachedFootprint
                    ? child.Equipment.Any(row => row.RollingStockId == location.Equipment.RollingStockId && !row.IsLocomotive)
                    : child.Equipment.Contains(location.Equipment)))
                return false;
        }
        // Every capacity coach sitting in a parked cut needs a location that names that cut.
        return passenger.ParkedCuts.All(cut => cut.CarIds
            .Where(capacity.ContainsKey)
            .All(id => passenger.CoachLocations.Any(row => row.Equipment.RollingStockId == id && row.CutId == cut.CutId)));

        // Local bound used for ServiceLegIndex, with the same range as a cut's LegIndex.
        static bool cut_leg_out_of_range(int leg, int count) => leg < -1 || leg >= count;
    }

    /// <summary>
    /// A coach listed both as a passenger coach and as a baggage coach appears once.
    /// </summary>
    internal static IEnumerable<Guid> ServiceIds(SimulationPassengerWork passenger)
        => passenger.Capacity.Select(row => row.RollingStockId)
            .Concat(passenger.Baggage?.Capacity.Select(row => row.RollingStockId) ?? Array.Empty<Guid>()).Distinct();
    internal static bool AtServiceStop(SimulationPassengerWork passenger, int stop) =>
        passenger.CoachLocations.Any(row => row.ServiceLegIndex == stop && ValidSpans(row.Footprint));

    internal static int? GroupServiceStop(SimulationPassengerWork work, SimulationPassengerProgress group) =>
        GroupServiceStop(work, group.Allocations);

    /// <summary>
    /// An empty allocation resolves to the current stop only when nothing is parked. Otherwise
    /// every allocated coach needs a location with a service leg and a valid footprint, and all
    /// must share that leg. For example, legs 2 and 2 give 2, while 2 and 3 give null. A coach
    /// without a location gives null through the row?. check.
    /// </summary>
    internal static int? GroupServiceStop(SimulationPassengerWork work, ImmutableArray<SimulationPassengerAllocation> allocations)
    {
        if (allocations.IsEmpty) return work.ParkedCuts.IsEmpty ? work.CurrentStopLegIndex : null;
        var rows = allocations.Select(allocation =>
                work.CoachLocations.FirstOrDefault(row => row.Equipment.RollingStockId == allocation.RollingStockId))
            .ToArray();
        if (rows.Length == 0 || rows.Any(row => row?.ServiceLegIndex is not { } stop || !ValidSpans(row.Footprint)))
            return null;
        var stop = rows[0].ServiceLegIndex;
        return rows.All(row => row.ServiceLegIndex == stop) ? stop : null;
    }

    internal static bool EntirelyParked(SimulationPassengerWork work, SimulationPassengerProgress group) =>
        EntirelyParked(work, group.Allocations);

    /// <summary>
    /// True only if every allocated coach has a located, parked position. An empty list is false.
    /// </summary>
    internal static bool EntirelyParked(SimulationPassengerWork work, ImmutableArray<SimulationPassengerAllocation> allocations) =>
        !allocations.IsEmpty && allocations.All(allocation=>work.CoachLocations.Any(row =>
            row.Equipment.RollingStockId == allocation.RollingStockId && row.CutId is not null && ValidSpans(row.Footprint)));

    /// <summary>
    /// Mirror of EntirelyParked for coaches attached to a train rather than parked in a cut.
    /// </summary>
    internal static bool EntirelyAttached(SimulationPassengerWork work, ImmutableArray<SimulationPassengerAllocation> allocations) =>
        !allocations.IsEmpty && allocations.All(allocation => work.CoachLocations.Any(row =>
            row.Equipment.RollingStockId == allocation.RollingStockId && row.CutId is null
            && row.TrainId is not null && ValidSpans(row.Footprint)));

    /// <summary>
    /// Requires both a cut parked at the stop and a parked coach served there with a valid
    /// footprint.
    /// </summary>
    internal static bool AtParkedStop(SimulationPassengerWork passenger, int stop) =>
        passenger.ParkedCuts.Any(cut => cut.LegIndex == stop)
        && passenger.CoachLocations.Any(row => row.CutId is not null && row.ServiceLegIndex == stop && ValidSpans(row.Footprint));

    /// <summary>
    /// Builds the expected cut security before comparing with after. The cut named by secure
    /// becomes secured. Any other cut keeps its flag unless one of its cars is in unsecure.
    /// </summary>
    internal static bool SameParked(SimulationPassengerWork before, SimulationPassengerWork after,
        IEnumerable<Guid>? unsecure = null, Guid? secure = null)
    {
        var invalidate = unsecure?.ToHashSet() ?? [];
        return SimulationMixedConductorValidation.Same(before.ParkedCuts.Select(cut =>
                cut with { SecuredForPickup = secure == cut.CutId ||
                          !cut.CarIds.Any(invalidate.Contains) && cut.SecuredForPickup }).ToArray(),
            after.ParkedCuts.ToArray());
    }

    /// <summary>
    /// A group with no allocations is treated as using every capacity coach.
    /// </summary>
    internal static IEnumerable<Guid> GroupCoachIds(SimulationPassengerWork passenger, Guid? groupId) =>
        passenger.Groups.Where(row => row.Group.GroupId == groupId)
            .SelectMany(row => row.Allocations.IsEmpty
                ? passenger.Capacity.Select(capacity => capacity.RollingStockId)
                : row.Allocations.Select(allocation => allocation.RollingStockId));

    /// <summary>
    /// Secure wins over release when a coach is in both sets. Only coaches present before are
    /// checked; coaches that appear only after are not constrained.
    /// </summary>
    internal static bool SameSecurity(SimulationPassengerWork before, SimulationPassengerWork after,
        IEnumerable<Guid>? unsecure = null, IEnumerable<Guid>? secure = null)
    {
        var released = unsecure?.ToHashSet() ?? [];
        var secured = secure?.ToHashSet() ?? [];
        return before.CoachLocations.All(prior => after.CoachLocations.Any(current =>
            current.Equipment.RollingStockId == prior.Equipment.RollingStockId
            && current.SecuredForPickup == (secured.Contains(prior.Equipment.RollingStockId)
                                            || (!released.Contains(prior.Equipment.RollingStockId) && prior.SecuredForPickup))));
    }

    /// <summary>
    /// Footprint, onboard count, service leg and security are blanked on both sides, so only the
    /// remaining location fields must match.
    /// </summary>
    internal static bool SameCoachIdentity(SimulationPassengerWork before, SimulationPassengerWork after) =>
        SimulationMixedConductorValidation.Same(before.CoachLocations.Select(row => row with
            { Footprint = ImmutableArray<SimulationPassengerTrackSpan>.Empty, Onboard = 0, ServiceLegIndex = null, SecuredForPickup = false }).ToArray(),
            after.CoachLocations.Select(row => row with
            { Footprint = ImmutableArray<SimulationPassengerTrackSpan>.Empty, Onboard = 0, ServiceLegIndex = null, SecuredForPickup = false }).ToArray());

    /// <summary>
    /// receipt is the freight move between previous and child, and its Action selects which cut
    /// changes are allowed.
    /// </summary>
    internal static bool MatchesFreight(
        SimulationConductorJobObservation child,
        SimulationConductorJobObservation? previous,
        SimulationFreightSnapshot freight,
        SimulationFreightMove receipt)
    {
        var passenger = child.Passenger;
        if (passenger is null) return true;
        var units = SimulationServiceEquipmentValidation.UnitIds(child).ToHashSet();
        var services = ServiceIds(passenger).ToHashSet();
        foreach (var parked in passenger.ParkedCuts)
        {
            var freightCut = freight.Cuts.FirstOrDefault(row => row.CutId == parked.CutId);
            // The reservation may be secured only if the parked cut is secured and no baggage or
            // station-cargo handling window is open on its cars. The reserved ids are the cut's
            // cars that are job units. Footprint lengths are summed as absolute values: spans
            // 0→4000 and 9000→5000 give 8000, which must be within 1e-6 of the cut length.
            if (freightCut is not null && freightCut.Cars.Select(row => row.RollingStockId).SequenceEqual(parked.CarIds)
                && freightCut.PassengerReservation is { } reservation
                && reservation.ConductorJobId == child.ConductorJobId
                && reservation.EngineerJobId == child.EngineerJobId
                && reservation.TrainId == child.TrainId
                && reservation.SecuredForPickup == (parked.SecuredForPickup
                    && (passenger.Baggage is null || !passenger.Baggage.Handling.Any(window =>
                           window.Open && parked.CarIds.Contains(window.RollingStockId)))
                    && (child.StationCargo is null || !child.StationCargo.Handling.Any(window =>
                           window.Open && parked.CarIds.Contains(window.RollingStockId))))
                && reservation.RollingStockIds.Order().SequenceEqual(parked.CarIds.Where(units.Contains).Order())
                && !(Math.Abs(parked.Footprint.Sum(span => Math.Abs(span.ToMm - span.FromMm)) - freightCut.LengthMm) > 1e-6))
                continue;
            return false;
        }
        // Without a previous passenger state, only the snapshot checks above apply.
        var car = previous?.Passenger;
        if (car is null) return true;
        var cut = passenger;
        // A setout releases security on the moved cars, and a pickup secures them.
        if (!SameSecurity(car, cut, unsecure: receipt.Action == "setout-cars" ? receipt.CarIds : null,
                secure: receipt.Action == "pickup-cars" ? receipt.CarIds : null))
            return false;
        // Cuts other than the receipt's cut must be unchanged.
        if (!SimulationMixedConductorValidation.Same(car.ParkedCuts.Where(row => row.CutId != receipt.CutId).ToArray(),
                cut.ParkedCuts.Where(row => row.CutId != receipt.CutId).ToArray())) return false;
        var old = car.ParkedCuts.FirstOrDefault(row => row.CutId == receipt.CutId);
        var added = cut.ParkedCuts.FirstOrDefault(row => row.CutId == receipt.CutId);
        // A setout must create a new cut. If it holds service cars, the new cut must be unsecured,
        // carry the receipt's sequence and car order, and have a span on the receipt edge
        // containing the offset within 1e-6. Otherwise no cut may be recorded.
        if (receipt.Action == "setout-cars")
        {
            if (old is not null) return false;
            return receipt.CarIds.Any(services.Contains) ? added is not null && !added.SecuredForPickup
                && added.SetoutMoveSequence == receipt.Sequence && added.CarIds.SequenceEqual(receipt.CarIds)
                && added.Footprint.Any(span => span.EdgeId == receipt.EdgeId
                    && receipt.OffsetMm >= Math.Min(span.FromMm, span.ToMm) - 1e-6
                    && receipt.OffsetMm <= Math.Max(span.FromMm, span.ToMm) + 1e-6)
                : added is null;
        }
        // For other actions, a cut unknown before must stay unknown.
        if (old is null) return added is null;
        // A secured cut that had an open handling window before the move cannot have been moved.
        if (old.SecuredForPickup && (car.Baggage?.Handling.Any(window =>
                window.Open && old.CarIds.Contains(window.RollingStockId)) == true
            || previous!.StationCargo?.Handling.Any(window =>
                window.Open && old.CarIds.Contains(window.RollingStockId)) == true))
            return false;
        // A remainder that still holds service cars stays as the same cut with the old sequence,
        // leg and security and the remainder's cars. Otherwise the cut must be gone.
        return receipt.Remainder is { } remainder && remainder.CarIds.Any(services.Contains)
            ? added is not null && added.SetoutMoveSequence == old.SetoutMoveSequence && added.LegIndex == old.LegIndex
              && added.SecuredForPickup == old.SecuredForPickup
              && added.CarIds.SequenceEqual(remainder.CarIds)
            : added is null;
    }
}
