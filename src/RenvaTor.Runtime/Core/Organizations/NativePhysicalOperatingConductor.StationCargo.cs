/*
 * Runs the station cargo work that hangs off a conductor job. A command is checked against the
 * engineer job, the conductor job and the in-memory cargoAssignments map. It is then turned into a
 * new immutable cargo state with one event appended, checked against piece and event limits, and
 * committed through CommitPassenger. The map changes only after that commit succeeds. CargoActions
 * works out which actions are open; it gates commands here and is also published by CaptureCargo.
 * Each consignment moves planned, received, tagged, loaded, unloaded, handed-off, and
 * CargoDepartureRefusal holds departure until the current stop's cargo work is done.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Checks run in a fixed order: protocol shape, then the engineer job, then a conductor job
    /// that belongs to that same engineer job. Every refusal returns before any state or map
    /// change.
    /// </summary>
    private NativePhysicalConductorResult CargoCommand(SimulationOperationsCommand command, Guid actor)
    {
        if (!PhysicalOperationsProtocol.ValidCommand(command))
            return Refused("simulation_operations_command_invalid");
        var context = lookup(command.JobId);
        if (context is null || context.EngineerJobId != command.JobId)
            return Refused("simulation_operations_job_unknown");
        // Reading Value throws if the id is null, so these reads come only after ValidCommand has
        // accepted the command.
        Guid conductorId = command.ConductorJobId!.Value;
        if (!jobs.TryGetValue(conductorId, out var work)
            || work.State.EngineerJobId != command.JobId)
            return Refused("simulation_conductor_job_unknown");
        Guid cargoId = command.CargoJobId!.Value;
        var old = work.State.StationCargo;
        // Despite its name, this holds whoever currently has the cargo assignment, the actor
        // included, or null when nobody does.
        var assignedElsewhere = cargoAssignments.TryGetValue(cargoId, out var assignmentOwner)
            ? (Guid?)assignmentOwner : null;
        var holdsAssignment = assignedElsewhere.HasValue;

        if (command.Action == "create-station-cargo-work")
        {
            // Creating cargo work needs the actor to be the conductor job's assigned operator, not
            // a cargo assignee.
            if (work.AssignedOperatorId != actor)
                return Refused("simulation_conductor_assignment_required");

            if (!Current(work.State, context))
                return Refused("simulation_conductor_source_changed");
            if (!CanCreateCargo(work, context))
                return Refused("simulation_station_cargo_origin_required");
            if (OccupiedWorkId(cargoId))
                return Refused("simulation_station_cargo_job_exists");
            var plan = command.CargoPlan;
            // Each capacity unit must name a non-locomotive car that is in the job's equipment.
            if (plan.Capacity.Any(unit =>
                !work.State.Equipment.Any(car => !car.IsLocomotive
                    && car.RollingStockId == unit.RollingStockId)))
                return Refused("simulation_service_equipment_required");
            var itinerary = context.Plan;
            // A destination leg must exist and stop. A negative origin leg index skips the origin
            // check. With three legs, origin -1 and destination 2 (stopping) pass, while origin 3
            // is refused.
            if (itinerary is null || plan.Consignments.Any(item =>
                item.DestinationLegIndex >= itinerary.Legs.Length
                || !itinerary.Legs[item.DestinationLegIndex].StopAtDestination
                || item.OriginLegIndex >= 0
                    && (item.OriginLegIndex >= itinerary.Legs.Length
                        || !itinerary.Legs[item.OriginLegIndex].StopAtDestination)))
                return Refused("simulation_station_cargo_stopping_leg_required");
            // New work starts with every consignment planned, no handling windows, no last
            // operator and generation 0, and the creation event is then appended.
            var created = new OrganizationStationCargoState(cargoId, plan.Capacity,
                plan.Consignments.Select(item => new SimulationStationCargoProgress(
                    item, "planned", null)).ToImmutableArray(),
                ImmutableArray<SimulationBaggageHandling>.Empty, null, 0,
                ImmutableArray<SimulationStationCargoEvent>.Empty);
            created = CargoEvent(created, command, actor);
            var guarded = work.State with {StationCargo = created};
            // The service state from the unchanged job state is applied to the proposed state, so
            // the fit check sees cargo and service commitments together.
            guarded = WithService(guarded, ServiceState(work.State));
            if (!OrganizationOperatingSessionStateReader.ServicePieceCommitmentsFit(guarded))
                return Refused("simulation_station_cargo_capacity_exceeded");
            var commercial = work.State.Freight;
            if (commercial is not null
                && !ServicePlanReturns(guarded,
                    commercial.Orders.Select(row => row.Order),
                    work.State.Equipment))
                return Refused("simulation_passenger_coach_rejoin_required");
            var stops = ServiceStops(guarded);
            // A plan with more than 16 service stops is refused.
            if (stops.Length > 16)
                return Refused("simulation_passenger_stopping_leg_required");
            // The events already logged plus the events still needed to finish must not exceed
            // 192; the same limit is checked again for every other action.
            if (created.Events.Length + RemainingCargoEvents(created) > 192)
                return Refused("simulation_operations_capacity");
            var createdResult = CommitPassenger(work, guarded, null);
            if (!createdResult.Success)
                return createdResult;
            // After creation any map entry for this id is dropped, so the new work starts
            // unclaimed and CaptureCargo shows it as claimable.
            cargoAssignments.Remove(cargoId);
            return createdResult;
        }

        // Every action other than creation needs existing cargo with this id and the current
        // assignment generation, so a command built before a later claim is refused.
        if (old is null || old.CargoJobId != cargoId)
            return Refused("simulation_station_cargo_job_unknown");
        if (command.CargoAssignmentGeneration != old.AssignmentGeneration)
            return Refused("simulation_station_cargo_assignment_changed");
        // A claim passes when nobody holds the work or the actor already does; every other action,
        // release included, needs the actor to be the holder.
        if (command.Action == "claim-station-cargo-work"
            && assignedElsewhere.HasValue
            && assignedElsewhere.Value != actor)
            return Refused("simulation_station_cargo_assignment_required");
        if (command.Action != "claim-station-cargo-work"
            && assignedElsewhere != actor)
            return Refused("simulation_station_cargo_assignment_required");
        // The action must be among those currently offered. For example, a load is refused unless
        // an open car stands at a tagged consignment's origin leg.
        if (!CargoActions(work, context, old).Contains(command.Action))
            return Refused("simulation_station_cargo_action_unavailable");

        OrganizationStationCargoState changed;
        bool guardAssignment;
        if (command.Action == "claim-station-cargo-work")
        {
            // Stops the generation counter before it can overflow.
            if (old.AssignmentGeneration >= long.MaxValue - 1)
                return Refused("simulation_operations_capacity");
            // A claim bumps the generation, which voids commands carrying the old value. The event
            // records the new generation because CargoEvent reads it from this state.
            var next = old with
            {
                AssignmentGeneration = old.AssignmentGeneration + 1,
                LastAssignedOperatorId = actor
            };
            changed = CargoEvent(next, command, actor);
            guardAssignment = true;
        }
        else if (command.Action == "release-station-cargo-work")
        {
            // Release only logs an event; the map entry is removed after the commit.
            changed = CargoEvent(old, command, actor);
            guardAssignment = false;
        }
        else if (command.Action == "begin-station-cargo-handling"
                 || command.Action == "secure-station-cargo-equipment")
        {
            // Opening or securing handling applies only to a car listed in the cargo capacity.
            var rollingStockId = command.CargoRollingStockId!.Value;
            if (old.Capacity.All(capacity => capacity.RollingStockId != rollingStockId))
                return Refused("simulation_service_equipment_required");
            var data = ServiceLocations(work.State, context)
                .SingleOrDefault(row => row.Equipment.RollingStockId == rollingStockId);
            // Handling can only change at a leg the car is actually at and that the passenger
            // service has not cleared yet.
            if (data?.ServiceLegIndex is not int leg
                || work.State.Passenger?.ClearedStops.Contains(leg) == true)
                return Refused("simulation_station_cargo_actual_stop_required");
            var opening = command.Action == "begin-station-cargo-handling";
            // The command must flip the car's handling state; repeating the current state is
            // refused.
            if (data.CargoHandlingOpen == opening)
                return Refused("simulation_station_cargo_handling_state_changed");
            // Securing a car is refused while it still carries loaded pieces bound for the leg it
            // is at.
            if (!opening && old.Items.Any(item => item.Stage == "loaded"
                && item.RollingStockId == rollingStockId
                && item.Consignment.DestinationLegIndex == leg))
                return Refused("simulation_station_cargo_unload_required");
            // Replaces this car's window and keeps the list sorted by car, so each car has one
            // window.
            var handling = old.Handling.Where(window => window.RollingStockId != rollingStockId)
                .Append(new SimulationBaggageHandling(rollingStockId, leg, opening))
                .OrderBy(window => window.RollingStockId);
            changed = old with {Handling = ImmutableArray.ToImmutableArray(handling)};
            changed = CargoEvent(changed, command, actor, unit: rollingStockId,
                leg: leg);
            // The holder check has already passed here, so the map entry is rewritten with the
            // same holder.
            guardAssignment = holdsAssignment;
        }
        else
        {
            // Consignments are matched by id; SingleOrDefault throws if two share one.
            var item = old.Items.SingleOrDefault(row =>
                row.Consignment.ConsignmentId == command.CargoConsignmentId);
            if (item is null)
                return Refused("simulation_station_cargo_consignment_unknown");
            // The stage needed before the action and the stage after it; the default arm covers
            // handoff, which moves unloaded to handed-off.
            var expected = command.Action switch
            {
                "receive-station-cargo" => "planned",
                "tag-station-cargo" => "received",
                "load-station-cargo" => "tagged",
                "unload-station-cargo" => "loaded",
                _ => "unloaded"
            };
            var stage = command.Action switch
            {
                "receive-station-cargo" => "received",
                "tag-station-cargo" => "tagged",
                "load-station-cargo" => "loaded",
                "unload-station-cargo" => "unloaded",
                _ => "handed-off"
            };
            // Handled pieces must equal the consignment's full count. A wrong stage gets this same
            // refusal code.
            if (item.Stage != expected
                || command.CargoHandledPieces != item.Consignment.Pieces)
                return Refused("simulation_station_cargo_piece_count_required");
            // Because && binds tighter than ||, tag and handoff both need the presented reference
            // to match, and handoff also needs the recipient to match.
            if ((command.Action == "tag-station-cargo"
                    || command.Action == "handoff-station-cargo")
                && command.CargoPresentedReference != item.Consignment.Reference
                || command.Action == "handoff-station-cargo"
                && command.CargoRecipient != item.Consignment.Recipient)
                return Refused("simulation_station_cargo_recipient_reference_mismatch");
            // A load takes the car from the command; later steps keep the car the item was loaded
            // on. Unload and handoff act at the destination leg, and the other steps at the origin
            // leg.
            var rollingStockId = command.Action
                == "load-station-cargo"
                ? command.CargoRollingStockId : item.RollingStockId;
            var legIndex = command.Action is "unload-station-cargo"
                or "handoff-station-cargo"
                ? item.Consignment.DestinationLegIndex : item.Consignment.OriginLegIndex;
            if (command.Action is "load-station-cargo"
                or "unload-station-cargo")
            {
                if (old.Capacity.All(capacity => capacity.RollingStockId != rollingStockId))
                    return Refused("simulation_service_equipment_required");
                var location = ServiceLocations(work.State, context).SingleOrDefault(row =>
                    row.Equipment.RollingStockId == rollingStockId);
                // The car must be at that exact leg, the passenger service must not have cleared
                // it, and handling there must already be open.
                if (location?.ServiceLegIndex != legIndex
                    || work.State.Passenger?.ClearedStops.Contains(legIndex) == true)
                    return Refused("simulation_station_cargo_actual_stop_required");
                if (!location.CargoHandlingOpen)
                    return Refused("simulation_station_cargo_begin_handling_required");
                // Loaded pieces on the car plus this consignment must fit its maximum. With 8
                // loaded, 5 more and a maximum of 12, the total of 13 is refused.
                if (command.Action == "load-station-cargo"
                    && OrganizationOperatingSessionStateReader.ServiceLoadedPieces(
                        work.State, rollingStockId!.Value) + item.Consignment.Pieces
                    > old.Capacity.Single(row => row.RollingStockId == rollingStockId).MaximumPieces)
                    return Refused("simulation_station_cargo_capacity_exceeded");
            }
            // Only the matched item changes stage and car; the other items keep their values.
            var updatedItems = old.Items.Select(row =>
                row != item ? row : row with
                {
                    Stage = stage,
                    RollingStockId = rollingStockId
                });
            changed = old with {Items = ImmutableArray.ToImmutableArray(updatedItems)};
            changed = CargoEvent(changed, command, actor,
                item.Consignment.ConsignmentId, rollingStockId, legIndex);
            guardAssignment = holdsAssignment;
        }
        // Every action except creation meets these shared fit and event checks before the commit.
        var proposed = WithService(work.State with {StationCargo = changed}, ServiceState(work.State));
        if (!OrganizationOperatingSessionStateReader.ServicePieceCommitmentsFit(proposed))
            return Refused("simulation_station_cargo_capacity_exceeded");
        if (changed.Events.Length + RemainingCargoEvents(changed) > 192)
            return Refused("simulation_operations_capacity");
        var result = CommitPassenger(work, proposed, null);
        if (!result.Success)
            return result;
        // The map is written only after a successful commit, so a refused commit leaves the
        // assignment as it was.
        if (guardAssignment)
            cargoAssignments[cargoId] = assignedElsewhere.GetValueOrDefault(actor);
        else
            cargoAssignments.Remove(cargoId);
        return result;
    }

    /// <summary>
    /// Builds the published view. Work counts as claimable when nobody holds it and it is not
    /// finished, and a notice code is set while any car's handling window is open.
    /// </summary>
    private SimulationStationCargoWork? CaptureCargo(Work work)
    {
        var cargo = work.State.StationCargo;
        if (cargo is null)
            return null;
        var context = lookup(work.State.EngineerJobId);
        var assignment = cargoAssignments.TryGetValue(cargo.CargoJobId, out var assignmentValue) ? (Guid?)assignmentValue : null;
        return new SimulationStationCargoWork(cargo.CargoJobId, cargo.Capacity, cargo.Items,
            cargo.Handling, assignment, cargo.AssignmentGeneration,
            !assignment.HasValue && !CargoFinished(cargo), cargo.Events,
            CargoActions(work, context, cargo),
            cargo.Handling.Any(window => window.Open) ? "simulation_station_cargo_handling_open" : null);
    }

    private ImmutableArray<string> CargoActions(Work work,
        NativePhysicalConductorContext? context, OrganizationStationCargoState cargo)
    {
        // A retired conductor offers no cargo actions.
        if (retired)
            return ImmutableArray<string>.Empty;
        var actions = ImmutableArray.CreateBuilder<string>();
        var assignment = cargoAssignments.TryGetValue(cargo.CargoJobId, out var assignmentValue) ? (Guid?)assignmentValue : null;
        // Unheld work offers only a claim, and only while unfinished.
        if (!assignment.HasValue)
        {
            if (!CargoFinished(cargo))
                actions.Add("claim-station-cargo-work");
            return actions.ToImmutable();
        }
        actions.Add("release-station-cargo-work");
        if (cargo.Items.Any(item => item.Stage == "planned"))
            actions.Add("receive-station-cargo");
        if (cargo.Items.Any(item => item.Stage == "received"))
            actions.Add("tag-station-cargo");
        if (cargo.Items.Any(item => item.Stage == "unloaded"))
            actions.Add("handoff-station-cargo");
        // Only the locations of capacity cars decide the handling, load and unload actions.
        var capacity = cargo.Capacity.Select(unit => unit.RollingStockId).ToHashSet();
        var locations = ServiceLocations(work.State, context)
            .Where(location => capacity.Contains(location.Equipment.RollingStockId)).ToArray();
        if (locations.Any(location => !location.CargoHandlingOpen))
            actions.Add("begin-station-cargo-handling");
        if (locations.Any(location => location.CargoHandlingOpen))
            actions.Add("secure-station-cargo-equipment");
        if (locations.Any(HasLoadableCargo))
            actions.Add("load-station-cargo");
        if (locations.Any(HasUnloadableCargo))
            actions.Add("unload-station-cargo");
        return actions.ToImmutable();

        // Loading is offered only at an open car whose leg is a tagged consignment's origin leg,
        // and unloading only for a consignment loaded on that car and bound for its leg.
        bool HasLoadableCargo(SimulationServiceEquipmentLocation location) =>
            location.CargoHandlingOpen && cargo.Items.Any(item => item.Stage == "tagged"
                && item.Consignment.OriginLegIndex == location.ServiceLegIndex);
        bool HasUnloadableCargo(SimulationServiceEquipmentLocation location) =>
            location.CargoHandlingOpen && cargo.Items.Any(item => item.Stage == "loaded"
                && item.RollingStockId == location.Equipment.RollingStockId
                && item.Consignment.DestinationLegIndex == location.ServiceLegIndex);
    }

    /// <summary>
    /// Creation needs an assigned operator and no hold. There must be no existing cargo and the
    /// origin stop (-1) must not be cleared. The engineer must be assigned, stopped at origin and
    /// not terminal, with a current source, no active freight leg and no switching begun.
    /// </summary>
    private bool CanCreateCargo(Work work, NativePhysicalConductorContext? context)
    {
        return !retired
            && work.AssignedOperatorId is not null
            && work.State.Stage != "held"
            && work.State.HoldText is null
            && work.State.StationCargo is null
            && work.State.Passenger?.ClearedStops.Contains(-1) != true
            && context is {Stopped: true, AtOrigin: true, EngineerTerminal: false,
                EngineerAssigned: true}
            && Current(work.State, context)
            && work.State.Freight?.ActiveLegIndex is null
            && work.State.Events.All(entry => entry.Kind != "switching-begun");
    }

    /// <summary>
    /// No cargo never blocks departure, and a stale or missing context reports a source change.
    /// Otherwise departure is blocked only when there is a passenger service stop whose cargo work
    /// is not done.
    /// </summary>
    private string? CargoDepartureRefusal(Work work, NativePhysicalConductorContext? context)
    {
        if (work.State.StationCargo is null)
            return null;
        if (context is null || !Current(work.State, context))
            return "simulation_conductor_source_changed";
        if (PassengerServiceStop(context) is not int stop
            || CargoStopDone(work.State, stop))
            return null;
        return "simulation_station_cargo_stop_work_required";
    }

    /// <summary>
    /// Appends one event numbered from 1 by log length. It stamps the last completed tick, which
    /// must not be negative, and the generation of the state passed in.
    /// </summary>
    private OrganizationStationCargoState CargoEvent(OrganizationStationCargoState state,
        SimulationOperationsCommand command, Guid actor, Guid? item = null, Guid? unit = null, int? leg = null)
    {
        var tick = completedTick();
        // A negative tick throws InvalidDataException instead of writing a bad event.
        if (tick < 0)
            throw new InvalidDataException(
                "native_physical_operations_tick_invalid");
        return state with
        {
            Events = state.Events.Add(new SimulationStationCargoEvent(state.Events.Length + 1,
                sessionId, tick, command.Action, actor, state.AssignmentGeneration,
                item, unit, leg, command.CargoHandledPieces, command.CargoEvidence,
                command.CargoPresentedReference, command.CargoRecipient))
        };
    }
}
