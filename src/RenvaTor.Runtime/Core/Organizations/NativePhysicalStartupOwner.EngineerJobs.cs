/*
 * Starts and ends a physical operating session and runs the engineer jobs that live inside it. It
 * also answers which actions a job offers, what a job looks like to observers and to its conductor
 * job, and whether stored conductor state needs newer schema features. Mutations check and change
 * the shared tables (`physicalJobs`, `scheduleRuns`, `controls`, the hostler and yardmaster
 * tables) under `gate`, bump `operatingRevision` and record numbered events on the job. Start
 * takes the `mutation` semaphore before `gate` and saves only after leaving the lock, so the save
 * stays serialized with other starts.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns a result instead of throwing for refusals. The checks run in a fixed order, so the
    /// first failing condition decides the refusal reason the caller sees.
    /// </summary>
    internal async Task<PhysicalOperationsResult> StartOperationsAsync(PhysicalOperationsRequest request, Guid actor,
        Func<string> authorization, CancellationToken cancellation = default)
    {
        // The semaphore is held across both the locked section and the awaited save, so a second
        // start cannot slip in between the state change and its save.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // The stored operations are loaded before the revision comparison, so the check
                // runs against the persisted revision and not a stale in-memory one.
                RequireAvailable(); RequireSource(); LoadPhysicalOperations();
                // Optimistic concurrency: a caller that read revision 4 while another mutation
                // already moved it to 5 is refused and must re-read.
                if (request.ExpectedRevision != operatingRevision)
                    return OperationsRefused("physical_operations_revision_changed", actor);
                if (operatingStatus == "active") return OperationsRefused("native_physical_operations_already_active", actor);
                // The authorization delegate returns null to allow; any other string is passed
                // straight back as the refusal reason.
                if (authorization() is { } denied) return OperationsRefused(denied, actor);
                // Starting needs an active, non-ending control session with no safety operations,
                // no hold, and hardware that does not refuse manual control.
                if (!controlActive || controlEnding || controlSafetyOperations != 0 || controlHold != null ||
                    hardware.CaptureManualControlRefusal(lease) != null)
                    return OperationsRefused("native_physical_operations_control_required", actor);
                if (request.Profile is not ("Arcade" or "OperatingSession"))
                    return OperationsRefused("native_physical_operations_profile_invalid", actor);
                // A train with a pending command or uncertain motion blocks the start, even if its
                // last reading looked still.
                if (controls.Values.Any(row => row.Pending != null || row.MotionUncertain))
                    return OperationsRefused("native_physical_operations_stop_required", actor);
                // Each controlled train must read as at rest; a train whose position reads as
                // unknown gives `PositionUnknown` instead of the stop-required reason.
                foreach (var control in controls.Values)
                    if (OperationsMotionRefusal(control.Applied, control.Position) is { } motion)
                        return OperationsRefused(motion, actor);
                // If any engineer job is still unfinished, conductor state is captured and handed
                // to the new conductor. Otherwise all engineer and yardmaster jobs are dropped and
                // the new conductor starts empty.
                var preserveConductorJobs = physicalJobs.Values.Any(row => !JobTerminal(row.State.Stage));
                var conductorJobs = preserveConductorJobs ? physicalConductors.CaptureState() : [];
                if (!preserveConductorJobs) { physicalJobs.Clear(); physicalYardmasters.Clear(); }
                // Hostler assignments never carry into a new session; protection is then
                // re-applied to the unassigned hostlers.
                foreach (var hostler in physicalHostlers.Values) hostler.Actor = null;
                ReleaseYardmasterAssignments(); ApplyLiveHostlerProtection();
                operatingSessionId = Guid.NewGuid();
                operatingProfile = request.Profile;
                operatingStatus = "active";
                operatingCompletedTick = world.Capture().LastCompletedTick;
                // The conductor is rebuilt for the new session id, with a tick supplier that reads
                // the world on each call and with the freight moves as they stand now.
                physicalConductors = new NativePhysicalOperatingConductor(operatingSessionId.Value,
                    PhysicalConductorContext, () => world.Capture().LastCompletedTick, conductorJobs,
                    world.Capture().FreightState.Moves);
                // For the Arcade profile the fresh conductor is ended immediately after
                // construction.
                if (operatingProfile == "Arcade") physicalConductors.End();
                groundCoordinatorLeases.Clear();
                liveOperatingSessionId = operatingSessionId;
                liveOperatingProfile = request.Profile;
                liveOperatingStartedAt = Stamp(OwnerNow());
                livePhysicalSessionId = operatingSessionId;
                // If a session was already opened and not yet saved, the existing ids are kept
                // (`??=` only fills gaps). Otherwise a fresh set of ids is made and every
                // final-save field is cleared.
                if (physicalSessionOpened && liveSessionSave == null)
                {
                    liveCreationRequestId ??= Guid.NewGuid();
                    liveGameplaySessionId ??= Guid.NewGuid();
                    // The creation time prefers the control start, falling back to this operating
                    // start.
                    finalCreatedAt ??= controlStartedAt ?? liveOperatingStartedAt;
                }
                else
                {
                    liveCreationRequestId = Guid.NewGuid();
                    liveGameplaySessionId = Guid.NewGuid();
                    liveSessionSave = null;
                    finalCloudSaveId = null;
                    finalCompletedAt = null;
                    finalOpsSessionId = finalCreationRequestId = finalGameplaySessionId = null;
                    finalCreatedAt = liveOperatingStartedAt;
                }
                physicalSessionOpened = true;
                // Turnout grants are revoked, and the operator and authorization delegate are
                // stored for later checks. The revision bump invalidates any request that read the
                // old state.
                RevokeAllHostedTurnoutGrantsLocked();
                controlOperator = actor;
                controlAuthorization = authorization;
                operatingRevision++;
                operatingDirty = true;
                // Passenger reservations get `true` only for the OperatingSession profile.
                RefreshPassengerReservations(operatingProfile == "OperatingSession");
            }
            // Runs outside `gate` but still inside the semaphore.
            await SaveOperationsAsync(cancellation).ConfigureAwait(false);
            ReportFirstRun("first_session");
            return new PhysicalOperationsResult(true, OperationsSnapshot(actor), null);
        }
        catch (InvalidDataException error) { return OperationsRefused(error.Message, actor); }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Only validates under `gate` and takes no semaphore; the actual close goes through
    /// `StopControlAsync`, awaited after the lock is left.
    /// </summary>
    internal async Task<PhysicalOperationsResult> EndOperationsAsync(PhysicalOperationsRequest request, Guid? actor,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            LoadPhysicalOperations();
            // Ending an already saved, inactive session succeeds again with the current snapshot,
            // so a repeated end is harmless.
            if (liveSessionSave != null && operatingStatus != "active")
                return new PhysicalOperationsResult(true, OperationsSnapshot(actor), null);
            // An inactive session may still be ended only when control is ending, the session was
            // opened and nothing has been saved yet, which completes an end already under way.
            if (operatingStatus != "active" &&
                (!controlEnding || liveSessionSave != null || !physicalSessionOpened))
                return OperationsRefused("native_physical_operations_inactive", actor);
            // The revision is compared only while the session is active.
            if (operatingStatus == "active" && request.ExpectedRevision != operatingRevision)
                return OperationsRefused("physical_operations_revision_changed", actor);
        }
        // The close uses the physical-control end route and the stop request's result decides
        // success.
        var close = await StopControlAsync(new PhysicalControlRequest(request.Startup,
            null, null, null, true, false), "/api/v1/organization-files/physical-control/end", actor)
            .ConfigureAwait(false);
        return close.Success ? new PhysicalOperationsResult(true, OperationsSnapshot(actor), null) : OperationsRefused(close.ErrorMessage, actor);
    }

    /// <summary>
    /// Returns null on success or a refusal code. `stopTrain` is set to the job's train id whenever
    /// a job is detached, so the caller can stop that train.
    /// </summary>
    private string PhysicalEngineerCommand(SimulationOperationsCommand command, Guid actor, out Guid? stopTrain)
    {
        stopTrain = null;
        if (command.Action == "create")
        {
            // A job id must be unused across engineer, yardmaster and hostler jobs.
            if (physicalJobs.ContainsKey(command.JobId) || physicalYardmasters.ContainsKey(command.JobId) ||
                physicalHostlers.ContainsKey(command.JobId))
                return "simulation_operations_job_exists";
            // The limit of 128 counts every engineer job in the table, finished ones included.
            if (physicalJobs.Count >= 128) return "simulation_operations_capacity";
            // Creating needs a train this actor controls that is fully stopped; `TrainId` must be
            // present for create.
            if (!controls.TryGetValue(command.TrainId!.Value, out var selected) || selected.Actor != actor ||
                !PhysicalTrainStopped(selected))
                return "native_physical_operations_anchor_required";
            // A train may have only one unfinished owner across engineer jobs, hostlers and
            // schedule runs.
            if (physicalJobs.Values.Any(row => !JobTerminal(row.State.Stage) && row.State.Plan.TrainId == command.TrainId) ||
                PhysicalHostlerOwnsTrain(command.TrainId.Value) ||
                scheduleRuns.Values.Any(row => !row.Terminal && row.Plan.TrainId == command.TrainId))
                return "simulation_operations_train_owned";
            var authoredSchedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row =>
                row.Id == command.ScheduleId);
            if (authoredSchedule is { PathGraph: true })
                return "simulation_operations_itinerary_path_graph_unsupported";
            var world = this.world.Capture();
            var definition = world.Trains[selected.Definition.TrainId];
            // The plan is prepared from the train's current position and its block; `ScheduleId`
            // must be present for create.
            var prepared = NativePhysicalSchedulePlanner.Prepare(input.Definition, command.ScheduleId!.Value,
                selected.Definition, selected.Position, definition.Placement.CurrentBlockId);
            if (!prepared.Success) return prepared.Reason;
            // A new job starts at stage "ready" on leg 0, unassigned. It is stamped with the
            // current definition revision, which claim later compares.
            var job = new PhysicalEngineerJob(new NativePhysicalEngineerState(command.JobId, prepared.Plan!,
                command.Text, "ready", 0, 0, null, false, 0, [], [], selected.Position, null, null)
            { DefinitionRevision = Scope.DefinitionRevision });
            PhysicalJobEvent(job, "ready", actor, command.Text);
            physicalJobs.Add(command.JobId, job);
            RevokeCabOnJobChangeLocked();
            return null;
        }
        // Every other action needs an existing job, and `PhysicalJobActions` must offer the
        // action, so stage, assignment and hold rules there gate each branch below.
        if (!physicalJobs.TryGetValue(command.JobId, out var current)) return "simulation_operations_job_unknown";
        if (!PhysicalJobActions(current).Contains(command.Action)) return "simulation_operations_action_unavailable";
        if (current.Actor is { } assigned && assigned != actor) return "simulation_operations_assignment_changed";
        // The 504-event limit stops only claim, note and release; arrive, continue, cancel and
        // complete still add their event.
        if (current.State.Events.Length >= 504 &&
            command.Action is "claim" or "note" or "release")
            return "simulation_operations_capacity";
        switch (command.Action)
        {
            case "claim":
                // Claim re-checks the anchor, since the train may have moved or changed hands
                // since the job was created.
                if (!controls.TryGetValue(current.State.Plan.TrainId, out var train) || train.Actor != actor ||
                    !PhysicalTrainStopped(train))
                    return "native_physical_operations_anchor_required";
                // Claim is refused if the schedule source hash, the definition revision or the
                // train's consist differs from when the job was planned.
                if (current.State.Plan.SourceSha256 != input.Definition.AuthoredSchedules.SourceSha256 ||
                    current.State.DefinitionRevision != Scope.DefinitionRevision ||
                    current.State.Plan.ConsistId != train.Definition.ConsistId)
                    return "simulation_operations_source_changed";
                // The train must lie inside a span of the current leg. Its travel direction must
                // be consistent with the plan's forward flag and the span's along-edge flag. A train
                // placed in a block is judged where the planner planned it from: its block's node, where
                // the leg's first span begins.
                var head = NativePhysicalSchedulePlanner.PlanningHead(input.Definition, train.Position,
                    current.State.Plan.StartBlockId, out _, out var atNode) ?? train.Position;
                // Only the current leg's spans are searched.
                var spans = current.State.Plan.Legs[current.State.LegIndex].Spans;
                // Span bounds are order-free: a span from 500 to 200 accepts offsets 200 through
                // 500. The chained comparison reads `(head.ForwardAlongEdge == Plan.Forward) ==
                // AlongEdge`, so with a plan forward and a head facing backward, only spans with
                // `AlongEdge` false match.
                if (!(atNode && head.ForwardAlongEdge == current.State.Plan.Forward == spans[0].AlongEdge) &&
                    !spans.Any(span => span.EdgeId == head.EdgeId &&
                    head.OffsetMm >= Math.Min(span.FromMm, span.ToMm) &&
                    head.OffsetMm <= Math.Max(span.FromMm, span.ToMm) &&
                    head.ForwardAlongEdge == current.State.Plan.Forward == span.AlongEdge))
                    return "native_physical_operations_itinerary_changed";
                // The schedule is looked up again by id; if it is gone the source is treated as
                // changed.
                var schedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row =>
                    row.Id == current.State.Plan.ScheduleId) ?? null;
                if (schedule == null) return "simulation_operations_source_changed";
                string scheduleRefusal;
                // The schedule is re-derived with policy for this train, start block and current
                // world; a non-null refusal stops the claim.
                schedule = WithSchedulePolicy(schedule, train.Definition, current.State.Plan.StartBlockId,
                    world.Capture(), out scheduleRefusal);
                if (scheduleRefusal != null) return scheduleRefusal;
                // Each claim bumps the assignment generation, and the new run records that
                // generation.
                current.State = current.State with { AssignmentGeneration = current.State.AssignmentGeneration + 1,
                    LastOperatorId = actor, Reason = null };
                current.Actor = actor;
                // A run for a job that has already arrived starts as "completing"; otherwise it
                // waits for a route at the job's current leg.
                var run = new PhysicalAutomaticRun(Guid.NewGuid(), current.State.Plan, train, actor, 128)
                { Schedule = schedule, Index = current.State.LegIndex, EngineerJobId = current.State.JobId,
                    EngineerGeneration = current.State.AssignmentGeneration,
                    Arrival = current.State.Arrival,
                    Status = current.State.Stage == "arrived" ? "completing" : "waiting-route" };
                run.Braking = new NativePhysicalScheduleBraking(controlSpeeds, run.Leg, train.Definition.TrainId,
                    train.Position.LocomotiveId);
                current.Run = run;
                // Adding the run to `scheduleRuns` makes the train count as owned for later create
                // checks.
                scheduleRuns.Add(run.Id, run);
                PhysicalJobEvent(current, "claimed", actor);
                break;
            // The event is written before detaching. Release leaves the job unfinished, so it can
            // be claimed again.
            case "release":
                PhysicalJobEvent(current, "released", actor);
                RevokeFreightCoupling(current.State.Plan.TrainId);
                stopTrain = DetachPhysicalJob(current);
                break;
            case "arrive":
                // Arrive only records the acknowledgement; `PhysicalJobActions` then offers
                // complete or continue.
                current.State = current.State with { ArrivalAcknowledged = true };
                PhysicalJobEvent(current, "arrival-acknowledged", actor);
                break;
            case "continue":
                // Continue advances to the next leg and clears the per-leg state on the job.
                current.State = current.State with { Stage = "driving", LegIndex = current.State.LegIndex + 1,
                    ArrivalAcknowledged = false, RemainingDelayMs = 0, Arrival = null, Reason = null };
                // The same run is reused: its index follows the advanced leg, its per-leg fields
                // are cleared, and braking is rebuilt for the new leg.
                var continued = current.Run!;
                continued.Index = current.State.LegIndex;
                continued.Status = "waiting-route";
                continued.Detector = null;
                continued.ZeroReceipt = null;
                continued.ZeroAt = null;
                continued.Arrival = null;
                continued.Progress = null;
                continued.Braking = new NativePhysicalScheduleBraking(controlSpeeds,
                    continued.Leg, continued.Plan.TrainId, continued.Train.Position.LocomotiveId);
                PhysicalJobEvent(current, "continued", actor);
                break;
            // Both end the job for good, after which `PhysicalJobActions` offers nothing for it.
            case "cancel": case "complete":
                current.State = current.State with { Stage = command.Action is "complete" ? "completed" : "cancelled", Reason = null };
                PhysicalJobEvent(current, command.Action is "complete" ? "completed" : "cancelled", actor);
                RevokeFreightCoupling(current.State.Plan.TrainId);
                stopTrain = DetachPhysicalJob(current);
                break;
            case "note":
                // The notes count is bounded by `PhysicalJobActions`, which offers note only while
                // there are fewer than 8.
                current.State = current.State with { Notes = current.State.Notes.Add(command.Text!) };
                PhysicalJobEvent(current, "note", actor, command.Text);
                break;
        }
        // Only changes of ownership or ending revoke the cab; arrive, continue and note leave it.
        if (command.Action is "claim" or "release" or "complete" or "cancel") RevokeCabOnJobChangeLocked();
        return null;
    }

    /// <summary>
    /// Offers nothing while the session is inactive or the job has finished. Example: an assigned
    /// job that arrived and was acknowledged on leg index 2 of 3 legs satisfies 2+1==3, so it gets
    /// complete when no closeout is pending; on leg index 1 it gets continue instead, if no delay
    /// remains and there is no departure reason and no hold.
    /// </summary>
    private ImmutableArray<string> PhysicalJobActions(PhysicalEngineerJob job)
    {
        if (operatingStatus != "active" || JobTerminal(job.State.Stage)) return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        if (!physicalConductors.CloseoutPending(job.State.JobId)) actions.Add("cancel");
        if (job.State.Notes.Length < 8) actions.Add("note");
        // An unassigned job can be claimed only while there is no control hold.
        if (job.Actor is null) { if (controlHold == null) actions.Add("claim"); }
        else
        {
            actions.Add("release");
            if (job.State.Stage == "arrived")
                if (!job.State.ArrivalAcknowledged) actions.Add("arrive");
                else if (job.State.LegIndex + 1 == job.State.Plan.Legs.Length)
                { if (!physicalConductors.CloseoutPending(job.State.JobId)) actions.Add("complete"); }
                else if (job.State.RemainingDelayMs == 0 && physicalConductors.DepartureReason(job.State.JobId) == null && controlHold == null) actions.Add("continue");
        }
        return actions.ToImmutable();
    }

    /// <summary>
    /// The schedule name may resolve to null when the schedule is gone. The remaining distance is
    /// clamped at zero and is null without a run or progress. The reason shown prefers the
    /// conductor's departure reason, then the yardmaster's, then the job's own.
    /// </summary>
    private SimulationEngineerJobObservation PhysicalJobSnapshot(PhysicalEngineerJob job)
    {
        var state = job.State;
        return new(state.JobId, state.Plan.ScheduleId, state.Plan.TrainId,
            Name(input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row =>
                row.Id == state.Plan.ScheduleId)?.Name), state.Briefing, state.Stage, state.LegIndex,
            state.Plan.Legs.Length, job.Actor, state.AssignmentGeneration, job.Actor is null && !JobTerminal(state.Stage),
            state.ArrivalAcknowledged, state.RemainingDelayMs, job.Run?.Progress?.RemainingToStopMm is { } remaining ? Math.Max(0, remaining) : null,
            state.Notes, state.Events, PhysicalJobActions(job),
            physicalConductors.DepartureReason(state.JobId) ?? YardmasterDepartureReason(job) ?? state.Reason) { Stops = EngineerTripStops(job) };
    }

    /// <summary>
    /// Only "completed" and "cancelled" are final; every other stage counts as live.
    /// </summary>
    private static bool JobTerminal(string stage) => stage is "completed" or "cancelled";

    /// <summary>
    /// What a conductor job reads about the engineer job it rides with: the train, whether it
    /// stands under control, whether the engineer job has ended or is assigned, whether the
    /// layout source it was planned on is still current, whether the final arrival was
    /// acknowledged, the train's equipment as the world holds it now, its body and the cuts near
    /// it (live while the train stands under control), and the engineer job's events. Null for a
    /// job this owner does not hold.
    /// </summary>
    private NativePhysicalConductorContext? PhysicalConductorContext(Guid engineerJobId)
    {
        if (!physicalJobs.TryGetValue(engineerJobId, out var job)) return null;
        var state = job.State;
        var trainId = state.Plan.TrainId;
        var world = this.world.Capture();
        var equipment = NativePhysicalOperatingEquipment.Capture(input.Definition, world, trainId);
        // With no world entry for the train, the placement is null, so `AtOrigin` is false and
        // `CurrentBlockId` is empty.
        var placement = world.Trains.GetValueOrDefault(trainId)?.Placement;
        var controlled = controls.TryGetValue(trainId, out var control);
        // The train's body where it stands, and the cuts standing near it: a train held in a
        // block (on no edge) has no footprint.
        var body = this.world.CapturePassengerBodyContext(trainId,
            controlled && control.Position.EdgeId != Guid.Empty
                ? new PhysicalFreightPosition(control.Position.EdgeId, control.Position.OffsetMm, control.Position.ForwardAlongEdge)
                : null,
            PointPositions());
        // The final-arrival flag needs the acknowledgement on the last leg: with 3 legs,
        // `LegIndex` 2 qualifies. Equipment is passed as empty when the capture gave a reason or a
        // default array.
        return new NativePhysicalConductorContext(
            engineerJobId,
            trainId,
            controlled && PhysicalTrainStopped(control),
            JobTerminal(state.Stage),
            files.CaptureRuntimeSourceTenure(input) is not null,
            state.ArrivalAcknowledged && state.LegIndex >= state.Plan.Legs.Length - 1,
            equipment.Reason is null && !equipment.Equipment.IsDefault ? equipment.Equipment : [],
            job.Actor is not null)
        {
            EngineerStage = state.Stage,
            LegIndex = state.LegIndex,
            ArrivalAcknowledged = state.ArrivalAcknowledged,
            AtOrigin = placement is not null && placement.CurrentBlockId == state.Plan.StartBlockId,
            CurrentBlockId = placement?.CurrentBlockId ?? Guid.Empty,
            Plan = state.Plan,
            BlockName = BlockName,
            RemainingDelayMs = state.RemainingDelayMs,
            TrainFootprint = body.TrainFootprint,
            FreightCuts = body.Cuts,
            FreightCutEquipment = body.CutEquipment,
            PassengerLocationLive = controlled,
            EngineerEvents = state.Events,
        };
    }
    /// <summary>
    /// Stopped means no pending command, not stopping, motion not uncertain, and the applied step
    /// and position both reading at rest.
    /// </summary>
    private static bool PhysicalTrainStopped(PhysicalTrainControl train) => train.Pending == null && !train.Stopping &&
        !train.MotionUncertain && PhysicalMotionAtRest(train.Applied, train.Position);
    /// <summary>
    /// A null result means motion allows the operation; moving and unknown readings map to
    /// different refusal codes.
    /// </summary>
    internal static string OperationsMotionRefusal(int appliedStep, NativePhysicalPositionEstimate position) =>
        NativeObservedMotion.Read(appliedStep, position) switch
        {
            NativeObservedMotion.Reading.Moving => "native_physical_operations_stop_required",
            NativeObservedMotion.Reading.Unknown => PositionUnknown,
            _ => null
        };
    internal static bool PhysicalMotionAtRest(int appliedStep, NativePhysicalPositionEstimate position) =>
        NativeObservedMotion.AtRest(appliedStep, position);
    /// <summary>
    /// Replaces the train's position with the estimator's settled-stop form, using the train's own
    /// direction.
    /// </summary>
    private static void SettleStoppedEstimate(PhysicalTrainControl train) =>
        train.Position = NativePhysicalPositionEstimator.SettleStopped(train.Position, train.Forward);

    /// <summary>
    /// Events are numbered from 1 by the current count, so a job with 3 events gets event 4. Each
    /// event carries the session id, which must exist, and the last completed tick of the world for
    /// `pass`. When no actor is passed, the job's assigned actor is recorded.
    /// </summary>
    private void PhysicalJobEvent(PhysicalEngineerJob job, string kind, Guid? actor = null, string text = null, BlockOccupancyTick pass = null)
        => job.State = job.State with
        {
            Events = job.State.Events.Add(new(job.State.Events.Length + 1, operatingSessionId!.Value,
                CaptureWorld(pass).LastCompletedTick, kind, job.State.LegIndex,
                actor ?? job.Actor, job.State.AssignmentGeneration, text))
        };

    /// <summary>
    /// Marks any run cancelled and calls `Cancel` on its `Stop`, then clears the assignment; the
    /// run stays attached to the job. Returns the train id for the caller to stop.
    /// </summary>
    private Guid DetachPhysicalJob(PhysicalEngineerJob job)
    {
        if (job.Run is { } active) { active.Status = "cancelled"; active.Stop.Cancel(); }
        job.Actor = null;
        return job.State.Plan.TrainId;
    }

    /// <summary>
    /// Every refusal carries a fresh snapshot alongside the reason.
    /// </summary>
    private PhysicalOperationsResult OperationsRefused(string reason, Guid? actor = null)
        => new(false, OperationsSnapshot(actor), reason);

    /// <summary>
    /// A job counts as at origin while it is still ready on leg 0 with no movement or arrival
    /// events; a claimed job that never departed still qualifies.
    /// </summary>
    private static bool ConductorAtOrigin(PhysicalEngineerJob job)
        => job.State.Stage == "ready" && !job.State.ArrivalAcknowledged && job.State.LegIndex == 0 &&
           !job.State.Events.Any(row => row.Kind is "departed" or "arrived" or "arrival-acknowledged" or "continued");

    /// <summary>
    /// True if any conductor job holds passenger allocations, parked cuts or unsecured coaches.
    /// `Groups` is checked for default first because enumerating a default `ImmutableArray` throws.
    /// </summary>
    private static bool RequiresPassengerAllocationSchema(ImmutableArray<OrganizationConductorJobState> conductors)
        => conductors.Any(row => row.Passenger is { } passenger &&
            ((!passenger.Groups.IsDefault && passenger.Groups.Any(group => !group.Allocations.IsDefaultOrEmpty)) ||
            !passenger.ParkedCuts.IsDefaultOrEmpty || !passenger.UnsecuredCoachIds.IsDefaultOrEmpty));

    /// <summary>
    /// True if any conductor job's passenger state lists stations.
    /// </summary>
    private static bool RequiresStationPassengerSchema(ImmutableArray<OrganizationConductorJobState> conductors)
        => conductors.Any(row => row.Passenger is { Stations.IsDefaultOrEmpty: false });

    /// <summary>
    /// True if any conductor job has validated a ticket or holds non-empty ticket books.
    /// </summary>
    private static bool RequiresTicketSchema(ImmutableArray<OrganizationConductorJobState> conductors)
        => conductors.Any(row => row.Events.Any(entry => entry.Kind == "passenger-ticket-validated") ||
            row.Passenger is { TicketBooks.IsDefault: false, TicketBooks.IsEmpty: false });

    /// <summary>
    /// True if any conductor job carries passenger baggage.
    /// </summary>
    private static bool RequiresBaggageSchema(ImmutableArray<OrganizationConductorJobState> conductors)
        => conductors.Any(row => row.Passenger?.Baggage != null);

    /// <summary>
    /// True if any conductor job has station cargo, service equipment or a secured service cut.
    /// </summary>
    private static bool RequiresCargoSchema(ImmutableArray<OrganizationConductorJobState> conductors)
        => conductors.Any(row => row.StationCargo != null || row.ServiceEquipment != null ||
            row.Events.Any(entry => entry.Kind == "service-cut-secured"));
}
