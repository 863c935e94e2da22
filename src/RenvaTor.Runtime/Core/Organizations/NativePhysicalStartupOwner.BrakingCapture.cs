/*
 * Runs a single braking acquisition for one controlled train: begin, service stop, rest report,
 * then read, cancel or export. BeginBrakingCaptureAsync checks the train, formation, running
 * command, speed-profile selection and zone, and creates the run. RequestBrakingServiceStopAsync
 * sends a tokened speed-step-0 drive, which AdmitExpectedBrakingServiceDrive admits and
 * CompleteExpectedBrakingServiceDrive settles into awaiting rest. SubmitBrakingRest then records
 * the measured distance once the safety rules allow it. The run state (brakingCapture, its pinned
 * control, the seen speed steps and the stand and out-of-band flags) is read and written under the
 * gate lock, and the async steps also hold the mutation semaphore. Most steps re-check the
 * original context, and a failed check invalidates the unfinished run.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Starts one braking acquisition for the exact selected speed profile.
    /// The speed inventory is read outside the owner monitor and accepted only
    /// if the live scope, control, formation and source still match.
    /// </summary>
    internal async Task<NativeBrakingCaptureSnapshot> BeginBrakingCaptureAsync(
        Guid runId,
        Guid actor,
        Guid trainId,
        string zoneKey,
        string referenceLabel,
        NativeBrakingLoadEvidence load,
        CancellationToken cancellation = default)
    {
        // The load evidence is checked before the semaphore is taken, so bad input fails without
        // waiting on other mutations.
        ArgumentNullException.ThrowIfNull(load);
        load.Validate();
        if (string.IsNullOrWhiteSpace(zoneKey))
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        // The semaphore keeps other mutating calls out for the whole begin, including the
        // inventory read that runs outside the gate lock. The finally block always releases it.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            NativeDynamicCalibrationFormation formation;
            PhysicalTrainControl train;
            // This first pass under the lock refuses early, before the inventory read. The receipt
            // is only checked here and is discarded.
            lock (gate)
            {
                train = RequireLiveBrakingTrain(actor, trainId);
                formation = RequireBareFormation(train);
                RefuseOccupiedBrakingRun(runId);
                _ = RequireRunningBrakingReceipt(train, formation, train.Forward);
            }

            // The read is awaited, and C# does not allow an await inside a lock, so it runs
            // between the two locked passes.
            var speedSources = await files
                .ReadLocomotiveSpeedInventoryAsync(
                    Scope.MountId,
                    Scope.CatalogRevision,
                    cancellation)
                .ConfigureAwait(false);
            // The control, formation or running command may have changed during the read, so every
            // check from the first pass runs again here.
            lock (gate)
            {
                // The comparison is by reference, so a control re-claimed for the same train id is
                // a new object and is refused.
                if (!ReferenceEquals(train, RequireLiveBrakingTrain(actor, trainId)))
                {
                    throw Invalid("braking_capture_control_changed");
                }
                formation = RequireBareFormation(train);
                RefuseOccupiedBrakingRun(runId);
                var receipt = RequireRunningBrakingReceipt(train, formation, train.Forward);
                // An inventory read for another mount, organization or catalog revision is
                // refused, even if the rows look usable.
                if (speedSources.MountId != Scope.MountId ||
                    speedSources.OrganizationId != Scope.OrganizationId ||
                    speedSources.CatalogRevision != Scope.CatalogRevision)
                {
                    throw Invalid("native_physical_source_changed");
                }
                // The run measures the first member of the formation, and all the source and
                // binding lookups use that member's rolling stock id.
                var unit = formation.Members[0];
                var source = speedSources.Sources.FirstOrDefault(row => row.LocomotiveId == unit.RollingStockId) ??
                    throw Invalid("native_speed_profile_source_missing");
                // The source's own unavailable reason takes priority over the generic refusal.
                if (source.UnavailableReason is not null || source.Binding is null)
                {
                    throw Invalid(source.UnavailableReason ?? "native_speed_profile_source_unavailable");
                }
                source.Binding.Validate(unit.RollingStockId);
                // The locomotive's profile library must exist and must name a selected variant.
                var library = speedSources.Libraries.FirstOrDefault(
                    row => row.LocomotiveId == unit.RollingStockId) ??
                    throw Invalid("braking_capture_source_invalid");
                if (!library.SelectedVariantId.HasValue)
                {
                    throw Invalid("braking_capture_source_invalid");
                }
                // The IsDefault check stops FirstOrDefault from enumerating a default
                // ImmutableArray, which would throw instead of giving null.
                var selected = (library.Variants.IsDefault
                    ? null
                    : library.Variants.FirstOrDefault(
                        row => row.VariantId == library.SelectedVariantId.Value)) ??
                    throw Invalid("braking_capture_source_invalid");
                // The selected variant's binding is matched against both the inventory source and
                // a binding rebuilt from the live roster, so all three must agree.
                selected.Binding.Validate(unit.RollingStockId);
                if (!selected.Binding.Matches(source.Binding))
                {
                    throw Invalid("native_speed_profile_binding_mismatch");
                }
                var currentBinding = CurrentBrakingBinding(unit.RollingStockId);
                if (!selected.Binding.Matches(currentBinding))
                {
                    throw Invalid("native_speed_profile_binding_mismatch");
                }
                if (controlSpeeds is null)
                {
                    throw Invalid("braking_capture_source_invalid");
                }
                // The baseline is derived from the live speed controller and the train definition.
                // A null baseline is refused in the check below.
                var baseline = NativeCalibrationBaselineIdentity.FromConsist(
                    controlSpeeds,
                    train.Definition);
                // The identity is the variant id in "N" format (32 hex digits, no hyphens), then
                // "|", then the binding's metadata digest. The live profile must carry exactly
                // this string.
                var expectedConfiguration = selected.VariantId.ToString("N") + "|" + selected.Binding.MetadataDigest;
                if (!controlSpeeds.TryGetProfile(unit.RollingStockId, out var liveProfile) ||
                    liveProfile.NativeConfigurationIdentity != expectedConfiguration ||
                    baseline is null)
                {
                    throw Invalid("braking_capture_source_invalid");
                }
                // A throwaway SpeedController built from the selected variant alone gives the
                // identity that the live baseline must match.
                var selectedIdentity = NativeCalibrationBaselineIdentity.Capture(
                    new SpeedController([NativeLocomotiveSpeedCurves.ToSpeedProfile(selected)]),
                    [selected.Binding.LocomotiveId]);
                if (!NativeCalibrationBaselineIdentity.Matches(baseline, selectedIdentity))
                {
                    throw Invalid("braking_capture_source_invalid");
                }
                // The full context check runs with the values just found, before the new run
                // exists. Later checks use the copies stored on the run.
                if (!TryBrakingOriginalContext(
                    train,
                    selected.Binding,
                    formation,
                    baseline,
                    selected.VariantId.ToString("N") + "|" + selected.Binding.MetadataDigest,
                    actor,
                    out var refusal))
                {
                    throw Invalid(refusal ?? "braking_capture_control_changed");
                }
                // The zone key supplied must be the zone the train's freshly refreshed motion
                // context is in.
                var zone = RequireCurrentDirectedBrakingZone(train, zoneKey);
                // The new capture replaces any earlier run object. RefuseOccupiedBrakingRun has
                // already refused pending or finished ones.
                brakingCapture = new NativeBrakingCapture(
                    runId,
                    Scope,
                    SessionId,
                    train.Definition.TrainId,
                    actor,
                    selected.VariantId,
                    selected.Binding,
                    formation,
                    baseline,
                    train.Forward,
                    receipt,
                    zone,
                    referenceLabel,
                    load,
                    OwnerNow());
                // The control is pinned by reference. Later context checks refuse if the
                // dictionary entry for the train is ever a different object.
                brakingCaptureControl = train;
                // The step set restarts with only the running command's step. The service-stop
                // request needs exactly that single entry.
                brakingCaptureSteps.Clear();
                if (receipt.Command.SpeedStep is { } stepValue)
                {
                    _ = brakingCaptureSteps.Add(stepValue);
                }
                // The out-of-band and stand flags are per-run inputs to the safety facts, so they
                // are reset for each run.
                brakingCaptureOutOfBand = false;
                brakingCaptureObservedStand = false;
                return brakingCapture.Snapshot();
            }
        }
        finally
        {
            _ = mutation.Release();
        }
    }

    /// <summary>
    /// Requests the service stop for the pending braking run and records the
    /// runtime observation of its result.
    /// </summary>
    internal async Task<NativeBrakingCaptureSnapshot> RequestBrakingServiceStopAsync(
        Guid runId,
        Guid actor,
        long? expectedRevision = null,
        CancellationToken cancellation = default)
    {
        // The semaphore is held through the drive and the reading of its outcome, so no other
        // mutation can step in before the result is recorded.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            PhysicalTrainControl train;
            long purgeGeneration;
            lock (gate)
            {
                train = RequireBrakingRun(runId, actor);
                // The revision check comes before the completed shortcut, so a caller with a stale
                // revision goes through RequireExpectedBrakingRevision even for a finished run.
                var snapshot0 = brakingCapture!.Snapshot();
                RequireExpectedBrakingRevision(expectedRevision, snapshot0.Revision);
                // Repeating the request on a completed run returns its snapshot unchanged.
                if (brakingCapture.IsCompleted)
                {
                    return snapshot0;
                }
                if (brakingCapture.IsTerminal)
                {
                    throw Invalid("braking_capture_cancelled");
                }
                // When the context is lost and no tokened stop is outstanding, the run is
                // invalidated. When one is outstanding, the run is left alone and only this call
                // is refused.
                if (!TryBrakingOriginalContext(train, out var contextRefusal))
                {
                    // A tokened service drive may still be in flight; the run is then left
                    // pending and the operator retries.
                    var activeService = brakingCaptureControl is not null &&
                        brakingCapture.HasPendingExpected;
                    if (!activeService)
                    {
                        InvalidateUnfinishedBraking(
                            train,
                            contextRefusal ?? "braking_capture_control_changed",
                            includeAwaitingRest: true);
                    }
                    throw Invalid(contextRefusal ?? "braking_capture_control_changed");
                }
                // Exactly one recorded step, equal to the running command's step, means no other
                // speed command reached the train since the run started.
                if (brakingCapture.Status != NativeBrakingCapture.RunningBoundStatus ||
                    brakingCaptureSteps.Count != 1 ||
                    brakingCapture.RunningReceipts[0].Command.SpeedStep is not { } runningStep ||
                    !brakingCaptureSteps.Contains(runningStep))
                {
                    throw Invalid("braking_capture_command_unavailable");
                }
                // At this point the train must still be running on the receipt's generation, with
                // nothing pending or stopping.
                if (!BrakingCaptureConsumable(train, running: true, out var refusal))
                {
                    InvalidateUnfinishedBraking(
                        train,
                        refusal ?? "braking_capture_command_unavailable",
                        includeAwaitingRest: true);
                    throw Invalid(refusal ?? "braking_capture_command_unavailable");
                }
                // The generation is kept so the purge after a failed drive can tell the drive's
                // own advance from a later command.
                purgeGeneration = train.Generation;
            }

            // A fresh token for each request ties exactly this drive to the mark on the run.
            // Admission and completion both compare against it.
            var serviceToken = Guid.NewGuid();
            // The run object is held locally, so after the await a replaced brakingCapture is
            // noticed by reference.
            var capture = brakingCapture!;
            lock (gate)
            {
                // The operator's mark is the service request the stop is attributed to.
                capture.MarkServiceRequest(serviceToken, OwnerNow());
            }
            PhysicalControlResult result;
            try
            {
                // Speed step 0 is the service stop; AdmitExpectedBrakingServiceDrive admits a
                // tokened drive only with step 0 in the run's direction.
                var request = new PhysicalControlRequest(
                    StartupScope(),
                    train.Definition.TrainId,
                    0,
                    null,
                    capture.TrainForward);
                // The service token is passed to the drive. The other positional arguments are
                // left at their neutral values.
                result = await CommandControlAsync(
                        request, "/api/v1/organization-files/physical-control/drive", actor, cancellation,
                        null, null, false, null, false, null, null, null, null, false, serviceToken, false)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // A timeout leaves the drive's effect unknown, so the expected token is retired,
                // the run is invalidated and the train may be marked motion-uncertain before
                // rethrowing.
                lock (gate)
                {
                    capture.RetireExpected();
                    TryInvalidateBrakingPending(capture, "braking_capture_command_unavailable");
                }
                _ = TryPurgePhysicalActivityAfterBrakingDeadline(train, purgeGeneration);
                throw;
            }
            catch (InvalidOperationException exception) when (exception.Message == "consist_motion_unknown")
            {
                lock (gate)
                {
                    // Unknown consist motion also sets the out-of-band flag. The safety facts read
                    // that flag.
                    capture.RetireExpected();
                    brakingCaptureOutOfBand = true;
                    TryInvalidateBrakingPending(capture, exception.Message);
                }
                _ = TryPurgePhysicalActivityAfterBrakingDeadline(train, purgeGeneration);
                throw;
            }
            catch (InvalidOperationException exception) when (TransportFault(exception))
            {
                lock (gate)
                {
                    // A wire fault is handled like unknown motion, because the command may or may
                    // not have reached the decoder.
                    capture.RetireExpected();
                    brakingCaptureOutOfBand = true;
                    TryInvalidateBrakingPending(capture, exception.Message);
                }
                _ = TryPurgePhysicalActivityAfterBrakingDeadline(train, purgeGeneration);
                throw;
            }
            // The mutation remains held until the outcome of the service stop is read.
            lock (gate)
            {
                // A release during the drive ends the run with the release reason, whatever the
                // drive result was.
                if (released)
                {
                    TryInvalidateBrakingPending(capture, "native_physical_startup_released");
                    throw Invalid("native_physical_startup_released");
                }
                // A different run object means the run was replaced while the drive was awaited.
                // The replacement is not touched.
                if (!ReferenceEquals(capture, brakingCapture))
                {
                    throw Invalid("braking_capture_command_unavailable");
                }
                // The completion of the tokened drive (CompleteExpectedBrakingServiceDrive) moves
                // the run to awaiting rest; any other outcome ends the run, a definite refusal
                // taking priority over the run's own reason.
                if (capture.Status != NativeBrakingCapture.AwaitingRestStatus)
                {
                    // An explicit refusal from a failed result wins. For example, a result with
                    // Success false and ErrorMessage set gives that message, and otherwise the
                    // run's own invalidation reason or the generic refusal is used.
                    var failure = !result.Success && result.ErrorMessage is { } definite
                        ? definite
                        : capture.Snapshot().Reason ?? "braking_capture_command_unavailable";
                    capture.RetireExpected();
                    TryInvalidateBrakingPending(capture, failure);
                    throw Invalid(failure);
                }
                // Only a run that the tokened drive's completion moved to awaiting rest gets here.
                return capture.Snapshot();
            }
        }
        finally
        {
            _ = mutation.Release();
        }
    }

    /// <summary>
    /// After a service drive whose outcome is unknown, the train's motion is no longer known: while
    /// the control is the same and no command after the drive's own has advanced its generation,
    /// the train is marked motion-uncertain and its unfinished braking run ends.
    /// </summary>
    private bool TryPurgePhysicalActivityAfterBrakingDeadline(PhysicalTrainControl train, long generation)
    {
        lock (gate)
        {
            // One generation of advance is allowed for the drive itself. With a captured
            // generation of 7, generation 8 still purges, and generation 9 means a later command
            // took over, so nothing is done.
            if (released ||
                !controls.TryGetValue(train.Definition.TrainId, out var current) ||
                !ReferenceEquals(current, train) ||
                train.Generation > generation + 1)
            {
                return false;
            }
            // The motion-uncertain mark makes BrakingCaptureConsumable and
            // RequireRunningBrakingReceipt refuse until the mark is cleared elsewhere.
            train.MotionUncertain = true;
            InvalidateUnfinishedBraking(train, "braking_capture_command_unavailable", includeAwaitingRest: true);
            return true;
        }
    }

    /// <summary>
    /// A fault of the wire to the command station (a failed or incomplete write or read, a closed
    /// or unopened transport), as against a refusal of the command itself.
    /// </summary>
    private static bool TransportFault(InvalidOperationException exception) =>
        exception.Message is { } message
        && (message.StartsWith("transport_", StringComparison.Ordinal)
            || message.Contains("_transport_", StringComparison.Ordinal));

    /// <summary>
    /// Records the operator's measured rest distance, only for a run in awaiting rest with the
    /// train stood on the service-stop generation, and only if the safety rules allow the capture.
    /// </summary>
    internal NativeBrakingCaptureSnapshot SubmitBrakingRest(
        Guid runId,
        Guid actor,
        double distanceFromReferenceMm,
        string origin,
        long? expectedRevision = null)
    {
        lock (gate)
        {
            var train = RequireBrakingRun(runId, actor);
            var current = brakingCapture!.Snapshot();
            // As with the service stop, the revision is checked before the completed shortcut, so
            // repeat submissions return the stored result.
            RequireExpectedBrakingRevision(expectedRevision, current.Revision);
            if (brakingCapture.IsCompleted)
            {
                return current;
            }
            if (brakingCapture.IsTerminal)
            {
                throw Invalid("braking_capture_cancelled");
            }
            // Loss of context during awaiting rest ends the run, because includeAwaitingRest is
            // true.
            if (!TryBrakingOriginalContext(train, out var contextRefusal))
            {
                InvalidateUnfinishedBraking(
                    train,
                    contextRefusal ?? "braking_capture_control_changed",
                    includeAwaitingRest: true);
                throw Invalid(contextRefusal ?? "braking_capture_control_changed");
            }
            if (brakingCapture.Status != "awaiting-rest")
            {
                throw Invalid("braking_capture_command_unavailable");
            }
            // When running is false, the train must show no applied speed and still be on the
            // generation the service stop recorded.
            if (!BrakingCaptureConsumable(train, running: false, out var refusal))
            {
                InvalidateUnfinishedBraking(
                    train,
                    refusal ?? "braking_capture_command_unavailable",
                    includeAwaitingRest: true);
                throw Invalid(refusal ?? "braking_capture_command_unavailable");
            }
            // The facts include the observed stand, the out-of-band flag, the reported distance,
            // the running step, the profile stopping distance and the train's current block. A
            // refusal ends the run with the rule's reason.
            var safetyDecision = safetyRules.RequireCapture(
                BrakingCaptureRuleFactsLocked(
                    distanceFromReferenceMm,
                    currentBlockId: SafetyLocationLocked(train, null)),
                OwnerNow(),
                train.Definition.TrainId);
            if (!safetyDecision.Allowed)
            {
                var safetyReason = safetyDecision.Reason ?? "braking_capture_command_unavailable";
                InvalidateUnfinishedBraking(train, safetyReason, includeAwaitingRest: true);
                throw Invalid(safetyReason);
            }
            // The same timestamp is passed as both time arguments, so the two stored times are
            // equal.
            var observationTime = OwnerNow();
            var completed = brakingCapture.CompleteRest(
                distanceFromReferenceMm,
                origin,
                observationTime,
                observationTime);
            // A completed observation is kept in brakingCaptureRetained. A null observation leaves
            // the earlier retained value in place.
            brakingCaptureRetained = completed.Observation ?? brakingCaptureRetained;
            return completed;
        }
    }

    internal NativeBrakingCaptureSnapshot ReadBrakingCapture(Guid runId, Guid actor)
    {
        lock (gate)
        {
            // The observation pass runs first, so the snapshot reflects any invalidation or stand
            // detection up to now.
            ObserveBrakingCaptureLocked(null);
            return RequireBrakingSnapshot(runId, actor);
        }
    }

    /// <summary>
    /// Cancels the pending run of the same operator. A completed observation
    /// is retained and returned unchanged.
    /// </summary>
    internal NativeBrakingCaptureSnapshot CancelBrakingCapture(
        Guid runId,
        Guid actor,
        long? expectedRevision = null)
    {
        lock (gate)
        {
            var run = brakingCapture;
            if (run is not null && run.RunId == runId)
            {
                // A different operator is refused before the revision check, and nothing is
                // changed.
                if (run.OperatorId != actor)
                {
                    throw Invalid("braking_capture_control_changed");
                }
                RequireExpectedBrakingRevision(expectedRevision, run.Snapshot().Revision);
                // Cancelling a completed run does not undo it: its observation is retained and the
                // snapshot is returned.
                if (run.IsCompleted)
                {
                    brakingCaptureRetained = run.CompletedObservation ?? brakingCaptureRetained;
                    return run.Snapshot();
                }
                // The outstanding token is retired first, so a stop drive still in flight no
                // longer matches this run.
                run.RetireExpected();
                return run.Cancel();
            }
            throw Invalid("braking_capture_run_missing");
        }
    }

    /// <summary>
    /// Exports the current braking run together with the observed stand flag.
    /// </summary>
    internal NativeBrakingCaptureRecording? CaptureBrakingCapture()
    {
        lock (gate)
        {
            // The export's snapshot is overlaid with the stand flag, because the flag is kept
            // outside the run object.
            var recording = brakingCapture?.Export();
            return recording is null
                ? null
                : recording with
                {
                    Snapshot = recording.Snapshot with
                    {
                        RuntimeObservedStand = brakingCaptureObservedStand
                    }
                };
        }
    }

    /// <summary>
    /// Lookup and ownership checks match RequireBrakingRun, but this returns a snapshot instead of
    /// the control, and a missing pinned control is not refused.
    /// </summary>
    private NativeBrakingCaptureSnapshot RequireBrakingSnapshot(Guid runId, Guid actor)
    {
        var run = brakingCapture;
        if (run is null || run.RunId != runId)
        {
            throw Invalid("braking_capture_run_missing");
        }
        if (run.OperatorId != actor)
        {
            throw Invalid("braking_capture_control_changed");
        }
        return run.Snapshot() with { RuntimeObservedStand = brakingCaptureObservedStand };
    }

    /// <summary>
    /// A drive result becomes a braking receipt only with a single unit, a speed step from 2 to
    /// 128, and exactly one connected power unit whose locomotive, connection and address match.
    /// </summary>
    private void CaptureBrakingRunningReceipt(PhysicalTrainControl train, NativeManualControlResult result)
    {
        if (result.Units.Length != 1)
        {
            return;
        }
        if (result.Units[0].Command.SpeedStep is not (>= 2 and <= 128))
        {
            return;
        }
        // The old receipt is cleared first, so any early return or rejected receipt leaves the
        // train with none instead of a stale one.
        train.BrakingRunningReceipt = null;
        try
        {
            var receipt = NativeBrakingUnitReceipt.FromAcknowledged(
                result,
                result.Units[0],
                Guid.NewGuid(),
                train.Generation,
                OwnerNow(),
                true);
            var activePowerUnits = train.Definition.PowerUnits
                .Where(row => !row.WithoutConnection)
                .ToArray();
            if (activePowerUnits.Length != 1)
            {
                return;
            }
            var powerUnit = activePowerUnits[0];
            // An empty power-unit connection id falls back to the train's output connection.
            var expectedConnectionId = powerUnit.ConnectionId == Guid.Empty
                ? train.Definition.OutputConnectionId
                : powerUnit.ConnectionId;
            if (receipt.Command.LocomotiveId != powerUnit.LocoId ||
                receipt.Command.ConnectionId != expectedConnectionId ||
                receipt.Command.Address != powerUnit.RealDccAddress)
            {
                return;
            }
            train.BrakingRunningReceipt = receipt;
        }
        catch (InvalidDataException)
        {
            // A locomotive without a valid braking receipt remains
            // ordinarily drivable.
        }
    }

    private bool AdmitExpectedBrakingServiceDrive(
        PhysicalTrainControl train,
        PhysicalControlRequest request,
        Guid actor,
        Guid token,
        out string? refusal)
    {
        refusal = null;
        // Every condition must hold. For example, a step-0 drive with the right token but the
        // opposite direction, or sent after another command has raised the generation past the
        // running one, falls to the generic refusal.
        if (token != Guid.Empty &&
            brakingCapture is { IsTerminal: false } run &&
            brakingCaptureControl is not null &&
            ReferenceEquals(brakingCaptureControl, train) &&
            run.MatchesExpectedToken(token) &&
            request.SpeedStep == 0 &&
            request.TrainId == run.TrainId &&
            actor == run.OperatorId &&
            request.Forward == run.TrainForward &&
            train.Forward == run.TrainForward &&
            train.Generation == run.RunningGeneration &&
            train.BrakingRunningReceipt is { } receipt &&
            receipt.AcknowledgementId == run.RunningReceipts[0].AcknowledgementId &&
            receipt.Command.Forward == run.RunningReceipts[0].Command.Forward)
        {
            // Even a matching drive is refused when the stored original context no longer holds.
            if (!TryBrakingOriginalContext(train, out refusal))
            {
                refusal ??= "braking_capture_control_changed";
                return false;
            }
            return true;
        }
        refusal = "braking_capture_command_unavailable";
        return false;
    }

    private void CompleteExpectedBrakingServiceDrive(
        PhysicalTrainControl train,
        NativeManualControlResult result,
        long version,
        Guid? token,
        bool stopOnly,
        bool accepted)
    {
        // Drives that are not the run's tokened transition for this version are ignored, so
        // ordinary drives pass through without affecting the run.
        if (brakingCapture is null ||
            brakingCaptureControl is null ||
            !ReferenceEquals(brakingCaptureControl, train) ||
            token is not { } actualToken ||
            !brakingCapture.MatchesExpectedTransition(actualToken, version))
        {
            return;
        }
        // A lost context ends the run instead of recording the stop.
        if (!TryBrakingOriginalContext(train, out var refusal))
        {
            InvalidateUnfinishedBraking(
                train,
                refusal ?? "braking_capture_control_changed",
                includeAwaitingRest: true);
            return;
        }
        // Only an accepted, certain, single-unit result with no stop entries counts as the service
        // stop. Anything else ends the run with the result's reason.
        if (stopOnly ||
            !accepted ||
            !result.Accepted ||
            result.EffectUncertain ||
            result.Units.IsDefaultOrEmpty ||
            !result.Stops.IsDefaultOrEmpty ||
            result.Units.Length != 1)
        {
            InvalidateUnfinishedBraking(
                train,
                result.Reason ?? "braking_capture_command_unavailable",
                includeAwaitingRest: true);
            return;
        }
        var unit = result.Units[0];
        try
        {
            brakingCapture.CompleteServiceStop(
                result,
                unit,
                Guid.NewGuid(),
                version,
                OwnerNow());
            // The step-0 entry joins the running step. A second service-stop request then no
            // longer finds the single recorded step it needs.
            if (unit.Command.SpeedStep is { } stepValue)
            {
                _ = brakingCaptureSteps.Add(stepValue);
            }
        }
        catch (InvalidDataException exception)
        {
            InvalidateUnfinishedBraking(train, exception.Message, includeAwaitingRest: true);
        }
    }

    private void RetireExpectedBrakingDispatch(Guid runId, Guid actor, Guid token, string? reason)
    {
        lock (gate)
        {
            var run = brakingCapture;
            // Only the dispatch of this exact run, operator and token, while its transition is
            // still pending, is retired. Late or foreign calls do nothing.
            if (run is null ||
                run.RunId != runId ||
                run.OperatorId != actor ||
                !run.MatchesExpectedToken(token) ||
                !run.HasPendingExpected)
            {
                return;
            }
            // The pinned control may be null. InvalidateUnfinishedBraking then skips its control
            // comparison.
            InvalidateUnfinishedBraking(
                brakingCaptureControl,
                string.IsNullOrEmpty(reason)
                    ? "braking_capture_command_unavailable"
                    : reason,
                includeAwaitingRest: true);
        }
    }

    private void ObserveBrakingCaptureLocked(BlockOccupancyTick? pass)
    {
        var run = brakingCapture;
        if (run is null || run.IsTerminal || run.IsCompleted)
        {
            return;
        }
        // A missing pinned control, or a dictionary entry that is no longer the same object, ends
        // the pending run.
        if (brakingCaptureControl is null ||
            !controls.TryGetValue(run.TrainId, out var current) ||
            !ReferenceEquals(current, brakingCaptureControl))
        {
            TryInvalidateBrakingPending(run, "braking_capture_control_changed");
            return;
        }
        if (!TryBrakingOriginalContext(
            current,
            out var contextRefusal,
            pass))
        {
            TryInvalidateBrakingPending(run, contextRefusal ?? "braking_capture_control_changed");
            return;
        }
        // A stand is only looked for while awaiting rest and with applied speed at most 1.
        if (run.Status != "awaiting-rest" || current.Applied > 1)
        {
            return;
        }
        var position = current.Position;
        // A position estimate with no refusal reason and an estimated step of at most 1 sets the
        // stand flag. Nothing here clears it, so it lasts for the rest of the run.
        if (position is not null && position.Reason is null && position.EstimatedSpeedStep <= 1)
        {
            brakingCaptureObservedStand = true;
        }
    }

    private void InvalidateUnfinishedBraking(
        PhysicalTrainControl? train,
        string reason,
        bool includeAwaitingRest)
    {
        // Completed runs are never invalidated, so a finished observation survives later faults.
        if (brakingCapture is null || brakingCapture.IsCompleted)
        {
            return;
        }
        // A call about another control object leaves the run alone. A null train skips this check.
        if (train is not null &&
            brakingCaptureControl is not null &&
            !ReferenceEquals(brakingCaptureControl, train))
        {
            return;
        }
        // With includeAwaitingRest false, a run already past its stop is kept.
        if (!includeAwaitingRest && brakingCapture.Status == "awaiting-rest")
        {
            return;
        }
        TryInvalidateBrakingPending(brakingCapture, reason);
    }

    private void CloseBrakingCapturePending()
    {
        lock (gate)
        {
            var run = brakingCapture;
            // A completed observation is moved to the retained slot. The invalidation after it
            // does nothing for a completed run.
            if (run is not null && run.IsCompleted)
            {
                brakingCaptureRetained = run.CompletedObservation ?? brakingCaptureRetained;
            }
            TryInvalidateBrakingPending(brakingCapture, "braking_capture_released");
        }
    }

    private static void TryInvalidateBrakingPending(NativeBrakingCapture? run, string reason)
    {
        if (run is null || run.IsCompleted)
        {
            return;
        }
        // Exceptions from the run's invalidation are swallowed. This helper is called from catch
        // blocks before rethrowing, and this keeps the original exception from being replaced.
        try
        {
            run.Invalidate(reason);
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

    private bool BrakingCaptureConsumable(
        PhysicalTrainControl train,
        bool running,
        out string? refusal)
    {
        if (!TryBrakingOriginalContext(train, out refusal))
        {
            return false;
        }
        // These are the same idle and known-state conditions that RequireRunningBrakingReceipt
        // demands when a run starts.
        if (train.Pending is not null ||
            train.Stopping ||
            train.HostedStops != 0 ||
            train.MotionUncertain ||
            !train.SpeedKnown ||
            !train.DirectionKnown ||
            train.Status != "accepted")
        {
            refusal = "braking_capture_command_unavailable";
            return false;
        }
        // When running is true, the train must still apply a speed above 1 on the receipt's
        // generation, meaning no command has replaced the running one.
        if (running)
        {
            if (train.Applied <= 1 ||
                train.BrakingRunningReceipt is null ||
                train.Generation != train.BrakingRunningReceipt.ControlGeneration)
            {
                refusal = "braking_capture_command_unavailable";
                return false;
            }
        }
        else if (train.Applied != 0 || train.Generation != brakingCapture!.ServiceGeneration)
        {
            refusal = "braking_capture_command_unavailable";
            return false;
        }
        return true;
    }

    private bool TryBrakingOriginalContext(
        PhysicalTrainControl train,
        out string? refusal,
        BlockOccupancyTick? pass = null)
    {
        // Without a run there are no stored originals to compare, so the check refuses.
        if (brakingCapture is null)
        {
            refusal = "braking_capture_run_missing";
            return false;
        }
        return TryBrakingOriginalContext(
            train,
            brakingCapture.OriginalBinding,
            brakingCapture.OriginalFormation,
            brakingCapture.BaselineIdentity,
            brakingCapture.SelectedConfigurationIdentity,
            brakingCapture.OperatorId,
            out refusal,
            pass);
    }

    private bool TryBrakingOriginalContext(
        PhysicalTrainControl train,
        NativeLocomotiveSpeedBinding binding,
        NativeDynamicCalibrationFormation formation,
        string baselineIdentity,
        string selectedIdentity,
        Guid actor,
        out string? refusal,
        BlockOccupancyTick? pass = null)
    {
        refusal = null;
        if (released)
        {
            refusal = "native_physical_startup_released";
            return false;
        }
        // Inactive, ending or held control refuses every braking step.
        if (!controlActive || controlEnding || controlHold is not null)
        {
            refusal = "braking_capture_command_unavailable";
            return false;
        }
        // Both the claimant and the control object identity must be unchanged.
        if (train.Actor != actor ||
            !controls.TryGetValue(train.Definition.TrainId, out var current) ||
            !ReferenceEquals(current, train))
        {
            refusal = "braking_capture_control_changed";
            return false;
        }
        // While a run is live, the pinned control must be the current one.
        if (brakingCapture is { IsTerminal: false } &&
            brakingCaptureControl is not null &&
            !ReferenceEquals(current, brakingCaptureControl))
        {
            refusal = "braking_capture_control_changed";
            return false;
        }
        // A run from another session or scope is refused, even on the same control.
        if (brakingCapture is not null &&
            (brakingCapture.SessionId != SessionId || brakingCapture.Scope != Scope))
        {
            refusal = "braking_capture_control_changed";
            return false;
        }
        // Authorization, hardware and address-contest refusals each pass their own reason through.
        if (controlAuthorization?.Invoke() is { } authorizationReason)
        {
            refusal = authorizationReason;
            return false;
        }
        if (hardware.CaptureManualControlRefusal(lease) is { } hardwareReason)
        {
            refusal = hardwareReason;
            return false;
        }
        if (TrainHasContestLocked(train.Definition.TrainId))
        {
            refusal = "physical_cab_real_address_contested";
            return false;
        }
        // A source failure reports its exception message as the refusal instead of throwing.
        try
        {
            RequireSource();
        }
        catch (InvalidDataException exception)
        {
            refusal = exception.Message;
            return false;
        }
        if (files.Snapshot.MountId != Scope.MountId)
        {
            refusal = "native_physical_source_changed";
            return false;
        }
        // The formation is captured again from the world, optionally with the given occupancy
        // tick, and must match the stored hash, revision and provenance. The capture's own refusal
        // reason wins when it has one.
        var captured = NativeDynamicCalibrationFormation.Capture(
            input.Definition,
            CaptureWorld(pass),
            train.Definition.TrainId,
            out var formationRefusal);
        if (captured is null ||
            captured.Hash != formation.Hash ||
            captured.Revision != formation.Revision ||
            captured.Provenance != formation.Provenance)
        {
            refusal = formationRefusal ?? "braking_capture_formation_invalid";
            return false;
        }
        NativeLocomotiveSpeedBinding currentBinding;
        try
        {
            // The binding is rebuilt from the live roster, so a changed decoder or roster entry
            // shows up as a mismatch.
            currentBinding = CurrentBrakingBinding(binding.LocomotiveId);
        }
        catch (InvalidDataException exception)
        {
            refusal = exception.Message;
            return false;
        }
        if (!binding.Matches(currentBinding))
        {
            refusal = "native_speed_profile_binding_mismatch";
            return false;
        }
        // The live profile must still carry the stored configuration identity, and the consist
        // baseline must still match the stored baseline.
        if (controlSpeeds is null ||
            !controlSpeeds.TryGetProfile(binding.LocomotiveId, out var liveProfile) ||
            liveProfile.NativeConfigurationIdentity != selectedIdentity)
        {
            refusal = "braking_capture_source_invalid";
            return false;
        }
        var currentBaseline = NativeCalibrationBaselineIdentity.FromConsist(
            controlSpeeds,
            train.Definition);
        if (!NativeCalibrationBaselineIdentity.Matches(baselineIdentity, currentBaseline))
        {
            refusal = "braking_capture_source_invalid";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the binding from the roster's locomotive entry and decoder catalog. An entry that is
    /// missing or not a locomotive is refused, and Validate may reject the result.
    /// </summary>
    private NativeLocomotiveSpeedBinding CurrentBrakingBinding(Guid locomotiveId)
    {
        var stock = input.Definition.Roster.Inventory.FirstOrDefault(
            row => row.Id == locomotiveId && row.IsLocomotive) ??
            throw Invalid("braking_capture_binding_unavailable");
        var binding = NativeLocomotiveSpeedBinding.Capture(
            stock,
            input.Definition.Roster.DecoderCatalog);
        binding.Validate(locomotiveId);
        return binding;
    }

    private NativeBrakingCaptureFacts BrakingCaptureRuleFactsLocked(
        double distanceFromReferenceMm,
        Guid? currentBlockId)
    {
        var command = brakingCapture!.RunningReceipts[0].Command;
        // A null running step becomes 0, which fails the at-least-2 guard, so no stopping-distance
        // estimate is made.
        var runningStep = command.SpeedStep.GetValueOrDefault();
        double runningProfileDistanceMm = 0;
        var runningDecelerationKnown = false;
        if (controlSpeeds is not null &&
            runningStep >= 2 &&
            controlSpeeds.DecelerationIsMeasured(command.LocomotiveId))
        {
            var estimate = controlSpeeds.ResolveStoppingDistance(
                command.LocomotiveId,
                runningStep,
                command.Forward ?? true,
                "");
            // The profile distance is only used when the estimate is resolved, not marked
            // measured, finite and positive. Otherwise it stays 0 and marked unknown.
            runningDecelerationKnown = estimate.IsResolved &&
                !estimate.IsMeasured &&
                double.IsFinite(estimate.DistanceMillimetres) &&
                estimate.DistanceMillimetres > 0;
            if (runningDecelerationKnown)
            {
                runningProfileDistanceMm = estimate.DistanceMillimetres;
            }
        }
        return new NativeBrakingCaptureFacts(
            brakingCaptureObservedStand,
            brakingCaptureOutOfBand,
            distanceFromReferenceMm,
            runningDecelerationKnown,
            runningProfileDistanceMm,
            runningStep)
        {
            CurrentBlockId = currentBlockId
        };
    }

    private NativeBrakingUnitReceipt RequireRunningBrakingReceipt(
        PhysicalTrainControl train,
        NativeDynamicCalibrationFormation formation,
        bool trainForward)
    {
        // Any pending, stopping, uncertain or unknown state, an applied speed of at most 1, a
        // non-accepted status, or a receipt from another generation means there is no usable
        // running command.
        if (train.Pending is not null ||
            train.Stopping ||
            train.HostedStops != 0 ||
            train.MotionUncertain ||
            !train.SpeedKnown ||
            !train.DirectionKnown ||
            train.Applied <= 1 ||
            train.Status != "accepted" ||
            train.BrakingRunningReceipt is not { } receipt ||
            train.Generation != receipt.ControlGeneration)
        {
            throw Invalid("braking_capture_command_unavailable");
        }
        receipt.Validate(true);
        var unit = formation.Members[0];
        // The command direction must follow the unit's facing. With trainForward true, a unit
        // facing forward needs Forward true, and a unit facing backward or of unknown facing needs
        // Forward false.
        if (receipt.Command.LocomotiveId != unit.RollingStockId ||
            receipt.Command.ConnectionId != unit.ConnectionId ||
            receipt.Command.Address != unit.DecoderAddress ||
            receipt.Command.Forward != (unit.FacingForward == true ? trainForward : !trainForward))
        {
            throw Invalid("braking_capture_command_invalid");
        }
        return receipt;
    }

    private NativeDynamicCalibrationZone RequireCurrentDirectedBrakingZone(
        PhysicalTrainControl train)
    {
        if (controlCalibrationZones.IsDefaultOrEmpty || controlSpeeds is null)
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        // The train's motion is refreshed, and the zone is the one named by the fresh context.
        RefreshTrainMotion(train, world.Capture(), null);
        var changed = train.MotionContext;
        if (changed is null ||
            changed.Refusal is not null ||
            string.IsNullOrEmpty(changed.ZoneKey))
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        return RequireCurrentDirectedBrakingZone(train, changed.ZoneKey);
    }

    private NativeDynamicCalibrationZone RequireCurrentDirectedBrakingZone(
        PhysicalTrainControl train,
        string zoneKey)
    {
        if (controlCalibrationZones.IsDefaultOrEmpty || controlSpeeds is null)
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        // The motion is refreshed from a new world capture, so the zone test uses the train's
        // present position and not a cached one.
        RefreshTrainMotion(train, world.Capture(), null);
        var changed = train.MotionContext;
        if (changed is null ||
            changed.Refusal is not null ||
            string.IsNullOrEmpty(changed.ZoneKey))
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        // The zone must be the named one and be usable: no diagnostic, a positive length and at
        // least one edge.
        var zone = controlCalibrationZones.FirstOrDefault(
            row => row.Key == zoneKey &&
                row.Diagnostic is null &&
                row.DistanceMm > 0 &&
                !row.EdgeIds.IsDefaultOrEmpty) ??
            throw Invalid("braking_capture_zone_unavailable");
        // The train's current zone and grade must match the named zone, so a key supplied for
        // another stretch is refused.
        if (zone.Key != changed.ZoneKey || zone.Grade != changed.Grade)
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        // The edge sequence is compared only when the motion context lists edges, and then order
        // matters.
        if (!changed.ZoneEdgeIds.IsDefaultOrEmpty &&
            !zone.EdgeIds.SequenceEqual(changed.ZoneEdgeIds))
        {
            throw Invalid("braking_capture_zone_unavailable");
        }
        return zone;
    }

    private PhysicalTrainControl RequireLiveBrakingTrain(Guid actor, Guid trainId)
    {
        // Availability and source are checked first and throw their own reasons.
        RequireAvailable();
        RequireSource();
        if (!controlActive || controlEnding || controlHold is not null)
        {
            throw Invalid("native_physical_control_inactive");
        }
        // The control must exist and be claimed by this actor.
        if (!controls.TryGetValue(trainId, out var train) || train.Actor != actor)
        {
            throw Invalid("native_physical_control_claim_required");
        }
        if (TrainHasContestLocked(train.Definition.TrainId))
        {
            throw Invalid("physical_cab_real_address_contested");
        }
        return train;
    }

    private PhysicalTrainControl RequireBrakingRun(Guid runId, Guid actor)
    {
        if (brakingCapture is null || brakingCapture.RunId != runId)
        {
            throw Invalid("braking_capture_run_missing");
        }
        if (brakingCapture.OperatorId != actor)
        {
            throw Invalid("braking_capture_control_changed");
        }
        // The run's pinned control is returned, not the dictionary entry, so callers check that
        // entry through the context test.
        return brakingCaptureControl ??
            throw Invalid("braking_capture_run_missing");
    }

    private void RefuseOccupiedBrakingRun(Guid runId)
    {
        // An empty run id is refused, even when no run exists.
        if (runId == Guid.Empty)
        {
            throw Invalid("braking_capture_scope_invalid");
        }
        if (brakingCapture is null)
        {
            return;
        }
        // A cancelled or invalidated run may be replaced by a new one.
        if (brakingCapture.IsCancelled || brakingCapture.Status == "invalidated")
        {
            return;
        }
        // Any other run blocks a new one. A completed run, or any run while an observation is
        // retained, reports finished, and otherwise the run is still pending.
        throw Invalid(brakingCapture.IsCompleted || brakingCaptureRetained is not null
            ? "braking_capture_finished"
            : "braking_capture_pending");
    }
}
