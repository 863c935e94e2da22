/*
 * Tracks a guided calibration between two detectors as a series of timed passes. Arm takes
 * ownership of a sensor capture and a throttle command after checking detector addresses, idle
 * baselines, pass limits and duplicate steps. Observe, also reached through Drain, pulls
 * transitions from that capture, accumulates them, and reruns the reducer over the whole list
 * after each one. When the reducer reports completion, CompletePass records a pass and returns to
 * prepared. Failures and cancellation go through RetirePending, which disposes the capture. Finish
 * seals the accepted passes into evidence once nothing is pending, and each state change
 * increments the revision exposed through Snapshot.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Deterministic state for a guided sensor calibration.  The host supplies
/// already-admitted sensor feedback captures and a declared throttle command; admissions and
/// actuation remain outside this type.
/// </summary>
sealed class NativeGuidedSensorCalibration
{
    /// <summary>
    /// Status strings reported in snapshots; failed still allows another Arm, while cancelled and
    /// finished block it through RequireMutable.
    /// </summary>
    internal const string PreparedStatus = "prepared";
    internal const string ArmedStatus = "armed";
    internal const string StartObservedStatus = "start-observed";
    internal const string FailedStatus = "failed";
    internal const string CancelledStatus = "cancelled";
    internal const string FinishedStatus = "finished";

    private readonly NativeSensorCalibrationAddress firstDetector;
    private readonly NativeSensorCalibrationAddress secondDetector;
    /// <summary>
    /// The capture owned from a successful Arm until RetirePending disposes it; non-null means a
    /// pass is in progress.
    /// </summary>
    private SensorFeedbackCapture? pending;
    private NativeSensorCalibrationCommand? armedCommand;
    private bool startAtFirst;
    private bool startObserved;
    /// <summary>
    /// Set only while the reducer reports the start edge; CompletePass requires it to be present.
    /// </summary>
    private long? startSequence;
    private string? reason;
    /// <summary>
    /// Once set, blocks Arm; a later successful Finish clears it.
    /// </summary>
    private bool cancelled;
    private NativeSensorCalibrationEvidence? evidence;
    /// <summary>
    /// Transitions collected for the current pass; the reducer always sees the full list, capped at
    /// 256 by Observe.
    /// </summary>
    private readonly List<NativeSensorCalibrationTransition> pendingEvents = [];
    /// <summary>
    /// Accepted passes in arrival order; Arm limits them to three per direction and six in total.
    /// </summary>
    private ImmutableArray<NativeSensorCalibrationPass> accepted =
        ImmutableArray<NativeSensorCalibrationPass>.Empty;
    /// <summary>
    /// Starts at 1 and rises on each state change, letting callers tell snapshots apart.
    /// </summary>
    private long revision = 1;
    private string status = PreparedStatus;

    internal NativeGuidedSensorCalibration(
        Guid runId,
        NativeSessionScope scope,
        Guid sessionId,
        Guid trainId,
        Guid operatorId,
        NativeLocomotiveSpeedBinding binding,
        NativeDynamicCalibrationFormation formation,
        SensorAddress first,
        SensorAddress second,
        double distanceMm,
        DateTimeOffset startedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(formation);
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        if (runId == Guid.Empty || sessionId == Guid.Empty ||
            trainId == Guid.Empty || operatorId == Guid.Empty)
        {
            throw new InvalidDataException("sensor_calibration_scope_invalid");
        }
        first.Validate();
        second.Validate();
        // Two distinct detectors are required because a pass is timed between them.
        if (first.Equals(second))
        {
            throw new InvalidDataException("sensor_calibration_address_invalid");
        }
        // NaN, infinities, zero and negative distances are all rejected.
        if (!double.IsFinite(distanceMm) || distanceMm <= 0)
        {
            throw new InvalidDataException("sensor_calibration_distance_invalid");
        }
        binding.Validate(binding.LocomotiveId);
        if (binding.UnavailableReason is not null)
        {
            throw new InvalidDataException("sensor_calibration_binding_unavailable");
        }
        // The formation must hold exactly one member and one powered locomotive, both matching the
        // bound locomotive, with a non-negative decoder address and a non-empty connection;
        // RequireCommand later relies on that single member.
        if (!formation.Members.IsDefault && formation.Members.Length == 1 &&
            !formation.PoweredLocomotiveIds.IsDefault &&
            formation.PoweredLocomotiveIds.Length == 1)
        {
            var observed = formation.Members[0];
            if (!observed.IsLocomotive ||
                observed.RollingStockId != binding.LocomotiveId ||
                formation.PoweredLocomotiveIds[0] != observed.RollingStockId ||
                observed.DecoderAddress is not { } observedAddress ||
                observedAddress < 0 ||
                observed.ConnectionId is not { } connection || connection == Guid.Empty)
            {
                throw new InvalidDataException("sensor_calibration_formation_invalid");
            }
        }
        else
        {
            throw new InvalidDataException("sensor_calibration_formation_invalid");
        }
        // The start instant must use a zero offset and lie after tick zero.
        if (startedAtUtc.Offset != TimeSpan.Zero || startedAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("sensor_calibration_clock_invalid");
        }
        RunId = runId;
        Scope = scope;
        SessionId = sessionId;
        TrainId = trainId;
        OperatorId = operatorId;
        OriginalBinding = binding;
        OriginalFormation = formation;
        this.firstDetector = NativeSensorCalibrationAddress.FromAddress(first);
        this.secondDetector = NativeSensorCalibrationAddress.FromAddress(second);
        DistanceMm = distanceMm;
        StartedAtUtc = startedAtUtc;
    }

    internal Guid RunId { get; }
    internal NativeSessionScope Scope { get; }
    internal Guid SessionId { get; }
    internal Guid TrainId { get; }
    internal Guid OperatorId { get; }
    internal NativeLocomotiveSpeedBinding OriginalBinding { get; }
    internal NativeDynamicCalibrationFormation OriginalFormation { get; }
    internal NativeSensorCalibrationAddress FirstDetector => firstDetector;
    internal NativeSensorCalibrationAddress SecondDetector => secondDetector;
    internal double DistanceMm { get; }
    internal DateTimeOffset StartedAtUtc { get; }
    internal NativeSensorCalibrationEvidence? CompletedEvidence => evidence;
    internal bool IsFinished => evidence is not null;
    internal bool IsCancelled => cancelled;

    internal NativeGuidedSensorCalibrationSnapshot Arm(
        SensorFeedbackCapture capture,
        NativeSensorCalibrationCommand command,
        bool startAtFirst)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(command);
        // Tracks whether ownership of the capture was taken, so the finally block can dispose it
        // on any failed or thrown path.
        var armed = false;
        try
        {
            RequireMutable();
            command.Validate();
            RequireCommand(command);
            if (pending is not null)
            {
                throw new InvalidDataException("sensor_calibration_pending");
            }
            var sensorScope = capture.Scope;
            // The capture's addresses must match in the same order; a capture with first and
            // second swapped is rejected.
            if (!NativeSensorCalibrationAddress.FromAddress(sensorScope.FirstAddress)
                    .Equals(firstDetector) ||
                !NativeSensorCalibrationAddress.FromAddress(sensorScope.SecondAddress)
                    .Equals(secondDetector))
            {
                throw new InvalidDataException("sensor_calibration_address_invalid");
            }
            if (sensorScope.TimestampFrequency <= 0)
            {
                throw new InvalidDataException("sensor_calibration_clock_invalid");
            }
            // Both detectors must have a known, inactive baseline with an input epoch, so the
            // track is clear before the pass begins.
            if (sensorScope.FirstBaseline is not { Known: true, Active: false,
                    InputEpoch: not null } ||
                sensorScope.SecondBaseline is not { Known: true, Active: false,
                    InputEpoch: not null })
            {
                throw new InvalidDataException("sensor_calibration_baseline_unknown");
            }
            // A null direction counts as false here. For example, after forward passes at steps
            // 10, 20 and 30, a fourth forward arm is refused.
            var direction = command.Command.Forward.GetValueOrDefault();
            var directionCount = accepted.Count(
                row => row.Command.Command.Forward.GetValueOrDefault() == direction);
            if (directionCount >= 3 || accepted.Length >= 6)
            {
                throw new InvalidDataException("sensor_calibration_pass_limit");
            }
            if (accepted.Any(row => row.Command.Command.Forward == command.Command.Forward &&
                    row.Command.Command.SpeedStep == command.Command.SpeedStep))
            {
                throw new InvalidDataException("sensor_calibration_duplicate_step");
            }
            // Arming resets the per-pass state and clears any reason left over from an earlier
            // failure.
            pending = capture;
            armedCommand = command;
            this.startAtFirst = startAtFirst;
            startObserved = false;
            startSequence = null;
            pendingEvents.Clear();
            armed = true;
            status = ArmedStatus;
            reason = null;
            revision++;
            return Snapshot();
        }
        finally
        {
            if (!armed)
            {
                capture.Dispose();
            }
        }
    }

    internal NativeGuidedSensorCalibrationSnapshot Observe()
    {
        // Without a pending capture, or after Finish, it returns the current state without
        // changing the revision.
        if (pending is null || evidence is not null)
        {
            return Snapshot();
        }
        SensorFeedbackCaptureBatch batch;
        try
        {
            // An InvalidDataException's message becomes the failure reason, an
            // InvalidOperationException maps to a generic code, and any other exception
            // propagates.
            batch = pending.Drain();
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            return FailPending(ex is InvalidDataException invalid
                ? invalid.Message
                : "sensor_calibration_capture_failed");
        }
        if (batch.TerminalReason is not null)
        {
            return FailPending(batch.TerminalReason);
        }
        if (!batch.InputsCurrent)
        {
            return FailPending("sensor_input_tenure_lost");
        }
        // An empty batch changes nothing, so the revision is not incremented.
        if (batch.Events.IsDefaultOrEmpty)
        {
            return Snapshot();
        }

        foreach (var transition in batch.Events)
        {
            // Checked before each add, so at most 256 transitions are kept and a 257th fails the
            // pass.
            if (pendingEvents.Count >= 256)
            {
                return FailPending("sensor_capture_overflow");
            }
            NativeSensorCalibrationTransition native;
            try
            {
                native = NativeSensorCalibrationTransition.From(transition);
            }
            catch (InvalidDataException invalid)
            {
                return FailPending(invalid.Message);
            }
            pendingEvents.Add(native);
            NativeSensorCalibrationReducer.Result reduced;
            try
            {
                // The reducer is rerun over the whole accumulated list for every transition, so
                // its result always reflects the full sequence seen so far.
                reduced = NativeSensorCalibrationReducer.Reduce(
                    ImmutableCollectionsMarshal.AsImmutableArray(pendingEvents.ToArray()),
                    firstDetector,
                    secondDetector,
                    pending.Scope.FirstBaseline,
                    pending.Scope.SecondBaseline,
                    pending.Scope.TimestampFrequency,
                    pending.Scope.StartedTimestamp,
                    startAtFirst,
                    null,
                    null,
                    false);
            }
            catch (InvalidDataException invalid)
            {
                return FailPending(invalid.Message);
            }
            startObserved = reduced.StartObserved;
            startSequence = reduced.StartObserved ? reduced.StartSequence : null;
            // Only an armed pass moves to start-observed; the status does not go back if later
            // results differ.
            if (reduced.StartObserved && status == ArmedStatus)
            {
                status = StartObservedStatus;
            }
            // Completion returns at once, and CompletePass disposes the capture, so any remaining
            // events in this batch are not processed.
            if (reduced.Completed)
            {
                return CompletePass(reduced.EndSequence);
            }
        }
        // The revision rises once per batch, not once per transition.
        revision++;
        return Snapshot();
    }

    /// <summary>
    /// Drains only sensor facts already owned by the armed capture. This deliberately does not
    /// synthesise an idle edge: a motionless train remains in its bounded wait until a real,
    /// sequenced sensor fact or the host-owned timeout resolves the attempt.
    /// </summary>
    internal NativeGuidedSensorCalibrationSnapshot Drain()
    {
        return Observe();
    }

    internal NativeGuidedSensorCalibrationSnapshot InvalidatePending(string failure)
    {
        // The failure code must be non-empty; with nothing pending, the call has no effect.
        ArgumentException.ThrowIfNullOrEmpty(failure);
        if (pending is null)
        {
            return Snapshot();
        }
        return FailPending(failure);
    }

    internal NativeGuidedSensorCalibrationSnapshot Cancel()
    {
        // Cancel has no state guard, so it applies at any point and afterwards blocks Arm.
        if (pending is not null)
        {
            RetirePending();
            armedCommand = null;
            startObserved = false;
            startSequence = null;
        }
        cancelled = true;
        status = CancelledStatus;
        reason = "sensor_calibration_cancelled";
        revision++;
        return Snapshot();
    }

    internal NativeSensorCalibrationEvidence Finish(DateTimeOffset completedAtUtc)
    {
        // Repeated calls return the stored evidence and ignore the new completion time.
        if (evidence is not null)
        {
            return evidence;
        }
        // Finish does not call RequireMutable, so it also runs after cancellation and then clears
        // the cancelled flag.
        if (pending is not null)
        {
            throw new InvalidDataException("sensor_calibration_pending");
        }
        var completed = new NativeSensorCalibrationEvidence(
            RunId,
            Scope,
            SessionId,
            TrainId,
            OperatorId,
            OriginalBinding,
            OriginalFormation,
            firstDetector,
            secondDetector,
            DistanceMm,
            StartedAtUtc,
            completedAtUtc,
            "host-transport-receipt",
            accepted);
        // Validation runs before any field changes, so a throw leaves the run untouched.
        completed.Validate();
        evidence = completed;
        cancelled = false;
        status = FinishedStatus;
        reason = null;
        revision++;
        return completed;
    }

    internal NativeGuidedSensorCalibrationSnapshot Snapshot() => new(
        RunId,
        revision,
        status,
        reason,
        pending is not null,
        startObserved,
        armedCommand,
        accepted,
        evidence);

    internal NativeSensorCalibrationRecording ExportRecording() => new(
        RunId,
        Scope,
        SessionId,
        TrainId,
        OperatorId,
        OriginalBinding,
        OriginalFormation,
        firstDetector,
        secondDetector,
        DistanceMm,
        StartedAtUtc,
        Snapshot());

    /// <summary>
    /// Builds the pass from the capture scope, the armed command, the full transition list and the
    /// start and end sequences; if Create rejects it, the pass fails instead of being recorded.
    /// </summary>
    private NativeGuidedSensorCalibrationSnapshot CompletePass(long endSequence)
    {
        NativeSensorCalibrationPass completed;
        try
        {
            var sensor = pending!.Scope;
            completed = NativeSensorCalibrationPass.Create(
                sensor.CaptureId,
                firstDetector,
                secondDetector,
                sensor.FirstBaseline,
                sensor.SecondBaseline,
                sensor.StartedTimestamp,
                sensor.StartedAtUtc,
                sensor.TimestampFrequency,
                startAtFirst,
                DistanceMm,
                armedCommand!,
                ImmutableCollectionsMarshal.AsImmutableArray(pendingEvents.ToArray()),
                startSequence!.Value,
                endSequence);
        }
        catch (InvalidDataException invalid)
        {
            return FailPending(invalid.Message);
        }
        // The pass is appended before the capture is retired, returning the run to prepared for
        // the next Arm.
        accepted = accepted.Add(completed);
        RetirePending();
        armedCommand = null;
        startObserved = false;
        startSequence = null;
        status = PreparedStatus;
        reason = null;
        revision++;
        return Snapshot();
    }

    private NativeGuidedSensorCalibrationSnapshot FailPending(string failure)
    {
        RetirePending();
        armedCommand = null;
        startObserved = false;
        startSequence = null;
        // Reports cancelled if the run was cancelled and failed otherwise; a failed run can be
        // armed again.
        status = cancelled ? CancelledStatus : FailedStatus;
        reason = failure;
        revision++;
        return Snapshot();
    }

    private void RetirePending()
    {
        // Disposing, nulling and clearing together end ownership of the capture and discard the
        // transitions collected for it.
        pending?.Dispose();
        pending = null;
        pendingEvents.Clear();
    }

    private void RequireMutable()
    {
        // Finished is checked first, so a run that is both finished and cancelled reports
        // finished.
        if (evidence is not null)
        {
            throw new InvalidDataException("sensor_calibration_finished");
        }
        if (cancelled)
        {
            throw new InvalidDataException("sensor_calibration_cancelled");
        }
    }

    private void RequireCommand(NativeSensorCalibrationCommand command)
    {
        // The command must address the formation's single member by locomotive id, connection and
        // decoder address.
        var observed = OriginalFormation.Members[0];
        if (command.Command.LocomotiveId != observed.RollingStockId ||
            observed.ConnectionId is not { } connection ||
            command.Command.ConnectionId != connection ||
            observed.DecoderAddress is not { } address ||
            command.Command.Address != address)
        {
            throw new InvalidDataException("sensor_calibration_command_invalid");
        }
    }
}
