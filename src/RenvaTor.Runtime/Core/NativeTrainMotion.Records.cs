/*
 * Immutable records describing train motion: each unit's locomotive, connection, address and
 * decoder direction; a calibration model tagged with generation and digest; a speed anchor with
 * its command hash; and a resolved speed with its kind and provenance.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeTrainMotionUnitShape(Guid LocomotiveId, Guid ConnectionId,
    int Address, bool DecoderForward);

internal sealed record NativeTrainMotionModel(Guid TrainId, NativeDynamicCalibrationFormation Formation,
    System.Collections.Immutable.ImmutableArray<NativeDynamicCalibrationProfile> Profiles,
    System.Collections.Immutable.ImmutableArray<NativeDynamicCalibrationZone> Zones,
    long StaticGeneration, string StaticDigest, SourceTenureProof Proof, long Generation, string? BaselineIdentity = null);

/// <summary>
/// Commands defaults to a default ImmutableArray, not an empty one, so check IsDefault before
/// enumerating it, which would throw.
/// </summary>
internal sealed record NativeTrainMotionAnchor(int ActualLeadStep, bool Forward,
    double Factor, double BaselineMmPerSec, string CommandHash, string BaselineSource = "",
    System.Collections.Immutable.ImmutableArray<NativeManualUnitCommand> Commands = default, string? ZoneKey = "", string? BaselineIdentity = null);

internal sealed record NativeTrainMotionResolution(SpeedResolution Speed, double Factor,
    string Kind, string Provenance, string? Reason = null);
