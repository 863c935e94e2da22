/*
 * Works out where each passenger coach is and which service stop it serves, then uses that to
 * offer conductor actions and to check conductor commands. PassengerLocations combines three
 * sources for each capacity row: the engineless cuts, the parked-cut records and the attached
 * train body. PassengerGroupStop, PassengerServiceStop and PassengerStationAtStop all read the
 * stop indexes it produces. AllocatePassenger checks a group's coach assignment against head
 * count, capacity and location, then commits through CommitPassengerChange, which bumps revision
 * and calls PrepareProtection. ServiceEquipmentReturns replays set-out and pick-up orders leg by
 * leg to confirm the coach list comes back unchanged.
 */
namespace RenvaTor.Runtime.Core.Organizations;
using System.Collections.Immutable; using RenvaTor.Runtime.Contracts;
// Real passenger equipment location is independent of whether a train consist
// currently occupies it. Occupancy remains capacity/accounting truth; coach
// location truth identifies the service, a secured block, and a moving train.
internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns empty when there is no passenger state or the engineer job is unknown. A coach in an
    /// engineless cut gets that cut's footprint, and gets a stop only when the parked record
    /// matches its car ids and footprint exactly, the active freight leg equals the parked leg, and
    /// the footprint lies within the stop footprint. A coach not in any cut rides the attached body
    /// and shares attachedStop.
    /// </summary>
    private ImmutableArray<SimulationPassengerCoachLocation> PassengerLocations(OrganizationConductorJobState state)
    {
        var passenger = state.Passenger;
        if (passenger is null || !jobs.TryGetValue(state.EngineerJobId, out var job)) return ImmutableArray<SimulationPassengerCoachLocation>.Empty;
        var cuts = trains.CaptureEngineless();
        var body = PassengerSpans(trains.CapturePassengerBody(state.TrainId));
        var attachedStop = AttachedPassengerStop(job, state);
        // If any onboard group lacks allocations, per-coach counts cannot be known, so every
        // location reports a null count instead of an undercount.
        var unknown = passenger.Groups.Any(group => group.Status == "onboard" && group.Allocations.IsEmpty);
        return ImmutableArray.ToImmutableArray(passenger.Capacity.Select(capacity =>
        {
            var equipment = state.Equipment.FirstOrDefault(car => car.RollingStockId == capacity.RollingStockId)
                ?? trains.CapturePassengerEquipment(capacity.RollingStockId);
            var cut = cuts.FirstOrDefault(item => item.CarIds.Contains(capacity.RollingStockId));
            var parked = cut is null ? null : ServiceState(state).ParkedCuts.FirstOrDefault(item => item.CutId == cut.TrainId);
            var footprint = cut is null ? body : PassengerSpans(cut.Footprint);
            int? stop = cut is not null
                ? parked is not null && parked.CarIds.SequenceEqual(cut.CarIds) && parked.Footprint.SequenceEqual(footprint) && state.Freight?.ActiveLegIndex == parked.LegIndex
                    && PassengerBodyWithin(footprint, state.Freight.PassengerStopFootprint) ? parked.LegIndex : null
                : attachedStop;
            // Exactly one of train id and cut id is set. The conductor job id is dropped once the
            // conductor stage is terminal. A coach counts as secured unless it is listed in
            // UnsecuredUnitIds.
            return new SimulationPassengerCoachLocation(equipment, cut is null ? state.TrainId : null, cut?.TrainId, stop, footprint,
                unknown ? null : passenger.Groups.Where(group => group.Status == "onboard")
                    .Sum(group => group.Allocations.Where(row => row.RollingStockId == capacity.RollingStockId).Sum(row => row.Count)),
                ConductorTerminal(state.Stage) ? null : state.ConductorJobId,
                !ServiceState(state).UnsecuredUnitIds.Contains(capacity.RollingStockId));
        }));
    }
    /// <summary>
    /// Say a group is allocated to coaches A and B. If both are located at leg 2, the result is 2.
    /// If A is at 2 and B at 3, or a coach has no location or a null stop, the result is null. An
    /// unallocated group uses the attached stop, but only while no parked cuts exist.
    /// </summary>
    private int? PassengerGroupStop(OrganizationConductorJobState state, SimulationPassengerProgress group)
    {
        if (!jobs.TryGetValue(state.EngineerJobId, out var job) || !job.Assigned) return null;
        if (group.Allocations.IsEmpty)
            return PassengerProjection(state).ParkedCuts.IsEmpty ? AttachedPassengerStop(job, state) : null;
        var ids = group.Allocations.Select(row => row.RollingStockId).ToHashSet();
        var locations = PassengerLocations(state).Where(row => ids.Contains(row.Equipment.RollingStockId)).ToArray();
        return locations.Length != ids.Count || locations.Any(row => row.ServiceLegIndex is null) ? null
            : locations.Select(row => row.ServiceLegIndex).Distinct().Count() == 1 ? locations[0].ServiceLegIndex : null;
    }
    private bool ParkedPassengerAuthority(ConductorWork work, Job job) => work.Assigned && job.Assigned && !paused &&
        !ConductorTerminal(work.State.Stage) && work.State.Stage != "held" && work.State.BriefingReviewed;
    /// <summary>
    /// A stop from the stopped attached train takes precedence. Otherwise the active freight leg
    /// counts only if at least one coach location reports that leg.
    /// </summary>
    private int? PassengerServiceStop(OrganizationConductorJobState state)
    {
        if (!jobs.TryGetValue(state.EngineerJobId, out var job) || !job.Assigned) return null;
        if (PassengerCurrentStop(job) is { } attached) return attached;
        if (state.Freight?.ActiveLegIndex is not { } leg || !PassengerLocations(state).Any(location => location.ServiceLegIndex == leg)) return null;
        return leg;
    }

    /// <summary>
    /// Only groups that board at this stop are checked, so the result is true when there are none.
    /// An unallocated group needs every coach at the stop, while an allocated group needs its own
    /// coaches there.
    /// </summary>
    private bool PassengerStationAtStop(OrganizationConductorJobState state, int stop) => state.Passenger.Groups.Where(group => group.Group.BoardLegIndex == stop).All(group => group.Allocations.IsEmpty
        ? PassengerLocations(state).All(location => location.ServiceLegIndex == stop) : PassengerGroupStop(state, group) == stop);
    private static bool PassengerPlanReturnsServiceEquipment(OrganizationConductorPassengerState passenger, IEnumerable<SimulationConductorFreightOrder> orders, ImmutableArray<SimulationConductorEquipment> equipment)
        => ServiceEquipmentReturns(OrganizationOperatingSessionStateReader.PassengerServiceEquipment(passenger), orders, equipment);
    private static bool PassengerPlanReturnsCoaches(ImmutableArray<SimulationPassengerCapacity> capacity, IEnumerable<SimulationConductorFreightOrder> orders, ImmutableArray<SimulationConductorEquipment> equipment)
        => ServiceEquipmentReturns(capacity.Select(row => row.RollingStockId), orders, equipment);
    /// <summary>
    /// Returns false when any listed unit is missing from equipment. Orders are replayed grouped by
    /// leg: a set-out removes its cars, and any other action appends only the tracked ids. After
    /// each leg, the simulated list must equal the actual list in order. For example, with actual
    /// [A,B], setting out A and picking it up again in the same leg gives [B,A], which fails.
    /// </summary>
    private static bool ServiceEquipmentReturns(IEnumerable<Guid> unitIds, IEnumerable<SimulationConductorFreightOrder> orders, ImmutableArray<SimulationConductorEquipment> equipment)
    {
        var ids = unitIds.ToHashSet();
        var actual = equipment.Where(car => ids.Contains(car.RollingStockId)).Select(car => car.RollingStockId).ToArray();
        if (actual.Length != ids.Count) return false;
        var simulated = actual.ToList();
        foreach (var group in orders.GroupBy(order => order.LegIndex))
        {
            foreach (var order in group)
                if (order.Action == "setout-cars") simulated.RemoveAll(order.CarIds.Contains);
                else simulated.AddRange(order.CarIds.Where(ids.Contains));
            if (!simulated.SequenceEqual(actual)) return false;
        }
        return true;
    }
    /// <summary>
    /// Nothing is offered without parked authority. Alighting is offered only for groups whose
    /// coaches sit at the active leg. Boarding waits until station acceptance is done and no
    /// onboard group still needs to alight at that leg.
    /// </summary>
    private void AddParkedPassengerActions(ConductorWork work, Job job, ImmutableArray<string>.Builder actions)
    {
        var passenger = work.State.Passenger;
        if (passenger is null || !ParkedPassengerAuthority(work, job)) return;
        if (passenger.Groups.Any(group => CanAllocatePassenger(work.State, job, group)))
            actions.Add("allocate-conductor-passengers");
        if (PassengerProjection(work.State).ParkedCuts.Any(cut => !cut.SecuredForPickup)) actions.Add("secure-conductor-parked-coaches");
        if (work.State.Freight?.ActiveLegIndex is not { } leg) return;
        if (passenger.Groups.Any(group => group.Status == "onboard" && group.Group.AlightLegIndex == leg && PassengerGroupStop(work.State, group) == leg))
            actions.Add("alight-conductor-passengers");
        if (!StationAcceptancePending(passenger, leg) &&
            !passenger.Groups.Any(group => group.Status == "onboard" && group.Group.AlightLegIndex == leg) &&
            passenger.Groups.Any(group => group.Status == "waiting" && group.Group.BoardLegIndex == leg && PassengerGroupStop(work.State, group) == leg))
            actions.Add("board-conductor-passengers");
        // Securing the platform is offered when the attached train is at the active leg, carries
        // an unsecured unit, has its consist confirmed and is in the ready stage.
        if (AttachedPassengerStop(job, work.State) == leg && ServiceState(work.State).UnsecuredUnitIds.Any(id =>
            work.State.Equipment.Any(car => car.RollingStockId == id)) && work.State.ConsistConfirmed && work.State.Stage == "ready")
            actions.Add("secure-conductor-platform-for-switching");
    }
    /// <summary>
    /// Returns an error code, or null on success. The allocations must add up exactly to the
    /// group's head count and may name only coaches listed in capacity.
    /// </summary>
    private string? AllocatePassenger(SimulationOperationsCommand command, Job job, ConductorWork work)
    {
        var passenger = work.State.Passenger!;
        var group = passenger.Groups.FirstOrDefault(row => row.Group.GroupId == command.PassengerGroupId);
        if (group is null || !CanAllocatePassenger(work.State, job, group)) return "simulation_passenger_allocation_unavailable";
        var allocations = command.PassengerAllocations!.Value;
        if (allocations.Sum(row => row.Count) != PassengerCount(group) || allocations.Any(row => !passenger.Capacity.Any(unit => unit.RollingStockId == row.RollingStockId)))
            return "simulation_passenger_allocation_count_required";
        // When the origin is unavailable, a waiting group may only be placed on coaches currently
        // located at its boarding leg.
        if (!ConductorOriginAvailable(job) && group.Status == "waiting")
        {
            var locations = PassengerLocations(work.State);
            if (allocations.Any(row => !locations.Any(location => location.Equipment.RollingStockId == row.RollingStockId && location.ServiceLegIndex == group.Group.BoardLegIndex)))
                return "simulation_passenger_service_location_required";
        }
        // Only the target group's allocations are replaced, and the capacity check then runs over
        // all groups together.
        var groups = ImmutableArray.ToImmutableArray(passenger.Groups.Select(row => row.Group.GroupId == group.Group.GroupId ? row with { Allocations = allocations } : row));
        if (!OrganizationOperatingSessionStateReader.PassengerAllocationCapacity(passenger.Capacity, groups)) return "simulation_passenger_allocation_capacity_exceeded";
        // Both the previously allocated coaches and the newly allocated ones become unsecured.
        var next = UnsecurePassenger(work.State with { Passenger = passenger with { Groups = groups } },
            group.Allocations.Select(row => row.RollingStockId).Concat(allocations.Select(row => row.RollingStockId)));
        // The committed state takes its fields from the event applied to the next state. Its event
        // list, however, is the prior list plus one event built from the prior state that carries
        // the allocations.
        return CommitPassengerChange(work, ConductorEvent(next, "passengers-allocated", group.Group.GroupId.ToString("D")) with
        {
            Events = work.State.Events.Add(ConductorEvent(work.State, "passengers-allocated", group.Group.GroupId.ToString("D")).Events[^1] with { Allocations = allocations })
        });
    }
    /// <summary>
    /// A group may take a new coach allocation while the job is live: a waiting group whose
    /// boarding stop is not yet cleared, or an onboard group that has no allocation yet.
    /// </summary>
    private static bool CanAllocatePassenger(OrganizationConductorJobState state, Job job,
        SimulationPassengerProgress group) =>
        job is not null && !ConductorTerminal(state.Stage) && state.HoldText is null &&
        state.Passenger is { } passenger && PassengerCount(group) > 0 &&
        (group.Status == "waiting"
            ? !passenger.ClearedStops.Contains(group.Group.BoardLegIndex)
            : group.Status == "onboard" && group.Allocations.IsDefaultOrEmpty);
    private string? SecureParkedPassenger(SimulationOperationsCommand command, ConductorWork work)
        => SecureServiceCut(work, command.PassengerCutId!.Value, "parked-coaches-secured");
    /// <summary>
    /// If the freight no longer fits, it returns the capacity code and leaves the state untouched.
    /// Otherwise it assigns the new state, bumps revision and prepares protection, in that order.
    /// </summary>
    private string? CommitPassengerChange(ConductorWork work, OrganizationConductorJobState next)
    {
        if (!ConductorFreightFits(work, next)) return "simulation_operations_capacity";
        work.State = next; revision++; PrepareProtection(); return null;
    }
    private static ImmutableArray<int> PassengerStops(OrganizationConductorJobState state)
        => OrganizationOperatingSessionStateReader.PassengerStops(state);

    /// <summary>
    /// Passenger work stays pending while any of these hold: a parked cut remains, a baggage trip
    /// is outstanding, a group is unfinished, or a passenger stop is not yet cleared.
    /// </summary>
    private static bool PassengerPending(OrganizationConductorJobState state) => state.Passenger is { } passenger &&
        (!ServiceState(state).ParkedCuts.IsEmpty || BaggageTripPending(passenger) || passenger.Groups.Any(row => !PassengerFinished(row)) ||
        PassengerStops(state).Any(stop => !passenger.ClearedStops.Contains(stop)));
    /// <summary>
    /// A stop is done once its baggage is done, no group is still waiting to board there, and every
    /// group alighting there is finished.
    /// </summary>
    private static bool PassengerAtStopDone(OrganizationConductorPassengerState passenger, int stop)
        => BaggageStopDone(passenger, stop) && passenger.Groups.All(row => (row.Group.BoardLegIndex != stop || row.Status != "waiting") &&
            (row.Group.AlightLegIndex != stop || PassengerFinished(row)));
    /// <summary>
    /// Returns null unless the job is assigned, has no active conductor freight and its train is
    /// stopped. -1 stands for the origin whenever the origin is available. Any other stop needs the
    /// arrived stage, an acknowledged arrival and an itinerary capture that reports arrival, after
    /// which the objective occurrence becomes the stop index.
    /// </summary>
    private int? PassengerCurrentStop(Job job)
    {
        if (!job.Assigned || ActiveConductorFreight(job) is not null || !ConductorStopped(job.State.TrainId)) return null;
        if (ConductorOriginAvailable(job)) return -1;
        if (job.State.Stage != "arrived" || !job.State.ArrivalAcknowledged ||
            trains.CaptureHumanItinerary(job.State.JobId, job.State.TrainId) is not { Arrived: true })
            return null;
        return (int)job.State.Movement.ObjectiveOccurrence;
    }
}
