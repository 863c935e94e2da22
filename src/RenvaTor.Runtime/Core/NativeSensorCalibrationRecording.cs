/*
 * Keeps one guided calibration run's fixed inputs together with a snapshot, and Finish and Cancel
 * return updated copies rather than changing this instance. Finish builds evidence from the
 * accepted passes and validates it before recording a finished status. Cancel records a cancelled
 * status and clears the in-progress flags. Each of them raises the snapshot revision by one when
 * it produces a new copy.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// An in-flight guided calibration between two detectors. Finishing turns the
/// accepted passes into validated evidence; cancelling clears the armed command.
/// </summary>
internal sealed record NativeSensorCalibrationRecording(
    Guid RunId,
    NativeSessionScope Scope,
    Guid SessionId,
    Guid TrainId,
    Guid OperatorId,
    NativeLocomotiveSpeedBinding OriginalBinding,
    NativeDynamicCalibrationFormation OriginalFormation,
    NativeSensorCalibrationAddress FirstDetector,
    NativeSensorCalibrationAddress SecondDetector,
    double DistanceMm,
    DateTimeOffset StartedAtUtc,
    NativeGuidedSensorCalibrationSnapshot Snapshot)
{
    internal NativeSensorCalibrationRecording Finish(DateTimeOffset completedAtUtc)
    {
        // When evidence already exists, finishing again returns this same instance, so a repeated
        // call neither rebuilds evidence nor bumps the revision.
        if (Snapshot.Evidence is not null)
        {
            return this;
        }
        // A pass still in flight blocks finishing.
        if (Snapshot.Pending)
        {
            throw new InvalidDataException("sensor_calibration_pending");
        }
        var evidence = new NativeSensorCalibrationEvidence(
            RunId,
            Scope,
            SessionId,
            TrainId,
            OperatorId,
            OriginalBinding,
            OriginalFormation,
            FirstDetector,
            SecondDetector,
            DistanceMm,
            StartedAtUtc,
            completedAtUtc,
            "host-transport-receipt",
            Snapshot.AcceptedPasses);
        // Validation runs before the copy is made, so if it throws, no finished snapshot is
        // produced.
        evidence.Validate();
        // The revision goes up by one, for example 4 to 5, while Pending, StartObserved and
        // ArmedCommand keep their values.
        return this with
        {
            Snapshot = Snapshot with
            {
                Revision = Snapshot.Revision + 1,
                Status = "finished",
                Reason = null,
                Evidence = evidence
            }
        };
    }

    /// <summary>
    /// Evidence is left untouched here and only the status, reason and in-progress fields are
    /// reset.
    /// </summary>
    internal NativeSensorCalibrationRecording Cancel()
    {
        return this with
        {
            Snapshot = Snapshot with
            {
                Revision = Snapshot.Revision + 1,
                Status = "cancelled",
                Reason = "sensor_calibration_cancelled",
                Pending = false,
                StartObserved = false,
                ArmedCommand = null
            }
        };
    }
}
