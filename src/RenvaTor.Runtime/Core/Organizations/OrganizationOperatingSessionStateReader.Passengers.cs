/*
 * Validates a conductor job's stored passenger state by replaying its event history and requiring
 * the replayed result to equal what was stored. ValidatePassengers first checks the saved plan's
 * shape and schema gates on the projected row. It then requires every passenger event to fall
 * under the current claim, and replays passenger, switching and station events against mutable
 * copies of group statuses, head counts, allocations, parked cuts and unsecured coaches.
 * Afterwards every replayed value is compared with the stored passenger and freight fields,
 * terminal states are checked, and ticket books and baggage are validated last; any mismatch
 * throws the exception built by Invalid.
 */
#pragma warning disable SA1201, SA1203, SA1204, SA1502, SA1649, SA1403, SA1405, SA1507
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Throws Invalid() at the first broken rule and returns normally when the row is consistent; a
    /// row with no passenger state passes only when its history holds no passenger event at all.
    /// </summary>
    private static void ValidatePassengers(
        OrganizationOperatingSessionState state,
        OrganizationConductorJobState row)
    {
        // Every later check reads the projected row rather than the argument as it was passed in.
        row = PassengerServiceProjection(row);
        // Gathered up front because both the no-plan branch and the plan-shape check need to know
        // whether a passengers-saved event exists.
        var terminalPassenger=row.Events.Where(item=>item.Kind=="passengers-saved").ToArray();
        var passenger=row.Passenger;
        if(passenger is null)
        {
            if(terminalPassenger.Any()||row.Events.Any(item=>item.Kind.StartsWith("passenger",StringComparison.Ordinal)))
                throw Invalid();
            return;
        }
        // Single throws its own exception, not Invalid(), when the engineer job is missing or
        // appears twice.
        var job=state.Jobs.Single(item=>item.JobId==row.EngineerJobId);
        // Below schema 8 this is false, so the next check always fails; schemas 8 to 10 accept the
        // plan only with no freight and no secured switching lead, and 11 or later accepts both;
        // e.g. schema 9 with Freight set is rejected.
        var completedPassengerSchema=
            state.SchemaVersion>=8&&
            (state.SchemaVersion>=11||
            row.Freight is null&&
            passenger.SecuredForSwitchingLegIndex is null);
        // The saved plan must be complete: initialized groups that all carry a status, a plan the
        // protocol accepts, no negative seats, positive group sizes, an initialized cleared list
        // and at least one passengers-saved event.
        if (!(completedPassengerSchema&&
            !passenger.Groups.IsDefault &&
            !passenger.Groups.Any(item => item.Status is null) &&
            SimulationPassengerProtocol.ValidPlan(new SimulationPassengerPlan(
                passenger.Capacity,
                passenger.Groups.Select(item => item.Group).ToImmutableArray())) &&
            !passenger.Capacity.Any(item => item.Seats < 0) &&
            !passenger.Groups.Any(item => item.Group.Count <= 0) &&
            !passenger.ClearedStops.IsDefault && terminalPassenger.Length != 0))
        {
            throw Invalid();
        }
        ValidateStations(state, row);
        var stops = PassengerStops(row);
        var orders = row.Freight?.Orders ?? [];
        // Parked cuts, unsecured coaches, and groups zeroed as not-traveling without any accepted
        // count are allowed only from schema 12 on.
        var secureFreightSchema=state.SchemaVersion>=12;
        if(!secureFreightSchema)
        {
            if(!passenger.ParkedCuts.IsEmpty||!passenger.UnsecuredCoachIds.IsEmpty ||
                passenger.Groups.Any(item=>
                    item.Status=="not-traveling"&&item.AcceptedCount is null&&
                    PassengerCount(item)==0))
                throw Invalid();
        }
        ValidateParkedPassengerShape(row);
        // At most 16 stops, and the stored cleared stops must be a prefix of them; e.g. stops [-1,
        // 2, 5] accept cleared [-1, 2] but reject [2] or [-1, 5].
        if (stops.Length > 16 ||
            !passenger.ClearedStops.SequenceEqual(stops.Take(passenger.ClearedStops.Length)) ||
            passenger.ClearedStops.Length > stops.Length)
        {
            throw Invalid();
        }
        // The latest orders-saved or passengers-saved event must exist, and the next check allows
        // passengers-saved only as that latest event, so no orders-saved may follow a saved
        // passenger plan.
        var lastSaved=row.Events.LastOrDefault(item=>
            item.Kind=="orders-saved"||item.Kind=="passengers-saved")??
            throw Invalid();
        if(row.Events.Any(item=>item.Kind=="passengers-saved"&&item!=lastSaved))
            throw Invalid();
        // Every passenger event and ticket validation must come from the operator and assignment
        // generation of the most recent claimed event, with no released event after it; e.g.
        // claimed by operator A at generation 3, then an event from A at generation 2, is
        // rejected.
        Guid? claimant = null;
        var claimGeneration = 0L;
        var claimed = false;
        foreach (var entry in row.Events)
        {
            if (entry.Kind == "claimed")
            {
                claimant = entry.OperatorId;
                claimGeneration = entry.AssignmentGeneration;
                claimed = true;
            }
            if (PassengerEvent(entry.Kind) || entry.Kind == "passenger-ticket-validated")
            {
                if (!claimed || entry.OperatorId != claimant ||
                    entry.AssignmentGeneration != claimGeneration)
                {
                    throw Invalid();
                }
            }
            if (entry.Kind == "released")
                claimed = false;
        }
        // Mutable replay copies, keyed by group id, starting from the saved plan: every group waiting with its planned
        // count, unaccepted and unallocated. Duplicate group ids make ToDictionary throw.
        var statuses = passenger.Groups.ToDictionary(
            item=>item.Group.GroupId,
            item=>"waiting");
        var members = passenger.Groups.ToDictionary(
            item=>item.Group.GroupId,
            item=>item.Group.Count);
        var acceptedCounts = passenger.Groups.ToDictionary(
            item=>item.Group.GroupId,
            item=>(int?)null);
        var acceptedStations = new HashSet<Guid>();
        var cleared = new List<int>();
        var onboard = 0;
        // Total seats over all capacity entries; the onboard head count must stay between zero and
        // this.
        var capacity = passenger.Capacity.Sum(item => item.Seats);
        var allocations = passenger.Groups.ToDictionary(
            item => item.Group.GroupId,
            item => ImmutableArray<SimulationPassengerAllocation>.Empty);
        // Parked cuts by cut id: the passenger coaches still in the cut, the stop and set-out move
        // sequence, and InYard, which is true once the cut is secured for pickup.
        var parked = new Dictionary<Guid,(ImmutableArray<Guid> Ids,int Stop,long MoveSequence,bool InYard)>();
        // Coaches disturbed since they were last secured; it must end equal to the stored
        // UnsecuredCoachIds.
        var unsecuredIds = new HashSet<Guid>();
        var capacityIds = passenger.Capacity.Select(item => item.RollingStockId).ToHashSet();
        var passengerEquipment = PassengerServiceEquipment(passenger).ToHashSet();
        // Stop whose platform is held for switching, set by switching-begun and cleared by
        // switching-finished.
        var securedPlatform = default(int?);
        // Stop whose lead was secured by platform-secured-for-switching; most passenger actions
        // reset it to null, so securing must be redone after them.
        var secureLeadStop = default(int?);
        // Set by return-started; switching-finished is accepted only after it.
        var releaseCoaches = false;
        // Index of the next freight order to execute; at the end it must equal the number of
        // orders with a completed move sequence.
        var order = 0;
        // The replay walks only events that affect passenger state, in history order (a ticket validation is the ticket
        // book's fact, checked with its book). The stop being worked is always stops[cleared.Count].
        foreach (var entry in row.Events.Where(item =>
            item.Kind.StartsWith("passenger", StringComparison.Ordinal) && item.Kind != "passenger-ticket-validated" ||
            item.Kind is "order-executed" or "return-started" or "platform-secured-for-switching" or
                "platform-cleared" or "switching-begun" or "switching-finished" or
                "station-passengers-accepted" or "parked-coaches-secured" or "service-cut-secured" or
                "orders-saved" or "passengers-saved"))
        {
            // A saved plan carries no text and changes nothing in the replay.
            if(entry.Kind=="passengers-saved")
            {
                if(entry.Text is not null)
                    throw Invalid();
                continue;
            }
            // Saving orders while a platform is held for switching is rejected, and a save drops
            // any secured lead.
            if (entry.Kind == "orders-saved")
            {
                if(securedPlatform.HasValue)
                    throw Invalid();
                secureLeadStop=null;
                continue;
            }
            // Every remaining event needs a stop still to clear, so nothing except saves may
            // follow the clearing of the last stop.
            if (cleared.Count >= stops.Length)
                throw Invalid();
            var stop = stops[cleared.Count];
            // Non-negative stops are allowed only after the engineer acknowledged arrival at that
            // stop, as the runtime offers passenger work there.
            if (stop >= 0 &&
                !job.Events.Any(item => item.Kind == "arrival-acknowledged" && item.LegIndex == stop))
            {
                throw Invalid();
            }
            // Switching events carry no text; unhandled kinds in this group are accepted without
            // changing state.
            if (PassengerFreightEvent(entry.Kind))
            {
                if (entry.Text is not null)
                    throw Invalid();
                switch (entry.Kind)
                {
                    case "switching-begun":
                        // Switching begins only at the stop whose lead was secured, with no
                        // platform already held, and with an unexecuted order left for this stop.
                        if (secureLeadStop != stop || securedPlatform.HasValue ||
                            !orders.Skip(order).Any(item => item.Order.LegIndex == stop))
                        {
                            throw Invalid();
                        }
                        securedPlatform = stop;
                        releaseCoaches = false;
                        continue;
                    case "order-executed":
                        // Orders run strictly in saved order; each must be for this stop, already
                        // carry its completed move sequence, and come before any return starts.
                        if (securedPlatform != stop || releaseCoaches ||
                            order >= orders.Length || orders[order].Order.LegIndex != stop ||
                            orders[order].CompletedMoveSequence is null)
                            throw Invalid();
                        var move = orders[order];
                        var equipmentIds = move.Order.CarIds;
                        // Setting out a cut that holds passenger equipment parks it unsecured at
                        // this stop; if the cut also holds a seating coach, every group must
                        // already be not-traveling.
                        if(move.Order.Action=="setout-cars"&&equipmentIds.Any(passengerEquipment.Contains))
                        {
                            if(move.Order.CarIds.Any(capacityIds.Contains)&&
                                statuses.Any(item=>item.Value!="not-traveling"))
                                throw Invalid();
                            parked.Add(move.Order.CutId,(move.Order.CarIds,stop,
                                move.CompletedMoveSequence.Value,false));
                            unsecuredIds.UnionWith(move.Order.CarIds.Where(passengerEquipment.Contains));
                            secureLeadStop=null;
                        }
                        else if(move.Order.Action=="pickup-cars"&&
                            parked.TryGetValue(move.Order.CutId,out var removed))
                        {
                            if(!removed.InYard)
                                throw Invalid();
                            // A pickup needs the parked cut secured; the cut keeps only what was
                            // not picked up, e.g. parked [A, B] with B picked up stays parked as
                            // [A] when A is passenger equipment, otherwise the cut is removed.
                            var remaining=removed.Ids.Except(move.Order.CarIds).ToImmutableArray();
                            if(remaining.Any(passengerEquipment.Contains))
                                parked[move.Order.CutId]=removed with{Ids=remaining};
                            else
                                parked.Remove(move.Order.CutId);
                        }
                        order++;
                        continue;
                    case "return-started":
                        // Returning needs every parked cut picked up and no order left for this
                        // stop.
                        if (securedPlatform != stop || releaseCoaches ||
                            parked.Count!=0||orders.Skip(order).Any(item=>item.Order.LegIndex==stop))
                            throw Invalid();
                        releaseCoaches = true;
                        continue;
                    case "switching-finished":
                        if (securedPlatform != stop || !releaseCoaches)
                            throw Invalid();
                        securedPlatform = null;
                        releaseCoaches = false;
                        secureLeadStop = null;
                        continue;
                    default:
                        continue;
                }
            }
            // While a platform is held for switching only these kinds may occur; clearing the
            // platform or any other passenger event kind is rejected.
            if (securedPlatform.HasValue&&
                entry.Kind is not (
                    "passengers-boarded" or "passengers-alighted" or
                    "service-cut-secured" or "station-passengers-accepted" or
                    "passengers-allocated"or "parked-coaches-secured"or
                    "platform-secured-for-switching"))
            {
                throw Invalid();
            }
            if(entry.Kind=="passengers-allocated")
            {
                var groupId=Guid.Empty;
                var replacement=entry.Allocations??ImmutableArray<SimulationPassengerAllocation>.Empty;
                // From schema 12 on, an allocation names a group by its GUID in D format and must
                // spread exactly the group's current head count over known seating coaches, with
                // no negative count; e.g. a group of 5 split 3 and 2 passes, 3 and 1 fails.
                var use=!secureFreightSchema||
                    !Guid.TryParseExact(entry.Text,"D",out groupId)||
                    !allocations.ContainsKey(groupId)||
                    entry.Allocations is null||
                    replacement.Sum(item=>item.Count)!=members[groupId]||
                    replacement.Any(item=>item.Count<0||
                        !capacityIds.Contains(item.RollingStockId));
                // Only a waiting group, or an onboard group with no allocation yet, may be
                // allocated.
                if(use||statuses[groupId]is not("waiting"or"onboard")||
                    statuses[groupId]=="onboard"&&!allocations[groupId].IsEmpty)
                    throw Invalid();
                // Both the previous and the new coaches become unsecured, and any parked cut
                // holding one of them loses its secured state.
                unsecuredIds.UnionWith(allocations[groupId].Select(item=>item.RollingStockId)
                    .Concat(replacement.Select(item=>item.RollingStockId)));
                allocations[groupId]=replacement;
                secureLeadStop=null;
                foreach (var cut in parked.Keys.ToArray())
                {
                    if (parked[cut].Ids.Any(unsecuredIds.Contains))
                        parked[cut] = parked[cut] with { InYard = false };
                }
            }
            else if(entry.Kind is "parked-coaches-secured" or "service-cut-secured")
            {
                // A service-cut-secured naming a cut that is not parked changes nothing; every
                // other case must name a parked, unsecured cut, which becomes secured and whose
                // coaches leave the unsecured set.
                if(entry.Kind!="service-cut-secured"||
                    !Guid.TryParseExact(entry.Text,"D",out var secondCut)||
                    parked.ContainsKey(secondCut))
                {
                    if(!Guid.TryParseExact(entry.Text,"D",out var parkedCutId)||
                        !parked.TryGetValue(parkedCutId,out var removed)||removed.InYard)
                        throw Invalid();
                    parked[parkedCutId]=removed with{InYard=true};
                    unsecuredIds.ExceptWith(removed.Ids);
                }
            }
            else if(entry.Kind=="platform-secured-for-switching")
            {
                // Needs schema 11, a stop whose lead is not already secured, text equal to the
                // stop in invariant digits (e.g. "3" for stop 3), and either a held platform or an
                // order still due here; it then secures every passenger coach that is not in a
                // parked cut.
                if(state.SchemaVersion<11||
                    secureLeadStop==stop||entry.Text!=stop.ToString(System.Globalization.CultureInfo.InvariantCulture)||
                    !securedPlatform.HasValue&&!orders.Skip(order).Any(item=>item.Order.LegIndex==stop))
                    throw Invalid();
                secureLeadStop=stop;
                unsecuredIds.ExceptWith(passengerEquipment.Except(parked.Values.SelectMany(value=>value.Ids)));
            }
            else if(entry.Kind=="station-passengers-accepted")
            {
                if(!Guid.TryParseExact(entry.Text,"D",out var stationId))
                    throw Invalid();
                var station=passenger.Stations.SingleOrDefault(item=>item.StationJobId==stationId)??
                    throw Invalid();
                // Each station is accepted once, only at its own leg, and only after it reached
                // the accepted stage with an accepted event.
                if(station.Stage!="accepted"||station.LegIndex!=stop||
                    !acceptedStations.Add(stationId)||
                    !station.Events.Any(item=>item.Kind=="accepted"))
                    throw Invalid();
                // The acceptance names the sequence of the report it took; that report event holds
                // the groups (the acceptance itself carries none).
                var acceptedSequence=station.Events.Single(item=>item.Kind=="accepted").AcceptedReportSequence;
                var report=station.Events.SingleOrDefault(item=>item.Kind=="reported"&&item.Sequence==acceptedSequence)?.Report??
                    throw Invalid();
                foreach (var group in report.Groups)
                {
                    // Each reported group must still be waiting with no accepted count; the
                    // dictionary indexer throws if the report names a group that is not in the
                    // plan.
                    if(statuses[group.GroupId]!="waiting"||
                        acceptedCounts[group.GroupId]!=null)
                        throw Invalid();
                    var advanced=allocations[group.GroupId];
                    // Coaches the group could use: its allocation if it has one, else every
                    // seating coach; they turn unsecured only while something is parked or
                    // allocated.
                    var usable=advanced.IsEmpty
                        ? capacityIds
                        : advanced.Select(item=>item.RollingStockId).ToHashSet();
                    if(parked.Count!=0||allocations.Values.Any(value=>value.Any()))
                        unsecuredIds.UnionWith(usable);
                    // A changed head count drops the allocation, e.g. planned 4 with 3 present
                    // clears it, while 4 present keeps it; a present count of 0 marks the group
                    // not-traveling.
                    if(members[group.GroupId]!=group.PresentCount)
                        allocations[group.GroupId]=[];
                    members[group.GroupId]=group.PresentCount;
                    acceptedCounts[group.GroupId]=group.PresentCount;
                    if(group.PresentCount==0)
                        statuses[group.GroupId]="not-traveling";
                }
                // The accepted head counts must pass StationPassengerCapacity for this stop.
                if(!StationPassengerCapacity(passenger,members,stop))
                    throw Invalid();
                secureLeadStop=null;
                foreach (var cut in parked.Keys.ToArray())
                {
                    if (parked[cut].Ids.Any(unsecuredIds.Contains))
                        parked[cut] = parked[cut] with { InYard = false };
                }
            }
            else
            {
                // Once a freight station is acknowledged, no platform may be cleared and no group
                // may board.
                var freightCompleted = passenger.Stations.Any(item =>
                    item.Role == "freight" && item.Stage == "acknowledged");
                if (entry.Kind == "platform-cleared")
                {
                    // Clearing needs no order left for this stop and no group allocations, and the
                    // text must be the stop in canonical form, so "+3" parses to 3 but fails the
                    // round-trip check against "3".
                    if (orders.Skip(order).Any(item => item.Order.LegIndex == stop) ||
                        freightCompleted ||
                        !int.TryParse(entry.Text, System.Globalization.NumberStyles.AllowLeadingSign,
                            System.Globalization.CultureInfo.InvariantCulture, out var clearedStop) ||
                        entry.Text != clearedStop.ToString(System.Globalization.CultureInfo.InvariantCulture) ||
                        clearedStop != stop ||
                        passenger.Groups.Any(item => allocations[item.Group.GroupId].Any()))
                    {
                        throw Invalid();
                    }
                    // Clearing advances the replay to the next stop and drops the lead and every
                    // unsecured coach.
                    cleared.Add(stop);
                    secureLeadStop=null;
                    unsecuredIds.Clear();
                    continue;
                }
                // Remaining kinds name a known group by its GUID; every kind other than
                // passengers-boarded is handled as alighting.
                if (!Guid.TryParseExact(entry.Text, "D", out var id) ||
                    !statuses.TryGetValue(id, out var status))
                {
                    throw Invalid();
                }
                var group = passenger.Groups.Single(item => item.Group.GroupId == id).Group;
                if (entry.Kind == "passengers-boarded")
                {
                    // Boarding happens only at the group's board stop, while it is waiting, and
                    // when no other onboard group is still due to alight at that stop.
                    if (freightCompleted || status != "waiting" || group.BoardLegIndex != stop ||
                        passenger.Groups.Any(item =>
                            item.Group.GroupId != id && statuses[item.Group.GroupId] == "onboard" &&
                            item.Group.AlightLegIndex == stop))
                    {
                        throw Invalid();
                    }
                    statuses[id] = "onboard";
                    onboard += members[id];
                }
                else
                {
                    // Alighting is allowed only for an onboard group at its alight stop.
                    if (status != "onboard" || group.AlightLegIndex != stop)
                        throw Invalid();
                    statuses[id] = "alighted";
                    onboard -= members[id];
                }
                // The head count uses the accepted count where one exists; e.g. capacity 40 with
                // 35 onboard rejects boarding a group of 6.
                if (onboard < 0 || onboard > capacity)
                    throw Invalid();
                secureLeadStop = null;
                // The group's allocated coaches, or every seating coach when it has none, become
                // unsecured only while something is parked or allocated.
                if(parked.Count!=0||allocations.Values.Any(value=>value.Any()))
                    unsecuredIds.UnionWith(allocations[id].Any()
                        ?allocations[id].Select(item=>item.RollingStockId)
                        :capacityIds.AsEnumerable());
                foreach (var cut in parked.Keys.ToArray())
                {
                    if (parked[cut].Ids.Any(unsecuredIds.Contains))
                        parked[cut] = parked[cut] with { InYard = false };
                }
            }
        }
        // The replayed results must match the stored state exactly: each group's status, accepted
        // count and allocations.
        if (!passenger.UnsecuredCoachIds.ToHashSet().SetEquals(unsecuredIds)||
            passenger.Groups.Any(item=>item.AcceptedCount is {}count&&PassengerCount(item)!=count)||
            passenger.ParkedCuts.Length!=parked.Count||
            passenger.ParkedCuts.Any(item=>!parked.TryGetValue(item.CutId,out var cut)||!cut.Ids.SequenceEqual(item.CarIds)||
                (cut.Stop,cut.MoveSequence,cut.InYard)!=(item.LegIndex,item.SetoutMoveSequence,item.SecuredForPickup))||
            !PassengerAllocationCapacity(passenger.Capacity,passenger.Groups))
        {
            throw Invalid();
        }
        // The switching state must match too: the secured lead, the freight's active leg (no held
        // platform when there is no freight), its returning flag, the number of completed orders
        // and the cleared stops.
        if(passenger.SecuredForSwitchingLegIndex!=secureLeadStop ||
            (row.Freight is null?securedPlatform.HasValue:row.Freight.ActiveLegIndex!=securedPlatform)||
            (row.Freight?.Returning??false)!=releaseCoaches||
            orders.Count(item=>item.CompletedMoveSequence is not null)!=order||
            !passenger.ClearedStops.SequenceEqual(cleared)||
            passenger.Groups.Any(item=>item.Status!=statuses[item.Group.GroupId]||item.AcceptedCount!=acceptedCounts[item.Group.GroupId]||
                !item.Allocations.SequenceEqual(allocations[item.Group.GroupId])))
        {
            throw Invalid();
        }
        // A conductor stage that ConductorTerminal accepts, or a completed or cancelled engineer
        // job, makes the row terminal.
        var conductorTerminal=ConductorTerminal(row.Stage)||job.Stage is ("completed" or "cancelled");
        // A terminal conductor or job needs every group finished and every stop cleared. A stop
        // before the origin (-1, which PassengerStops always holds) is rejected outright. A passengers-released event requires -1 among the cleared
        // stops. An arrived job that has cleared its objective occurrence must have no remaining
        // delay.
        if (conductorTerminal &&
            (onboard != 0 ||
            statuses.Values.Any(item=>item is not ("not-traveling"or"alighted"))||
            cleared.Count != stops.Length) ||
            stops.Any(item => item < -1) ||
            job.Events.Any(item => item.Kind == "passengers-released") &&
            !cleared.Contains(-1) ||
            job.Stage == "arrived" && cleared.Contains((int)job.Movement.ObjectiveOccurrence) &&
            job.RemainingDelayMs != 0)
        {
            throw Invalid();
        }
        // Ticket books and baggage are checked only once the passenger replay has passed.
        ValidateTicketBooks(state,row);
        ValidateBaggage(state,row);
    }

    /// <summary>
    /// A group counts its accepted head count once a station has accepted it, else its planned count.
    /// </summary>
    private static int PassengerCount(SimulationPassengerProgress progress) =>
        progress.AcceptedCount ?? progress.Group.Count;
}
