/*
 * Runs a physical control session: it opens session identities, records control receipts, applies
 * hardware stop results to each train's control record, and feeds detector passes to dynamic
 * calibration. It also stops the whole layout under a service hold, composes the control
 * components on first use and evaluates the manual safety decision for a requested speed step.
 * Shared per-train records in `controls` and flags such as `controlActive`, `controlEnding`,
 * `controlHold` and `controlRevision` are read and changed under `gate`. `InitializeControl` must
 * succeed before `EvaluateControl`, because the evaluation dereferences `controlProtection` and
 * `controlSafety` with `!`.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Does nothing while control is active, so identities stay stable across repeated opens.
    /// Otherwise it mints fresh identities when a live session save is present or no session has
    /// been opened yet. If a session was opened before and no save is held, the existing identities
    /// and stamps are kept.
    /// </summary>
    private void OpenPhysicalSession()
    {
        // The independent native oracle activates controls at first power, not
        // composition/session creation. Activation therefore leaves this opaque
        // restored boundary absent: one first-time preview has no continuity to
        // declare. Once a live boundary exists — including same-lifetime
        // supervision stopped before power — preserve identities and continue it.
        if (controlActive)
        {
            return;
        }

        // Every operating, final and save field is cleared with the new ids, so nothing from a
        // prior or restored session leaks into the new one.
        if (liveSessionSave is not null || !physicalSessionOpened)
        {
            livePhysicalSessionId = Guid.NewGuid();
            liveCreationRequestId = Guid.NewGuid();
            liveGameplaySessionId = Guid.NewGuid();
            liveOperatingSessionId = null;
            liveOperatingProfile = null;
            liveOperatingStartedAt = null;
            liveSessionSave = null;
            finalCloudSaveId = null;
            finalCompletedAt = null;
            finalOpsSessionId = null;
            finalCreationRequestId = null;
            finalGameplaySessionId = null;
            // One stamp feeds both the final creation time and the control start time, so the two
            // always match for a fresh session.
            finalCreatedAt = Stamp(OwnerNow());
            controlStartedAt = finalCreatedAt;
        }

        // This runs on every non-active open, including the continued case, after the identity
        // decision.
        physicalSessionOpened = true;
        // Native semantics: the native lifecycle moves from reconciled to started
        // at the session-open boundary.
        ReportFirstRun("first_session");
    }

    /// <summary>
    /// The refusal carries the current control snapshot, so a caller sees state and error together.
    /// </summary>
    private PhysicalControlResult ControlRefused(string error)
    {
        return new PhysicalControlResult(false, ControlSnapshot(), error);
    }

    /// <summary>
    /// Blank or null names become "Track", and longer names keep their first 240 characters. For
    /// example, a 300-character name returns characters 0 to 239.
    /// </summary>
    private static string Name(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Track" :
            value.Length <= 240 ? value : value[..240];
    }

    /// <summary>
    /// Takes the first consist bound to the id that has no control problems. If the only matching
    /// consists have problems, or none match, the result is null.
    /// </summary>
    private SoftwareConsistDefinition? ControlDefinition(Guid id)
    {
        return world.Capture().Consists.Values
            .FirstOrDefault(row => row.Binding.Definition.TrainId == id && row.ControlProblems.IsEmpty)
            ?.Binding.Definition;
    }

    /// <summary>
    /// Replaces the single current receipt with a new id. The direction is recorded only when a
    /// speed step was requested, and the function state only when a function was named.
    /// </summary>
    private void Receipt(
        PhysicalControlRequest request,
        string action,
        Guid actor,
        int? applied,
        string status,
        string? error,
        Guid? deviceId = null)
    {
        controlReceipt = new PhysicalControlReceipt(
            Guid.NewGuid(),
            action,
            actor,
            request.TrainId,
            request.SpeedStep,
            applied,
            request.SpeedStep is null ? null : request.Forward,
            request.Function,
            request.Function is null ? null : request.FunctionOn,
            status,
            error);
        // Only drive and function receipts carry the crew job ids and assignment generations.
        // Other actions keep just the optional device id.
        if (action is "drive" or "function")
        {
            controlReceipt = controlReceipt with
            {
                EngineerJobId = request.EngineerJobId,
                EngineerAssignmentGeneration = request.EngineerAssignmentGeneration,
                HostlerJobId = request.HostlerJobId,
                HostlerAssignmentGeneration = request.HostlerAssignmentGeneration,
                DeviceId = deviceId,
            };
        }
        else if (deviceId is not null)
        {
            controlReceipt = controlReceipt with { DeviceId = deviceId };
        }

        // Each receipt bumps the control revision, so readers comparing revisions see the new
        // receipt.
        controlRevision++;
    }

    private void RequireControlStopped()
    {
        // Throws while control is active or still ending, checked under the gate so the answer
        // matches current state.
        lock (gate)
            if (controlActive || controlEnding) throw Invalid("native_physical_control_active");
    }

    /// <summary>
    /// True when every connected power unit has an accepted, certain stop row on its connection. A
    /// unit with an empty connection id uses the train's output connection. A row with address 0
    /// matches any unit; otherwise the DCC address must match. A train with no connected units
    /// counts as stopped, because `All` over nothing is true.
    /// </summary>
    private static bool ControlStopped(NativeManualControlResult result, PhysicalTrainControl train) =>
        train.Definition.PowerUnits.Where(unit => !unit.WithoutConnection).All(unit =>
            result.Stops.Any(row =>
                row.Result.Accepted && !row.Result.EffectUncertain &&
                row.Command.ConnectionId == (unit.ConnectionId == Guid.Empty
                    ? train.Definition.OutputConnectionId : unit.ConnectionId) &&
                (row.Command.Address == 0 || row.Command.Address == unit.RealDccAddress)));

    /// <summary>
    /// Applies one stop result to every train it proves stopped, not only the completing one. A
    /// shared connection can therefore stop several trains at once.
    /// </summary>
    private void ApplyControlStops(NativeManualControlResult result, PhysicalTrainControl? completing = null)
    {
        foreach (PhysicalTrainControl train in controls.Values.Where(train =>
                     ControlStopped(result, train)))
        {
            // Trains other than the completing one get a generation bump and their stop token
            // cancelled, so their in-flight commands are superseded.
            if (!ReferenceEquals(train, completing))
            {
                train.Generation++;
                train.Stop?.Cancel();
            }

            // Step 1 is the value other checks here treat as not moving (`Applied <= 1`).
            train.Applied = 1;
            train.MotionUncertain = false;
            train.SpeedKnown = true;
            SettleStoppedEstimate(train);
            // The order of cases matters: uncertain wins first, then the completing train is
            // "accepted", and any other train stopped by the same result is
            // "safety-stop-emergency".
            train.Status = result.EffectUncertain ? "uncertain" :
                ReferenceEquals(train, completing) ? "accepted" : "safety-stop-emergency";
            if (!ReferenceEquals(train, completing))
            {
                // A foreign cancellation inside a higher-priority movement
                // command is the emergency envelope, not the caller's service
                // command. Only the completing command interpretation may earn
                // the lower service-stop label.
                train.SafetyStopKind = NativeSafetyStopKind.Emergency;
            }

            // An uncertain result takes its own reason, or the default. Otherwise a train already
            // stopping with a reason keeps it, and every other train gets the operator-stopped
            // reason.
            if (result.EffectUncertain)
            {
                train.Reason = result.Reason ?? "native_physical_stop_unconfirmed";
            }
            else if (!train.Stopping || train.Reason is null)
            {
                train.Reason = OperatorStopped;
            }
            InvalidateDynamicCalibration(train, "dynamic_calibration_stop");
            InvalidateUnfinishedBraking(train, "braking_capture_stop", includeAwaitingRest: true);
        }
    }

    private void AcceptDynamicCalibrationCommand(
        PhysicalTrainControl train,
        NativeManualSpeedPlan plan)
    {
        // A plan that yields no calibration command leaves any earlier completed command in place.
        NativeDynamicCalibrationCommand? command =
            NativeDynamicCalibrationCommand.FromPlan(plan, train.CommandContinuity);
        if (command is null)
        {
            return;
        }
        train.CompletedCommand = command;
    }

    private void InvalidatePendingCalibration(PhysicalTrainControl train, string reason)
    {
        // The learner drops pending samples for this train id. The sensor calibration is touched
        // only when it is bound to this very control object and has not finished.
        controlCalibration?.InvalidatePending(train.Definition.TrainId, reason);

        // Independent calibration may outlive dispatcher supervision.
        if (sensorCalibration is not null &&
            ReferenceEquals(sensorCalibrationControl, train) &&
            !sensorCalibration.IsFinished)
        {
            TryInvalidateSensorPending(sensorCalibration, reason);
        }
    }

    private void InvalidateDynamicCalibration(PhysicalTrainControl train, string reason)
    {
        InvalidatePendingCalibration(train, reason);
        InvalidateUnfinishedBraking(train, reason, includeAwaitingRest: true);
        // Clearing both commands makes later detector observations fail the completed-command
        // guard until a new command is accepted.
        train.CompletedCommand = null;
        train.SensorCommand = null;
    }

    private void ObserveDynamicCalibration(
        PhysicalTrainControl train,
        Guid blockId,
        long timestamp,
        DateTimeOffset utc,
        BlockOccupancyTick pass)
    {
        // A detector pass is used only when the command is settled. The learner must exist, with
        // no hold, control active and not ending, and no pending command. The train must not be
        // stopping, its motion must be certain, its step above 1, its direction and speed known,
        // its status "accepted", and a completed command retained.
        if (controlCalibration is null || controlHold is not null || !controlActive || controlEnding ||
            train.Pending is not null || train.Stopping || train.MotionUncertain || train.Applied <= 1 ||
            !train.DirectionKnown || !train.SpeedKnown || train.Status != "accepted" ||
            train.CompletedCommand is null)
        {
            // Only some failures discard pending samples: a missing command, step at or below 1,
            // stopping, uncertain motion, or control inactive, ending or held. A pending command,
            // unknown direction or speed, or a non-accepted status just skips this pass.
            if (controlCalibration is not null && (train.CompletedCommand is null ||
                    train.Applied <= 1 || train.Stopping || train.MotionUncertain ||
                    !controlActive || controlEnding || controlHold is not null))
            {
                InvalidatePendingCalibration(train, "dynamic_calibration_command_unavailable");
            }
            return;
        }

        // The world is captured at this detector pass, so the formation matches the observed
        // moment.
        NativePhysicalWorldSnapshot capture = world.Capture(pass);
        NativeDynamicCalibrationFormation? formation = NativeDynamicCalibrationFormation.Capture(
            input.Definition, capture, train.Definition.TrainId, out string? reason);
        if (formation is null)
        {
            // A formation failure invalidates with the reason `Capture` reported, or a default
            // when it gave none.
            InvalidatePendingCalibration(train, reason ?? "dynamic_calibration_formation_invalid");
            return;
        }
        // When the learner accepts the observation, calibration is marked dirty. The motion proof
        // is retired and the motion model is rebound from a fresh capture in the train's current
        // direction.
        if (controlCalibration.ObserveDetector(
            train.Definition.TrainId, blockId, timestamp, utc, formation, train.CompletedCommand,
            controlCalibrationZones, NativeTrainMotionContext.Ceiling(train.Definition, controlSpeeds)))
        {
            calibrationDirty = true;
            train.MotionProof?.Retire();
            train.MotionIdentity = null;
            RefreshTrainMotion(train, world.Capture(pass), train.Forward);
        }
    }

    /// <summary>
    /// Returns null when the whole layout stop is confirmed, otherwise the first failure reason
    /// found. Later steps mostly record a reason only while none is set.
    /// </summary>
    internal async Task<string?> ServiceStopLayoutAsync(
        string hold, IReadOnlySet<Guid>? railsOff = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hold);
        bool reopenPowerOffPreparation;
        PhysicalTrainControl[] selected;
        DispatchHoldWork dispatchHoldWork;
        lock (gate)
        {
            // A closing lifetime refusal is returned as the reason, before any state is touched.
            if (HostedOwnerLifetimeRefusal() is { } closing) return closing;
            // The controls are snapshotted under the gate, so trains added later are not stopped
            // by this call.
            selected = controls.Values.ToArray();
            // This counter stays raised for the whole operation and is lowered in the `finally`,
            // even when a step throws.
            controlSafetyOperations++;
            // The power-off check reads `controlHold` before the new hold is entered.
            reopenPowerOffPreparation = railsOff is not null &&
                controlHold == PowerOffHold;
            EnterLayoutHoldLocked(hold, LayoutHoldKind.Service, selected, "stop");
            foreach (PhysicalTrainControl train in selected)
                train.SafetyStopKind = NativeSafetyStopKind.Service;
            // Dispatch hold work is begun inside the same lock as the layout hold, so both start
            // from the same state.
            dispatchHoldWork = BeginDispatchHoldLocked(hold);
        }
        string? reason;
        try
        {
            if (reopenPowerOffPreparation)
            {
                HardwareWriteResult opened = hardware.TryBeginManualControl(lease,
                    allowPowerOffPreparation: true);
                // A failed reopen is only traced; the stop continues without it.
                if (!opened.Accepted)
                    RuntimeTrace.Write("physical controlled stop could not reopen " +
                        "power-off preparation: " + opened.Reason);
            }
            // A fault from completing the layout hold becomes the initial reason.
            Exception? observedHoldFault = await ObservePhoneSafetyAsync(
                    CompleteLayoutHoldAsync(hold))
                .ConfigureAwait(false);
            reason = Message(observedHoldFault);

            // Signal, route and point work is captured before the train stops and awaited
            // afterwards.
            var signalWork = dispatchHoldWork.Output?.HoldAsync(hold);
            var routeWork = dispatchHoldWork.Routes is null ? null : DrainPhysicalRouteAsync(dispatchHoldWork.Routes);
            var pointWork = dispatchHoldWork.Points?.Completion;
            // Trains are stopped one at a time, each result applied under the gate before the next
            // stop is issued.
            foreach (PhysicalTrainControl train in selected)
            {
                (NativeManualControlResult? stop, Exception? stopFault) =
                    await ObservePhoneSafetyAsync(
                            StopForLayoutHoldAsync(train, railsOff))
                        .ConfigureAwait(false);
                lock (gate)
                {
                    if (stop is null)
                    {
                        // No result means the stop faulted. The train is refused with the fault's
                        // message, or the default.
                        train.Status = "refused";
                        train.Reason = Message(stopFault) ??
                            "native_physical_stop_unconfirmed";
                    }
                    else
                    {
                        // Passing the train as the completing one keeps its own interpretation.
                        // Other trains stopped by the same result are marked emergency.
                        ApplyControlStops(stop, train);
                        // Any stop rows in the result make this train an emergency stop as well.
                        if (!stop.Stops.IsDefaultOrEmpty)
                            train.SafetyStopKind = NativeSafetyStopKind.Emergency;
                        if (stop.EffectUncertain) train.Status = "uncertain";
                        else if (stop.Accepted)
                        {
                            // Applied becomes 0 only when no safety stop kind is set. For example,
                            // a service stop leaves step 1 and an emergency stop also gives 1.
                            train.Status = SafetyStopStatus(train.SafetyStopKind);
                            train.Applied = train.SafetyStopKind ==
                                NativeSafetyStopKind.None ? 0 : 1;
                            train.MotionUncertain = false;
                            train.SpeedKnown = true;
                            if (train.SafetyStopKind ==
                                NativeSafetyStopKind.Emergency)
                                SettleStoppedEstimate(train);
                        } else
                        {
                            train.Status = "refused";
                            train.Reason = stop.Reason ??
                                "native_physical_stop_unconfirmed";
                        }
                    }
                    // The first refused or uncertain train sets the reason; later trains never
                    // overwrite it.
                    reason ??= train.Status is "refused" or "uncertain"
                        ? train.Reason ?? "native_physical_stop_unconfirmed"
                        : null;
                    // Stopping is cleared and the revision bumped for every train, whatever the
                    // outcome.
                    train.Stopping = false;
                    controlRevision++;
                }
            }

            // The hardware hold is requested only when every earlier step succeeded.
            if (reason is null)
            {
                Exception? stopFault =
                    await ObservePhoneSafetyAsync(
                            hardware.HoldManualControlAsync(lease, hold))
                        .ConfigureAwait(false);
                reason = Message(stopFault);
            }

            // Signal work is always awaited, but its fault or unconfirmed hold only becomes the
            // reason when none is set.
            if (signalWork is not null)
            {
                (NativeSignalOutputSnapshot atHold, Exception? signalFault) =
                    await ObservePhoneSafetyAsync(signalWork)
                        .ConfigureAwait(false);
                if (reason is null)
                    reason = Message(signalFault) ??
                        (PhoneSignalHoldConfirmed(atHold)
                            ? null
                            : PhoneSignalHoldReason(atHold) ??
                                "native_physical_signal_hold_unconfirmed");
            }

            // Route draining is always awaited. Its fault or route reason fills the reason only
            // when it is still empty.
            if (routeWork is not null)
            {
                (string routeReason, Exception? routeFault) =
                    await ObservePhoneSafetyAsync(routeWork)
                        .ConfigureAwait(false);
                reason ??= Message(routeFault) ?? routeReason;
            }
            // Point completion is awaited only while no earlier failure is recorded.
            if (pointWork is not null && reason is null)
            {
                Exception? pointFault =
                    await ObservePhoneSafetyAsync(pointWork)
                        .ConfigureAwait(false);
                reason = Message(pointFault);
            }

            Task[] pending;
            lock (gate)
            {
                // Pending command tasks are gathered under the gate and awaited outside it, so the
                // lock is not held across awaits.
                pending = [.. selected.Select(row => row.Pending).OfType<Task>()];
            }
            if (pending.Length > 0 && reason is null)
            {
                Exception? commandFault =
                    await ObservePhoneSafetyAsync(Task.WhenAll(pending)).ConfigureAwait(false);
                reason = Message(commandFault);
            }
            lock (gate)
            {
                // The phase changes only if control is still active; otherwise it is left as it
                // was.
                phase = controlActive ? "manual_control_held" : phase;
                revision++;
            }
            return reason;
        }
        finally
        {
            lock (gate)
            {
                controlSafetyOperations--;
            }
        }
    }

    private async Task<NativeManualControlResult> StopForLayoutHoldAsync(
        PhysicalTrainControl train,
        IReadOnlySet<Guid>? railsOff)
    {
        // Distinct physical connections for the train's connected units, with an empty unit
        // connection falling back to the output connection.
        var connections = train.Definition.PowerUnits
            .Where(unit => !unit.WithoutConnection)
            .Select(unit => unit.ConnectionId == Guid.Empty
                ? train.Definition.OutputConnectionId : unit.ConnectionId)
            .Distinct().ToArray();
        // Without a rails-off set, or when none of these connections is in it, the ordinary
        // service stop is used.
        if (railsOff is null || !connections.Any(railsOff.Contains))
            return await hardware.ServiceStopManualTrainAsync(
                lease, train.Definition, train.Forward).ConfigureAwait(false);
        // Only a world whose rail predicate still proves power may stop it.
        // A power-off swap has intentionally negated that predicate, so it
        // must not regain service traction while advancing the fresh grant.
        var units = ImmutableArray.CreateBuilder<NativeManualUnitResult>();
        string? refused = null;
        bool uncertain = false;
        // One stop-before-power-on per connection. Unit results are merged and any uncertainty is
        // carried forward.
        foreach (Guid connectionId in connections)
        {
            NativeManualControlResult stopped = await hardware.StopBeforePowerOnAsync(
                lease, train.Definition, connectionId, train.Forward).ConfigureAwait(false);
            if (!stopped.Units.IsDefaultOrEmpty) units.AddRange(stopped.Units);
            uncertain |= stopped.EffectUncertain;
            // The first refusal is kept, using its reason or the default when it gives none.
            refused ??= stopped.Accepted ? null :
                stopped.Reason ?? "native_physical_stop_unconfirmed";
        }
        // Accepted only when no connection refused and none was uncertain. The second unit list is
        // always empty here.
        return new NativeManualControlResult(refused is null && !uncertain,
            refused, uncertain, units.ToImmutable(),
            ImmutableArray<NativeManualUnitResult>.Empty);
    }

    internal static bool ObservationGapHolds(int appliedStep, NativePhysicalPositionEstimate position) =>
        NativeObservedMotion.NotStanding(appliedStep, position);

    /// <summary>
    /// The refusal passes through unless withheld power is the only cause and every train is known
    /// standing. For example, refusal "x" with power only withheld and all trains standing gives
    /// null; with one train moving it gives "x".
    /// </summary>
    internal static string? ObservationRailHold(
        string? hardwareRefusal,
        bool onlyPowerWithheld,
        bool anyTrainNotKnownStanding) =>
        hardwareRefusal is not null && (!onlyPowerWithheld || anyTrainNotKnownStanding)
            ? hardwareRefusal : null;

    // Caller holds this runtime's gate.
    private string? ObservationRailHoldLocked(string? hardwareRefusal, bool onlyPowerWithheld) =>
        ObservationRailHold(hardwareRefusal, onlyPowerWithheld,
            controls.Values.Any(train =>
                !ContestOwnedUnitsStoppedLocked(train) &&
                ObservationNotKnownStanding(
                    train.Applied, train.MotionUncertain, train.Position)));

    /// <summary>
    /// Uncertain motion always counts as not known standing, whatever the step and position say.
    /// </summary>
    internal static bool ObservationNotKnownStanding(
        int appliedStep,
        bool motionUncertain,
        NativePhysicalPositionEstimate position) =>
        motionUncertain || NativeObservedMotion.NotStanding(appliedStep, position);

    private void InitializeControl()
    {
        // Composition runs only once. A failed attempt clears `controlSpeeds`, so a later call
        // rebuilds everything.
        if (controlSpeeds is not null)
            return;

        SpeedController speeds = NativeEffectiveSpeedProfiles.Create(
            input.Definition, AdmitMeasuredBraking);
        // Calibration zones and the learner are assigned to fields at once, before the other
        // components. Rollback clears them too.
        controlCalibrationZones = NativeDynamicCalibrationZones.Discover(input.Definition, settings: null);
        controlCalibration = NativeDynamicCalibrationLearner.Restore(
            world.ReadDynamicCalibration(), Scope.RuntimeId, controlCalibrationZones);
        NativePhysicalPositionEstimator estimator = new(input.Definition, speeds);
        NativePhysicalManualSafety safety = new(
            input.Definition,
            speeds,
            new NativeOperatingModeSpeedRules(input),
            CivilRules,
            (facts, at) => safetyRules.DecideDirectionChange(facts, at));
        NativePhysicalManualProtection protection = new(input);
        SimulationExecutionScope controlExecution = new(
            Scope.LayoutId, SessionId, generation, 1);
        SignalEvaluationEngine signals = world.CreateControlSignals(controlExecution);
        NativePhysicalSignalSpeedProjection signalSpeedProjection = new(input);
        NativePhysicalSignalAuthorityTracker signalAuthorityTracker = new(input.Definition);
        // The authorization delegate reads `controlAuthorization` when it is invoked, not when the
        // points are created.
        PoweredTurnoutRuntime points = hardware.CreateRouteControlPoints(
            lease, input.Definition, () => controlAuthorization?.Invoke(),
            world.RestoredTurnoutPlacements());
        points.SetMovementHold(Scope.RuntimeId, null);

        // A new profile proof and generation mark this composition, and the earlier proof is
        // retired first.
        controlProfileProof?.Retire();
        controlProfileProof = new SourceTenureProof();
        controlProfileGeneration++;
        controlSpeeds = speeds;
        controlEstimator = estimator;
        controlSafety = safety;
        controlProtection = protection;
        controlScope = controlExecution;
        controlSignals = signals;
        controlPoints = points;
        controlSignalSpeedProjection = signalSpeedProjection;
        controlSignalAuthorityTracker = signalAuthorityTracker;
        // Any throw from these steps rolls every composed field back and rethrows, leaving no
        // partial control state.
        try
        {
            ApplyLiveTrackWorkProtection();
            LoadPhysicalOperations();
            InitializeDispatch();
            controlSignalLimits = CaptureControlSignals(OwnerNow());
            // The hook runs inside the try, so a throw from it goes through the same rollback.
            ControlCompositionFaultSeam?.Invoke();
            ComposeDispatchRoutes();
        }
        catch
        {
            RetireFailedControlComposition();
            throw;
        }
    }

    internal Action? ControlCompositionFaultSeam { get; set; }

    private void RetireFailedControlComposition()
    {
        // Nothing has issued these instances yet. Idempotent revoke plus complete
        // map/reference clearing makes the caller's checkpoint exact even when a
        // throw occurred after only part of the IssueAll sequence ran.
        physicalDispatcherIssuer?.Retire();
        physicalDispatcherLease = null;
        physicalNpcHolds.Clear();
        // Routes are retired only when they do not hold world points. The reference is cleared
        // either way.
        if (!DispatchRoutesHoldWorldPoints())
            dispatchRoutes?.Retire();
        dispatchRoutes = null;
        dispatchOutputs = null;
        dispatchHolds.Clear();
        automationSignalOwners.Clear();
        automationSignalHolds.Clear();

        controlProfileProof?.Retire();
        controlProfileProof = null;
        controlSpeeds = null;
        controlEstimator = null;
        controlSafety = null;
        controlProtection = null;
        controlScope = null;
        controlSignals = null;
        controlPoints?.Retire();
        controlPoints = null;
        controlSignalSpeedProjection = null;
        controlSignalAuthorityTracker = null;
        // Signal limits and zones reset to empty arrays rather than null, so readers can enumerate
        // them without checks.
        controlSignalLimits = ImmutableArray<NativePhysicalManualSignal>.Empty;
        controlCalibration = null;
        controlCalibrationZones = ImmutableArray<NativeDynamicCalibrationZone>.Empty;
        // Clearing `controlSpeeds` above also reopens `InitializeControl`, whose guard checks it.
        calibrationDirty = false;
    }

    private IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> ControlPointPositions()
        => MergeControlPoints(world.ManualTurnouts.Snapshot(), controlPoints.Snapshot());

    /// <summary>
    /// Starts from the manual positions, and each powered position overrides the manual entry with
    /// the same identity. For example, manual T1 normal plus powered T1 reverse gives T1 reverse;
    /// with no powered snapshot the manual map is returned.
    /// </summary>
    internal static IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition>
        MergeControlPoints(ManualTurnoutSnapshot manual, PoweredTurnoutSnapshot? powered)
    {
        Dictionary<TurnoutIdentity, ManualTurnoutPosition> merged =
            manual.Positions.ToDictionary();
        if (powered is null) return merged;
        foreach (PoweredTurnoutPosition value in powered.Positions.Values)
            merged[value.Id] = new ManualTurnoutPosition(value.Id,
                value.Position, value.Confirmed);
        return merged;
    }

    private NativePhysicalControlEvaluation EvaluateControl(
        PhysicalTrainControl train,
        int requested,
        bool forward,
        BlockOccupancyTick? pass,
        bool explicitDirection = false,
        NativePhysicalMovementRead read = NativePhysicalMovementRead.DirectedPath,
        long? attemptGeneration = null,
        double commandLeadSeconds = 0,
        NativePhysicalWorldSnapshot? passWorld = null)
    {
        // A ceiling read binds a local motion context and leaves the train's own context
        // untouched.
        bool ceiling = read == NativePhysicalMovementRead.Ceiling;
        // A speed command cannot be admitted from the learned stopping circle,
        // from ZONE/seeded points, or from its own overwritten commanded step.
        // That is not evidence that the movement window is already over; it is
        // the absence of a retained positive fact.
        bool retainedObservation =
            read is NativePhysicalMovementRead.StopObservation or
                NativePhysicalMovementRead.RetainedCommand;
        // Only a ceiling read may reuse a caller's world. Any other read with one throws.
        if (passWorld is not null && !ceiling)
        {
            throw new ArgumentException(
                "Only a ceiling read takes its pass's world.", nameof(passWorld));
        }
        NativeTrainMotionContext? ceilingMotion = null;
        // Live inspection and hostler protection are refreshed only when this evaluation captures
        // its own world.
        if (passWorld is null)
        {
            ApplyLiveInspectionProtection();
            ApplyLiveHostlerProtection();
        }

        SourceTenureProof? observationLease = null;
        NativePhysicalWorldSnapshot state;
        (NativePhysicalWorldSnapshot State, SourceTenureProof? Tenure) capture;
        // A stop-observation or retained-command read above step 1 captures the placed train
        // together with its tenure proof. Every other read takes a plain world capture.
        if (read is NativePhysicalMovementRead.StopObservation or
                NativePhysicalMovementRead.RetainedCommand &&
            requested > 1)
        {
            capture = pass is null
                ? world.CapturePlacedTrain(train.Definition.TrainId)
                : world.CapturePlacedTrain(train.Definition.TrainId, pass);
            var (admittedState, tenure) = capture;
            state = admittedState;
            observationLease = tenure;
        }
        else
        {
            state = passWorld ?? CaptureWorld(pass);
        }
        // One fresh civil budget is shared by every safety evaluation made in this call.
        NativeRuleEvaluationBudget civilBudget = new(1000000);
        (NativeTrainTypeClassification trainType, NativeTrainTopSpeed topSpeed,
            ImmutableArray<SimulationConductorEquipment> runningOrder) =
            PhysicalComposition(train.Definition, state);
        // The path evaluation is used for steps at or below 1, for other read kinds, before speeds
        // exist, or when no tenure proof was obtained.
        if (requested <= 1 ||
            read is not (NativePhysicalMovementRead.StopObservation or
                NativePhysicalMovementRead.RetainedCommand) ||
            controlSpeeds is null || observationLease is null)
        {
            // Motion is bound only for a moving step: locally for a ceiling read, otherwise onto
            // the train after its motion model is ensured.
            if (requested > 1 && ceiling)
            {
                ceilingMotion = BindTrainMotion(train, state, train.Position, forward);
            }
            else if (requested > 1)
            {
                EnsureMotionModel(train, state);
                train.MotionContext = BindTrainMotion(
                    train,
                    state,
                    train.Position,
                    forward);
            }

            NativePhysicalControlEvaluation pathEvaluation = PathEvaluation(
                EvaluateSafety(requested, false), observationLease);
            // Reaching here with a retained read above step 1 means the tenure or speeds were
            // missing. The path result is therefore turned into a movement-authority refusal.
            if (requested > 1 && read is NativePhysicalMovementRead.StopObservation or
                NativePhysicalMovementRead.RetainedCommand)
            {
                return pathEvaluation with
                {
                    Safety = MovementStop(pathEvaluation.Safety,
                        "native_physical_movement_authority_required"),
                    MovementAuthorityRefusal = "native_physical_movement_authority_required",
                };
            }
            return pathEvaluation;
        }

        // The movement evaluation receives the tenure proof and uses the caller's attempt
        // generation, or the train's current generation when none is given.
        return EvaluateMovementControl(
            train,
            requested,
            forward,
            state,
            observationLease,
            EvaluateSafety,
            read,
            attemptGeneration ?? train.Generation);

        // The manual safety decision for one step in the evaluated direction, read against the
        // world this evaluation captured. A candidate step projects civil limits as a candidate;
        // a retained command as retained; anything else as the request.
        NativePhysicalManualSafetyDecision EvaluateSafety(int step, bool candidate)
        {
            var trainId = train.Definition.TrainId;
            var placement = state.Trains.GetValueOrDefault(trainId)?.Placement;
            var hostler = ActiveHostler(trainId);
            // The protection tuple supplies the limits (Item1), the speed cap (Item2) and a
            // fallback hold reason (Item3).
            var protection = controlProtection!.ForTrain(
                train.Definition, CurrentCarIds(trainId, state), hostler?.State.HostlerJobId);
            // A hostler's plan only lowers the protection speed limit.
            var cap = protection.Item2;
            // For example, a protection cap of 25 and a hostler maximum of 15 give 15. No
            // protection cap with a hostler maximum of 15 also gives 15.
            if (hostler is not null)
                cap = Math.Min(cap ?? hostler.State.Plan.MaximumSpeedMph, hostler.State.Plan.MaximumSpeedMph);
            var partner = CouplingPartnerFor(trainId);
            // The mode is Hostler when a hostler is active, then FreightTransfer when a coupling
            // partner exists, otherwise Model. The hold reason is the control hold first, then the
            // first startup hold, then the protection reason.
            return controlSafety!.Evaluate(new NativePhysicalManualSafetyInput(
                trainId,
                train.Position.LocomotiveId,
                step,
                forward,
                train.Applied,
                train.Forward,
                train.Position,
                hostler is not null ? RuntimeOperatingMode.Hostler
                    : partner is not null ? RuntimeOperatingMode.FreightTransfer
                    : RuntimeOperatingMode.Model,
                placement?.OccupiedBlockIds ?? [],
                new(Scope.LayoutId, Scope.RuntimeId, state.LastCompletedTick, state.Blocks)
                {
                    TrackWorkProtection = state.TrackWorkProtection,
                    FreightProtection = state.FreightProtection
                },
                PhysicalProtectionOwners(state, trainId),
                ControlPointPositions(),
                controlSignalLimits,
                PhysicalRouteBlocks(trainId),
                protection.Item1,
                controlHold ?? state.StartupHoldReasons.FirstOrDefault() ?? protection.Item3,
                cap)
            {
                // The civil phase is Candidate for a candidate step, Retained for a
                // retained-command read, and Requested otherwise.
                Freight = new(StandingBeside(state, trainId),
                    NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, state, trainId)),
                CouplingPartner = partner,
                TerminalEnvelopeEdgeIds = HostlerEnvelope(trainId),
                Motion = ceilingMotion ?? train.MotionContext,
                Consist = train.Definition,
                TrainType = trainType,
                TopSpeed = topSpeed,
                RunningOrder = runningOrder,
                OwnDarkBlockIds = OwnDarkBlocks(trainId),
                UnmeasuredSearchMm = UnmeasuredSearchForSafetyLocked(train),
                OperatingTimeUtc = PhysicalOperatingTime(OwnerNow()),
                CurrentBlockId = placement?.CurrentBlockId,
                CivilBudget = civilBudget,
                CivilScope = RestrictedScope,
                CivilPhase = candidate ? NativeCivilProjectionPhase.Candidate
                    : read == NativePhysicalMovementRead.RetainedCommand ? NativeCivilProjectionPhase.Retained
                    : NativeCivilProjectionPhase.Requested,
                ExplicitDirection = explicitDirection,
                CommandLeadSeconds = commandLeadSeconds,
                GoverningSignalSpeed = train.GoverningSignalAuthority?.Decision,
                GoverningSignalAuthority = train.GoverningSignalAuthority,
                TurnoutSignalAuthorities = [.. train.TurnoutSignalAuthorities],
            });
        }
    }
}
