/*
 * Routes operator commands for one operating session and rebuilds its job tables from saved state.
 * The constructor checks the scope, loads engineer, conductor, yardmaster and hostler jobs and the
 * duty ledger from history, runs the source and capacity validators, and then reapplies passenger
 * reservations and ground protection to the train engine. Command runs the session, revision and
 * capacity guards, then a fixed chain of protocol checks that hands each action family to its
 * handler. Actions left over are engineer job actions, handled by a switch. On success the switch
 * path bumps the shared revision and refreshes passenger reservations. Capture and CaptureState
 * project the jobs, ordered by job id, for observation or persistence.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime {
    /// <summary>
    /// Engineer jobs keyed by JobId; the constructor fills this from history with Add, so a
    /// duplicate id in saved state throws.
    /// </summary>
    private readonly Dictionary<Guid, Job> jobs = [];
    private readonly Dictionary<Guid, ConductorWork> conductorJobs = [];
    private readonly Dictionary<Guid, YardmasterWork> yardmasterJobs = [];
    private readonly Dictionary<Guid, HostlerWork> hostlerJobs = [];
    private readonly HashSet<Guid> cargoAssignments = [];
    private readonly HashSet<Guid> stationAssignments = [];
    private readonly HashSet<Guid> ticketAssignments = [];
    private readonly HashSet<Guid> baggageAssignments = [];
    private readonly HashSet<Guid> groundAssignments = [];
    /// <summary>
    /// Replaced wholesale from history in the constructor rather than merged.
    /// </summary>
    private ImmutableArray<SimulationDispatcherRequest> dispatcherRequests = ImmutableArray<SimulationDispatcherRequest>.Empty;
    private ImmutableArray<SimulationDispatcherCandidate> dispatcherCandidates = ImmutableArray<SimulationDispatcherCandidate>.Empty;
    private string dispatcherControlReason = "dispatcher_rulebook_required";
    private readonly Dictionary<Guid, DispatcherRouteClaim> dispatcherRouteClaims = [];
    /// <summary>
    /// The constructor's utc parameter shadows this field and is passed to ConfigureDuty; the
    /// constructor never assigns this field.
    /// </summary>
    private TimeProvider utc = TimeProvider.System;
    /// <summary>
    /// Filled from history.CrewDuty, with each row normalized against the history's schema version.
    /// </summary>
    private readonly List<OrganizationCrewDutyTenureState> dutyLedger = [];

    /// <summary>
    /// Staffing, jobs and duty load before the validators, and RequireCapacity runs only after
    /// every table is filled, so it sees the full restored state.
    /// </summary>
    internal OrganizationOperatingSessionRuntime(LayoutRuntimeDefinition definition, OrganizationSimulationTrainEngine trains, OrganizationSimulationDispatchRuntime dispatch, OrganizationSimulationScheduleRuntime schedules, SimulationExecutionScope scope, Guid operatorId, OrganizationOperatingSessionState? history = null, OrganizationNpcCrewCapture? crew = null, OrganizationRuntimeLayoutCapture? capture = null, TimeProvider? utc = null, Func<DateTimeOffset>? operatingTime = null) {
        this.definition = definition; this.trains = trains; this.dispatch = dispatch; this.schedules = schedules; this.scope = scope; this.operatorId = operatorId;
        yardRules = new(capture); groundRules = new(capture);
        // Rejects a bad scope, a scope for another layout or an empty operator id by throwing
        // rather than building a partial runtime.
        if (!scope.IsValid || scope.LayoutId != definition.LayoutId || operatorId == Guid.Empty) throw new InvalidDataException("simulation_operations_scope_invalid");
        // Lowercase hex SHA-256 over the JSON of nodes, edges, interlocking routes and the
        // block-stop geometry hash; ReclaimConductorTrip compares it with each job's stored hash
        // to refuse jobs made against different geometry.
        geometrySha256 = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { definition.Nodes, definition.Edges, definition.SignalInterlockingRoutes, definition.BlockStopGeometry?.GeometrySha256 }, AccountProtocol.Json)));
        if (history is not null) OrganizationOperatingSessionStateReader.Validate(history, definition.LayoutId);
        // A fresh session with no history starts at revision 1.
        revision = history?.Revision ?? 1;
        InitializeStaffing(crew, history?.Dispatcher);
        foreach (var row in history?.Jobs ?? ImmutableArray<OrganizationEngineerJobState>.Empty) jobs.Add(row.JobId, new(row));
        dispatcherRequests = history?.DispatcherRequests ?? ImmutableArray<SimulationDispatcherRequest>.Empty;
        // Conductor rows pass through UpgradeServiceEquipment before they are wrapped.
        foreach (var row in history?.ConductorJobs ?? ImmutableArray<OrganizationConductorJobState>.Empty) conductorJobs.Add(row.ConductorJobId, new(OrganizationOperatingSessionStateReader.UpgradeServiceEquipment(row)));
        foreach (var row in history?.YardmasterJobs ?? ImmutableArray<OrganizationYardmasterJobState>.Empty) yardmasterJobs.Add(row.YardmasterJobId, new(row));
        // Each restored hostler job reapplies its ownership to the train engine as it loads.
        foreach (var row in history?.HostlerJobs ?? ImmutableArray<OrganizationHostlerJobState>.Empty) { hostlerJobs.Add(row.HostlerJobId, new(row)); trains.ApplyHostlerOwnership(row, false, false); }
        // The IsDefault check skips a default ImmutableArray, whose enumeration would throw.
        if (history?.CrewDuty is { IsDefault: false } duty) dutyLedger.AddRange(duty.Select(row => NormalizeDutyTenure(row, history!.SchemaVersion)));
        ConfigureDuty(capture, utc, operatingTime);
        ValidateConductorFreightReceipts();
        ValidatePassengerSources(); ValidateServiceSources(); ValidateGroundSources(); ValidateYardmasterSources();
        RequireCapacity(CaptureState());
        // Reservations and ground protection are pushed to the trains only after validation has
        // passed.
        trains.ApplyPassengerReservations(ConductorState(), null);
        trains.ApplyGroundProtection(ConductorState());
    }

    /// <summary>
    /// A train counts as owned while a hostler holds it or any non-terminal engineer job names it;
    /// completed or cancelled jobs do not count.
    /// </summary>
    internal bool OwnsTrain(Guid trainId) => HostlerOwns(trainId) || jobs.Values.Any(job => job.State.TrainId == trainId && !Terminal(job.State.Stage));

    /// <summary>
    /// Itinerary progress is captured only for assigned jobs, so RemainingDistanceMm is null
    /// otherwise. A missing schedule shows as "Unavailable itinerary". A job is offered as
    /// claimable when it is unassigned and not terminal. The refusal reason is chosen in order:
    /// retired, then conductor departure refusal, then yardmaster departure refusal, then the job's
    /// own Reason.
    /// </summary>
    internal SimulationOperationsSnapshot Capture() => new(revision, jobs.Values.OrderBy(job => job.State.JobId).Select(job => { var state = job.State; var p = job.Assigned ? trains.CaptureHumanItinerary(state.JobId, state.TrainId) : null; return new SimulationEngineerJobObservation(state.JobId, state.ScheduleId, state.TrainId, definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == state.ScheduleId)?.Name ?? "Unavailable itinerary", state.Briefing, state.Stage, (int)state.Movement.ObjectiveOccurrence, state.LegCount, job.Assigned ? operatorId : null, state.AssignmentGeneration, !job.Assigned && !Terminal(state.Stage), state.ArrivalAcknowledged, state.RemainingDelayMs, p?.RemainingDistanceMm, state.Notes, state.Events, Actions(job), retired ? "simulation_operations_retired" : ConductorDepartureRefusal(state.JobId) ?? YardmasterDepartureRefusal(job) ?? state.Reason) { Stops = EngineerTripStops(job), Duty = ProjectDuty(job) }; }).ToImmutableArray(), retired ? "simulation_operations_retired" : null) { Dispatcher = CaptureDispatcher(), DispatcherRequests = dispatcherRequests, ConductorJobs = CaptureConductors(), YardmasterJobs = CaptureYardmasters(), HostlerJobs = CaptureHostlers() };

    /// <summary>
    /// Observe runs on every job first, so the persisted state carries current progress rather than
    /// what was last stored.
    /// </summary>
    internal OrganizationOperatingSessionState CaptureState() { foreach (var job in jobs.Values) Observe(job); return SessionState(revision, jobs.Values.OrderBy(job => job.State.JobId).Select(job => job.State)); }

    /// <summary>
    /// Returns null on success or an error code string. Every early return leaves revision
    /// unchanged.
    /// </summary>
    internal string? Command(SimulationOperationsCommand command) {
        if (retired) return "simulation_operations_retired";
        if (command.SessionId != scope.SessionId) return "simulation_session_changed";
        if (command.ExpectedRevision != revision) return "simulation_operations_changed";
        // Reserves headroom so the later revision++ cannot overflow.
        if (revision >= long.MaxValue - 1) return "simulation_operations_capacity";
        if (command.JobId == Guid.Empty) return "simulation_operations_command_invalid";
        // Each protocol either claims the action or requires that the command carry none of its
        // fields. For example, a "note" command that still carries a HostlerPlan is rejected at
        // the hostler check as invalid.
        if (SimulationGroundProtocol.IsAction(command.Action)) return GroundCommand(command);
        if (SimulationGroundProtocol.HasFields(command)) return "simulation_operations_command_invalid";
        if (command.Action == "secure-conductor-service-cut") return ServiceCutCommand(command);
        if (command.ServiceCutId is not null) return "simulation_operations_command_invalid";
        if (SimulationStationCargoProtocol.IsAction(command.Action)) return CargoCommand(command);
        if (SimulationStationCargoProtocol.HasFields(command)) return "simulation_operations_command_invalid";
        if (SimulationBaggageProtocol.IsAction(command.Action)) return BaggageCommand(command);
        if (SimulationBaggageProtocol.HasFields(command)) return "simulation_operations_command_invalid";
        if (SimulationTicketBookProtocol.IsAction(command.Action)) return TicketCommand(command);
        if (SimulationTicketBookProtocol.HasFields(command)) return "simulation_operations_command_invalid";
        if (SimulationStationPassengerProtocol.IsAction(command.Action)) return StationPassengerCommand(command);
        if (command.StationJobId is not null || command.StationAssignmentGeneration is not null || command.StationPlan is not null || command.StationReport is not null) return "simulation_operations_command_invalid";
        if (!SimulationPassengerProtocol.IsAction(command.Action) && (command.PassengerPlan is not null || command.PassengerGroupId is not null)) return "simulation_operations_command_invalid";
        if (SimulationHostlerProtocol.IsAction(command.Action)) return HostlerCommand(command);
        if (command.HostlerPlan is not null || command.HostlerAssignmentGeneration is not null || command.HostlerRollingStockId is not null || command.HostlerService is not null) return "simulation_operations_command_invalid";
        if (SimulationYardmasterProtocol.IsAction(command.Action)) return YardmasterCommand(command);
        if (command.YardmasterJobId is not null || command.YardmasterAssignmentGeneration is not null || command.YardmasterPlan is not null || command.InspectionId is not null || command.EngineerAssignmentGeneration is not null) return "simulation_operations_command_invalid";
        if (ConductorAction(command.Action)) return ConductorCommand(command);
        if (command.ConductorJobId is not null || command.FreightPlan is not null || command.FreightExecution is not null) return "simulation_operations_command_invalid";
        if (command.Action is "request-dispatcher" or "reply-dispatcher" or "close-dispatcher-request") return DispatcherRequestCommand(command);
        if (command.DispatcherRequestId is not null) return "simulation_operations_command_invalid";
        if (command.Action == "take-over-dispatcher") return TakeOverDispatcherStaffing(command);
        if (command.Action is "assign-dispatcher" or "release-dispatcher") return StaffDispatcher(command);
        if (command.NpcPersonaId is not null || command.NpcEra is not null) return "simulation_operations_command_invalid";
        // create is the only engineer action that does not need an existing job.
        if (command.Action == "create") return Create(command);
        if (!jobs.TryGetValue(command.JobId, out var job)) return "simulation_operations_job_unknown";
        // The is-pattern binds before &&, so only complete and cancel are held back while a
        // conductor closeout is pending.
        if (command.Action is "complete" or "cancel" && ConductorCloseoutPending(job.State.JobId)) return "simulation_conductor_closeout_required";
        // Duty and job are observed first so the available-action list reflects the current train
        // progress and duty state.
        ObserveDuty(); Observe(job); if (!Actions(job).Contains(command.Action)) return "simulation_operations_action_unavailable";
        // Engineer actions may not carry a schedule or train. Text is allowed only on note, and
        // there it must pass the Text check.
        if (command.ScheduleId is not null || command.TrainId is not null || (command.Action != "note" && command.Text is not null) || command.Action == "note" && !OrganizationOperatingSessionStateReader.Text(command.Text)) return "simulation_operations_command_invalid";
        // Cleared on every command so a tenure prepared by an earlier command cannot be committed
        // by this one.
        pendingClaim = null;
        if (command.Action == "claim") {
            var prepared = PrepareClaim(job, out var tenure);
            if (prepared is not null) return prepared;
            pendingClaim = tenure;
        }
        // The capacity check also drops a claim tenure prepared just above, so nothing prepared
        // survives a refusal.
        if (!Room(job, command.Action) || !CommandFits(job, command)) { pendingClaim = null; return "simulation_operations_capacity"; }
        string? error = null; switch (command.Action) {
            case "claim":
                // The trip is reclaimed before any assignment is written, so a failure here leaves
                // the job unassigned.
                error = ReclaimConductorTrip(job, out var reclaimed);
                if (error is not null) { pendingClaim = null; return error; }
                // The assignment generation comes from the tenure that PrepareClaim produced.
                job.Plan = reclaimed; job.Assigned = true; job.State = job.State with { LastAssignedOperatorId = operatorId, AssignmentGeneration = pendingClaim!.Tenure.AssignmentGeneration, Reason = null };
                CommitClaim(job, pendingClaim);
                pendingClaim = null; Event(job, "claimed", null); break;
            // Progress is observed before the tenure ends and the job detaches, so the released
            // state is current.
            case "release": Observe(job); Event(job, "released", null); EndTenure(job, "released"); Detach(job); break;
            // Arrival can be acknowledged only after the train engine reports the itinerary as
            // arrived.
            case "arrive": { var progress = trains.CaptureHumanItinerary(job.State.JobId, job.State.TrainId); if (progress is null || !progress.Arrived) return "simulation_operations_not_arrived"; job.State = job.State with { ArrivalAcknowledged = true }; Event(job, "arrival-acknowledged", null); break; }
            case "continue":
                // When duty blocks the job, its own Reason is returned, or the duty hook's denied
                // reason if it has none.
                if (DutyBlocksPositive(job)) return job.State.Reason ?? NativeCrewDutyDefaults.Hook.Reason("denied");
                // Protection is prepared before the itinerary advances.
                PrepareProtection();
                error = trains.AdvanceHumanItinerary(job.State.JobId, job.State.TrainId); if (error is not null) return error; Event(job, "continued", null);
                // After a successful advance the job returns to driving with the acknowledgement
                // and delay cleared, ready for the next stop.
                job.State = job.State with { Stage = "driving", ArrivalAcknowledged = false, RemainingDelayMs = 0, Reason = null }; Observe(job); break;
            // Completion needs an arrived itinerary, just as arrive does.
            case "complete": if (trains.CaptureHumanItinerary(job.State.JobId, job.State.TrainId) is not { Arrived: true }) return "simulation_operations_not_arrived"; job.State = job.State with { Stage = "completed", Reason = null }; Event(job, "completed", null); EndTenure(job, "completed"); Detach(job); break;
            case "cancel": job.State = job.State with { Stage = "cancelled", ArrivalAcknowledged = false, Reason = null }; Event(job, "cancelled", null); EndTenure(job, "cancelled"); Detach(job); break;
            case "note": job.State = job.State with { Notes = job.State.Notes.Add(command.Text!) }; Event(job, "note", command.Text); break;
        }
        // Reached only when the switch did not return an error, so each accepted command moves the
        // revision by exactly one.
        revision++;
        RefreshPassengerReservations();
        return null;
    }

    /// <summary>
    /// Counts the conductor work still open: open orders, plus 5 for each distinct leg, plus
    /// service facts, plus ground orders not yet accepted. For example, 3 open orders on legs 0 and
    /// 1 with active leg 1, one service setout and 2 ground orders, one of them accepted, gives 3 +
    /// 2×5 + 1 + 1 = 15.
    /// </summary>
    private static int RemainingConductorFreightFacts(OrganizationConductorJobState state) {
        // Terminal jobs and jobs without freight count as zero.
        if (ConductorTerminal(state.Stage) || state.Freight is not { } freight) return 0;
        var open = freight.Orders.Where(progress => progress.CompletedMoveSequence is null).ToArray();
        var legs = open.Select(progress => progress.Order.LegIndex).ToHashSet();
        // The active leg counts even when it has no open orders; the set keeps it from being
        // counted twice.
        if (freight.ActiveLegIndex is int active) legs.Add(active);
        // Passenger service equipment is excluded, so setouts or cuts touching those cars add no
        // service facts.
        HashSet<Guid> family = state.Passenger is { } passenger ? OrganizationOperatingSessionStateReader.PassengerServiceEquipment(passenger).ToHashSet() : new HashSet<Guid>();
        var service = ServiceIds(state).ToHashSet();
        // Counts open setout-cars orders that touch a service car, plus parked cuts not yet
        // secured for pickup.
        var serviceFacts = open.Count(progress => progress.Order.Action == "setout-cars" && progress.Order.CarIds.Any(service.Contains) && !progress.Order.CarIds.Any(family.Contains))
            + ServiceState(state).ParkedCuts.Count(cut => !cut.SecuredForPickup && !cut.CarIds.Any(family.Contains));
        // Missing ground work counts as zero.
        var groundFacts = state.GroundWork?.Orders.Count(order => order.Stage != "accepted") ?? 0;
        return open.Length + legs.Count * 5 + serviceFacts + groundFacts;
    }

    /// <summary>
    /// plan is set only on the plain itinerary path; the freight switching paths return with it
    /// null.
    /// </summary>
    private string? ReclaimConductorTrip(Job job, out NativeSimulationSchedulePathPlan? plan) {
        plan = null;
        // Either hash differing from the current schedule source or layout geometry refuses the
        // reclaim.
        if (job.State.SourceSha256 != definition.AuthoredSchedules.SourceSha256 || job.State.GeometrySha256 != geometrySha256) return "simulation_operations_source_changed";
        var freight = ConductorFor(job)?.State.Freight;
        // With an active leg, switching resumes on the train; leg == -1 is passed as the final
        // flag.
        if (freight?.ActiveLegIndex is int leg) {
            var switching = trains.BeginConductorSwitching(job.State.JobId, job.State.TrainId, freight.Anchor, freight.Orders, leg == -1);
            if (switching is not null) return switching;
            // After switching starts, a returning trip also begins its return move.
            return freight.Returning ? trains.BeginConductorReturn(job.State.JobId, job.State.TrainId) : null;
        }
        // Freight without an active leg restores its order permissions and then falls through to
        // the normal itinerary start.
        if (freight is not null) {
            var restored = trains.RestoreConductorFreightPermissions(job.State.JobId, job.State.TrainId, freight.Orders);
            if (restored is not null) return restored;
        }
        // Prepare supplies the plan that BeginHumanItinerary starts from.
        var prepared = Prepare(job, out plan);
        if (prepared is not null) return prepared;
        return trains.BeginHumanItinerary(job.State.JobId, job.State.TrainId, plan);
    }
}
