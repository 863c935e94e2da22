/*
 * Runs the manual commands for claimed physical trains: drive and function commands, a stop for
 * one train, and stop-all or end for the whole session. Every method follows the same order:
 * checks and state changes happen under `gate`, the hardware call is awaited outside it, and the
 * outcome is settled back under `gate`. A drive or function command numbers itself with the
 * train's `Generation` and publishes `Pending` and `Stop` on the train, so a later command that
 * moves the generation makes this command's late result superseded. Stop-all and end also hold the
 * layout, save the final session through `worldObservation`, and bump the shared `revision`
 * counters.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Runs in three steps. Under the gate, admission checks run in a fixed order and the first
    /// refusal returns without touching hardware. A drive command is then evaluated and a movement
    /// admission is built, the train's generation is advanced, and a pending task and linked
    /// cancellation source are published. Outside the gate, one hardware call is chosen and
    /// awaited. Back under the gate, the result is applied only if no newer command has moved the
    /// generation since. The finally block removes this command's pending markers in every case.
    /// </summary>
    internal async Task<PhysicalControlResult> CommandControlAsync(
        PhysicalControlRequest request, string path, Guid actor, CancellationToken cancellation,
        Guid? scheduleRun, Func<string?>? commandProtection, bool cabOrigin,
        CabCompletedDispatch? completedDispatch, bool explicitDirection,
        NativeDelegatedCommandContext? origin, NativePhysicalCommandCapture? capture,
        RuntimeSourceAdmission? runtimeSource, SourceTenureProof? runtimeSourceProof,
        bool retainedCommand, Guid? brakingCaptureToken, bool board,
        bool couplingProof = false)
    {
        // A braking-capture drive first waits at its seam before taking the gate. It then checks
        // cancellation again, so a caller cancelled during that wait does not go on to be
        // admitted.
        if (brakingCaptureToken is not null)
        {
            await AwaitBrakingAdmissionSeamAsync(cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
        }
        // These locals are filled inside the gate and read after it. Every path out of the lock
        // block either returns or assigns `train`, `stop`, `done` and `version`, so the
        // try/finally below can rely on them.
        NativePhysicalControlEvaluation? evaluation = null;
        NativePhysicalManualSafetyDecision? safety = null;
        Func<string?>? speedProtection = null;
        NativePhysicalMovementAdmission? movementAdmission = null;
        bool expectedBrakingDrive = false;
        RuntimeSourceAdmission? stopObservationSource = null;
        PhysicalTrainControl train;
        CancellationTokenSource stop;
        TaskCompletionSource done;
        long version;
        // A delegated origin brings its own protection callback. It is composed with the caller's
        // `commandProtection` into one callback that returns a refusal text, or null when the
        // command may proceed.
        Func<string?>? delegatedAuthorization = origin is null ? null : origin.Protect;
        Func<string?>? manualAuthorization =
            HardwareCommandFence.ComposeNativeManualAuthorization(delegatedAuthorization, commandProtection);
        lock (gate)
        {
            RequireAvailable();
            RequireSource();
            if (!controlActive || controlEnding)
                return Refused(
                    "native_physical_control_inactive",
                    board);
            // A retained command, which is a retry of an earlier drive request, must pass the
            // composed manual authorization again before anything else is checked.
            if (retainedCommand)
            {
                var seam = manualAuthorization?.Invoke();
                if (seam is not null)
                    return Refused(
                        seam,
                        board);
            }
            // Commands from a delegated origin or a cab are checked against the composed manual
            // authorization. All other commands are checked against the session-wide
            // `controlAuthorization`.
            if (origin is not null || cabOrigin)
            {
                var origini = manualAuthorization?.Invoke();
                if (origini is not null)
                    return Refused(
                        origini,
                        board);
            }
            else
            {
                var authorization = controlAuthorization?.Invoke();
                if (authorization is not null)
                    return Refused(
                        authorization,
                        board);
            }
            // `request.TrainId` must hold a value. The train must be claimed in `controls` by the
            // same actor who sends the command, and a claim held by another actor is refused.
            if (!controls.TryGetValue(request.TrainId!.Value, out train) ||
                train.Actor != actor)
                return Refused(
                    "native_physical_control_claim_required",
                    board);
            // A function request that names a role is resolved as a macro entirely inside the
            // gate. It returns without a hardware dispatch and without advancing the generation.
            // `macro.Refusal` is passed back as the reason even when the macro is accepted.
            if (path == "/api/v1/organization-files/physical-control/function" &&
                request.FunctionRole is not null)
            {
                var macro = ThrottleMacroFunctionLocked(
                    train.Definition, request.FunctionRole, request.FunctionOn);
                if (!macro.Accepted)
                    return Refused(
                        macro.Refusal ?? MacroFunctionUnknown,
                        board);
                Receipt(
                    request, "function", actor, null, "accepted", macro.Refusal, null);
                return board ? new(true, ControlSnapshot(), macro.Refusal)
                    : new(true, null, macro.Refusal);
            }
            // Drivability is checked only for steps above 1. Steps 0 and 1 are stop requests here,
            // so they are not refused because of the train's definition.
            if (path == "/api/v1/organization-files/physical-control/drive" &&
                request.SpeedStep is > 1)
            {
                var ownedError = TrainDrivability.Refusal(train.Definition);
                if (ownedError is not null) return Refused(ownedError, board);
            }
            // A contested real address refuses drive and function commands only. Other paths
            // continue to the checks below.
            var contested = TrainHasContestLocked(train.Definition.TrainId);
            if (contested && path is "/api/v1/organization-files/physical-control/drive"
                or "/api/v1/organization-files/physical-control/function")
            {
                return Refused(
                    "physical_cab_real_address_contested",
                    board);
            }
            // A braking-capture token is valid only with a drive command.
            if (brakingCaptureToken is not null &&
                path != "/api/v1/organization-files/physical-control/drive")
                return Refused(
                    "braking_capture_command_unavailable",
                    board);
            // Each train takes one command at a time. A pending command, a stop in progress or any
            // outstanding hosted stop refuses the new command.
            if (train.Pending is not null || train.Stopping || train.HostedStops != 0)
                return Refused("native_manual_train_command_pending",
                    board);
            if (train.MotionUncertain)
                return Refused(
                    "native_physical_stop_confirmation_required",
                    board);
            if (controlHold is { } heldByOperator)
                return Refused(
                    heldByOperator,
                    board);
            // `CaptureManualControlRefusal` returns a refusal text from the hardware for this
            // lease, and a non-null text refuses the command.
            if (hardware.CaptureManualControlRefusal(lease) is { } shortFault)
                return Refused(
                    shortFault,
                    board);
            // While freight work holds the layout, the only command that passes is a drive whose
            // step is not above 1, such as 0, 1 or null. Any function command and any positive
            // drive is refused.
            if (freightWorkHold &&
                (path != "/api/v1/organization-files/physical-control/drive" ||
                 request.SpeedStep is > 1))
                return Refused(
                    "native_physical_freight_work_in_progress",
                    board);
            if (path == "/api/v1/organization-files/physical-control/drive")
            {
                // The drive branch checks identity, schedule, turnout and braking admission first.
                // It then settles calibration and intent state, evaluates the command against
                // safety, and records the requested step.
                var identityError = AdmitPhysicalJobDrive(
                    request, train, actor, scheduleRun);
                if (identityError is not null)
                    return Refused(
                        identityError,
                        board);
                // A drive sent for a schedule run must still belong to that run. The run must
                // exist, point at this same train object, not be cancelled, and be `moving` or
                // `arriving`. Otherwise the schedule's response is treated as superseded.
                if (scheduleRun is not null &&
                    (!scheduleRuns.TryGetValue(scheduleRun.Value, out var same) ||
                     same.Train != train ||
                     same.Stop.IsCancellationRequested ||
                     same.Status is not ("moving" or "arriving")))
                {
                    return Refused(
                        "native_physical_schedule_response_superseded",
                        board);
                }
                if (dispatchDirectPoint is not null && !input.Definition.IsHomeLayout)
                    return Refused(
                        "native_physical_turnout_command_pending",
                        board);
                // For a phone at step 0, the command counts as a direction change only when the
                // requested direction differs from the train's current one. For example, a train
                // with `Forward` true and a request with `Forward` false gives `explicitDirection`
                // true.
                if (origin is { PhoneOrigin: true } && request.SpeedStep == 0)
                    explicitDirection = request.Forward != train.Forward;
                if (brakingCaptureToken is not null)
                {
                    if (!AdmitExpectedBrakingServiceDrive(
                        train, request, actor, brakingCaptureToken.Value,
                        out var brakingAdmissionError))
                        return Refused(
                            brakingAdmissionError ?? "braking_capture_command_unavailable",
                            board);
                    expectedBrakingDrive = true;
                }
                // Any new drive ends sensor calibration that is in progress. Unfinished braking
                // capture is invalidated too, unless this drive is the braking service drive that
                // capture is waiting for.
                DrainSensorCalibrationAdmitted(
                    train, "sensor_calibration_command_changed");
                if (!expectedBrakingDrive)
                    InvalidateUnfinishedBraking(
                        train, "braking_capture_command_changed", true);
                // How the requested movement is read depends on the step. A positive step is
                // `Known`, or `Unchanged` when the command is retained. Steps 0 and 1 and a null
                // step are `Unavailable`.
                NativePhysicalMovementRead requestMovement =
                    request.SpeedStep > 1
                        ? retainedCommand ? NativePhysicalMovementRead.Unchanged
                            : NativePhysicalMovementRead.Known
                        : NativePhysicalMovementRead.Unavailable;
                long? intent = null;
                // A stop-range step retires the train's movement intent. A null step neither
                // retires it nor creates a new one.
                if (request.SpeedStep <= 1) RetireMovementIntent(train);
                if (request.SpeedStep > 1)
                {
                    // A positive drive must hold a current runtime source tenure. The call can
                    // replace `runtimeSource` and `runtimeSourceProof` through `ref`, and the
                    // values it leaves are the ones used for the rest of the command.
                    if (!TryAdmitCommandSource(ref runtimeSource,
                        ref runtimeSourceProof, out var sourceError) ||
                        runtimeSource is null)
                        return Refused(
                            sourceError ?? "native_physical_source_changed",
                            board);
                    train.ActorOrigin = couplingProof ? CouplingProofOrigin
                        : CommandOrigin(origin, cabOrigin, scheduleRun);
                    train.SourceTenure = runtimeSource.TenureId.ToString("D");
                    // A new intent identity and proof are made unless the command is retained, or
                    // is an exact retry of the retained plan. For example, with step 5 forward
                    // retained, a new step 5 forward request keeps `IntentId`, while step 6
                    // replaces it.
                    if (!retainedCommand &&
                        (train.IntentId == Guid.Empty ||
                         train.RetainedRequestPlan is not { } exactRetry ||
                         exactRetry.RequestedSpeedStep != request.SpeedStep ||
                         exactRetry.RequestedForward != request.Forward))
                    {
                        train.IntentProof.Retire();
                        train.IntentProof = new();
                        train.IntentId = Guid.NewGuid();
                    }
                    // Only fresh commands overwrite what is retained, so a retried command keeps
                    // the request, schedule run, protection and origin it started with.
                    if (!retainedCommand)
                    {
                        train.RetainedDriveRequest = request;
                        train.RetainedScheduleRun = scheduleRun;
                        train.RetainedCommandProtection = manualAuthorization;
                        train.RetainedOrigin = origin;
                    }
                    RetireStaleCommandAttempt(train);
                    // The intent is tagged with the generation this command will take when it is
                    // numbered further down, which is the current generation plus one.
                    intent = train.Generation + 1;
                    // `Applied` at or below 1 means the train is standing, so a positive request
                    // opens a new stall window.
                    if (train.Applied <= 1) StartStallWindow(train);
                }
                LatchCouplingClosingLocked(train);
                evaluation = EvaluateControl(
                    train, request.SpeedStep!.Value, request.Forward,
                    null, explicitDirection, requestMovement, intent, 0d, null);
                safety = evaluation.Safety;
                // When the dispatch plan leads to a dynamic calibration command whose fanout or
                // baseline identity differs from the one already completed, `CommandContinuity` is
                // advanced and the pending calibration is dropped.
                if (request.SpeedStep > 1 &&
                    evaluation.DispatchPlan is { CanDispatch: true } dispatchEpoch &&
                    train.CompletedCommand is { } staleCalibration)
                {
                    var candidate = NativeDynamicCalibrationCommand.FromPlan(
                        dispatchEpoch, train.CommandContinuity);
                    if (candidate is not null &&
                        (!staleCalibration.SameFanout(candidate) ||
                         !string.Equals(
                            staleCalibration.BaselineIdentity,
                            candidate.BaselineIdentity, StringComparison.Ordinal)))
                    {
                        train.CommandContinuity++;
                        InvalidatePendingCalibration(
                            train, "dynamic_calibration_command_changed");
                    }
                }
                BindDriveIntent(train, evaluation);
                train.LatestRequestMovement = evaluation.RequestMovement;
                train.LatestCandidateMovement = evaluation.CandidateMovement;
                // A positive request that is blocked while the train stands is refused here, with
                // status, reason and receipt recorded and the movement projection attached. It
                // neither reaches the hardware nor advances the generation. A train that is
                // already moving goes on to dispatch, where the safety decision settles what is
                // sent.
                if (request.SpeedStep > 1 && evaluation.BlocksPositive &&
                    train.Applied <= 1)
                {
                    var refusal = evaluation.MovementReason ?? evaluation.Reason ??
                        "native_physical_command_refused";
                    train.Requested = request.SpeedStep.Value;
                    train.Status = "refused";
                    train.Reason = refusal;
                    Receipt(
                        request, PhysicalControlProtocol.Action(path),
                        actor, null, "refused", refusal,
                        origin is { PhoneOrigin: true }
                            ? origin.DeviceId
                            : null);
                    return Refused(refusal, board) with
                    {
                        Movement = ProjectAttempt(
                            evaluation.RequestMovement,
                            evaluation.CandidateMovement, null)
                    };
                }
                speedProtection = TrackWorkSpeedAuthorization(
                    safety, train);
                // A drive with no schedule run and no engineer job is a manual takeover, so it
                // pauses the train's schedules.
                if (scheduleRun is null && request.EngineerJobId is null)
                    PausePhysicalSchedules(
                        train.Definition.TrainId,
                        "native_physical_schedule_manual_takeover", false);
                train.Requested = request.SpeedStep.Value;
            }
            else
            {
                // The non-drive branch refreshes inspection and hostler protection before asking
                // for this train's restriction. Either a restriction or a hostler hold refuses the
                // command.
                var identityError = AdmitPhysicalJobIdentity(
                    request, train, actor, scheduleRun);
                if (identityError is not null)
                    return Refused(
                        identityError,
                        board);
                ApplyLiveInspectionProtection();
                ApplyLiveHostlerProtection();
                var inspection = controlProtection!.ForTrain(
                    train.Definition, CurrentCarIds(train.Definition.TrainId, null),
                    ActiveHostler(train.Definition.TrainId)?.State.HostlerJobId);
                if (inspection.Item3 is { } restricted)
                    return Refused(
                        restricted,
                        board);
                if (PhysicalHostlerHold(train.Definition.TrainId) is { } handedOff)
                    return Refused(
                        handedOff,
                        board);
                DrainSensorCalibrationAdmitted(
                    train, "sensor_calibration_command_changed");
                InvalidateUnfinishedBraking(
                    train, "braking_capture_command_changed", true);
                RetireStaleCommandAttempt(train);
            }
            // A function command must hold a current source tenure. A positive drive was already
            // admitted above, and a stop-range drive needs none.
            if (path == "/api/v1/organization-files/physical-control/function" &&
                !TryAdmitCommandSource(
                    ref runtimeSource, ref runtimeSourceProof, out var functionSourceError))
                return Refused(
                    functionSourceError ?? "native_physical_source_changed",
                    board);
            // A stop-range drive captures the source tenure for stop observation. The test hook
            // runs just before that capture.
            if (path == "/api/v1/organization-files/physical-control/drive" &&
                request.SpeedStep is >= 0 and <= 1)
            {
                BeforeStopObservationSourceCaptureForTests?.Invoke();
                stopObservationSource = files
                    .CaptureRuntimeSourceTenureForStopObservation(input);
            }
            // The generation is advanced here and copied to `version`, which later tells whether a
            // newer command has arrived. A braking-capture drive binds this generation as the one
            // whose outcome it expects.
            version = ++train.Generation;
            if (expectedBrakingDrive)
                brakingCapture!.BindExpectedGeneration(version);
            // A movement admission is built only when every proof and plan is present. If any part
            // is missing it stays null, so the exact-plan test below fails and a positive request
            // ends in a safety stop instead of a dispatch.
            if (path == "/api/v1/organization-files/physical-control/drive" &&
                request.SpeedStep > 1 && evaluation is not null &&
                evaluation.DispatchPlan is { CanDispatch: true } dispatchPlan &&
                runtimeSource is not null && runtimeSourceProof is not null &&
                controlSpeeds is not null && controlProfileProof is not null &&
                evaluation.RequestPlan is not null &&
                evaluation.WorldProof is not null)
            {
                movementAdmission = new NativePhysicalMovementAdmission(
                    trainMovementRules, evaluation.RequestPlan,
                    evaluation.CandidatePlan, evaluation.RequestWorlds,
                    evaluation.CandidateWorlds, runtimeSource,
                    runtimeSourceProof, train.IntentProof, train.CommandProof,
                    evaluation.WorldProof, train.AnchorProof,
                    controlProfileProof, controlSpeeds,
                    controlProfileGeneration, version,
                    train.Definition.TrainId, train.IntentId,
                    train.MotionContext, train.MotionProof)
                {
                    SpeedLimits = trainSpeedLimitRules,
                    CivilSpeed = evaluation.CivilAdmission,
                    TurnoutSpeed = evaluation.TurnoutAdmission,
                    OperatingClock = world.CaptureEpisodeClock(),
                    Restricted = evaluation.Safety.Restricted,
                    RestrictedStoppingDistanceMm =
                        evaluation.Safety.ProjectedStoppingMm.GetValueOrDefault(double.PositiveInfinity)
                };
                train.LiveAdmission = movementAdmission;
            }
            // The linked source lets both the caller and later train stop handling cancel this
            // dispatch. `RunContinuationsAsynchronously` keeps waiters on `done` from running
            // inline on the thread that completes it in the finally block.
            stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            train.Stop = stop;
            train.Pending = done.Task;
            // A stop-range drive is also published as the train's pending stop, carrying its
            // generation, completion, cancellation and captured source.
            if (path == "/api/v1/organization-files/physical-control/drive" &&
                request.SpeedStep is >= 0 and <= 1)
                train.PendingStopCommand = new(
                    version, done.Task, stop, stopObservationSource,
                    stopObservationSource?.Proof);
        }

        try
        {
            // The braking seam and the test hold run before any hardware call, outside the gate.
            if (expectedBrakingDrive)
                await AwaitBrakingDispatchSeamAsync(cancellation).ConfigureAwait(false);
            await ControlDispatchHeldForTestsAsync(cancellation)
                .ConfigureAwait(false);
            ConsistFunctionPlan? plan = null;
            string? routingTarget = null;
            // A null `safety` marks the non-drive path. The function plan and routing target are
            // computed only to be reported in `capture`, and a routing table that raises
            // `InvalidDataException` leaves the target null.
            if (safety is null && request.Function is { } function)
            {
                plan = SoftwareConsistFunctionPlanner.Plan(
                    train.Definition, function, request.FunctionOn);
                try
                {
                    routingTarget = ConsistFunctionRouter.GetTarget(
                        train.Definition.FunctionRouting, function).ToString();
                }
                catch (InvalidDataException)
                {
                    routingTarget = null;
                }
            }
            // A stop packet is sent when safety allows step 0 and either a positive step was asked
            // for, or a direction change was asked for while safety gives a reason. For example, a
            // request for step 8 with `AllowedStep` 0 sends a stop packet.
            var stopPacket = safety is not null && safety.AllowedStep == 0 &&
                (request.SpeedStep is not null and > 1 ||
                 explicitDirection && safety.Reason is not null);
            // The authorization used at dispatch stacks three checks: the movement admission's own
            // protection, the track-work speed protection, and the earlier manual authorization.
            manualAuthorization = HardwareCommandFence.ComposeNativeManualAuthorization(
                movementAdmission is null ? null : movementAdmission.Protect,
                HardwareCommandFence.ComposeNativeManualAuthorization(
                    speedProtection, manualAuthorization));
            var dispatchPlan = evaluation?.DispatchPlan;
            // The plan counts as exact only when the admission was built from this evaluation,
            // this source and tenure, this generation and this train. Only an exact plan may be
            // sent as a plan-based speed.
            var exactPlan = evaluation is not null && movementAdmission is not null &&
                dispatchPlan is { CanDispatch: true } &&
                movementAdmission.RequestPlan == evaluation.RequestPlan &&
                movementAdmission.CandidatePlan == evaluation.CandidatePlan &&
                movementAdmission.RequestWorlds == evaluation.RequestWorlds &&
                movementAdmission.CandidateWorlds == evaluation.CandidateWorlds &&
                movementAdmission.World == evaluation.WorldProof &&
                movementAdmission.Source == runtimeSource &&
                movementAdmission.SourceTenure == runtimeSourceProof &&
                movementAdmission.ControlGeneration == version &&
                movementAdmission.TrainId == train.Definition.TrainId;
            // A positive request without an exact plan is turned into a safety stop rather than
            // sent.
            var refuseExactPlan = safety is not null && request.SpeedStep > 1 && !exactPlan;
            var safetyStop = safety is not null && (stopPacket || refuseExactPlan);
            var stopKind = NativeSafetyStopKind.Emergency;
            if (safetyStop)
            {
                // A stop packet uses the safety reason. A missing exact plan takes the first
                // reason found in the movement reason, the plan reason, or the safety reason when
                // safety allows at most step 1, and otherwise a fallback.
                var notice = stopPacket ? safety!.Reason ?? "native_physical_manual_safety_stop"
                    : evaluation?.MovementReason
                        ?? dispatchPlan?.Reason
                        ?? (safety!.AllowedStep <= 1 ? safety.Reason : null)
                        ?? "native_physical_movement_authority_required";
                // Classifying the stop as service or emergency and publishing the notice both
                // happen under the gate, before the hardware call is made.
                lock (gate)
                {
                    var classification =
                        ClassifySafetyStopLocked(
                            train, notice, "command-boundary",
                            false,
                            safety!.AllowedStep,
                            evaluation?.CurrentBlockId, null);
                    stopKind = classification.Kind;
                    train.SafetyStopKind = stopKind;
                    PublishSafetyStopNoticeLocked(
                        train, classification, notice,
                        evaluation?.CurrentBlockId, null);
                }
            }
            // The call is chosen as follows. Without safety, it is the manual function call. For a
            // safety stop, it is a service stop that cannot be cancelled or an emergency stop. For
            // an exact plan, it is a plan-based speed. When safety allows step 0 or 1, it is a
            // step-based speed. Any other case throws, and the finally block still clears the
            // pending state.
            var result = safety is null
                ? await hardware.SetManualFunctionAsync(lease,
                    train.Definition, request.Function!.Value,
                    request.FunctionOn, stop.Token, manualAuthorization,
                    runtimeSource, runtimeSourceProof)
                    .ConfigureAwait(false)
                : safetyStop
                    ? stopKind == NativeSafetyStopKind.Service
                        ? await hardware.ServiceStopManualTrainAsync(lease,
                            train.Definition, train.Forward, CancellationToken.None)
                            .ConfigureAwait(false)
                        : await hardware.StopManualTrainAsync(
                            lease, train.Definition, false)
                            .ConfigureAwait(false)
                    : (exactPlan && dispatchPlan is not null
                        ? await hardware.SetManualSpeedAsync(lease,
                            dispatchPlan, stop.Token, manualAuthorization,
                            runtimeSource, runtimeSourceProof)
                            .ConfigureAwait(false)
                        : safety.AllowedStep <= 1 ? await hardware.SetManualSpeedAsync(
                            lease, train.Definition, safety.AllowedStep,
                            safety.AllowedForward, controlSpeeds!, stop.Token,
                            manualAuthorization, runtimeSource, runtimeSourceProof)
                            .ConfigureAwait(false)
                            : throw Invalid("native_physical_movement_authority_required"));
            lock (gate)
            {
                // The completion seam's disposable, when there is one, lives until this lock block
                // exits.
                using var completionComposition =
                    ControlCompletionSeam?.Invoke(scheduleRun);

                // Stops the hardware reports are applied before the superseded check, so they
                // count even for a command that was overtaken.
                ApplyControlStops(result, train);
                // The capture is filled even for a superseded command. `Superseded` records
                // whether the generation moved while the hardware call was in flight.
                if (capture is not null)
                {
                    capture.Manual = result;
                    capture.FunctionPlan = plan;
                    capture.RoutingTarget = routingTarget;
                    capture.Superseded = version != train.Generation;
                    capture.Uncertain = result.EffectUncertain;
                    capture.RequestMovement = evaluation?.RequestMovement;
                    capture.CandidateMovement = evaluation?.CandidateMovement;
                    capture.Movement = ProjectAttempt(
                        evaluation?.RequestMovement,
                        evaluation?.CandidateMovement, movementAdmission);
                }
                // A newer command moved the generation, so this result must not change the train's
                // speed or direction. Calibration and braking waiting on it are dropped. A
                // function that may have changed has its confirmed bit cleared, for example F3
                // with bit 8, because its state is no longer known.
                if (version != train.Generation)
                {
                    if (safety is not null)
                        InvalidatePendingCalibration(
                            train, "dynamic_calibration_superseded");
                    InvalidateUnfinishedBraking(
                        train, "physical_control_response_superseded", true);
                    if (safety is null && request.Function is { } supersededF &&
                        supersededF is >= 0 and <= 28 &&
                        (result.Accepted || result.EffectUncertain))
                    {
                        var bit = 1u << supersededF;
                        train.ConfirmedKnown &= ~bit;
                        train.ConfirmedFunctions &= ~bit;
                    }
                    var reason = evaluation is { BlocksPositive: true }
                        ? evaluation.MovementReason ?? evaluation.Reason ?? "physical_control_response_superseded"
                        : "physical_control_response_superseded";
                    return Refused(reason, board) with
                    {
                        Movement = ProjectAttempt(
                            evaluation?.RequestMovement,
                            evaluation?.CandidateMovement,
                            movementAdmission)
                    };
                }
                var reason2 = result.Reason ?? safety?.Reason;
                // Status starts as `uncertain`, `accepted` or `refused` from the hardware result.
                // An accepted result that was not applied as asked is reported as `refused`.
                var status = result.EffectUncertain ? "uncertain"
                    : result.Accepted ? "accepted" : "refused";
                // `stopped` also covers a safety limit of step 1. `applied` is false for any stop
                // packet or missing exact plan, even when the hardware accepted the stop.
                var stopped = stopPacket || refuseExactPlan ||
                    safety is not null && safety.AllowedStep == 1;
                var applied = result.Accepted && !result.EffectUncertain &&
                    !stopPacket && !refuseExactPlan;
                if (!applied && status == "accepted") status = "refused";
                // A service stop that the hardware accepted but reported with stops attached is
                // recorded as an emergency stop.
                if (safetyStop && result.Accepted && !result.EffectUncertain &&
                    stopKind == NativeSafetyStopKind.Service &&
                    !result.Stops.IsDefaultOrEmpty)
                {
                    stopKind = NativeSafetyStopKind.Emergency;
                    train.SafetyStopKind = stopKind;
                }
                // On a certain acceptance, `Applied` becomes 0 after a service safety stop, 1
                // after any other stop, or else the allowed step. For example, `AllowedStep` 1
                // counts as stopped and gives `Applied` 1. Direction is taken from safety only
                // when the train was not stopped.
                if (result.Accepted && !result.EffectUncertain && safety is not null)
                {
                    var safetyGap = safetyStop &&
                        stopKind == NativeSafetyStopKind.Service;
                    var firstMotion = train.Applied <= 1;
                    train.Applied = stopped ? safetyGap ? 0 : 1
                        : safety.AllowedStep;
                    // Moving from at most step 1 to above it marks a start from stand.
                    if (firstMotion && train.Applied > 1) StartedFromStandLocked(train);
                    if (stopped && !safetyGap) SettleStoppedEstimate(train);
                    train.SpeedKnown = true;
                    if (!stopped)
                    {
                        train.Forward = safety.AllowedForward;
                        train.DirectionKnown = true;
                    }
                    // A cab dispatch is told the step and direction actually applied.
                    if (completedDispatch is not null)
                    {
                        completedDispatch.AppliedStep = train.Applied;
                        completedDispatch.Forward = train.Forward;
                        completedDispatch.Captured = true;
                    }
                    // A stop ends dynamic calibration. A running command instead feeds the
                    // accepted dynamic, sensor and braking calibration records.
                    if (stopped) InvalidateDynamicCalibration(train, "dynamic_calibration_stop");
                    else
                    {
                        if (evaluation?.DispatchPlan is { CanDispatch: true } calibrationPlan)
                            AcceptDynamicCalibrationCommand(train, calibrationPlan);
                        CaptureSensorCalibrationCommand(train, result);
                        CaptureBrakingRunningReceipt(train, result);
                    }
                }
                else if (safety is not null)
                    InvalidatePendingCalibration(
                        train, result.EffectUncertain
                            ? "dynamic_calibration_uncertain"
                            : "dynamic_calibration_command_refused");
                // The expected braking drive is settled with this result and generation whether or
                // not the command was applied.
                if (expectedBrakingDrive)
                    CompleteExpectedBrakingServiceDrive(
                        train, result, version, brakingCaptureToken,
                        stopped, applied);
                // Function numbers 0 to 28 map to bits of `ConfirmedKnown` and
                // `ConfirmedFunctions`. An uncertain result forgets the bit. An accepted result
                // confirms it and logs an edge when the state was unknown before or has changed.
                if (safety is null && request.Function is { } requestedFunction &&
                    requestedFunction is >= 0 and <= 28)
                {
                    var bit = 1u << requestedFunction;
                    if (result.EffectUncertain)
                    {
                        train.ConfirmedKnown &= ~bit;
                        train.ConfirmedFunctions &= ~bit;
                    }
                    else if (result.Accepted)
                    {
                        var previous = (train.ConfirmedKnown & bit) == 0
                            ? (bool?)null : (train.ConfirmedFunctions & bit) != 0;
                        train.ConfirmedKnown |= bit;
                        if (request.FunctionOn) train.ConfirmedFunctions |= bit;
                        else train.ConfirmedFunctions &= ~bit;
                        if (previous != request.FunctionOn)
                            (train.FunctionEdges ??=
                                new HostedCabFunctionEdgeLog(functionEdgeSource))
                                    .Record(requestedFunction, request.FunctionOn);
                    }
                }
                if (!result.Accepted) train.Reason = reason2;
                // An uncertain effect that no stop resolved leaves the train's motion uncertain.
                // Further commands are then refused until a stop is confirmed.
                if (result.EffectUncertain && !ControlStopped(result, train))
                    train.MotionUncertain = true;
                train.Status = status;
                train.Reason = reason2;
                // A confirmed running command with no safety stop clears an earlier safety-stop
                // notice.
                if (!safetyStop && result.Accepted && !result.EffectUncertain && !stopped)
                    ClearSafetyStopNoticeLocked(train);
                Receipt(
                    request, PhysicalControlProtocol.Action(path),
                    actor, safety is null ? null : train.Applied, status, reason2,
                    origin is { PhoneOrigin: true } ? origin.DeviceId : null);
                CapturePhysicalJobWrite(train);
                // Success means the command was applied. The snapshot is included only for board
                // callers, and the receipt is read from `controlReceipt`, which was just written
                // by `Receipt`.
                return new(
                    applied,
                    board ? ControlSnapshot() : null,
                    applied ? null : reason2 ?? "native_physical_command_refused")
                    {Movement = ProjectAttempt(
                        evaluation?.RequestMovement,
                        evaluation?.CandidateMovement,
                        movementAdmission),Receipt = controlReceipt};
            }
        }
        finally
        {
            // Pending markers are cleared only when they still refer to this command's task.
            // Cancellation is disposed, and `done` is completed last so waiters observe the
            // cleared state.
            lock (gate)
            {
                if (ReferenceEquals(train.PendingStopCommand?.Completion, done.Task))
                    train.PendingStopCommand = null;
                if (ReferenceEquals(train.Pending, done.Task))
                {
                    train.Pending = null;
                    train.Stop = null;
                }
            }
            stop.Dispose();
            done.TrySetResult();
        }
    }

    /// <summary>
    /// Stop-all and end go to the session-wide stop. Every other stop path stops one captured train
    /// with no expected control object.
    /// </summary>
    internal Task<PhysicalControlResult> StopControlAsync(
        PhysicalControlRequest request, string path,
        Guid? requestingActor = null,
        string? scheduleStopReason = null,
        bool explicitHumanStop = false) => path is PhysicalControlProtocol.StopAllPath or PhysicalControlProtocol.EndPath
            ? StopAllControlAsync(request, path, requestingActor, explicitHumanStop)
            : StopCapturedTrainAsync(
                request, path,
                requestingActor, scheduleStopReason, explicitHumanStop, null);

    /// <summary>
    /// Stops every claimed train under one layout hold. Stop-all holds output until a train is
    /// claimed again. End closes the session: the trains' stop outcomes make the end report,
    /// control is released, and the session's final state is saved (an end whose save failed is
    /// repeated by asking again, which only saves).
    /// </summary>
    private async Task<PhysicalControlResult> StopAllControlAsync(
        PhysicalControlRequest request, string path, Guid? requestingActor, bool explicitHumanStop)
    {
        // End holds the layout with its own reason, while stop-all uses the operator-stopped hold.
        var end = path == PhysicalControlProtocol.EndPath;
        var hold = end ? "native_physical_control_ended" : OperatorStopped;
        PhysicalTrainControl[] selected;
        bool stopping;
        lock (gate)
        {
            RequireAvailable();
            RequireSource();
            // Hardware stopping happens only while control is active. An end requested after
            // control became inactive is still accepted when an uncommitted final state remains,
            // and in that case it only saves.
            stopping = controlActive;
            if (!stopping && !(end && UncommittedPhysicalFinal()))
                return ControlRefused("native_physical_control_inactive");
            selected = [.. controls.Values];
            if (stopping)
            {
                // `controlSafetyOperations` counts safety operations in flight, and it is
                // decremented once the hardware outcome is settled.
                controlSafetyOperations++;
                EnterLayoutHoldLocked(hold, end ? LayoutHoldKind.End : LayoutHoldKind.Operator, selected, end ? "end" : "stop");
                controlRevision++;
                revision++;
            }
        }
        var actor = requestingActor ?? controlOperator;
        if (stopping)
        {
            NativeManualControlResult result;
            NativeSignalOutputSnapshot? danger = null;
            try
            {
                // The layout hold completes before all trains are stopped. The dispatch hold runs
                // after, and returns a signal snapshot that is used in the end report.
                await CompleteLayoutHoldAsync(hold).ConfigureAwait(false);
                result = await hardware.StopAllManualTrainsAsync(lease, explicitHumanStop).ConfigureAwait(false);
                danger = await HoldDispatchAsync(hold, end).ConfigureAwait(false);
            }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
            {
                result = NativeManualControlResult.Refuse(error.Message);
            }
            lock (gate)
            {
                controlSafetyOperations--;
                ApplyControlStops(result, null);
                bool confirmed = result.Accepted && !result.EffectUncertain;
                if (!end)
                {
                    // `Stopping` is cleared on every selected train only when the stop-all was
                    // confirmed, and on none otherwise.
                    foreach (var train in selected.Where(_ => confirmed)) train.Stopping = false;
                    Receipt(request, PhysicalControlProtocol.Action(path), actor, null,
                        confirmed ? "accepted" : result.EffectUncertain ? "uncertain" : "refused",
                        confirmed ? null : result.Reason ?? "native_physical_stop_unconfirmed");
                    revision++;
                    return confirmed
                        ? new PhysicalControlResult(true, ControlSnapshot(), null)
                        : ControlRefused(result.Reason ?? "native_physical_stop_unconfirmed");
                }
                // End composes its outcome from the stop-all result alone, with no per-unit stops
                // or prior refusals, and applies it to each selected train.
                var outcome = ComposeEndOutcome(selected, result, ImmutableArray<NativeEndStopUnit>.Empty,
                    new HashSet<Guid>(), new Dictionary<Guid, string>(), new HashSet<PhysicalTrainControl>(), danger);
                foreach (var train in selected) ApplyEndOutcome(train, outcome);
                endReport = outcome.Report;
                // An operating session ends with control: its jobs are interrupted and its crews released.
                EndPhysicalOperations();
                controlActive = false;
                revision++;
            }
        }
        (OrganizationFinalSession Session, OrganizationCloudSaveRequest CloudSave) final;
        // The final session is captured under the gate. Saving then waits on `worldObservation`,
        // so only one save of the observed world runs at a time.
        lock (gate) final = CapturePhysicalFinalSession();
        await worldObservation.WaitAsync().ConfigureAwait(false);
        try
        {
            // The ended operating session is saved with the session's final state.
            long operations;
            lock (gate)
            {
                // `operatingRevision` is read before the save. If it advances during the save, the
                // saved revision stays below it and `operatingDirty` stays true. For example, 7 is
                // saved while the live value has become 8.
                operations = operatingRevision;
                if (operatingSessionId is not null)
                    world.RecordPhysicalOperations(PhysicalOperationsState(), LivePassengerConductorsForRecord(),
                        ConsumedLegacyHostlerStates());
            }
            await SaveObservedWorldAsync(final.Session, cloudSave: final.CloudSave).ConfigureAwait(false);
            lock (gate)
            {
                savedOperatingRevision = Math.Max(savedOperatingRevision, operations);
                operatingDirty = savedOperatingRevision < operatingRevision;
            }
        }
        catch (InvalidDataException error)
        {
            // A failed save refuses the end without clearing `controlEnding`. Asking again takes
            // the save-only route.
            return ControlRefused(error.Message);
        }
        finally
        {
            worldObservation.Release();
        }
        lock (gate)
        {
            // Once the save succeeds, the control composition is reset. The receipt notes an end
            // that left items not released.
            controlEnding = false;
            ResetControlComposition();
            Receipt(request, PhysicalControlProtocol.Action(path), actor, null, "accepted",
                endReport is { NotReleased.IsEmpty: false } ? "end_completed_with_items_not_released" : null);
            revision++;
            return new PhysicalControlResult(true, ControlSnapshot(), null);
        }
    }

    /// <summary>
    /// Stops one claimed train. An expected control object must still be the one registered for
    /// the train (a train released and claimed again is another object); the requester is only
    /// recorded on the receipt. Under the gate the train's
    /// schedules pause with the given reason, its freight coupling is revoked and the local stop
    /// is recorded; the hardware stop is awaited outside the gate, and its outcome settles every
    /// train it stopped. Success means the stop was accepted with a certain effect.
    /// </summary>
    private async Task<PhysicalControlResult> StopCapturedTrainAsync(
        PhysicalControlRequest request, string path, Guid? requestingActor,
        string? scheduleStopReason, bool explicitHumanStop, PhysicalTrainControl? expectedTrain)
    {
        // `version` records the generation after the local stop, so a later command can be told
        // apart when the hardware result returns.
        PhysicalTrainControl? train;
        long version;
        lock (gate)
        {
            RequireAvailable();
            RequireSource();
            if (!controlActive)
                return ControlRefused("native_physical_control_inactive");
            // A stop is never refused for who asks: any holder of control may stop a train.
            if (request.TrainId is not { } trainId || !controls.TryGetValue(trainId, out train) ||
                expectedTrain is not null && !ReferenceEquals(expectedTrain, train))
                return ControlRefused("native_physical_control_claim_required");
            // Under the gate, freight coupling is revoked, schedules are paused with the given
            // reason, and the local stop is recorded before the hardware is called.
            RevokeFreightCoupling(trainId);
            PausePhysicalSchedules(trainId, scheduleStopReason ?? OperatorStopped, false);
            StopTrainLocked(train, "stop", true, false);
            version = train.Generation;
            controlSafetyOperations++;
            controlRevision++;
            revision++;
        }
        NativeManualControlResult result;
        try
        {
            // The explicit-human-stop flag is passed on to the hardware stop. Data and state
            // failures become a refused result.
            result = await hardware.StopManualTrainAsync(lease, train.Definition, explicitHumanStop)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            result = NativeManualControlResult.Refuse(error.Message);
        }
        catch (InvalidOperationException error)
        {
            result = NativeManualControlResult.Refuse(error.Message);
        }
        lock (gate)
        {
            controlSafetyOperations--;
            ApplyControlStops(result, train);
            // A newer command owns the train once its generation moved on; its stop flag is left
            // to that command.
            bool confirmed = result.Accepted && !result.EffectUncertain;
            if (confirmed && version == train.Generation)
                train.Stopping = false;
            // The receipt names the requester, or the train's own actor when no requester was
            // given. The applied step is included only on a confirmed stop.
            Receipt(request, PhysicalControlProtocol.Action(path), requestingActor ?? train.Actor, confirmed ? train.Applied : null,
                confirmed ? "accepted" : result.EffectUncertain ? "uncertain" : "refused",
                confirmed ? null : result.Reason ?? "native_physical_stop_unconfirmed");
            controlRevision++;
            revision++;
            return confirmed
                ? new PhysicalControlResult(true, ControlSnapshot(), null)
                : ControlRefused(result.Reason ?? "native_physical_stop_unconfirmed");
        }
    }
}
