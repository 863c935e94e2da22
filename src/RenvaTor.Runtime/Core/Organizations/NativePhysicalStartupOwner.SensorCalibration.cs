/*
 * Keeps three groups of train-control bookkeeping on the owner, all behind the shared `gate` lock.
 * Schedule rows and history are pruned, paused or receipted, and each change bumps
 * `scheduleRevision` and sets `scheduleDirty` so `SaveSchedulesAsync` persists them later. A
 * guided sensor calibration is begun, armed, observed, finished or cancelled through
 * `sensorCalibration`, the control instance it is bound to (`sensorCalibrationControl`), and the
 * evidence kept after finishing (`sensorCalibrationRetained`). `SensorCalibrationConsumable`
 * rechecks control, scope, hardware, formation and binding before a recorded drive command may be
 * used. Shunting join arming and split or join confirmation turn world refusals into step endings
 * or returned refusal codes.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Drops terminal run-to rows that have no work and are not held by a dispatch capture path,
    /// and prunes completed or cancelled direct-path history entries.
    /// </summary>
    private void ForgetFinishedRunTo()
    {
        // When `dispatchRoutes` is null the null-conditional yields null, and `!= true` is then
        // true, so every terminal idle run-to row qualifies.
        var forget = scheduleRuns.Values.Where(row => row.IsRunTo && row.Terminal
            && row.Work is null && dispatchRoutes?.CapturePathHolds().ContainsKey(row.Id) != true)
            .Select(row => row.Id).ToArray();
        // The `or` here combines patterns inside `is`, so it reads as direct-path rows whose
        // status is either "completed" or "cancelled".
        var forgetted = scheduleHistory.Where(row =>
            row.ScheduleId == ScheduleRunToProtocol.DirectPathScheduleId
            && row.Status is "completed" or "cancelled").ToArray();
        // Returning early keeps the revision and dirty flag unchanged when nothing would be
        // removed, so no save is queued for a no-op.
        if (forget.Length == 0 && forgetted.Length == 0)
            return;
        foreach (var id in forget)
            scheduleRuns.Remove(id);
        // `RemoveRange` returns a new collection rather than changing this one, so the result is
        // assigned back.
        scheduleHistory = scheduleHistory.RemoveRange(forgetted);
        scheduleRevision++;
        scheduleDirty = true;
    }

    /// <summary>
    /// Records an accepted receipt under a fresh id for the given run and action, then marks the
    /// schedule dirty so the receipt is persisted with the rows.
    /// </summary>
    private void SetScheduleReceipt(PhysicalAutomaticRun run, string action, Guid actor)
    {
        scheduleReceipt = new PhysicalScheduleReceipt(Guid.NewGuid(), action, actor, run.Id,
            run.Plan.ScheduleId, run.Plan.TrainId, run.Cruise, "accepted", null);
        scheduleRevision++;
        scheduleDirty = true;
    }

    /// <summary>
    /// Pauses, or with `end` cancels, every non-terminal run, or only the runs of `trainId` when
    /// one is given.
    /// </summary>
    private void PausePhysicalSchedules(Guid? trainId, string reason, bool end)
    {
        foreach (var row in scheduleRuns.Values.Where(row => !row.Terminal
            && (trainId is null || row.Plan.TrainId == trainId)))
        {
            // The prior status is kept only when the row is not already paused, so pausing twice
            // does not overwrite `ResumeStatus` with "paused".
            if (row.Status != "paused")
                row.ResumeStatus = row.Status;
            row.Status = end ? "cancelled" : "paused";
            row.Reason = reason;
            // Signals the row's stop token so any work running for it can wind down.
            row.Stop.Cancel();
            row.LastTickAt = null;
            row.DriveProofRetry = false;
            // Set inside the loop, so the schedule is marked dirty only when at least one row
            // matched.
            scheduleDirty = true;
        }
    }

    /// <summary>
    /// Writes dirty schedule rows, and dispatch state when dispatch routes exist, into the world,
    /// then saves the observed world. Saves are serialised by the `worldObservation` semaphore.
    /// </summary>
    private async Task SaveSchedulesAsync(CancellationToken cancellation)
    {
        lock (gate)
        {
            // A cheap check under the lock skips waiting on the semaphore when there is nothing to
            // save or a physical final is still uncommitted.
            if (!scheduleDirty || UncommittedPhysicalFinal())
                return;
        }
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // Checked again after acquiring the semaphore, because a save that held it may
                // already have written these rows and cleared the flag.
                if (!scheduleDirty || UncommittedPhysicalFinal())
                    return;
                world.RecordPhysicalSchedules(ScheduleSnapshot().Runs);
                if (dispatchRoutes is not null)
                    world.RecordDispatchState(CaptureDispatchState());
                // The flag is cleared before the awaited save. If that save throws, the catch
                // below sets it again so a later call retries.
                scheduleDirty = false;
            }
            await SaveObservedWorldAsync().ConfigureAwait(false);
        }
        catch
        {
            lock (gate)
                scheduleDirty = true;
            throw;
        }
        finally
        {
            // Runs on every path, including the early return inside the lock, so the semaphore is
            // never left held.
            worldObservation.Release();
        }
    }

    /// <summary>
    /// Opens a new guided calibration between two detectors. Checks run under the lock, the speed
    /// inventory is read with the lock released, and then every check is repeated, because the
    /// control, formation or existing run may have changed while the read was awaited. The
    /// `mutation` semaphore keeps two begins from interleaving.
    /// </summary>
    internal async Task<NativeGuidedSensorCalibrationSnapshot> BeginSensorCalibrationAsync(
        Guid runId, Guid actor, Guid trainId, SensorAddress first, SensorAddress second,
        double distanceMm, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        // Validate external input before any owner or file observation, so malformed
        // address/id material shares the primary invalid-body contract.
        first.Validate();
        second.Validate();
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            PhysicalTrainControl train;
            NativeDynamicCalibrationFormation formation;
            lock (gate)
            {
                train = RequireLiveSensorTrain(actor, trainId);
                formation = RequireBareFormation(train);
                RefuseOccupiedSensorRun(runId);
            }
            var inventory = await files.ReadLocomotiveSpeedInventoryAsync(Scope.MountId,
                Scope.CatalogRevision, cancellation).ConfigureAwait(false);
            lock (gate)
            {
                // A different control instance for the same train means the claim was replaced
                // during the read, so the earlier checks no longer apply.
                if (!ReferenceEquals(train, RequireLiveSensorTrain(actor, trainId)))
                    throw Invalid("sensor_calibration_control_changed");
                formation = RequireBareFormation(train);
                RefuseOccupiedSensorRun(runId);
                // The inventory must still describe this owner's mount, organization and catalog
                // revision. Otherwise it was read against a changed source.
                if (inventory.MountId != Scope.MountId || inventory.OrganizationId != Scope.OrganizationId
                    || inventory.CatalogRevision != Scope.CatalogRevision)
                    throw Invalid("native_physical_source_changed");
                // `RequireBareFormation` has just required exactly one member, so index zero is
                // the only rolling stock in the formation.
                var locomotiveId = formation.Members[0].RollingStockId;
                var source = inventory.Sources.FirstOrDefault(row => row.LocomotiveId == locomotiveId)
                    ?? throw Invalid("native_speed_profile_source_missing");
                if (source.UnavailableReason is not null || source.Binding is null)
                    throw Invalid(source.UnavailableReason ?? "native_speed_profile_source_unavailable");
                source.Binding.Validate(locomotiveId);
                // This replaces any earlier calibration object. `RefuseOccupiedSensorRun` allows
                // that only when there was none or it was cancelled.
                sensorCalibration = new NativeGuidedSensorCalibration(runId, Scope, SessionId,
                    train.Definition.TrainId, actor, source.Binding, formation, first, second,
                    distanceMm, Stamp(OwnerNow()));
                // The exact control instance is remembered so later checks can tell, by reference,
                // whether the claim has changed since the run began.
                sensorCalibrationControl = train;
                return sensorCalibration.Snapshot();
            }
        }
        finally
        {
            mutation.Release();
        }
    }

    /// <summary>
    /// Starts hardware capture on the two detectors and arms the run with the drive command
    /// recorded on the train. `SensorCalibrationConsumable` refuses when
    /// `CaptureSensorCalibrationCommand` has not stored a command for the current control
    /// generation.
    /// </summary>
    internal NativeGuidedSensorCalibrationSnapshot ArmSensorCalibration(
        Guid runId, Guid actor, bool startAtFirst, long? expectedRevision = null)
    {
        lock (gate)
        {
            var train = RequireSensorRun(runId, actor, live: true);
            RequireExpectedSensorCalibrationRevision(expectedRevision,
                sensorCalibration!.Snapshot().Revision);
            // Repeats the full consumable check at arming time, so arming fails with the same
            // refusal code later observations would use.
            if (!SensorCalibrationConsumable(train, out var currentRefusal))
                throw Invalid(currentRefusal ?? "sensor_calibration_command_unavailable");
            var feedback = hardware.BeginSensorCalibrationCapture(lease,
                sensorCalibration.FirstDetector.ToAddress(), sensorCalibration.SecondDetector.ToAddress());
            return sensorCalibration.Arm(feedback, train.SensorCommand, startAtFirst);
        }
    }

    /// <summary>
    /// Returns the run's exported recording, or null when no calibration exists.
    /// </summary>
    internal NativeSensorCalibrationRecording? CaptureSensorCalibrationRecording()
    {
        lock (gate)
            return sensorCalibration?.ExportRecording();
    }

    /// <summary>
    /// Reads the current run, first polling it for progress when it is unfinished, still bound to a
    /// control and the owner is not released. A run already finished and retained is answered from
    /// its evidence. Any other id is reported missing.
    /// </summary>
    internal NativeGuidedSensorCalibrationSnapshot ReadSensorCalibration(
        Guid runId, Guid actor)
    {
        lock (gate)
        {
            var current = sensorCalibration;
            if (current is not null && current.RunId == runId)
            {
                if (current.OperatorId != actor)
                    throw Invalid("sensor_calibration_control_changed");
                if (!current.IsFinished && sensorCalibrationControl is not null && !released)
                    ObserveSensorCalibrationLocked(null);
                return current.Snapshot();
            }
            var retained = sensorCalibrationRetained;
            if (retained is not null && retained.RunId == runId)
            {
                if (retained.OperatorId != actor)
                    throw Invalid("sensor_calibration_control_changed");
                return RetainedSnapshot(retained);
            }
            throw Invalid("sensor_calibration_run_missing");
        }
    }

    /// <summary>
    /// Finishes the current run and keeps its evidence, so reads and cancels of this run id still
    /// succeed. `live: false` lets this work after the control claim has changed.
    /// </summary>
    internal NativeSensorCalibrationEvidence FinishSensorCalibration(
        Guid runId, Guid actor, long? expectedRevision = null)
    {
        lock (gate)
        {
            RequireSensorRun(runId, actor, live: false);
            RequireExpectedSensorCalibrationRevision(expectedRevision,
                sensorCalibration!.Snapshot().Revision);
            // One last observation picks up passes recorded since the previous read, unless the
            // owner has been released.
            if (!sensorCalibration.IsFinished && !released)
                ObserveSensorCalibrationLocked(null);
            var evidence = sensorCalibration.Finish(Stamp(OwnerNow()));
            sensorCalibrationRetained = evidence;
            return evidence;
        }
    }

    /// <summary>
    /// Cancels the current run, or for a run that only survives as retained evidence returns that
    /// evidence unchanged after the revision check.
    /// </summary>
    internal NativeGuidedSensorCalibrationSnapshot CancelSensorCalibration(
        Guid runId, Guid actor, long? expectedRevision = null)
    {
        lock (gate)
        {
            var current = sensorCalibration;
            if (current is not null && current.RunId == runId)
            {
                if (current.OperatorId != actor)
                    throw Invalid("sensor_calibration_control_changed");
                RequireExpectedSensorCalibrationRevision(expectedRevision, current.Snapshot().Revision);
                // Cancelling a finished run keeps its completed evidence retained. When that
                // evidence is null, the earlier retained value stays.
                if (current.IsFinished)
                    sensorCalibrationRetained = current.CompletedEvidence ?? sensorCalibrationRetained;
                return current.Cancel();
            }
            var retained = sensorCalibrationRetained;
            if (retained is not null && retained.RunId == runId)
            {
                if (retained.OperatorId != actor)
                    throw Invalid("sensor_calibration_control_changed");
                // Retained snapshots always report revision 1, so a caller cancelling a retained
                // run must send 1 or no revision.
                RequireExpectedSensorCalibrationRevision(expectedRevision, RetainedSnapshot(retained).Revision);
                return RetainedSnapshot(retained);
            }
            throw Invalid("sensor_calibration_run_missing");
        }
    }

    /// <summary>
    /// Must be called with `gate` held. Polls the calibration for new passes, and turns a failed
    /// consumable check or a capture exception into an invalidated pending pass instead of letting
    /// it propagate. `pass` is passed on to the world capture, so formation checks can include that
    /// occupancy tick.
    /// </summary>
    private void ObserveSensorCalibrationLocked(BlockOccupancyTick? pass)
    {
        if (sensorCalibration is null || sensorCalibrationControl is null
            || sensorCalibration.IsFinished)
            return;
        try
        {
            if (!SensorCalibrationConsumable(sensorCalibrationControl, out var refusal, pass))
            {
                TryInvalidateSensorPending(sensorCalibration, refusal ?? "sensor_calibration_command_unavailable");
                return;
            }
            sensorCalibration.Observe();
        }
        catch (InvalidDataException error)
        {
            TryInvalidateSensorPending(sensorCalibration, error.Message);
        }
        catch (ArgumentException)
        {
            TryInvalidateSensorPending(sensorCalibration, "sensor_calibration_capture_failed");
        }
        catch (InvalidOperationException)
        {
            TryInvalidateSensorPending(sensorCalibration, "sensor_calibration_capture_failed");
        }
    }

    /// <summary>
    /// Called for a train whose command has been superseded. When this train is the one being
    /// calibrated, passes already seen are observed first and the pending pass is then invalidated
    /// with `reason`.
    /// </summary>
    private void DrainSensorCalibrationAdmitted(PhysicalTrainControl train, string reason)
    {
        try
        {
            if (sensorCalibration is not null && ReferenceEquals(sensorCalibrationControl, train)
                && !sensorCalibration.IsFinished)
            {
                if (!SensorCalibrationConsumable(train, out var refusal))
                {
                    TryInvalidateSensorPending(sensorCalibration,
                        refusal ?? "sensor_calibration_command_unavailable");
                }
                else
                {
                    sensorCalibration.Observe();
                    sensorCalibration.InvalidatePending(reason);
                }
            }
        }
        catch (InvalidDataException error)
        {
            TryInvalidateSensorPending(sensorCalibration, error.Message);
        }
        catch (ArgumentException)
        {
            TryInvalidateSensorPending(sensorCalibration, reason);
        }
        catch (InvalidOperationException)
        {
            TryInvalidateSensorPending(sensorCalibration, reason);
        }
        // Cleared on every path, even when the train is not being calibrated, so a superseded
        // drive command can never be consumed later.
        train.SensorCommand = null;
    }

    /// <summary>
    /// Invalidates any pending pass with a release reason and drops the bound train's recorded
    /// command, under the lock.
    /// </summary>
    private void CloseSensorCalibrationPending()
    {
        lock (gate)
        {
            TryInvalidateSensorPending(sensorCalibration, "sensor_calibration_released");
            if (sensorCalibrationControl is not null)
                sensorCalibrationControl.SensorCommand = null;
        }
    }

    /// <summary>
    /// Best-effort invalidation: callers are already handling a refusal or a failure, so the run's
    /// own validation exceptions are swallowed rather than replacing theirs.
    /// </summary>
    private static void TryInvalidateSensorPending(
        NativeGuidedSensorCalibration? run, string reason)
    {
        if (run is null)
            return;
        try
        {
            run.InvalidatePending(reason);
        }
        catch (InvalidDataException)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Records a manual drive command as usable for calibration only when it is a single accepted
    /// unit whose effect is certain, sets a speed step from 2 to 128 with a direction and no
    /// function, and targets the train's one connected power unit. For example, a step of 1 records
    /// nothing, while a step of 40 forward to that unit's address is stored with the current
    /// generation.
    /// </summary>
    private void CaptureSensorCalibrationCommand(PhysicalTrainControl train,
        NativeManualControlResult result)
    {
        // Cleared first, so any command that fails a check below leaves no earlier command behind.
        train.SensorCommand = null;
        if (result.Units.Length != 1)
            return;
        var unit = result.Units[0];
        if (!unit.Result.Accepted || unit.Result.EffectUncertain)
            return;
        var command = unit.Command;
        if (command.SpeedStep is not (>= 2 and <= 128) || command.Forward is null
            || command.Function is not null || command.On is not null)
            return;
        var powered = train.Definition.PowerUnits
            .Where(row => !row.WithoutConnection).ToArray();
        if (powered.Length != 1)
            return;
        var unitPower = powered[0];
        // A power unit with an empty connection id uses the train's output connection, and the
        // command must target whichever connection results.
        var connectionId = unitPower.ConnectionId == Guid.Empty
            ? train.Definition.OutputConnectionId : unitPower.ConnectionId;
        if (command.LocomotiveId != unitPower.LocoId || command.ConnectionId != connectionId
            || command.Address != unitPower.RealDccAddress)
            return;
        train.SensorCommand = new NativeSensorCalibrationCommand(Guid.NewGuid(),
            train.Generation, command, Stamp(OwnerNow()));
    }

    /// <summary>
    /// Decides whether the recorded drive command may still feed the calibration, checking in
    /// order: control identity, actor, session and scope, control state, authorization, hardware,
    /// address contest, train motion state, command generation, source, formation, locomotive
    /// binding and other occupants. The first failing check sets `refusal` and returns false.
    /// </summary>
    private bool SensorCalibrationConsumable(
        PhysicalTrainControl train,
        out string? refusal,
        BlockOccupancyTick? pass = null)
    {
        refusal = null;
        if (sensorCalibration is null || sensorCalibrationControl is null
            || !controls.TryGetValue(train.Definition.TrainId, out var current)
            || !ReferenceEquals(current, train)
            || !ReferenceEquals(current, sensorCalibrationControl))
        {
            refusal = "sensor_calibration_control_changed";
            return false;
        }
        if (train.Actor != sensorCalibration.OperatorId
            || sensorCalibration.SessionId != SessionId
            || sensorCalibration.Scope != Scope)
        {
            refusal = "sensor_calibration_control_changed";
            return false;
        }
        if (!controlActive || controlEnding || controlHold is not null)
        {
            refusal = "sensor_calibration_command_unavailable";
            return false;
        }
        var controlRefusal = controlAuthorization?.Invoke();
        if (controlRefusal is not null)
        {
            refusal = controlRefusal;
            return false;
        }
        var hardwareRefusal = hardware.CaptureManualControlRefusal(lease);
        if (hardwareRefusal is not null)
        {
            refusal = hardwareRefusal;
            return false;
        }
        if (TrainHasContestLocked(train.Definition.TrainId))
        {
            refusal = "physical_cab_real_address_contested";
            return false;
        }
        if (train.Pending is not null || train.Stopping || train.HostedStops != 0
            || train.MotionUncertain || !train.SpeedKnown || !train.DirectionKnown
            || train.Applied <= 1 || train.Status != "accepted")
        {
            refusal = "sensor_calibration_command_unavailable";
            return false;
        }
        // The command is tied to the control generation it was recorded under. A newer generation
        // means later control changes, so the command cannot be used.
        if (train.SensorCommand is null || train.Generation != train.SensorCommand.ControlGeneration)
        {
            refusal = "sensor_calibration_command_unavailable";
            return false;
        }
        try
        {
            RequireSource();
        }
        catch (InvalidDataException error)
        {
            refusal = error.Message;
            return false;
        }
        // Captured with the optional occupancy tick, so formation and occupancy are judged as of
        // that pass.
        var state = CaptureWorld(pass);
        var formation = NativeDynamicCalibrationFormation.Capture(input.Definition, state,
            train.Definition.TrainId, out var formationRefusal);
        var original = sensorCalibration.OriginalFormation;
        // Hash, revision and provenance must all equal the formation recorded when the run began.
        if (formation is null || formation.Hash != original.Hash
            || formation.Revision != original.Revision
            || formation.Provenance != original.Provenance)
        {
            refusal = formationRefusal ?? "sensor_calibration_formation_invalid";
            return false;
        }
        // The binding is captured again from the current roster and decoder catalog and compared
        // to the original, so decoder or stock edits during the run are caught.
        var stock = input.Definition.Roster.Inventory.FirstOrDefault(row =>
            row.Id == sensorCalibration.OriginalBinding.LocomotiveId && row.IsLocomotive);
        if (stock is null)
        {
            refusal = "sensor_calibration_binding_unavailable";
            return false;
        }
        NativeLocomotiveSpeedBinding binding;
        try
        {
            binding = NativeLocomotiveSpeedBinding.Capture(stock, input.Definition.Roster.DecoderCatalog);
        }
        catch (InvalidDataException error)
        {
            refusal = error.Message;
            return false;
        }
        if (!sensorCalibration.OriginalBinding.Matches(binding))
        {
            refusal = "sensor_calibration_binding_mismatch";
            return false;
        }
        if (SensorCalibrationForeignTrain(train, state))
        {
            refusal = "sensor_calibration_other_train";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reports whether a train other than this one occupies any block that carries either
    /// calibration detector in the captured world.
    /// </summary>
    private bool SensorCalibrationForeignTrain(
        PhysicalTrainControl train, NativePhysicalWorldSnapshot state)
    {
        SensorAddress first;
        SensorAddress second;
        try
        {
            first = sensorCalibration!.FirstDetector.ToAddress();
            second = sensorCalibration.SecondDetector.ToAddress();
        }
        catch (InvalidDataException)
        {
            // Detector addresses that cannot be converted give false here, so this check does not
            // refuse.
            return false;
        }
        foreach (var block in input.Definition.Blocks)
        {
            if (!block.Detectors.Any(detector => detector.Equals(first) || detector.Equals(second)))
                continue;
            if (OtherOccupant(state, block.BlockId, train.Definition.TrainId))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Requires the owner available, the source valid, control active, not ending and not held, and
    /// `trainId` claimed by `actor`.
    /// </summary>
    private PhysicalTrainControl RequireLiveSensorTrain(Guid actor, Guid trainId)
    {
        RequireAvailable();
        RequireSource();
        if (!controlActive || controlEnding || controlHold is not null)
            throw Invalid("native_physical_control_inactive");
        if (!controls.TryGetValue(trainId, out var train) || train.Actor != actor)
            throw Invalid("native_physical_control_claim_required");
        return train;
    }

    /// <summary>
    /// Finds the current run for this id and operator. With `live`, it also requires the claim to
    /// be the same control instance and the formation hash unchanged. Without `live`, it returns
    /// the stored control even if the claim has since changed.
    /// </summary>
    private PhysicalTrainControl RequireSensorRun(Guid runId, Guid actor, bool live)
    {
        if (sensorCalibration is null || sensorCalibration.RunId != runId)
            throw Invalid("sensor_calibration_run_missing");
        if (sensorCalibration.OperatorId != actor)
            throw Invalid("sensor_calibration_control_changed");
        if (live)
        {
            RequireAvailable();
            RequireSource();
            if (sensorCalibrationControl is null
                || !controls.TryGetValue(sensorCalibration.TrainId, out var current)
                || !ReferenceEquals(current, sensorCalibrationControl)
                || current.Actor != actor)
                throw Invalid("sensor_calibration_control_changed");
            var formation = NativeDynamicCalibrationFormation.Capture(input.Definition, world.Capture(),
                current.Definition.TrainId, out var refusal);
            if (formation is null || formation.Hash != sensorCalibration.OriginalFormation.Hash)
                throw Invalid(refusal ?? "sensor_calibration_formation_invalid");
            return current;
        }
        return sensorCalibrationControl
            ?? throw Invalid("sensor_calibration_run_missing");
    }

    /// <summary>
    /// Calibration needs a formation of exactly one member with exactly one powered locomotive.
    /// Anything else is refused as invalid.
    /// </summary>
    private NativeDynamicCalibrationFormation RequireBareFormation(PhysicalTrainControl train)
    {
        var formation = NativeDynamicCalibrationFormation.Capture(input.Definition,
            world.Capture(), train.Definition.TrainId, out var refusal)
            ?? throw Invalid(refusal ?? "sensor_calibration_formation_invalid");
        if (formation.Members.Length != 1 || formation.PoweredLocomotiveIds.Length != 1)
            throw Invalid("sensor_calibration_formation_invalid");
        return formation;
    }

    /// <summary>
    /// An empty run id is refused. A new run may start only when no calibration exists or the
    /// current one was cancelled. Otherwise the code reports whether the run is finished or still
    /// pending.
    /// </summary>
    private void RefuseOccupiedSensorRun(Guid runId)
    {
        if (runId == Guid.Empty)
            throw Invalid("sensor_calibration_scope_invalid");
        if (sensorCalibration is null)
            return;
        if (sensorCalibration.IsCancelled)
            return;
        throw Invalid(sensorCalibration.IsFinished || sensorCalibrationRetained is not null
            ? "sensor_calibration_finished" : "sensor_calibration_pending");
    }

    /// <summary>
    /// Builds a fixed snapshot from retained evidence: revision 1, status "finished", and the
    /// accepted passes and evidence carried over.
    /// </summary>
    private static NativeGuidedSensorCalibrationSnapshot RetainedSnapshot(
        NativeSensorCalibrationEvidence evidence)
    {
        return new NativeGuidedSensorCalibrationSnapshot(evidence.RunId, 1, "finished",
            null, false, false, null, evidence.AcceptedPasses, evidence);
    }

    /// <summary>
    /// A null expected revision skips the check. Any other value must equal the actual revision
    /// exactly.
    /// </summary>
    private static void RequireExpectedSensorCalibrationRevision(long? expectedRevision, long actual)
    {
        if (expectedRevision is { } expected && expected != actual)
            throw Invalid("sensor_calibration_revision_conflict");
    }

    /// <summary>
    /// Must be called with `gate` held. For each shunting arm request: a step whose trains are no
    /// longer both claimed ends; a step whose trains are not both stopped at speed step 1 or below
    /// is left for a later call. Otherwise the join is armed against fresh composition revisions.
    /// </summary>
    private void ArmShuntingStepsLocked()
    {
        foreach (var (id, splitTrain, joinTrain) in world.ShuntingArmRequests())
        {
            if (!controls.TryGetValue(splitTrain, out var cut) || !controls.TryGetValue(joinTrain, out var absorbed))
            {
                world.EndShuntingStep(id, "native_physical_control_claim_required");
                continue;
            }
            if (!PhysicalTrainStopped(cut) || cut.Applied > 1 || !PhysicalTrainStopped(absorbed) || absorbed.Applied > 1)
                continue;
            string? refusal;
            try
            {
                // A fresh composition snapshot supplies the current revisions, so the join request
                // matches the world as it is now.
                var freshSnapshot = world.CapturePhysicalComposition(SessionId, splitTrain, null);
                (_, _, refusal) = world.ArmJoin(splitTrain, joinTrain, new TrainCompositionRequest(freshSnapshot.Revision, freshSnapshot.FormationRevision, freshSnapshot.FreightRevision, true) { SecondaryTrainId = joinTrain },
                    ControlledBody(splitTrain), ControlledBody(joinTrain), PointPositions(), PhysicalRouteBlocks(splitTrain, null), OwnerNow());
            }
            catch (InvalidDataException error)
            {
                // A world validation failure becomes the refusal, and that refusal ends the step
                // just below.
                refusal = error.Message;
            }
            if (refusal is null)
            {
                world.ShuntingStepArmed(id);
                RuntimeTrace.Write($"automation step {id:D} armed the join of train {joinTrain:D} into train {splitTrain:D}");
            }
            else
            {
                world.EndShuntingStep(id, refusal);
            }
        }
    }

    /// <summary>
    /// True when any of the mount, layout, runtime, session, catalog or definition identity in the
    /// request differs from this owner's.
    /// </summary>
    private bool StartupScopeChanged(PhysicalStartupRequest scope)
    {
        return scope.MountId != Scope.MountId || scope.LayoutId != Scope.LayoutId
            || scope.ExpectedRuntimeId != Scope.RuntimeId
            || scope.ExpectedSessionId != SessionId
            || scope.ExpectedCatalogRevision != Scope.CatalogRevision
            || scope.ExpectedDefinitionRevision != Scope.DefinitionRevision;
    }

    /// <summary>
    /// Confirms a split step, returning a refusal code or null on success. A makeup change ends the
    /// step. A moving train or a failed cut returns a refusal but leaves the step open for another
    /// attempt.
    /// </summary>
    private string? ConfirmShuntingSplitLocked(NativePhysicalWorld.PhysicalShuntingStep step,
        Guid actor, NativePhysicalPositionEstimate? laidFrom = null)
    {
        var refusal = FreightMutationRefusal(step.TrainId, actor);
        if (refusal is not null)
            return refusal;
        if (!world.ShuntingMakeupMatches(step))
        {
            world.EndShuntingStep(step.Id, "automation_step_composition_changed");
            return "automation_step_composition_changed";
        }
        var control = controls[step.TrainId];
        // Only a train at speed step 1 or below may be cut.
        if (control.Applied > 1)
            return "train_must_be_stopped";
        // `laidFrom`, when given, is passed to the cut as the position the train stood at before
        // its stretch, and the trace line below notes it.
        var cut = CutLocked(step.TrainId, step.SeparateAt!.Value, control, world.Capture(),
            out var outcome, laidFrom);
        if (cut is not null)
            return cut;
        world.CompleteShuntingStep(step.Id);
        RuntimeTrace.Write($"automation step {step.Id:D} cut train {step.TrainId:D} at {step.SeparateAt!.Value}"
            + (laidFrom is null ? "" : " from where it stood before its stretch")
            + (outcome?.CreatedTrainId is { } made ? $", train {made:D} made" : ""));
        return null;
    }

    /// <summary>
    /// Confirms a join step, returning a refusal code or null with `outcome` set. An arm that no
    /// longer holds ends the step. Other refusals leave it open.
    /// </summary>
    private string? ConfirmShuntingJoinLocked(NativePhysicalWorld.PhysicalShuntingStep step,
        Guid actor, out TrainCompositionOutcome? outcome,
        PhysicalFreightPosition? laidAt = null)
    {
        outcome = null;
        if (!world.ShuntingArmHolds(step))
        {
            world.EndShuntingStep(step.Id, "automation_step_join_arm_ended");
            return "automation_step_join_arm_ended";
        }
        var refusal = FreightMutationRefusal(step.TrainId, actor);
        if (refusal is not null)
            return refusal;
        var position = controls[step.TrainId].Position;
        // Without an explicit `laidAt`, the train's own position must be known and on an edge
        // before it can stand in as the join position.
        if (laidAt is null && (position.Reason is not null || position.EdgeId == Guid.Empty))
            return "native_composition_position_required";
        var localPosition = laidAt ?? new PhysicalFreightPosition(position.EdgeId,
            position.OffsetMm, position.ForwardAlongEdge);
        var snapshot = world.CapturePhysicalComposition(SessionId, step.TrainId, null);
        try
        {
            // Fresh snapshot revisions go with the request, and the partner becomes the secondary
            // train absorbed into this one.
            outcome = world.JoinTrains(SessionId, step.TrainId, new TrainCompositionRequest(snapshot.Revision, snapshot.FormationRevision, snapshot.FreightRevision, true) { SecondaryTrainId = step.PartnerId },
                localPosition, actor, OwnerNow(), PointPositions(), PhysicalRouteBlocks(step.TrainId, null));
        }
        catch (InvalidDataException error)
        {
            // A join refused by the world returns its message, and the step stays open because it
            // is neither completed nor ended.
            return error.Message;
        }
        world.CompleteShuntingStep(step.Id);
        RuntimeTrace.Write($"automation step {step.Id:D} joined train {step.PartnerId:D} into train {step.TrainId:D}"
            + (laidAt is null ? "" : " at the partner's coupler face")
            + (outcome.AbsorbedTrainId is { } absorbed ? $", absorbed train {absorbed:D}" : ""));
        return null;
    }
}
