/*
 * Tracks a conductor job's service equipment and passenger work: where each service unit stands,
 * what passenger facts remain, and how parked service cuts are set out, secured and picked up. The
 * location helpers combine the job state with the live simulation context, matching a unit first
 * against the attached train and then against live freight cuts and the saved parked cuts. A
 * setout or pickup is first previewed by PreviewParkedMutation, which returns a refusal code or
 * null and rewrites the parked cuts and unsecured unit ids in a copy of the state. A parked cut
 * must be secured through a service-cut command before a pickup of it is allowed.
 * CapacityAccounted is the closing check that each service unit is either attached or parked,
 * never both or neither.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Picks the stop whose passengers can be observed now. The attached stop wins when it is a
    /// passenger stop not yet cleared. Otherwise the active freight leg qualifies only if it is an
    /// uncleared passenger stop and at least one coach location reports that leg. Null when there
    /// is no passenger state, no context, or the passenger location is not live.
    /// </summary>
    private static int? PassengerObservationStop(OrganizationConductorJobState state, NativePhysicalConductorContext context,
        ImmutableArray<SimulationPassengerCoachLocation> locations)
    {
        var passenger = state.Passenger;
        if (passenger is null || context is null || !context.PassengerLocationLive) { return null; }
        var attached = AttachedPassengerStop(state, context);
        if (attached is int terminal && PassengerStops(state).Contains(terminal) && !passenger.ClearedStops.Contains(terminal))
        {
            return terminal;
        }
        if (state.Freight?.ActiveLegIndex is not int leg || !PassengerStops(state).Contains(leg) || passenger.ClearedStops.Contains(leg) ||
            !locations.Any(location => location.ServiceLegIndex == leg))
        {
            return null;
        }
        return leg;
    }
    /// <summary>
    /// True while any passenger work is left: parked cuts remain, a baggage trip is pending, some
    /// group has neither alighted nor been marked not traveling, or a passenger stop is still
    /// uncleared. Always false without passenger state.
    /// </summary>
    private static bool PassengerPending(OrganizationConductorJobState state)
    {
        var passenger = state.Passenger;
        return passenger is not null && (
            !ParkedCuts(state).IsDefaultOrEmpty || BaggageTripPending(passenger) ||
            passenger.Groups.Any(row => row.Status is not "alighted" and not "not-traveling") ||
            PassengerStops(state).Any(stop => !passenger.ClearedStops.Contains(stop)));
    }
    /// <summary>
    /// A stop is done when its baggage is done, no group is still waiting to board there, and no
    /// group is still due to alight there; groups marked not traveling count as finished for
    /// alighting.
    /// </summary>
    private static bool PassengerAtStopDone(OrganizationConductorPassengerState passenger, int stop) =>
        BaggageStopDone(passenger, stop) &&
        passenger.Groups.All(row => (row.Group.BoardLegIndex != stop || row.Status != "waiting") &&
                                    (row.Group.AlightLegIndex != stop || row.Status is "alighted" or "not-traveling"));
    /// <summary>
    /// -1 stands for the origin and takes precedence over the leg index. A stopped train away from
    /// the origin yields its leg only after the engineer stage is arrived and the arrival is
    /// acknowledged, so a train that merely halted gives null.
    /// </summary>
    private static int? PassengerServiceStop(NativePhysicalConductorContext context)
    {
        if (context is null || !context.Stopped) { return null; }
        if (context.AtOrigin) { return -1; }
        return context.EngineerStage == "arrived" && context.ArrivalAcknowledged ? context.LegIndex : null;
    }
    private static ImmutableArray<int> PassengerStops(OrganizationConductorJobState state) =>
        OrganizationOperatingSessionStateReader.PassengerStops(state);
    /// <summary>
    /// The accepted count, when set, overrides the group's own size.
    /// </summary>
    private static int PassengerCount(SimulationPassengerProgress progress) =>
        progress.AcceptedCount ?? progress.Group.Count;
    /// <summary>
    /// Counts the facts still to be recorded, and is zero once the stage is terminal or there is no
    /// passenger state. A waiting group counts 2 and an onboard group 1. Added to that are
    /// uncleared passenger stops, distinct legs of unfinished freight orders other than the leg
    /// secured for switching, parked cuts not secured, unfinished setouts carrying a capacity unit,
    /// and stations not accepted. Example: one waiting group, one onboard group, two uncleared
    /// stops and nothing else give 2 + 1 + 2 = 5.
    /// </summary>
    private static int RemainingPassengerFacts(OrganizationConductorJobState state) => state.Passenger is not null && !Terminal(state.Stage) ?
        state.Passenger.Groups.Sum(row => row.Status == "waiting" ? 2 : row.Status == "onboard" ? 1 : 0) +
        PassengerStops(state).Count(stop => !state.Passenger.ClearedStops.Contains(stop)) +
        (state.Freight?.Orders.Where(progress => progress.CompletedMoveSequence is null)
            .Select(progress => progress.Order.LegIndex).Distinct().Count(stop => state.Passenger.SecuredForSwitchingLegIndex != stop) ?? 0) +
        ParkedCuts(state).Count(cut => !cut.SecuredForPickup) +
        (state.Freight?.Orders.Count(progress => progress.CompletedMoveSequence is null &&
            progress.Order.Action == "setout-cars" &&
            progress.Order.CarIds.Any(id => ServiceCapacityIds(state.Passenger).Contains(id))) ?? 0) +
        Stations(state.Passenger).Count(station => station.Stage != "accepted") : 0;
    /// <summary>
    /// The event kinds treated as passenger events.
    /// </summary>
    private static bool PassengerKind(string kind) => kind is "passengers-saved" or "platform-cleared" or "passengers-boarded" or
        "passengers-alighted" or "service-cut-secured" or "platform-secured-for-switching" or "passengers-allocated" or
        "parked-coaches-secured" or "station-passengers-accepted";
    /// <summary>
    /// A default array and an empty one compare equal here. Otherwise both must be non-default and
    /// hold the same allocations in the same order, so a reordered list counts as different.
    /// </summary>
    private static bool SameAllocations(ImmutableArray<SimulationPassengerAllocation> actual, ImmutableArray<SimulationPassengerAllocation> expected) =>
        (actual.IsDefaultOrEmpty && expected.IsDefaultOrEmpty) || (!actual.IsDefault && !expected.IsDefault && actual.SequenceEqual(expected));
    private static OrganizationConductorServiceEquipmentState? ServiceState(OrganizationConductorJobState state) =>
        OrganizationOperatingSessionStateReader.ServiceEquipment(state);
    private static OrganizationConductorJobState WithService(
        OrganizationConductorJobState state,
        OrganizationConductorServiceEquipmentState? service) =>
        OrganizationOperatingSessionStateReader.WithServiceEquipment(state, service);
    private static ImmutableArray<Guid> ServiceIds(OrganizationConductorJobState state) =>
        OrganizationOperatingSessionStateReader.ServiceEquipmentIds(state);
    private static OrganizationConductorPassengerState? PassengerProjection(OrganizationConductorJobState state) =>
        OrganizationOperatingSessionStateReader.PassengerServiceProjection(state).Passenger;
    private static ImmutableArray<int> ServiceStops(OrganizationConductorJobState state) =>
        OrganizationOperatingSessionStateReader.ServiceStops(state);
    /// <summary>
    /// Upgrades the stored service state, then drops it when there is no station cargo, no parked
    /// cut and no unsecured unit, so a job with nothing parked or unsecured keeps no service
    /// equipment record.
    /// </summary>
    private static OrganizationConductorJobState PersistService(OrganizationConductorJobState state)
    {
        var upgraded = OrganizationOperatingSessionStateReader.UpgradeServiceEquipment(state);
        if (upgraded.StationCargo is not null) { return upgraded; }
        var service = ServiceState(upgraded)!;
        return service.ParkedCuts.IsDefaultOrEmpty && service.UnsecuredUnitIds.IsDefaultOrEmpty
            ? upgraded with { ServiceEquipment = null }
            : upgraded;
    }
    private ImmutableArray<SimulationServiceEquipmentLocation> ServiceLocations(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context)
    {
        // An absent context or a job with no service units yields an empty list rather than null.
        if (context is null || ServiceIds(state).IsEmpty) { return ImmutableArray<SimulationServiceEquipmentLocation>.Empty; }
        var service = ServiceState(state);
        var attachedStop = AttachedPassengerStop(state, context);
        // The conductor job is reported as holding the units only while its stage is not terminal.
        Guid? reserved = !Terminal(state.Stage) ? state.ConductorJobId : null;
        var attachedBody = PassengerSpans(context.TrainFootprint);
        // Units found neither in the attached train nor in a live cut come back null and are
        // dropped here.
        return ServiceIds(state)
            .Select(id => ServiceLocation(id, state, context, service, attachedStop, reserved, attachedBody))
            .Where(location => location is not null).ToImmutableArray()!;
    }
    /// <summary>
    /// Where one service unit stands: in the attached train at the attached stop, or in a parked
    /// cut, whose stop counts only while the saved cut still matches the live one. Null when the
    /// unit is in neither place.
    /// </summary>
    private static SimulationServiceEquipmentLocation? ServiceLocation(
        Guid id,
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        OrganizationConductorServiceEquipmentState service,
        int? attachedStop,
        Guid? reserved,
        ImmutableArray<SimulationPassengerTrackSpan> attachedBody)
    {
        // Presence in the job's own equipment list is what marks a unit as attached to the train.
        var physical = state.Equipment.FirstOrDefault(car => car.RollingStockId == id);
        var actualCut = context.FreightCuts.FirstOrDefault(cut => cut.CarIds.Contains(id));
        // A detached unit's equipment record comes from the live freight cut equipment; without
        // either record the unit has no location.
        var equipment = physical ?? context.FreightCutEquipment.FirstOrDefault(car => car.RollingStockId == id);
        if (equipment is null) return null;
        // Comparing with true turns a missing baggage or station cargo record into false.
        var baggageOpen = state.Passenger?.Baggage?.Handling.Any(window => window.RollingStockId == id && window.Open) == true;
        var cargoOpen = state.StationCargo?.Handling.Any(window => window.RollingStockId == id && window.Open) == true;
        // A unit with a handling area open is not secured, as the simulation's twin reports it.
        var secured = !service.UnsecuredUnitIds.Contains(id) && !baggageOpen && !cargoOpen;
        var loaded = OrganizationOperatingSessionStateReader.ServiceLoadedPieces(state, id);
        var maximum = OrganizationOperatingSessionStateReader.ServicePieceCapacity(state, id);
        // An attached unit takes the train id, no cut id, and the attached stop and train
        // footprint.
        if (physical is not null)
            return new(equipment, state.TrainId, null, attachedStop, attachedBody, reserved,
                secured, baggageOpen, cargoOpen, loaded, maximum);
        // The saved parked cut is matched by the live cut's train id; a live cut with no saved row
        // gets no stop.
        var row = actualCut is null ? null : service.ParkedCuts.FirstOrDefault(cut => cut.CutId == actualCut.TrainId);
        var stop = row is not null && actualCut is not null ? ParkedServiceLeg(state, context, row, actualCut) : null;
        // The saved footprint is preferred over the live one, so a cut keeps the footprint
        // recorded at setout or at its last partial pickup.
        var body = row?.Footprint ?? PassengerSpans(actualCut?.Footprint ?? ImmutableArray<NativeSimulationTrackSpan>.Empty);
        return new(equipment, null, actualCut?.TrainId ?? row?.CutId, stop, body, reserved,
            secured, baggageOpen, cargoOpen, loaded, maximum);
    }

    /// <summary>
    /// Where one baggage unit stands, as ServiceLocation finds it; a stop the passenger service
    /// does not make is dropped, so no baggage action is offered there.
    /// </summary>
    private static SimulationBaggageLocation? BaggageLocation(
        SimulationBaggageCapacity capacity,
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        OrganizationBaggageState baggage,
        int? attachedStop,
        Guid? reserved,
        ImmutableArray<SimulationPassengerTrackSpan> attachedBody)
    {
        var location = ServiceLocation(capacity.RollingStockId, state, context,
            ServiceState(state), attachedStop, reserved, attachedBody);
        if (location is null) return null;
        // Example: a unit parked at leg 3 while the passenger stops are [1, 2] is reported with no
        // stop.
        var stop = location.ServiceLegIndex is int leg && PassengerStops(state).Contains(leg) ? location.ServiceLegIndex : null;
        return new SimulationBaggageLocation(
            location.Equipment, location.TrainId, location.CutId, stop, location.Footprint,
            baggage.Items.Where(item => item.Stage == "loaded" && item.RollingStockId == capacity.RollingStockId)
                .Sum(item => item.Check.Pieces),
            reserved,
            baggage.Handling.Any(window => window.RollingStockId == capacity.RollingStockId && window.Open));
    }

    /// <summary>
    /// Null when the job has no service units; otherwise the saved parked cuts and unsecured ids,
    /// together with locations read against the context looked up by the engineer job id.
    /// </summary>
    private SimulationServiceEquipmentWork? CaptureServiceEquipment(OrganizationConductorJobState state) =>
        !ServiceIds(state).IsEmpty ? new(ServiceState(state)!.ParkedCuts, ServiceState(state)!.UnsecuredUnitIds,
            ServiceLocations(state, lookup(state.EngineerJobId))) : null;
    /// <summary>
    /// Checks run in a fixed order, each with its own refusal code: command shape, a context whose
    /// engineer job is the command's job, a conductor job tied to that same engineer job, the
    /// caller being the assigned operator, the job still being current with the context, and the
    /// action being offered. The conductor job and cut ids are read with Value only after
    /// ValidCommand has accepted the command.
    /// </summary>
    private NativePhysicalConductorResult ServiceCutCommand(SimulationOperationsCommand command, Guid actor)
    {
        if (!PhysicalOperationsProtocol.ValidCommand(command)) { return Refused("simulation_operations_command_invalid"); }
        var context = lookup(command.JobId);
        if (context is null || context.EngineerJobId != command.JobId) { return Refused("simulation_operations_job_unknown"); }
        if (!jobs.TryGetValue(command.ConductorJobId!.Value, out var work) || work.State.EngineerJobId != command.JobId) { return Refused("simulation_conductor_job_unknown"); }
        if (work.AssignedOperatorId != actor) { return Refused("simulation_conductor_assignment_required"); }
        if (!Current(work.State, context)) { return Refused("simulation_conductor_source_changed"); }
        if (!Actions(work).Contains(command.Action)) { return Refused("simulation_conductor_action_unavailable"); }
        return SecureServiceCut(work, actor, command.ServiceCutId!.Value, context);
    }
    /// <summary>
    /// The cut must be saved, not already secured, and seen live at the leg it was saved at; any
    /// other case gets the parked-location refusal.
    /// </summary>
    private NativePhysicalConductorResult SecureServiceCut(Work work, Guid actor, Guid cutId, NativePhysicalConductorContext context)
    {
        var service = ServiceState(work.State)!;
        var cut = service.ParkedCuts.FirstOrDefault(row => row.CutId == cutId);
        if (cut is null || cut.SecuredForPickup ||
            !ServiceLocations(work.State, context).Any(location => location.CutId == cutId && location.ServiceLegIndex == cut.LegIndex))
        {
            return Refused("simulation_passenger_parked_location_required");
        }
        // Securing marks the cut ready for pickup and removes its cars from the unsecured list,
        // which PreviewParkedMutation later requires before a pickup.
        var state = WithService(work.State, service with
        {
            ParkedCuts = service.ParkedCuts.Select(row => row.CutId != cutId ? row : row with { SecuredForPickup = true }).ToImmutableArray(),
            UnsecuredUnitIds = service.UnsecuredUnitIds.Except(cut.CarIds).ToImmutableArray(),
        });
        // The event carries the cut id in hyphenated D form.
        return CommitPassenger(work, Event(state, "service-cut-secured", actor, cut.CutId.ToString("D")));
    }
    /// <summary>
    /// Applies a setout or pickup receipt to a copy of the service state, returning a refusal code
    /// or null when allowed, with changed holding the new state. A job with no service units passes
    /// unchanged. Other actions, and pickups of unsaved cuts, still have the service state
    /// re-sorted and must pass the capacity check.
    /// </summary>
    private string? PreviewParkedMutation(OrganizationConductorJobState state, SimulationFreightMove receipt,
        ImmutableArray<SimulationConductorEquipment> equipment, ImmutableArray<NativeEnginelessTrain> proposedCuts,
        out OrganizationConductorJobState changed)
    {
        changed = state;
        var ids = ServiceIds(state).ToHashSet();
        if (ids.Count == 0) { return null; }
        var service = ServiceState(state)!;
        var cuts = service.ParkedCuts.ToDictionary(cut => cut.CutId);
        var unsecured = service.UnsecuredUnitIds.ToHashSet();
        var capacityIds = state.Passenger is { } projection ? ServiceCapacityIds(projection) : [];
        // A setout touching a service unit may not include an unsecured one, and may not drop a
        // capacity unit while any onboard group has no allocations.
        if (receipt.Action == "setout-cars" && receipt.CarIds.Any(ids.Contains))
        {
            if (receipt.CarIds.Any(id => ids.Contains(id) && unsecured.Contains(id)))
            {
                return "simulation_passenger_parked_clearance_required";
            }
            if (state.Passenger is { } passenger && receipt.CarIds.Any(capacityIds.Contains) &&
                passenger.Groups.Any(group => group.Status == "onboard" && group.Allocations.IsDefaultOrEmpty))
            {
                return "simulation_passenger_allocation_required";
            }
            // The proposed cut with the receipt's cut id must hold exactly the receipt's cars in
            // the same order; a receipt [A, B] against a proposed cut [B, A] is refused.
            var returned = proposedCuts.FirstOrDefault(row => row.TrainId == receipt.CutId);
            if (returned?.CarIds is { IsDefaultOrEmpty: false } returnedCars && returnedCars.SequenceEqual(receipt.CarIds))
            {
                var footprint = PassengerSpans(returned.Footprint);
                // The new cut must lie within the passenger stop footprint of the active leg, and
                // that leg becomes the cut's saved leg.
                if (state.Freight is not { ActiveLegIndex: int leg } freight || freight.PassengerStopFootprint.IsDefaultOrEmpty ||
                    !PassengerBodyWithin(footprint, freight.PassengerStopFootprint))
                {
                    return "simulation_passenger_original_stop_required";
                }
                // The cut is saved as not secured for pickup and its service units join the
                // unsecured set, so it must go through a service-cut command before it can be
                // picked up.
                cuts[returned.TrainId] = new(returned.TrainId, leg, returned.CarIds, receipt.Sequence, false, footprint);
                unsecured.UnionWith(returned.CarIds.Where(ids.Contains));
                if (state.Passenger is { } requests)
                {
                    // Setting out clears the leg that was secured for switching.
                    changed = changed with { Passenger = requests with { SecuredForSwitchingLegIndex = null } };
                }
            }
            else { return "simulation_passenger_parked_location_required"; }
        }
        else if (receipt.Action == "pickup-cars" && cuts.TryGetValue(receipt.CutId, out var cut))
        {
            // Only a cut already secured for pickup, with none of the receipt's service cars
            // unsecured, may be picked up.
            if (!cut.SecuredForPickup || receipt.CarIds.Any(id => ids.Contains(id) && unsecured.Contains(id))) { return "simulation_passenger_parked_clearance_required"; }
            var pickedUp = proposedCuts.FirstOrDefault(row => row.TrainId == receipt.CutId);
            // After a partial pickup the remaining cut still holds service units, so it is kept
            // with its remaining cars and new footprint; otherwise the cut is forgotten.
            if (pickedUp?.CarIds is { IsDefaultOrEmpty: false } cars && cars.Any(ids.Contains))
            {
                cuts[receipt.CutId] = cut with { CarIds = cars, Footprint = PassengerSpans(pickedUp.Footprint) };
            }
            else { cuts.Remove(receipt.CutId); }
        }
        // Cuts are sorted by id and unsecured ids by value so the stored state has a stable order.
        var retained = cuts.Values.OrderBy(cut => cut.CutId).ToImmutableArray();
        var unsecuredIds = unsecured.Order().ToImmutableArray();
        changed = WithService(changed, new(retained, unsecuredIds));
        // changed keeps the rewritten state even when the capacity check refuses.
        return CapacityAccounted(changed, equipment, retained)
            ? null
            : "simulation_passenger_capacity_equipment_required";
    }
    /// <summary>
    /// Each service unit must be either in the given equipment or in a parked cut, never both.
    /// Example: with units {A, B}, A attached and B parked gives 1 + 1 = 2 and passes. If B is also
    /// attached, the overlap fails the check. If B is nowhere, the count is 1 and it fails.
    /// </summary>
    private static bool CapacityAccounted(
        OrganizationConductorJobState state,
        ImmutableArray<SimulationConductorEquipment> equipment,
        ImmutableArray<SimulationServiceParkedCut> parked)
    {
        var ids = ServiceIds(state).ToHashSet();
        var attached = equipment.Where(car => ids.Contains(car.RollingStockId)).Select(car => car.RollingStockId).ToHashSet();
        var detached = parked.SelectMany(cut => cut.CarIds).Where(ids.Contains).ToHashSet();
        return !attached.Overlaps(detached) && attached.Count + detached.Count == ids.Count && ids.All(id => attached.Contains(id) || detached.Contains(id));
    }
    /// <summary>
    /// Passes the job's service unit ids as the coaches whose return the plan is checked for.
    /// </summary>
    private static bool ServicePlanReturns(OrganizationConductorJobState state,
        IEnumerable<SimulationConductorFreightOrder> orders,
        ImmutableArray<SimulationConductorEquipment> equipment) =>
        PassengerPlanReturnsCoaches(ServiceIds(state), orders, equipment);
}
