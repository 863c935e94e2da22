using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A read of one guided sensor calibration run: its state revision and status, the refusal or
/// failure reason, whether a pass is pending and its start was seen, the armed command, the passes
/// accepted so far and the evidence once finished.
/// </summary>
internal sealed record NativeGuidedSensorCalibrationSnapshot(
    Guid RunId,
    long Revision,
    string Status,
    string? Reason,
    bool Pending,
    bool StartObserved,
    NativeSensorCalibrationCommand? ArmedCommand,
    ImmutableArray<NativeSensorCalibrationPass> AcceptedPasses,
    NativeSensorCalibrationEvidence? Evidence);
