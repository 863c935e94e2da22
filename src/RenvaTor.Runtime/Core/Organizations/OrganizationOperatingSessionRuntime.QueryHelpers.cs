/*
 * Static match predicates and record-rewriting helpers for the operating session runtime. Most are
 * one-line tests handed to LINQ calls such as Any or FirstOrDefault, or key selectors, matching
 * rows by id, role, status, stage or leg index. The Replace and With helpers return the new record
 * for the matching row and the row itself otherwise, so a Select over an immutable collection
 * rebuilds it with one element swapped. ServiceEquipment is the heavier method: it resolves one
 * car's equipment, the standing cut holding it, the stop it counts at and its handling flags into
 * a single SimulationServiceEquipmentLocation, relying on the trains field and other members of
 * this partial class.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Projects a baggage handling window to the car it belongs to.
    /// </summary>
    static Guid HandlingUnit(SimulationBaggageHandling window)
    {
        return window.RollingStockId;
    }

    static Guid ReportGroupId(SimulationStationPassengerGroup group)
    {
        return group.GroupId;
    }

    /// <summary>
    /// Exact tenure match on principal, role and target, and only rows in status "Active"; the
    /// string comparisons are ordinal and case-sensitive.
    /// </summary>
    static bool ActiveDuty(OrganizationCrewDutyTenureState row, Guid principalId, string role, Guid targetId)
    {
        return row.PrincipalId == principalId && row.Role == role && row.TargetId == targetId && row.Status == "Active";
    }

    static bool ActivePrincipalDuty(OrganizationCrewDutyTenureState row, Guid principalId)
    {
        return row.PrincipalId == principalId && row.Status == "Active";
    }

    /// <summary>
    /// Same match as ActiveDuty, but a tenure in "Rest" still counts as current.
    /// </summary>
    static bool CurrentDuty(OrganizationCrewDutyTenureState row, Guid principalId, string role, Guid targetId)
    {
        return row.PrincipalId == principalId && row.Role == role && row.TargetId == targetId &&
            row.Status is "Active" or "Rest";
    }

    /// <summary>
    /// A null GroundWork makes the lifted Guid? comparison false, so the check falls through to the
    /// service jobs.
    /// </summary>
    static bool TouchesJob(ConductorWork row, Guid id)
    {
        return row.State.GroundWork?.GroundJobId == id || TouchesServiceJob(row, id);
    }

    /// <summary>
    /// Checks station cargo, then baggage, station jobs and ticket books; a conductor with no
    /// passenger state only matches through cargo.
    /// </summary>
    static bool TouchesServiceJob(ConductorWork row, Guid id)
    {
        if (row.State.StationCargo?.CargoJobId == id)
        {
            return true;
        }
        OrganizationConductorPassengerState? passenger = row.State.Passenger;
        if (passenger is null)
        {
            return false;
        }
        return passenger.Baggage?.BaggageJobId == id ||
            passenger.Stations.Any(station => IsStationJob(station, id)) ||
            passenger.TicketBooks.Any(book => IsTicketBook(book, id));
    }

    static bool IsStationJob(OrganizationStationPassengerState station, Guid id)
    {
        return station.StationJobId == id;
    }

    static bool IsTicketBook(OrganizationTicketBookState book, Guid id)
    {
        return book.TicketBookId == id;
    }

    static bool IsOrderFreight(SimulationConductorFreightProgress row, SimulationGroundOrderProgress progress)
    {
        return row.Order.OrderId == progress.OrderId;
    }

    static bool IsOrderProtection(SimulationGroundEvent entry, SimulationGroundOrderProgress progress)
    {
        return entry.Kind == "protect-ground-order" && entry.OrderId == progress.OrderId;
    }

    /// <summary>
    /// Matches on move sequence alone, against the sequence PerformedGround stores when an order is
    /// performed.
    /// </summary>
    static bool IsOrderMove(SimulationFreightMove move, SimulationGroundOrderProgress progress)
    {
        return move.Sequence == progress.CompletedMoveSequence;
    }

    /// <summary>
    /// Marks the order "performed" with the receipt's sequence, swaps it into the old ground state,
    /// records the event through GroundEvent with a null final argument, and replaces only
    /// GroundWork on a copy of the changed job.
    /// </summary>
    OrganizationConductorJobState PerformedGround(
        OrganizationConductorJobState changed,
        SimulationFreightMove receipt,
        OrganizationGroundWorkState old,
        SimulationGroundOrderProgress progress,
        SimulationOperationsCommand command,
        ImmutableArray<SimulationConductorEquipment> equipment)
    {
        return changed with
        {
            GroundWork = GroundEvent(
                ReplaceGroundOrder(old, progress with { Stage = "performed", CompletedMoveSequence = receipt.Sequence }),
                command,
                receipt.Sequence,
                equipment,
                null)
        };
    }

    static bool IsHostlerCar(SimulationConductorEquipment car, SimulationOperationsCommand command)
    {
        return car.RollingStockId == command.HostlerRollingStockId;
    }

    static bool IsHostlerServiceRecord(SimulationHostlerEvent entry, SimulationOperationsCommand command)
    {
        return entry.Kind == "record-hostler-service" &&
            entry.RollingStockId == command.HostlerRollingStockId &&
            entry.Service == command.HostlerService;
    }

    /// <summary>
    /// Meant for Select over a hostler job list: only the row with the same id is swapped for next.
    /// </summary>
    static OrganizationHostlerJobState ReplaceHostlerJob(OrganizationHostlerJobState row, OrganizationHostlerJobState next)
    {
        return row.HostlerJobId == next.HostlerJobId ? next : row;
    }

    static bool AtBoardLeg(SimulationPassengerCoachLocation location, SimulationPassengerProgress group)
    {
        return location.ServiceLegIndex == group.Group.BoardLegIndex;
    }

    static bool IsCommandGroup(SimulationPassengerProgress row, SimulationOperationsCommand command)
    {
        return row.Group.GroupId == command.PassengerGroupId;
    }

    /// <summary>
    /// True when the allocated car is missing from the passenger capacity list; with empty capacity
    /// every allocation is outside.
    /// </summary>
    static bool OutsideCapacity(SimulationPassengerAllocation row, OrganizationConductorPassengerState passenger)
    {
        return !passenger.Capacity.Any(unit => unit.RollingStockId == row.RollingStockId);
    }

    static SimulationPassengerProgress WithAllocations(
        SimulationPassengerProgress row,
        SimulationPassengerProgress group,
        ImmutableArray<SimulationPassengerAllocation> allocations)
    {
        return row.Group.GroupId == group.Group.GroupId ? row with { Allocations = allocations } : row;
    }

    /// <summary>
    /// True unless some coach location holds this car at the group's boarding leg; a car placed at
    /// another leg still counts as unplaced.
    /// </summary>
    static bool UnplacedAllocation(
        SimulationPassengerAllocation row,
        ImmutableArray<SimulationPassengerCoachLocation> locations,
        SimulationPassengerProgress group)
    {
        return !locations.Any(location => location.Equipment.RollingStockId == row.RollingStockId &&
            location.ServiceLegIndex == group.Group.BoardLegIndex);
    }

    /// <summary>
    /// Overloads for passenger and service parked-cut records; both compare the standing train id
    /// with the cut id.
    /// </summary>
    static bool IsParkedCut(NativeEnginelessTrain standing, SimulationPassengerParkedCut parked)
    {
        return standing.TrainId == parked.CutId;
    }

    static bool IsParkedCut(NativeEnginelessTrain standing, SimulationServiceParkedCut parked)
    {
        return standing.TrainId == parked.CutId;
    }

    static bool IsDispatcherRequest(SimulationDispatcherRequest row, Guid requestId)
    {
        return row.RequestId == requestId;
    }

    /// <summary>
    /// Builds a location for one car, whether it is still attached to the conductor's train or
    /// standing in a parked cut.
    /// </summary>
    SimulationServiceEquipmentLocation ServiceEquipment(
        OrganizationConductorJobState state,
        OrganizationConductorServiceEquipmentState service,
        ImmutableArray<NativeEnginelessTrain> cuts,
        ImmutableArray<SimulationPassengerTrackSpan> defaultBody,
        int? attachedStop,
        Guid unit)
    {
        // Prefers the job's recorded equipment and only captures it from the trains field when the
        // car is not listed.
        SimulationConductorEquipment equipment = state.Equipment.FirstOrDefault(car => car.RollingStockId == unit) ??
            trains.CapturePassengerEquipment(unit);
        NativeEnginelessTrain? cut = cuts.FirstOrDefault(candidate => candidate.CarIds.Contains(unit));
        SimulationServiceParkedCut? record = cut is null ? null :
            service.ParkedCuts.FirstOrDefault(row => row.CutId == cut.TrainId);
        ImmutableArray<SimulationPassengerTrackSpan> body = cut is null
            ? defaultBody
            : PassengerSpans(cut.Footprint);
        // A parked cut keeps its recorded stop only if the record's cars and footprint match the
        // cut in order, the freight's active leg equals the record's leg, and the body lies within
        // the stop footprint. Example: cars [A,B] on leg 3 with active leg 3 gives stop 3, while a
        // record listing [B,A] gives null. With a null Freight the leg comparison is false, which
        // short-circuits before PassengerStopFootprint is read.
        int? stop = cut is not null && record is not null && record.CarIds.SequenceEqual(cut.CarIds) &&
            record.Footprint.SequenceEqual(body) && state.Freight?.ActiveLegIndex == record.LegIndex &&
            PassengerBodyWithin(body, state.Freight.PassengerStopFootprint)
                ? record.LegIndex
                : cut is null ? attachedStop : null;
        // Any stop the job does not list as a service stop is dropped, including an attachedStop.
        if (stop is int serviceStop && !ServiceStops(state).Contains(serviceStop))
        {
            stop = null;
        }
        OrganizationConductorPassengerState? passenger = state.Passenger;
        // The == true turns a missing passenger, baggage or cargo state into false.
        bool passengerGear = passenger?.Baggage?.Handling.Any(window => window.RollingStockId == unit && window.Open) == true;
        bool cargoGear = state.StationCargo?.Handling.Any(window => window.RollingStockId == unit && window.Open) == true;
        // The train id is set only for attached cars and the cut id only for parked ones; the job
        // id is omitted once the stage is terminal. The flag after it holds only when the unit is
        // not unsecured, any parked record is secured for pickup, and no handling window is open.
        return new(
            equipment,
            cut is null ? state.TrainId : null,
            cut?.TrainId,
            stop,
            body,
            !ConductorTerminal(state.Stage) ? state.ConductorJobId : null,
            !service.UnsecuredUnitIds.Contains(unit) &&
                (record is null || record.SecuredForPickup) && !passengerGear && !cargoGear,
            passengerGear,
            cargoGear,
            OrganizationOperatingSessionStateReader.ServiceLoadedPieces(state, unit),
            OrganizationOperatingSessionStateReader.ServicePieceCapacity(state, unit));
    }

    static bool IsReceiptCut(NativeEnginelessTrain cut, SimulationFreightMove receipt)
    {
        return cut.TrainId == receipt.CutId;
    }

    static bool UnservedCargo(SimulationStationCargoProgress item, NativeSimulationScheduleLeg[] legs)
    {
        return UnservedConsignment(item.Consignment, legs);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the origin test applies only when the origin index is 0
    /// or more. Example: with four legs and destination 4, the first test returns true before
    /// legs[4] is read.
    /// </summary>
    static bool UnservedConsignment(SimulationStationCargoConsignment item, NativeSimulationScheduleLeg[] legs)
    {
        return item.DestinationLegIndex >= legs.Length || !legs[item.DestinationLegIndex].StopAtDestination ||
            item.OriginLegIndex >= 0 && !legs[item.OriginLegIndex].StopAtDestination;
    }

    /// <summary>
    /// Blocks only for a listed car at a stop; with no passenger state the != true test also holds,
    /// so the stop counts as uncleared.
    /// </summary>
    static bool BlocksPassenger(ConductorWork work, HashSet<Guid> ids, SimulationServiceEquipmentLocation location)
    {
        return ids.Contains(location.Equipment.RollingStockId) && location.ServiceLegIndex is int stop &&
            work.State.Passenger?.ClearedStops.Contains(stop) != true;
    }

    /// <summary>
    /// Any tagged consignment originating at this leg counts, whichever car it will use, but only
    /// while cargo handling is open on the car.
    /// </summary>
    static bool TaggedCargoAtStop(OrganizationStationCargoState cargo, SimulationServiceEquipmentLocation location)
    {
        return location.CargoHandlingOpen && cargo.Items.Any(item =>
            item.Stage == "tagged" && item.Consignment.OriginLegIndex == location.ServiceLegIndex);
    }

    /// <summary>
    /// Unlike the tagged case, the item must be loaded on this very car and destined for this leg.
    /// </summary>
    static bool LoadedCargoDueAtStop(OrganizationStationCargoState cargo, SimulationServiceEquipmentLocation location)
    {
        return location.CargoHandlingOpen && cargo.Items.Any(item =>
            item.Stage == "loaded" && item.RollingStockId == location.Equipment.RollingStockId &&
            item.Consignment.DestinationLegIndex == location.ServiceLegIndex);
    }

    /// <summary>
    /// A locomotive sharing the id does not count, so only non-locomotive train cars place a
    /// capacity unit inside the train.
    /// </summary>
    static bool OutsideTrainEquipment(ConductorWork work, SimulationStationCargoCapacity unit)
    {
        return !work.State.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId);
    }

    static bool IsCommandConsignment(SimulationStationCargoProgress item, SimulationOperationsCommand command)
    {
        return item.Consignment.ConsignmentId == command.CargoConsignmentId;
    }

    /// <summary>
    /// A null unit never matches, since a Guid compared with null is false.
    /// </summary>
    static bool IsUnitCapacity(SimulationStationCargoCapacity capacity, Guid? unit)
    {
        return capacity.RollingStockId == unit;
    }

    static bool IsUnitLocation(SimulationServiceEquipmentLocation location, Guid? unit)
    {
        return location.Equipment.RollingStockId == unit;
    }

    static bool LoadedForLeg(SimulationStationCargoProgress item, Guid unit, int leg)
    {
        return item.Stage == "loaded" && item.RollingStockId == unit && item.Consignment.DestinationLegIndex == leg;
    }

    static bool OtherUnitHandling(SimulationBaggageHandling window, Guid unit)
    {
        return window.RollingStockId != unit;
    }

    /// <summary>
    /// == on these records compares values, so every row equal to item gets the new stage and car.
    /// </summary>
    static SimulationStationCargoProgress WithCargoStage(
        SimulationStationCargoProgress row,
        SimulationStationCargoProgress item,
        string stage,
        Guid? unit)
    {
        return row == item ? row with { Stage = stage, RollingStockId = unit } : row;
    }

    static bool HasStationJob(ConductorWork row, Guid id)
    {
        return row.State.Passenger?.Stations.Any(candidate => IsStationJob(candidate, id)) == true;
    }

    static OrganizationStationPassengerState ReplaceStation(
        OrganizationStationPassengerState row,
        Guid id,
        OrganizationStationPassengerState next)
    {
        return row.StationJobId == id ? next : row;
    }

    static bool BoardsAtStation(SimulationPassengerProgress group, OrganizationStationPassengerState next)
    {
        return group.Group.BoardLegIndex == next.LegIndex;
    }

    /// <summary>
    /// Uses the group's allocated cars when it has any, otherwise every capacity car of the
    /// passenger state.
    /// </summary>
    static IEnumerable<Guid> AllocatedUnits(SimulationPassengerProgress group, OrganizationConductorPassengerState passenger)
    {
        return !group.Allocations.IsEmpty
            ? group.Allocations.Select(unit => unit.RollingStockId)
            : passenger.Capacity.Select(unit => unit.RollingStockId);
    }

    static OrganizationConductorJobState ReplaceConductor(
        OrganizationConductorJobState row,
        OrganizationConductorJobState nextConductor)
    {
        return row.ConductorJobId == nextConductor.ConductorJobId ? nextConductor : row;
    }

    static bool AtPlanLeg(OrganizationStationPassengerState row, SimulationStationPassengerPlan plan)
    {
        return row.LegIndex == plan.LegIndex;
    }

    /// <summary>
    /// Groups absent from the report are returned unchanged.
    /// </summary>
    static SimulationPassengerProgress ReportedProgress(
        SimulationPassengerProgress progress,
        Dictionary<Guid, SimulationStationPassengerGroup> report)
    {
        if (!report.TryGetValue(progress.Group.GroupId, out SimulationStationPassengerGroup? reported))
        {
            return progress;
        }
        // The present count becomes the accepted count, and zero present marks the group
        // "not-traveling". Allocations survive only when PassengerCount still equals the present
        // count: a group of 12 reporting 10 loses its allocations and must be placed again.
        return progress with
        {
            AcceptedCount = reported.PresentCount,
            Status = reported.PresentCount == 0 ? "not-traveling" : "waiting",
            Allocations = PassengerCount(progress) == reported.PresentCount
                ? progress.Allocations
                : ImmutableArray<SimulationPassengerAllocation>.Empty
        };
    }
}
