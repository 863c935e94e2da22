/*
 * Applies conductor freight receipts to the passenger service equipment of a job, secures parked
 * service cuts, checks restored state against the live trains, staffs the dispatcher role, and
 * gates station cargo work. ParkedServiceMutation turns a set-out of service cars into a
 * parked-cut record with unsecured units, and a later pickup is refused until SecureServiceCut
 * marks that cut secured. UnsecurePassenger reverses that securing for affected cars.
 * InitializeStaffing computes dispatcher candidates and a blocking reason that StaffDispatcher and
 * CaptureDispatcher later read. The cargo predicates decide when cargo may be created and when a
 * departure must wait for stop work.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns a refusal code, or null with the new state in changed; every action that passes the
    /// checks, matched or not, ends by rewriting the service equipment state.
    /// </summary>
    private string? ParkedServiceMutation(
        OrganizationConductorJobState state,
        SimulationFreightMove receipt,
        ImmutableArray<NativeEnginelessTrain> cuts,
        out OrganizationConductorJobState changed)
    {
        // Set first so every early refusal hands back the input state unchanged.
        changed = state;
        var lifted = ServiceIds(state).ToHashSet();
        var original = ServiceState(state);
        var parked = original.ParkedCuts.ToDictionary(cut => cut.CutId);
        var unsecured = original.UnsecuredUnitIds.ToHashSet();
        // A set-out counts only when at least one of its cars is service equipment of this job.
        if (receipt.Action == "setout-cars" &&
            receipt.CarIds.Any(lifted.Contains))
        {
            // Without passenger state this is an empty set, so the test below fails before the
            // null-forgiving dereference of Passenger is reached.
            var active = state.Passenger
                ?.Capacity.Select(unit => unit.RollingStockId).ToHashSet()
                ?? [];
            // Setting out a car that carries passenger capacity is refused while any onboard group
            // still has no allocation.
            if (receipt.CarIds.Any(active.Contains) &&
                state.Passenger!.Groups.Any(group =>
                    group.Status == "onboard" &&
                    group.Allocations.IsEmpty))
            {
                return "simulation_passenger_allocation_required";
            }
            // Single throws unless exactly one supplied cut has the receipt's cut id.
            var cut = cuts.Single(cut => cut.TrainId == receipt.CutId);
            var spans = PassengerSpans(cut.Footprint);
            // The freight leg index bound here becomes the parked cut's leg; the cut's passenger
            // body must lie inside a non-empty stop footprint of that leg.
            if (state.Freight is not
                    { ActiveLegIndex: { } objectiveOccurrence } freight ||
                freight.PassengerStopFootprint.IsEmpty ||
                !PassengerBodyWithin(spans, freight.PassengerStopFootprint))
                return "simulation_passenger_original_stop_required";
            // Indexer assignment replaces any earlier record with the same cut id.
            parked[cut.TrainId] = new SimulationServiceParkedCut(
                cut.TrainId,
                objectiveOccurrence,
                cut.CarIds,
                receipt.Sequence,
                false,
                spans);
            // Only service cars of the cut become unsecured; other cars in it are not tracked.
            unsecured.UnionWith(cut.CarIds.Where(lifted.Contains));
            if (state.Passenger is { } cleared)
                changed = changed with
                {
                    Passenger = cleared with
                    {
                        SecuredForSwitchingLegIndex = null
                    }
                };
        }
        else if (receipt.Action == "pickup-cars" &&
                 parked.TryGetValue(receipt.CutId, out var retrieved))
        {
            // Pickup of a parked cut is allowed only after SecureServiceCut has marked it secured.
            if (!retrieved.SecuredForPickup)
                return "simulation_passenger_parked_clearance_required";
            // A partial pickup that leaves service cars behind keeps the record, with its leg and
            // secured flag, but with the remaining cars and footprint; otherwise the record is
            // dropped.
            var updated = cuts.FirstOrDefault(cut => cut.TrainId == receipt.CutId);
            if (updated is not null &&
                updated.CarIds.Any(lifted.Contains))
                parked[receipt.CutId] = retrieved with
                {
                    CarIds = updated.CarIds,
                    Footprint = PassengerSpans(updated.Footprint)
                };
            else
                parked.Remove(receipt.CutId);
        }
        // Cuts are ordered by id and unit ids sorted, so equal content always yields equal state.
        changed = WithService(changed, new OrganizationConductorServiceEquipmentState(
            parked.Values.OrderBy(cut => cut.CutId).ToImmutableArray(),
            unsecured.Order().ToImmutableArray()));
        return null;
    }

    /// <summary>
    /// Requires passenger state. Always clears the switching security; when there are no parked
    /// cuts and no group has allocations, the service state is left as it is.
    /// </summary>
    private static OrganizationConductorJobState UnsecurePassenger(
        OrganizationConductorJobState state,
        IEnumerable<Guid> ids)
    {
        var passenger = state.Passenger!;
        var affected = ids.ToHashSet();
        var service = ServiceState(state);
        state = state with
        {
            Passenger = passenger with { SecuredForSwitchingLegIndex = null }
        };
        if (service.ParkedCuts.IsEmpty &&
            passenger.Groups.All(group => group.Allocations.IsEmpty))
            return state;
        // Affected ids are merged into the unsecured list without duplicates, and any parked cut
        // holding one of them loses its pickup security and must be secured again.
        return WithService(state, service with
        {
            UnsecuredUnitIds = service.UnsecuredUnitIds.Concat(affected)
                .Distinct().Order().ToImmutableArray(),
            ParkedCuts = service.ParkedCuts.Select(cut =>
                    cut.CarIds.Any(affected.Contains)
                        ? cut with { SecuredForPickup = false }
                        : cut)
                .ToImmutableArray()
        });
    }

    /// <summary>
    /// Returns a refusal code, or the result of committing the change with an event carrying the
    /// cut id in hyphenated form.
    /// </summary>
    private string SecureServiceCut(
        ConductorWork work,
        Guid cutId,
        string kind)
    {
        // The engineer job must exist and both roles be assigned, the session not paused, and the
        // conductor job not held, terminal or unbriefed.
        if (!jobs.TryGetValue(work.State.EngineerJobId, out var job) ||
            !work.Assigned || !job.Assigned || paused ||
            work.State.Stage == "held" ||
            !work.State.BriefingReviewed ||
            ConductorTerminal(work.State.Stage))
            return "simulation_conductor_assignment_required";
        var service = ServiceState(work.State);
        var cut = service.ParkedCuts.FirstOrDefault(candidate => candidate.CutId == cutId);
        // Only an unsecured parked cut with a service location recorded for the same cut and leg
        // can be secured.
        if (cut is null || cut.SecuredForPickup ||
            !ServiceLocations(work.State).Any(location =>
                location.CutId == cutId &&
                location.ServiceLegIndex == cut.LegIndex))
            return "simulation_passenger_parked_location_required";
        var next = WithService(work.State, service with
        {
            ParkedCuts = service.ParkedCuts.Select(row =>
                    row.CutId != cutId ? row : row with { SecuredForPickup = true })
                .ToImmutableArray(),
            UnsecuredUnitIds = service.UnsecuredUnitIds.Except(cut.CarIds).ToImmutableArray()
        });
        return CommitPassengerChange(
            work,
            ConductorEvent(next, kind, cutId.ToString("D")));
    }

    /// <summary>
    /// Resolves the conductor job and checks it belongs to the command's engineer job before
    /// securing.
    /// </summary>
    private string? ServiceCutCommand(SimulationOperationsCommand command)
    {
        if (!SimulationStationCargoProtocol.ValidSecureCut(command))
            return "simulation_operations_command_invalid";
        if (!conductorJobs.TryGetValue(
                command.ConductorJobId!.Value,
                out var work) ||
            work.State.EngineerJobId != command.JobId)
            return "simulation_conductor_job_unknown";
        return SecureServiceCut(
            work,
            command.ServiceCutId!.Value,
            "service-cut-secured");
    }

    /// <summary>
    /// Throws InvalidDataException when restored conductor state no longer matches the trains.
    /// </summary>
    private void ValidateServiceSources()
    {
        foreach (var work in conductorJobs.Values)
        {
            // Each service car must still be in the job's train or in some engineless cut.
            if (ServiceIds(work.State).Any(id =>
                    !trains.CaptureEquipment(work.State.TrainId).Any(car => car.RollingStockId == id) &&
                    !trains.CaptureEngineless().Any(cut => cut.CarIds.Contains(id))))
                throw new InvalidDataException(
                    "simulation_service_equipment_required");
            // Station cargo needs its engineer job and a resolvable itinerary, and while the
            // conductor job is not terminal its recorded equipment must equal the train's current
            // equipment in order.
            if (work.State.StationCargo is { } cargo &&
                (!jobs.TryGetValue(work.State.EngineerJobId, out var job) ||
                 Itinerary(job.State.ScheduleId, out var _, out var legs) is not null ||
                 (!ConductorTerminal(work.State.Stage) &&
                  !work.State.Equipment.SequenceEqual(
                      trains.CaptureEquipment(work.State.TrainId)))))
                throw new InvalidDataException(
                    "simulation_station_cargo_source_changed");
            foreach (var parked in ServiceState(work.State).ParkedCuts)
            {
                var cut = trains.CaptureEngineless()
                    .FirstOrDefault(train => train.TrainId == parked.CutId);
                // Each parked cut must still be an engineless cut left by this job's train, with
                // the same cars and footprint.
                if (cut?.LeftBy != work.State.TrainId ||
                    !cut.CarIds.SequenceEqual(parked.CarIds) ||
                    !PassengerSpans(cut.Footprint).SequenceEqual(parked.Footprint))
                    throw new InvalidDataException(
                        "simulation_passenger_parked_source_changed");
            }
        }
    }

    /// <summary>
    /// Stores the capture and history, then derives a blocking reason and the dispatcher candidate
    /// list; ??= keeps the first reason found.
    /// </summary>
    private void InitializeStaffing(
        OrganizationNpcCrewCapture? captured,
        OrganizationDispatcherAssignmentState? history)
    {
        crew = captured;
        dispatcherAssignment = history;
        dispatcherSourceReason = captured?.Reason;
        // A null capture fails the catalog test and so receives the unavailable reason.
        if (captured?.Scope.LayoutId != definition.LayoutId ||
            captured?.Catalog is null ||
            captured.Provenance is null ||
            captured.Scope.StateSha256 is null)
            dispatcherSourceReason ??= "organization_npc_crew_source_unavailable";
        else if (captured.Provenance.CompletedSessionId is not null)
            dispatcherSourceReason ??= "npc_crew_history_completed";
        if (captured?.Catalog is not { } catalog) return;
        // Ordinal name then id gives a stable candidate order.
        var personas = catalog.Personas.Values
            .Where(row => row.Role == "Dispatcher")
            .OrderBy(row => row.Name, StringComparer.Ordinal)
            .ThenBy(row => row.Id)
            .ToArray();
        // More than 4096 personas stops here with a capacity reason, before candidates are built.
        if (personas.Length > 4096)
        {
            dispatcherSourceReason = "simulation_dispatcher_capacity";
            return;
        }
        dispatcherCandidates = personas.Select(persona =>
        {
            var reason = catalog.SelectNewCall(
                persona.Id,
                persona.Era,
                out var selected,
                out var template);
            // A source-level reason overrides the per-persona reason, and a template id is offered
            // only when no reason remains.
            reason = dispatcherSourceReason ?? reason;
            return new SimulationDispatcherCandidate(
                persona.Id,
                reason is null ? template.TemplateId : null,
                persona.Name,
                persona.Era,
                persona.SkillLevel,
                reason);
        }).ToImmutableArray();
        if (dispatcherCandidates.IsEmpty)
            dispatcherSourceReason ??= "simulation_dispatcher_crew_required";
    }

    /// <summary>
    /// The assignment is reported as released whenever the dispatcher is unassigned or the session
    /// retired.
    /// </summary>
    private SimulationDispatcherStaffing CaptureDispatcher()
    {
        var active = dispatcherAssigned && !retired;
        var current = dispatcherAssignment is null
            ? null
            : new SimulationDispatcherAssignment(
                dispatcherAssignment.AssignmentId,
                dispatcherAssignment.PersonaId,
                dispatcherAssignment.TemplateId,
                dispatcherAssignment.Name,
                dispatcherAssignment.Era,
                dispatcherAssignment.Generation,
                !active);
        // Retirement wins, then the source reason; an active assignment with no source reason
        // reports simulation_dispatcher_service_required.
        return new SimulationDispatcherStaffing(
            dispatcherCandidates,
            current,
            retired
                ? "simulation_operations_retired"
                : dispatcherSourceReason ??
                  (active
                      ? "simulation_dispatcher_service_required"
                      : "simulation_dispatcher_assignment_required"));
    }

    /// <summary>
    /// Handles both release and assignment; revision is bumped only when something changed.
    /// </summary>
    private string? StaffDispatcher(SimulationOperationsCommand command)
    {
        if (command.ScheduleId is not null || command.TrainId is not null ||
            command.Text is not null)
            return "simulation_operations_command_invalid";
        if (command.Action == "release-dispatcher")
        {
            if (command.NpcPersonaId is not null || command.NpcEra is not null)
                return "simulation_operations_command_invalid";
            // Release must name the current assignment id, and control is taken over before the
            // tenure ends.
            if (!dispatcherAssigned ||
                dispatcherAssignment?.AssignmentId != command.JobId)
                return "simulation_dispatcher_assignment_changed";
            var takeover = TakeOverDispatcherControl();
            if (takeover is not null) return takeover;
            EndRoleTenure(
                dispatcherAssignment!.PersonaId,
                dispatcherAssignment.AssignmentId);
            dispatcherAssigned = false;
            revision++;
            return null;
        }
        if (command.NpcPersonaId is not { } personaId ||
            personaId == Guid.Empty || command.NpcEra is null)
            return "simulation_operations_command_invalid";
        if (dispatcherAssigned) return "simulation_dispatcher_already_assigned";
        if (dispatcherSourceReason is not null) return dispatcherSourceReason;
        // A new assignment must use a job id different from the last assignment's id.
        if (dispatcherAssignment?.AssignmentId == command.JobId)
            return "simulation_dispatcher_assignment_changed";
        // Keeps the increment below from overflowing; a previous generation of 5 gives 6, and the
        // first assignment gets 1.
        if (dispatcherAssignment?.Generation >= long.MaxValue - 1)
            return "simulation_dispatcher_capacity";
        var reason = crew!.Catalog!.SelectNewCall(
            personaId,
            command.NpcEra,
            out var persona,
            out var template);
        if (reason is not null) return reason;
        if (persona.Role != "Dispatcher") return "simulation_dispatcher_role_required";
        var generation = (dispatcherAssignment?.Generation ?? 0) + 1;
        var rolePrepared = PrepareRoleClaim(
            personaId,
            NativeCrewDutyPrincipalKind.Dispatcher,
            "Dispatcher",
            command.JobId,
            null,
            generation,
            command.NpcEra,
            out var roleClaim);
        if (rolePrepared is not null) return rolePrepared;
        var next = new OrganizationDispatcherAssignmentState(
            command.JobId,
            personaId,
            template.TemplateId,
            persona.Name,
            command.NpcEra,
            generation,
            crew.Scope.StateSha256!,
            operatorId);
        // Capacity is checked on a projected snapshot before any field changes, so a refusal
        // leaves everything untouched.
        if (!Capacity(CaptureState() with
            {
                Revision = revision + 1,
                Dispatcher = next,
                CrewDuty = RoleDuty(roleClaim)
            }))
            return "simulation_operations_capacity";
        // Fields, control binding and role claim are committed only after all checks pass.
        dispatcherAssignment = next;
        dispatcherAssigned = true;
        BindDispatcherControl(next);
        CommitRoleClaim(roleClaim);
        revision++;
        return null;
    }

    /// <summary>
    /// True when every item is handed off and no window is open; empty cargo counts as finished.
    /// </summary>
    private static bool CargoFinished(OrganizationStationCargoState cargo) =>
        cargo.Items.All(item => item.Stage == "handed-off") &&
        cargo.Handling.All(window => !window.Open);

    /// <summary>
    /// False without cargo; pending while a window is open or an item has not reached unloaded or
    /// handed off.
    /// </summary>
    private static bool CargoTripPending(OrganizationConductorJobState state) =>
        state.StationCargo is { } cargo &&
        (cargo.Handling.Any(window => window.Open) ||
            cargo.Items.Any(item => item.Stage is not ("unloaded" or "handed-off")));

    /// <summary>
    /// True without cargo. For an item from 2 to 5 that is loaded, stop 2 is done but stop 5 is not
    /// until it is unloaded.
    /// </summary>
    private static bool CargoStopDone(
        OrganizationConductorJobState state,
        int stop) =>
        state.StationCargo is not { } cargo ||
        (!cargo.Handling.Any(window => window.Open && window.LegIndex == stop) &&
            cargo.Items.All(item =>
                (item.Consignment.OriginLegIndex != stop ||
                    item.Stage is "loaded" or "unloaded" or "handed-off") &&
                (item.Consignment.DestinationLegIndex != stop ||
                    item.Stage is "unloaded" or "handed-off")));

    /// <summary>
    /// Cargo can only be added before switching has begun and before the origin stop, index -1, is
    /// cleared.
    /// </summary>
    private bool CanCreateCargo(ConductorWork work)
    {
        if (paused || retired || !work.Assigned ||
            ConductorTerminal(work.State.Stage) ||
            work.State.Stage == "held" ||
            work.State.StationCargo is not null ||
            work.State.Passenger?.ClearedStops.Contains(-1) == true)
            return false;
        if (!jobs.TryGetValue(work.State.EngineerJobId, out var engineer) ||
            !engineer.Assigned ||
            !ConductorOriginAvailable(engineer))
            return false;
        return work.State.Events.All(entry => entry.Kind != "switching-begun");
    }

    /// <summary>
    /// The stop is -1 at the origin or the engineer's objective when arrived; in any other stage no
    /// refusal is given.
    /// </summary>
    private string? CargoDepartureRefusal(ConductorWork work)
    {
        if (work.State.StationCargo is null ||
            !jobs.TryGetValue(work.State.EngineerJobId, out var engineer))
            return null;
        int? objectiveOccurrence =
            OrganizationOperatingSessionStateReader.ConductorOrigin(engineer.State)
                ? -1
                : engineer.State.Stage == "arrived"
                    ? (int)engineer.State.Movement.ObjectiveOccurrence
                    : null;
        return objectiveOccurrence is { } stop &&
            !CargoStopDone(work.State, stop)
            ? "simulation_station_cargo_stop_work_required"
            : null;
    }
}
