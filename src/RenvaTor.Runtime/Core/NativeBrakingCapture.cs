/*
 * Holds a braking capture run as immutable records: a snapshot carries revision, status, reason
 * and an optional observation, and a recording wraps that snapshot with start time, load evidence,
 * label and receipts. Cancel derives a new recording rather than mutating state.
 */
#nullable enable

using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeBrakingCaptureSnapshot(
    Guid RunId,
    long Revision,
    string Status,
    string Reason,
    NativeSessionScope Scope,
    Guid SessionId,
    Guid TrainId,
    Guid OperatorId,
    Guid SourceVariantId,
    NativeLocomotiveSpeedBinding OriginalBinding,
    NativeDynamicCalibrationFormation OriginalFormation,
    string BaselineIdentity,
    NativeLocomotiveBrakingObservation? Observation)
{
    /// <summary>
    /// Init-only and outside the positional list, so it defaults to false and `with` copies carry
    /// it over unchanged.
    /// </summary>
    internal bool RuntimeObservedStand { get; init; }
}

internal sealed record NativeBrakingCaptureRecording(
    Guid RunId,
    NativeSessionScope Scope,
    Guid SessionId,
    Guid TrainId,
    Guid OperatorId,
    Guid SourceVariantId,
    NativeLocomotiveSpeedBinding OriginalBinding,
    NativeDynamicCalibrationFormation OriginalFormation,
    string BaselineIdentity,
    bool TrainForward,
    DateTimeOffset StartedAtUtc,
    NativeBrakingLoadEvidence Load,
    string ReferenceLabel,
    ImmutableArray<NativeBrakingUnitReceipt> RunningReceipts,
    ImmutableArray<NativeBrakingUnitReceipt> ServiceStopReceipts,
    NativeBrakingCaptureSnapshot Snapshot)
{
    /// <summary>
    /// Example: with no observation, revision 3 becomes 4 with status "cancelled"; once an
    /// observation exists the same instance is returned, so it is never overwritten.
    /// </summary>
    internal NativeBrakingCaptureRecording Cancel() =>
        Snapshot.Observation is not null
            ? this
            : this with
            {
                Snapshot = Snapshot with
                {
                    Revision = Snapshot.Revision + 1,
                    Status = "cancelled",
                    Reason = "braking_capture_cancelled",
                },
            };
}
