/*
 * Runs hostler jobs for a train that is controlled physically: creating the job, claiming it,
 * recording and staging service, marking it ready, releasing it and handing it off.
 * PhysicalHostlerCommand checks a command against the job's assignment generation, its actor and
 * the actions that the job's captured condition allows. It then builds the next state as a copy
 * and asks HostlerCapacity whether that state fits. Only after that does it store the state in
 * physicalHostlers and apply the side effects on control, protection, schedules, coupling and cab.
 * The admission methods use the same hold and condition checks to gate drive requests for a train
 * that a hostler job owns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null on success and a refusal code otherwise, and sets stopTrain only on a
    /// successful release. Every check runs before any field is assigned, so a refused command
    /// leaves the job and the train control as they were.
    /// </summary>
    private string PhysicalHostlerCommand(SimulationOperationsCommand command, Guid actor, out Guid? stopTrain)
    {
        stopTrain = null;
        if (UncommittedPhysicalFinal()) return "native_physical_control_ending";
        if (!SimulationHostlerProtocol.ValidCommand(command))
            return "simulation_operations_command_invalid";
        if (command.Action == "create-hostler")
            return CreatePhysicalHostler(command, actor);
        if (!physicalHostlers.TryGetValue(command.JobId, out PhysicalHostlerJob? work))
            return "simulation_hostler_job_unknown";
        // Assignment generation acts as a staleness token: a command built against generation 3 is
        // refused once a claim has moved the job to 4.
        if (command.HostlerAssignmentGeneration != work.State.AssignmentGeneration)
            return "simulation_hostler_assignment_changed";
        if (work.State.Stage == "handed-off")
            return "simulation_hostler_handed_off";
        // Only claim may come from someone other than the current assignee; every other action
        // needs the caller to be the assigned actor.
        if (command.Action != "claim-hostler" &&
            work.Actor != actor)
            return "simulation_hostler_assignment_required";
        var condition = CaptureHostlerCondition(work);
        // The action must appear in the list that HostlerActions builds from the job, the actor
        // and the freshly captured condition, so position and clearance gate each stage change.
        var actions = HostlerActions(work, actor, true, condition);
        if (!actions.Contains(command.Action))
            return "simulation_hostler_action_unavailable";
        var next = work.State;
        Guid? nextActor = work.Actor;
        if (command.Action == "claim-hostler")
        {
            // The claim adds one to the generation below; refusing at long.MaxValue - 1 keeps the
            // result short of the maximum.
            if (next.AssignmentGeneration >=
                long.MaxValue - 1L)
                return "simulation_operations_capacity";
            // Claiming requires the caller to already hold the train's control, the train to be
            // stopped and no requested speed step above 1.
            if (!controls.TryGetValue(next.TrainId, out PhysicalTrainControl? control) ||
                control.Actor != actor || !PhysicalTrainStopped(control) ||
                control.Requested > 1)
                return "native_physical_operations_anchor_required";
            next = next with
            {
                AssignmentGeneration = next.AssignmentGeneration + 1L,
                LastAssignedOperatorId = actor
            };
            nextActor = actor;
        }
        else if (command.Action == "record-hostler-service")
        {
            // The rolling stock must belong to the job's captured equipment, and the service must
            // be one of the plan's required services.
            if (!next.Equipment.Any(car => car.RollingStockId == command.HostlerRollingStockId) ||
                !next.Plan.RequiredServices.Contains(command.HostlerService!))
                return "simulation_hostler_service_unknown";
            // Each pair of rolling stock and service is recorded at most once; a repeat is refused
            // and adds no second event.
            if (next.Events.Any(entry => entry.Kind == command.Action &&
                entry.RollingStockId == command.HostlerRollingStockId &&
                entry.Service == command.HostlerService))
                return "simulation_hostler_service_recorded";
        }
        else if (command.Action == "release-hostler")
        {
            // Release drops the assignee but keeps the stage, so a later claim resumes where the
            // work stopped.
            nextActor = null;
        }
        else if (command.Action == "handoff-hostler")
        {
            // Handoff is refused while protection holds the train or manual worker protection is
            // in effect.
            string? hold = IndependentHostlerClearance(work);
            if (hold != null) return hold;
            next = next with { Stage = "handed-off" };
            nextActor = null;
        }
        else next = next with
        {
            Stage = command.Action switch
            {
                "begin-hostler-service" => "servicing",
                "end-hostler-service" => "staging",
                "ready-hostler" => "ready",
                _ => next.Stage
            }
        };
        // The event is appended after the transition, so it carries the new generation: a claim
        // moving generation 3 to 4 logs 4.
        next = HostlerEvent(next, command, actor);
        // The capacity check runs against the candidate state before it is committed.
        if (!HostlerCapacity(next))
            return "simulation_operations_capacity";
        work.State = next;
        work.Actor = nextActor;
        if (command.Action == "release-hostler" ||
            command.Action == "handoff-hostler")
        {
            // The second argument is true only for release, which is also the only action that
            // reports the train to stop.
            RevokeHostlerOutput(next.TrainId,
                command.Action == "release-hostler");
            if (command.Action == "release-hostler")
                stopTrain = next.TrainId;
        }
        // Applying the overlay after the commit lets a new hold, such as servicing or an
        // unassigned job, zero any requested speed step above 1.
        ApplyHostlerOverlay(work);
        ApplyLiveHostlerProtection();
        if (command.Action == "create-hostler" ||
            command.Action == "claim-hostler" ||
            command.Action == "release-hostler" ||
            command.Action == "handoff-hostler")
        {
            // These actions change who works the train, so its schedules are paused and any
            // freight coupling and cab held on it are revoked.
            PausePhysicalSchedules(next.TrainId,
                "native_physical_operations_work_held",
                false);
            RevokeFreightCoupling(next.TrainId);
            RevokeCabOnJobChangeLocked();
        }
        return null;
    }
    /// <summary>
    /// Creates a job in stage "inbound" with generation 0 and an empty event list, and then appends
    /// the creation event. A refusal is returned before anything is added to physicalHostlers.
    /// </summary>
    private string CreatePhysicalHostler(
        SimulationOperationsCommand command,
        Guid actor)
    {
        // A job id must be unused across hostler, engineer, yardmaster and conductor jobs.
        if (physicalHostlers.ContainsKey(command.JobId) ||
            physicalJobs.ContainsKey(command.JobId) ||
            physicalYardmasters.ContainsKey(command.JobId) ||
            physicalConductors?.CaptureState()
              .Any(row => row.ConductorJobId == command.JobId) == true)
            return "simulation_hostler_job_exists";
        Guid trainId = command.TrainId!.Value;
        // The train must not belong to another hostler job, another physical job or a schedule run
        // that is not terminal.
        if (PhysicalHostlerOwnsTrain(trainId) ||
            PhysicalJobOwnsTrain(trainId) ||
            scheduleRuns.Values.Any(row => !row.Terminal &&
                row.Plan.TrainId == trainId))
            return "simulation_hostler_train_owned";
        // At most 128 hostler jobs are held at once.
        if (physicalHostlers.Count >= 128)
            return "simulation_operations_capacity";
        string? refusal = HostlerPlanRefusal(trainId, command.HostlerPlan!,
            actor);
        if (refusal != null) return refusal;
        // A train with a live coupling counts as owned and cannot be given to a hostler.
        if (controls.TryGetValue(trainId, out PhysicalTrainControl? train) &&
            LiveCoupling(train, null, out _))
            return "simulation_hostler_train_owned";
        ImmutableArray<SimulationConductorEquipment> equipment =
            HostlerEquipment(trainId);
        OrganizationHostlerJobState state = HostlerEvent(new OrganizationHostlerJobState(
            command.JobId, trainId, command.HostlerPlan!, "inbound",
            equipment, null, 0L, ImmutableArray<SimulationHostlerEvent>.Empty),
            command, actor);
        if (!HostlerCapacity(state))
            return "simulation_operations_capacity";
        PhysicalHostlerJob hostler = new(state);
        physicalHostlers.Add(state.HostlerJobId, hostler);
        ApplyHostlerOverlay(hostler);
        ApplyLiveHostlerProtection();
        PausePhysicalSchedules(trainId,
            "native_physical_operations_work_held", false);
        RevokeFreightCoupling(trainId);
        RevokeCabOnJobChangeLocked();
        return null;
    }
    /// <summary>
    /// Checks a plan against the current layout and the train's live position, returning the first
    /// refusal code or null.
    /// </summary>
    private string? HostlerPlanRefusal(Guid trainId,
        SimulationHostlerPlan plan, Guid actor)
    {
        if (!SimulationHostlerProtocol.ValidPlan(plan))
            return "simulation_operations_command_invalid";
        // The creator must hold control of a stopped train whose requested speed step is at most
        // 1.
        if (!controls.TryGetValue(trainId,
            out PhysicalTrainControl? train) ||
            train.Actor != actor || !PhysicalTrainStopped(train) ||
            train.Requested > 1)
            return "native_physical_operations_anchor_required";
        ImmutableArray<SimulationConductorEquipment> equipment = HostlerEquipment(trainId);
        // The consist must be between 1 and 512 units, all of them locomotives.
        if (equipment.IsDefaultOrEmpty || equipment.Any(row => !row.IsLocomotive) ||
            equipment.Length > 512)
            return "simulation_hostler_power_required";
        Dictionary<Guid, RuntimeGraphEdge> edges = input.Definition.Edges.ToDictionary(row => row.Id);
        // Every terminal edge must exist and be measured, and the upper bounds of the service and
        // ready windows must lie within their edges' lengths.
        if (plan.TerminalEdgeIds.Any(id => !edges.TryGetValue(id, out RuntimeGraphEdge? edge) ||
                !edge.IsMeasured) ||
            plan.ServiceToMm > edges[plan.ServiceEdgeId].LengthMm ||
            plan.ReadyToMm > edges[plan.ReadyEdgeId].LengthMm)
            return "simulation_hostler_track_fit_required";
        double? length = NativePhysicalOperatingEquipment.MeasuredLengthMm(
            input.Definition, world.Capture(), trainId);
        if (length is null or <= 0) return "simulation_hostler_track_fit_required";
        // Each window must be at least the measured train length, with a tolerance of 0.000001 mm:
        // a 10000 to 30000 mm window takes a 20000 mm train.
        if (plan.ServiceToMm - plan.ServiceFromMm + 0.000001 < length.Value ||
            plan.ReadyToMm - plan.ReadyFromMm + 0.000001 < length.Value)
            return "simulation_hostler_track_fit_required";
        NativePhysicalFreightBody? body = HostlerBody(train, length);
        if (body == null) return "simulation_placement_required";
        // The train as reconstructed from its position must sit wholly on terminal edges.
        if (body.Covered.Any(span => !plan.TerminalEdgeIds.Contains(span.EdgeId)))
            return "simulation_hostler_terminal_required";
        HashSet<Guid> allowed = plan.TerminalEdgeIds.ToHashSet();
        // Breadth-first search from the edge of the train's first span, moving only through
        // terminal edges that share a node with the current edge.
        HashSet<Guid> visited = [];
        Queue<Guid> pending = new();
        pending.Enqueue(body.Spans[0].EdgeId);
        // Lookup from node id to the edges that touch it; each edge is listed under both of its
        // endpoints.
        var nodes = input.Definition.Edges.SelectMany(
            edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) })
            .ToLookup(row => row.Item1, row => row.Item2);
        while (pending.TryDequeue(out Guid id))
        {
            if (!visited.Add(id) || !edges.TryGetValue(id, out RuntimeGraphEdge? edge))
                continue;
            foreach (RuntimeGraphEdge neighbor in nodes[edge.SourceNodeId]
                .Concat(nodes[edge.TargetNodeId]))
                if (allowed.Contains(neighbor.Id) &&
                    !visited.Contains(neighbor.Id)) pending.Enqueue(neighbor.Id);
        }
        // The visited count equals the size of the terminal set only when every terminal edge was
        // reached, so a split terminal is refused.
        if (visited.Count != allowed.Count)
            return "simulation_hostler_terminal_disconnected";
        return null;
    }
    /// <summary>
    /// Returns an empty array when the capture reports a reason, finds no equipment or finds any
    /// unit that is not a locomotive.
    /// </summary>
    private ImmutableArray<SimulationConductorEquipment> HostlerEquipment(Guid trainId)
    {
        NativePhysicalOperatingEquipmentResult result =
            NativePhysicalOperatingEquipment.Capture(input.Definition,
                world.Capture(), trainId);
        return result.Reason != null || result.Equipment.IsDefaultOrEmpty ||
            !result.Equipment.All(row => row.IsLocomotive)
            ? []
            : result.Equipment;
    }
    /// <summary>
    /// Returns null when the length or position is unknown, the motion is uncertain, the position
    /// carries a reason or more than 0.000001 mm of travel is unresolved. It also returns null when
    /// the geometry throws InvalidDataException.
    /// </summary>
    private NativePhysicalFreightBody? HostlerBody(
        PhysicalTrainControl train, double? length = null)
    {
        double? measured = length ?? NativePhysicalOperatingEquipment
            .MeasuredLengthMm(input.Definition, world.Capture(),
                train.Definition.TrainId);
        if (measured == null || train.Position == null ||
            train.MotionUncertain || train.Position.Reason != null ||
            train.Position.UnresolvedTravelMm > 0.000001)
            return null;
        try
        {
            return new NativePhysicalFreightGeometry(input.Definition)
                .Reconstruct(train.Position.EdgeId, train.Position.OffsetMm,
                    train.Position.ForwardAlongEdge, measured.Value,
                    ControlPointPositions());
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
    /// <summary>
    /// Reports whether the train is stopped, whether it lies inside the service window and the
    /// ready window, whether it has fresh anchor evidence, and the first blocking reason.
    /// </summary>
    private (bool Stopped, bool AtService, bool AtReady, bool Positioned,
        string? Reason) CaptureHostlerCondition(PhysicalHostlerJob work)
    {
        if (!controls.TryGetValue(work.State.TrainId,
            out PhysicalTrainControl? train))
            return (false, false, false, false,
                "native_physical_control_claim_required");
        ImmutableArray<SimulationConductorEquipment> equipment =
            HostlerEquipment(work.State.TrainId);
        // The live consist must match the job's recorded equipment in count and ids; otherwise
        // only the stopped flag is reported, with the reason "source changed".
        if (equipment.IsDefaultOrEmpty ||
            equipment.Length != work.State.Equipment.Length ||
            !equipment.Select(row => row.RollingStockId).ToHashSet()
                .SetEquals(work.State.Equipment.Select(
                    row => row.RollingStockId)))
            return (PhysicalTrainStopped(train) &&
                !(train.Requested > 1), false, false, false,
                "simulation_hostler_source_changed");
        bool stopped = PhysicalTrainStopped(train) &&
            !(train.Requested > 1);
        bool positioned = HostlerPositionEvidence(train);
        NativePhysicalFreightBody? body = HostlerBody(train);
        bool atService = body != null && HostlerAt(body,
            work.State.Plan.ServiceEdgeId, work.State.Plan.ServiceFromMm,
            work.State.Plan.ServiceToMm);
        bool atReady = body != null && HostlerAt(body,
            work.State.Plan.ReadyEdgeId, work.State.Plan.ReadyFromMm,
            work.State.Plan.ReadyToMm);
        // Reasons are checked in priority order: placement first, then the terminal envelope, then
        // independent clearance.
        string? reason = null;
        if (body == null)
            reason = "simulation_placement_required";
        else if (body.Covered.Any(
            span => !work.State.Plan.TerminalEdgeIds.Contains(span.EdgeId)))
            reason = "simulation_hostler_terminal_required";
        else reason = IndependentHostlerClearance(work);
        return (stopped, atService, atReady, positioned, reason);
    }
    /// <summary>
    /// Span direction is normalised with Min and Max. For example, a span from 12000 to 9000 mm
    /// fits a 9000 to 15000 mm window; a body with no spans never counts as at a window.
    /// </summary>
    private static bool HostlerAt(NativePhysicalFreightBody body, Guid edge,
        double from, double to)
        => body.Spans.Length > 0 && body.Spans.All(span =>
            span.EdgeId == edge &&
            Math.Min(span.FromMm, span.ToMm) >= from - 0.000001 &&
            Math.Max(span.FromMm, span.ToMm) <= to + 0.000001);
    /// <summary>
    /// The anchor-source test comes first, so Position is read only for those three sources;
    /// distance since the anchor and unresolved travel must both be within 0.000001 mm.
    /// </summary>
    private static bool HostlerPositionEvidence(PhysicalTrainControl train)
        => train.AnchorSource is "operator-report" or "detector-anchor" or
            "detector-measured-reference" &&
            train.Position!.DistanceSinceAnchorMm <= 0.000001 &&
            train.Position.UnresolvedTravelMm <= 0.000001 &&
            train.Position.Reason == null;
    /// <summary>
    /// Both protection overlays are refreshed before the query, so the answer reflects the current
    /// inspection and hostler protection. A hold takes precedence over manual worker protection.
    /// </summary>
    private string? IndependentHostlerClearance(PhysicalHostlerJob work)
    {
        if (!controls.TryGetValue(work.State.TrainId,
            out PhysicalTrainControl? train))
            return "native_physical_control_claim_required";
        ApplyLiveInspectionProtection();
        ApplyLiveHostlerProtection();
        var (caused, _, hold) = controlProtection.ForTrain(train.Definition,
            CurrentCarIds(train.Definition.TrainId, null),
            work.State.HostlerJobId);
        if (hold != null) return hold;
        return caused ? "native_physical_manual_worker_protection" : null;
    }
    /// <summary>
    /// Servicing holds even without an assignee; otherwise an unassigned job holds, and a ready job
    /// holds. Inbound and staging jobs with an assignee do not hold.
    /// </summary>
    private string? HostlerHold(PhysicalHostlerJob work)
    {
        if (work.State.Stage == "servicing")
            return "simulation_hostler_service_hold";
        if (work.Actor == null)
            return "simulation_hostler_assignment_required";
        if (work.State.Stage == "ready")
            return "simulation_hostler_ready_hold";
        return null;
    }
    private string? PhysicalHostlerHold(Guid trainId)
    {
        PhysicalHostlerJob? work = ActiveHostler(trainId);
        if (work == null) return null;
        // A recorded legacy conflict outranks the job's own hold.
        return hostlerLegacyConflicts.Contains(work.State.HostlerJobId)
            ? "native_physical_hostler_legacy_conflict"
            : HostlerHold(work);
    }
    /// <summary>
    /// With no active hostler job, only requests that name no hostler job pass. With one,
    /// schedulers and engineer jobs are refused, and the actor, job id and generation must all
    /// match the job.
    /// </summary>
    private string? AdmitPhysicalHostlerIdentity(
        PhysicalControlRequest request, PhysicalTrainControl train,
        Guid actor, Guid? scheduler)
    {
        PhysicalHostlerJob? work = ActiveHostler(train.Definition.TrainId);
        if (work == null)
            return request.HostlerJobId == null
                ? null : "simulation_hostler_assignment_changed";
        if (hostlerLegacyConflicts.Contains(work.State.HostlerJobId))
            return "native_physical_hostler_legacy_conflict";
        if (scheduler != null || request.EngineerJobId != null)
            return "simulation_hostler_train_owned";
        return work.Actor != actor ||
            request.HostlerJobId != work.State.HostlerJobId ||
            request.HostlerAssignmentGeneration != work.State.AssignmentGeneration
            ? request.HostlerJobId == null
                ? "simulation_hostler_assignment_required"
                : "simulation_hostler_assignment_changed"
            : null;
    }
    /// <summary>
    /// Checks identity, then the stage hold, then the captured condition's reason. Asking for a
    /// speed step above 1 also needs a body that can be reconstructed.
    /// </summary>
    private string? AdmitPhysicalHostlerDrive(PhysicalControlRequest request,
        PhysicalTrainControl train, Guid actor, Guid? scheduler)
    {
        string? identity = AdmitPhysicalHostlerIdentity(request, train,
            actor, scheduler);
        if (identity != null) return identity;
        PhysicalHostlerJob? work = ActiveHostler(train.Definition.TrainId);
        if (work == null) return null;
        string? hold = HostlerHold(work);
        if (hold != null) return hold;
        (bool _, bool _, bool _, bool _, string? condition) =
            CaptureHostlerCondition(work);
        return condition ??
            ((request.SpeedStep > 1 &&
                HostlerBody(train) == null) ? "simulation_placement_required" : null);
    }
    private void ApplyHostlerOverlay(PhysicalHostlerJob work)
    {
        if (work.State.Stage == "handed-off") return;
        if (!controls.TryGetValue(work.State.TrainId,
            out PhysicalTrainControl? train)) return;
        // A held job forces any requested speed step above 1 back to 0; steps 0 and 1 are left as
        // they are.
        if (HostlerHold(work) != null && train.Requested > 1)
            train.Requested = 0;
    }
    /// <summary>
    /// Sequence numbers run from 1 in order of appending; each event records the last completed
    /// tick, the assignment generation and the command's stock, service and text. An operating
    /// session must be set.
    /// </summary>
    private OrganizationHostlerJobState HostlerEvent(OrganizationHostlerJobState state,
        SimulationOperationsCommand command, Guid actor)
        => state with
        {
            Events = state.Events.Add(new SimulationHostlerEvent(
                (long)state.Events.Length + 1L,
                operatingSessionId!.Value,
                world.Capture().LastCompletedTick, command.Action, actor,
                state.AssignmentGeneration,
                command.HostlerRollingStockId, command.HostlerService,
                command.Text))
        };
    private bool HostlerCapacity(OrganizationHostlerJobState next)
    {
        // Events recorded, plus remaining facts, plus 2 reserved for a job that is not handed off,
        // must not exceed 4096.
        if (next.Events.Length +
            OrganizationOperatingSessionRuntime.HostlerRemainingFacts(next) +
            (next.Stage == "handed-off" ? 0 : 2) > 4096) return false;
        // The candidate set swaps in next for its existing entry and appends it when the job is
        // new.
        ImmutableArray<OrganizationHostlerJobState> jobs = ImmutableArray.ToImmutableArray(
            physicalHostlers.Values.Select(row =>
                row.State.HostlerJobId == next.HostlerJobId ? next : row.State));
        if (!physicalHostlers.ContainsKey(next.HostlerJobId))
            jobs = jobs.Add(next);
        HashSet<Guid> conductorJobs = physicalJobs.Keys.Concat(
            physicalConductors?.CaptureState().Select(row => row.ConductorJobId) ??
                Array.Empty<Guid>()).Concat(physicalYardmasters.Keys).ToHashSet();
        HashSet<Guid> activeEngineerTrains = physicalJobs.Values
            .Where(row => !JobTerminal(row.State.Stage))
            .Select(row => row.State.Plan.TrainId).ToHashSet();
        // Every job is validated together against conductor and engineer job ids; a validation
        // failure counts as no capacity.
        try
        {
            OrganizationOperatingSessionStateReader.ValidateHostlerJobs(jobs,
                PhysicalQueueCadence, PhysicalQueueCadence,
                conductorJobs, activeEngineerTrains,
                requireArray: true);
        }
        catch (InvalidDataException) { return false; }
        // The trial state uses the next revision and raises the schema version to at least
        // PhysicalQueueCadence when any jobs exist. Nothing is stored, so a refusal has no side
        // effects.
        NativePhysicalOperatingState nextState = PhysicalOperationsState() with
        {
            HostlerJobs = jobs, Revision = operatingRevision + 1L
        };
        if (!jobs.IsDefaultOrEmpty)
            nextState = nextState with
            {
                SchemaVersion = Math.Max(nextState.SchemaVersion,
                    PhysicalQueueCadence)
            };
        ImmutableArray<OrganizationHostlerJobState> legacy = ConsumedLegacyHostlerStates();
        legacy = ImmutableArray.ToImmutableArray(legacy.Select(
            row => row.HostlerJobId == next.HostlerJobId ? next : row));
        // A consumed legacy job missing from the legacy list is added so that the fit check counts
        // it.
        if (hostlerLegacyConsumed.Contains(next.HostlerJobId) &&
            legacy.All(row => row.HostlerJobId != next.HostlerJobId))
            legacy = legacy.Add(next);
        return world.PhysicalOperationsWouldFit(nextState,
            LivePassengerConductorsForRecord(), legacy);
    }
    private ImmutableArray<Guid> HostlerEnvelope(Guid trainId)
    {
        PhysicalHostlerJob? work = ActiveHostler(trainId);
        // Returns a default array, not an empty one, when no hostler job is active on the train.
        return work == null ? default : work.State.Plan.TerminalEdgeIds;
    }
}
