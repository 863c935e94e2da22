using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>The one state machine shared by the Simulation runs screen and `rail track sensors calibrate`. Service-owned; never
/// invented by an observer.</summary>
public sealed record SensorCalibrationSnapshot(
    SensorCalibrationScope Scope, Guid RunId, long Revision, string Status, string Reason,
    SensorCalibrationDetector FirstDetector, SensorCalibrationDetector SecondDetector, double DistanceMm, double ScaleRatio,
    string MetadataDigest, DateTimeOffset StartedAtUtc, DateTimeOffset? CompletedAtUtc, string Origin, bool Pending,
    bool StartObserved, int? ArmedDecoderSpeedStep, bool? ArmedDecoderForward,
    ImmutableArray<SensorCalibrationPass> AcceptedPasses, bool Finished, bool Retained, bool Saved);
