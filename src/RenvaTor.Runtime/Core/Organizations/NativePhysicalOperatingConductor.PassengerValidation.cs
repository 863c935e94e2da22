/*
 * Validates a conductor job's passenger state by projecting it, checking its static shape, and
 * then replaying the row's events against it. The replay walks the passenger and freight events in
 * order, one uncleared stop at a time. It tracks group statuses, onboard headcount, seat
 * allocations, marked coach cuts and unsecured cars, and it ties freight switching to the freight
 * order list through a cursor. Any step that breaks a rule throws InvalidState. The state left at
 * the end of the replay must match the projected state. For a terminal stage, that state must also
 * show that every stop is cleared and every switch is finished.
 */
using System.Collections.Immutable;
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    private void ValidatePassenger(OrganizationConductorJobState row)
    {
        // Passenger events are collected first: a row with no passenger may not have any, and a
        // row with a passenger must have at least one.
        var saveEvents = row.Events.Where(
            static currentEvent => PassengerKind(currentEvent.Kind)).ToArray();
        var passenger = row.Passenger;
        if (passenger is null)
        {
            if (saveEvents.Any()) throw InvalidState();
            return;
        }
        // From here on the checks read the projection built from the row, not the saved Passenger
        // field; the null test above used the saved field.
        passenger = PassengerProjection(row);
        // The empty body with an else-throw means all of these must hold: every group has a
        // status, the plan is valid, every coach has positive seats and every group has a positive
        // count. Allocation capacity is checked only when groups exist.
        if (!passenger.Groups.IsDefault &&
            !passenger.Groups.Any(static group => group.Status is null) &&
            SimulationPassengerProtocol.ValidPlan(
                new SimulationPassengerPlan(
                    passenger.Capacity, passenger.Groups.Select(static group => group.Group).ToImmutableArray())) &&
            !passenger.Capacity.Any(static capacity => capacity.Seats <= 0) &&
            !passenger.Groups.Any(static group => group.Group.Count <= 0) &&
            (!passenger.Groups.Any() ||
             OrganizationOperatingSessionStateReader.PassengerAllocationCapacity(
                 passenger.Capacity, passenger.Groups)) &&
            !passenger.ClearedStops.IsDefault && saveEvents.Length > 0)
        {
        }
        else throw InvalidState();
        ValidateStations(row, passenger);
        ValidateTicketBooks(row, passenger);
        ValidateBaggage(row, passenger);
        // The engineer job's plan supplies the leg count; context is non-null past the next check
        // and is reused for the geometry check after the replay.
        var context = lookup(row.EngineerJobId);
        var itinerary = context?.Plan;
        if (itinerary is null || itinerary.Legs.Length < 1) throw InvalidState();
        // Each group must board strictly before it alights, inside the plan; with 3 legs, a group
        // boarding at 1 and alighting at 3 throws because 3 >= 3.
        if (passenger.Groups.Any(group =>
            group.Group.BoardLegIndex >= group.Group.AlightLegIndex ||
            group.Group.AlightLegIndex >= itinerary.Legs.Length)) throw InvalidState();
        // At most 16 stops, and the saved cleared stops must be a prefix of them: with stops
        // [0,2,4], cleared [0,2] passes and [2] fails.
        var stops = PassengerStops(row);
        if (stops.Length > 16 || !passenger.ClearedStops.SequenceEqual(
            stops.Take(passenger.ClearedStops.Length))) throw InvalidState();
        var lastSaved = row.Events.LastOrDefault(
            static currentEvent => PassengerKind(currentEvent.Kind)) ?? throw InvalidState();
        // The last passenger event must carry neither text nor allocations.
        if (lastSaved.Text is not null || lastSaved.Allocations.HasValue)
            throw InvalidState();
        // Claim tracking: each passenger event must fall inside a claim and carry the claiming
        // operator and assignment generation of the latest claimed event.
        Guid? claimant = null;
        long claimedGeneration = 0;
        var claimed = false;
        foreach (var currentEvent in row.Events)
        {
            if (currentEvent.Kind == "claimed")
            {
                claimant = currentEvent.OperatorId;
                claimedGeneration = currentEvent.AssignmentGeneration;
                claimed = true;
            }
            // The passenger check runs before the release test, so a release ends the claim only
            // for later events.
            if (PassengerKind(currentEvent.Kind))
            {
                if (!claimed || currentEvent.OperatorId != claimant ||
                    currentEvent.AssignmentGeneration != claimedGeneration)
                    throw InvalidState();
            }
            if (currentEvent.Kind == "released") claimed = false;
        }
        // Replay state is seeded from the projected groups: statuses, allocated and accepted
        // counts, and allocations keyed by group id.
        var statuses = passenger.Groups.ToDictionary(
            static group => group.Group.GroupId, static group => group.Status);
        var allocatedCounts = passenger.Groups.ToDictionary(
            static group => group.Group.GroupId, static group => group.Group.Count);
        var acceptedCounts = passenger.Groups.ToDictionary(
            static group => group.Group.GroupId, static group => group.AcceptedCount);
        var acceptedStations = new HashSet<Guid>();
        var allocations = passenger.Groups.ToDictionary(
            static group => group.Group.GroupId, static group => group.Allocations);
        var clearedStops = new List<int>();
        // Total seats across all coaches bound the onboard headcount; coaches of 40 and 30 seats
        // give 70.
        var capacityTotal = passenger.Capacity.Sum(static capacity => capacity.Seats);
        var onboard = 0;
        // securedLeg is the stop whose platform was secured for switching; most state changes
        // reset it to null.
        int? securedLeg = null;
        // unloadingLeg is set by switching-begun and cleared by switching-finished;
        // waitingForBoard marks the span after return-started.
        int? unloadingLeg = null;
        var waitingForBoard = false;
        // Cuts set out during switching, keyed by cut id, with their car ids, stop, completed move
        // sequence and whether they have been secured since the last disturbance.
        var markedCars = new Dictionary<Guid, (
            ImmutableArray<Guid> Ids, int Stop, long MoveSequence, bool Secured)>();
        var unsecuredCars = new HashSet<Guid>();
        var serviceIds = ServiceCapacityIds(passenger);
        var parkedIds = CapacityIds(passenger);
        // Rows without freight replay against an empty order list; freightIndex is a cursor that
        // each order-executed event advances by one.
        var freightOrders = row.Freight?.Orders ?? ImmutableArray<
            SimulationConductorFreightProgress>.Empty;
        var freightIndex = 0;
        // Passenger and freight events are replayed together in their stored order, because
        // switching and boarding rules depend on each other.
        foreach (var entry in row.Events.Where(static currentEvent =>
                     PassengerKind(currentEvent.Kind) || FreightKind(currentEvent.Kind)))
        {
            if (entry.Kind == "passengers-saved") continue;
            if (entry.Kind == "orders-saved")
            {
                // Saving orders is rejected in the middle of switching and drops any platform
                // securing.
                if (unloadingLeg is not null) throw InvalidState();
                securedLeg = null;
                continue;
            }
            // The current stop is the first uncleared one: with stops [0,2,4] and two cleared,
            // stop is 4; any event after all three are cleared throws.
            if (clearedStops.Count >= stops.Length) throw InvalidState();
            var stop = stops[clearedStops.Count];
            if (FreightKind(entry.Kind) && entry.Kind != "orders-saved")
            {
                // Freight events carry no text.
                if (entry.Text is not null) throw InvalidState();
                if (entry.Kind == "switching-begun")
                {
                    // Switching needs the platform secured at this stop, no switch already
                    // running, and a pending freight order with a leg after this stop.
                    if (securedLeg != stop || unloadingLeg is not null ||
                        !freightOrders.Skip(freightIndex).Any(order =>
                            order.Order.LegIndex > stop))
                        throw InvalidState();
                    unloadingLeg = stop;
                    waitingForBoard = false;
                }
                else if (entry.Kind == "order-executed")
                {
                    // Orders execute strictly in list order: the order at the cursor must belong
                    // to this stop and already have a completed move sequence.
                    if (unloadingLeg != stop || waitingForBoard ||
                        freightIndex >= freightOrders.Length ||
                        freightOrders[freightIndex].Order.LegIndex != stop ||
                        freightOrders[freightIndex].CompletedMoveSequence is null)
                        throw InvalidState();
                    var order = freightOrders[freightIndex];
                    // A set-out that touches service cars may not include unsecured cars, and it
                    // may not move parked coaches once any group is onboard or has alighted.
                    if (order.Order.Action == "setout-cars" &&
                        order.Order.CarIds.Any(serviceIds.Contains))
                    {
                        if (order.Order.CarIds.Any(id => unsecuredCars.Contains(id)) ||
                            (order.Order.CarIds.Any(parkedIds.Contains) &&
                             passenger.Groups.Any(group =>
                                 statuses[group.Group.GroupId] is "onboard" or "alighted")))
                            throw InvalidState();
                        markedCars.Add(order.Order.CutId, (
                            order.Order.CarIds, stop,
                            order.CompletedMoveSequence!.Value, false));
                        // The set-out service cars stay unsecured until their cut is secured.
                        unsecuredCars.UnionWith(order.Order.CarIds.Where(serviceIds.Contains));
                        securedLeg = null;
                    }
                    else if (order.Order.Action == "pickup-cars" &&
                        markedCars.TryGetValue(order.Order.CutId, out var marked))
                    {
                        // A pickup of a marked cut needs the cut secured and may take only service
                        // cars.
                        if (!marked.Secured ||
                            order.Order.CarIds.Any(id => !serviceIds.Contains(id)))
                            throw InvalidState();
                        // The cut keeps its leftover cars and is dropped once none of them is a
                        // service car.
                        var remaining = ImmutableArray.ToImmutableArray(marked.Ids.Except(
                            order.Order.CarIds));
                        if (!remaining.Any(serviceIds.Contains))
                            markedCars.Remove(order.Order.CutId);
                        else
                            markedCars[order.Order.CutId] = marked with { Ids = remaining };
                    }
                    freightIndex++;
                }
                else if (entry.Kind == "return-started")
                {
                    // The return may start only when no cuts remain marked and no pending order is
                    // left for this stop.
                    if (unloadingLeg != stop || waitingForBoard || markedCars.Count != 0 ||
                        freightOrders.Skip(freightIndex).Any(order =>
                            order.Order.LegIndex == stop))
                        throw InvalidState();
                    waitingForBoard = true;
                }
                else if (entry.Kind == "switching-finished")
                {
                    // Finishing a switch needs a prior return-started at the same stop and clears
                    // all switching state.
                    if (unloadingLeg != stop || !waitingForBoard) throw InvalidState();
                    unloadingLeg = null;
                    waitingForBoard = false;
                    securedLeg = null;
                }
                else throw InvalidState();
                continue;
            }
            // While switching, only these passenger kinds may interleave; other passenger kinds
            // throw.
            if (unloadingLeg is not null && entry.Kind is not (
                "passengers-boarded" or "passengers-alighted" or
                "service-cut-secured" or "passengers-allocated" or
                "parked-coaches-secured" or "platform-secured-for-switching" or
                "station-passengers-accepted"))
                throw InvalidState();
            if (entry.Kind == "passengers-allocated")
            {
                // The text must be a hyphenated (format D) id of a known group.
                var allocatedGroup = Guid.TryParseExact(entry.Text, "D",
                    out var parsedAllocatedGroup) &&
                    passenger.Groups.Any(group => group.Group.GroupId == parsedAllocatedGroup)
                    ? parsedAllocatedGroup : throw InvalidState();
                // Only waiting groups can be allocated, or onboard groups that hold no allocation
                // yet.
                if (statuses[allocatedGroup] is not ("waiting" or "onboard") ||
                    (statuses[allocatedGroup] == "onboard" &&
                     !allocations[allocatedGroup].IsDefaultOrEmpty))
                    throw InvalidState();
                // Allocations must pass the protocol, fit on service cars and sum to the group's
                // count: a group of 12 may take 8+4 but not 8+3.
                if (entry.Allocations is not { } allocated ||
                    !SimulationPassengerProtocol.ValidAllocations(allocated) ||
                    allocated.Sum(static allocation =>
                        allocation.Count) != allocatedCounts[allocatedGroup] ||
                    allocated.Any(allocation => !serviceIds.Contains(allocation.RollingStockId)))
                    throw InvalidState();
                // Both the old and the new cars become unsecured, and every marked cut that holds
                // one of them loses its secured flag below.
                unsecuredCars.UnionWith(allocations[allocatedGroup].Concat(
                    allocated).Select(
                        static allocation => allocation.RollingStockId));
                allocations[allocatedGroup] = allocated;
                securedLeg = null;
                foreach (var markedGroup in markedCars.Keys.ToArray())
                {
                    if (markedCars[markedGroup].Ids.Any(unsecuredCars.Contains))
                        markedCars[markedGroup] = markedCars[markedGroup] with
                        {
                            Secured = false
                        };
                }
            }
            else if (entry.Kind is "parked-coaches-secured" or
                "service-cut-secured")
            {
                // A service-cut-secured event for a readable id that names no marked cut is
                // ignored; unreadable text falls through to the check below and throws.
                if (entry.Kind == "service-cut-secured" &&
                    Guid.TryParseExact(entry.Text, "D", out var serviceCut) &&
                    !markedCars.ContainsKey(serviceCut))
                    continue;
                // Otherwise the id must name a marked cut that is not already secured; securing it
                // clears its cars from the unsecured set.
                if (!Guid.TryParseExact(entry.Text, "D", out var cutId) ||
                    !markedCars.TryGetValue(cutId, out var secured) ||
                    secured.Secured) throw InvalidState();
                markedCars[cutId] = secured with { Secured = true };
                unsecuredCars.ExceptWith(secured.Ids);
            }
            else if (entry.Kind == "platform-secured-for-switching")
            {
                // The text must be the canonical invariant form of the current stop, so "03" or
                // "+3" fails for stop 3. Outside switching, a later freight order must still be
                // pending.
                if (!int.TryParse(entry.Text, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var platformLeg) ||
                    entry.Text != platformLeg.ToString(
                        CultureInfo.InvariantCulture) ||
                    platformLeg != stop ||
                    (unloadingLeg is null &&
                     !freightOrders.Skip(freightIndex).Any(order =>
                         order.Order.LegIndex > stop)))
                    throw InvalidState();
                securedLeg = stop;
                // Securing the platform secures every service car except those in marked cuts,
                // which each need their own cut-secured event.
                unsecuredCars.ExceptWith(serviceIds.Except(
                    markedCars.Values.SelectMany(static cut => cut.Ids)));
            }
            else if (entry.Kind == "station-passengers-accepted")
            {
                if (!Guid.TryParseExact(entry.Text, "D", out var stationId))
                    throw InvalidState();
                var station = Stations(passenger).SingleOrDefault(
                    result => result.StationJobId == stationId) ??
                    throw InvalidState();
                // The station must be accepted at this stop, accepted only once, and hold a
                // passenger event from the same assignment generation.
                if (station.Stage != "accepted" ||
                    station.LegIndex != stop ||
                    !acceptedStations.Add(stationId) ||
                    !station.Events.Any(currentEvent =>
                        PassengerKind(currentEvent.Kind) &&
                        currentEvent.AssignmentGeneration ==
                        entry.AssignmentGeneration))
                    throw InvalidState();
                // Single requires exactly one request event, and that event must carry a report.
                var origin = station.Events.Single(currentEvent =>
                    currentEvent.Kind == "station-passengers-requested").Report ??
                    throw InvalidState();
                foreach (var accepted in origin.Groups)
                {
                    // Each reported group must still be waiting and not accepted before.
                    if (statuses[accepted.GroupId] != "waiting" ||
                        acceptedCounts[accepted.GroupId] is not null)
                        throw InvalidState();
                    var groupAllocations = allocations[accepted.GroupId];
                    // A group without allocations releases all service cars; these are marked
                    // unsecured only when cuts or allocations exist.
                    var released = groupAllocations.IsDefaultOrEmpty
                        ? serviceIds
                        : groupAllocations.Select(
                            static allocation => allocation.RollingStockId).ToHashSet();
                    if (markedCars.Count != 0 ||
                        allocations.Values.Any(static secured => !secured.IsDefaultOrEmpty))
                        unsecuredCars.UnionWith(released);
                    // A changed headcount voids the group's allocations: allocated 10 with 8
                    // present clears them and sets both counts to 8; 0 present marks the group not
                    // traveling.
                    if (allocatedCounts[accepted.GroupId] != accepted.PresentCount)
                        allocations[accepted.GroupId] =
                            ImmutableArray<SimulationPassengerAllocation>.Empty;
                    allocatedCounts[accepted.GroupId] = accepted.PresentCount;
                    acceptedCounts[accepted.GroupId] = accepted.PresentCount;
                    if (accepted.PresentCount == 0)
                        statuses[accepted.GroupId] = "not-traveling";
                }
                // The adjusted counts must still fit the capacity at this stop.
                if (!OrganizationOperatingSessionStateReader.StationPassengerCapacity(
                        passenger, allocatedCounts, stop)) throw InvalidState();
                securedLeg = null;
                foreach (var markedGroup in markedCars.Keys.ToArray())
                {
                    if (markedCars[markedGroup].Ids.Any(unsecuredCars.Contains))
                        markedCars[markedGroup] = markedCars[markedGroup] with
                        {
                            Secured = false
                        };
                }
            }
            else
            {
                // A station at this stop that is still requested, loading or arrived blocks
                // clearing the platform and boarding.
                var pendingStation = Stations(passenger).Any(station =>
                    station.LegIndex == stop &&
                    station.Stage is "requested" or "loading" or "arrived");
                if (entry.Kind == "platform-cleared")
                {
                    // Clearing needs the canonical stop number, no pending station, no group still
                    // due to board or alight here, and no incomplete freight order at this stop.
                    if (!int.TryParse(entry.Text, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var cleared) ||
                        entry.Text != cleared.ToString(CultureInfo.InvariantCulture) ||
                        cleared != stop || pendingStation ||
                        passenger.Groups.Any(group =>
                            (statuses[group.Group.GroupId] == "waiting" &&
                             group.Group.BoardLegIndex == stop) ||
                            (statuses[group.Group.GroupId] == "onboard" &&
                             group.Group.AlightLegIndex == stop)) ||
                        (row.Freight?.Orders.Any(order =>
                            order.Order.LegIndex == stop &&
                            order.CompletedMoveSequence is null) ?? false))
                        throw InvalidState();
                    // Clearing advances to the next stop and resets the securing state.
                    clearedStops.Add(stop);
                    securedLeg = null;
                    unsecuredCars.Clear();
                    continue;
                }
                // The remaining kinds name a group by its hyphenated id; any kind other than
                // boarded or alighted throws after this parse.
                if (!Guid.TryParseExact(entry.Text, "D", out var groupId) ||
                    passenger.Groups.All(group => group.Group.GroupId != groupId))
                    throw InvalidState();
                var group = passenger.Groups.Single(
                    result => result.Group.GroupId == groupId).Group;
                // Example: with 70 seats and 50 onboard, a group of 25 throws because 75 > 70.
                if (entry.Kind == "passengers-boarded")
                {
                    // The alighting check reads the replayed status, so replayed onboard groups
                    // alighting here block boarding. Boarding must keep onboard
                    // within the summed coach capacity.
                    if (pendingStation ||
                        statuses[groupId] != "waiting" ||
                        group.BoardLegIndex != stop ||
                        passenger.Groups.Any(result =>
                            statuses[result.Group.GroupId] == "onboard" &&
                            result.Group.AlightLegIndex == stop) ||
                        (onboard + allocatedCounts[groupId] > capacityTotal))
                        throw InvalidState();
                    statuses[groupId] = "onboard";
                    onboard += allocatedCounts[groupId];
                    securedLeg = null;
                }
                else if (entry.Kind != "passengers-alighted" ||
                    statuses[groupId] != "onboard" ||
                    group.AlightLegIndex != stop)
                    throw InvalidState();
                else
                {
                    // Alighting frees the group's seats from the headcount.
                    statuses[groupId] = "alighted";
                    onboard -= allocatedCounts[groupId];
                    securedLeg = null;
                }
                // A boarding or alighting group unsettles its allocated cars, or all service cars
                // when it has none, whenever cuts or allocations exist.
                if (markedCars.Count != 0 || allocations.Values.Any(
                    static secured => !secured.IsDefaultOrEmpty))
                    unsecuredCars.UnionWith(allocations[groupId].IsDefaultOrEmpty
                        ? serviceIds
                        : allocations[groupId].Select(
                            static allocation => allocation.RollingStockId));
                foreach (var markedGroup in markedCars.Keys.ToArray())
                {
                    if (markedCars[markedGroup].Ids.Any(unsecuredCars.Contains))
                        markedCars[markedGroup] = markedCars[markedGroup] with
                        {
                            Secured = false
                        };
                }
            }
        }
        // The parked geometry is checked against the cuts and unsecured cars left at the end of
        // the replay.
        ValidateParkedGeometry(row, passenger, markedCars,
            unsecuredCars, context!);
        // The replay must reproduce the projected cleared stops, statuses and secured leg. A
        // terminal stage also requires no one aboard or waiting, every stop cleared, no switching
        // state and every station accepted.
        if (passenger.ClearedStops.SequenceEqual(clearedStops) &&
            !passenger.Groups.Any(group => statuses[group.Group.GroupId] != group.Status) &&
            securedLeg == passenger.SecuredForSwitchingLegIndex &&
            (!Terminal(row.Stage) || (onboard == 0 &&
             !statuses.Values.Any(static status => status is "waiting" or "onboard") &&
             clearedStops.Count == stops.Length && securedLeg is null &&
             unloadingLeg is null && markedCars.Count == 0 &&
             !Stations(passenger).Any(static station => station.Stage != "accepted"))))
        {
        }
        else throw InvalidState();
    }

    /// <summary>
    /// The baggage job id must not be held by the conductor, its engineer or any other job; the
    /// events are then replayed against the saved baggage record.
    /// </summary>
    private void ValidateBaggage(OrganizationConductorJobState row, OrganizationConductorPassengerState passenger)
    {
        // Rows without baggage need no checks.
        if (passenger.Baggage is not { } baggage) return;
        // An empty id, or one that a station job or ticket book also uses, is rejected.
        if (baggage.BaggageJobId == Guid.Empty || OccupiedWorkIdExcept(baggage.BaggageJobId, row) ||
            Stations(passenger).Any(station => station.StationJobId == baggage.BaggageJobId) ||
            TicketBooks(passenger).Any(book => book.TicketBookId == baggage.BaggageJobId))
            throw InvalidState();
        // The baggage events are replayed on a copy of the row that holds the projected passenger
        // state rather than the saved one.
        OrganizationOperatingSessionStateReader.ValidateBaggageEvents(row with { Passenger = passenger });
    }
}
