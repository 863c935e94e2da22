/*
 * Immutable records for one recorded locomotive speed profile and the per-step timing samples it
 * keeps separately for each direction.
 */
namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

/// <summary>
/// ApplicabilityReason defaults to null, so callers may omit it even when Applicable is false.
/// </summary>
public sealed record LocomotiveSpeedProfileVariant(
    Guid VariantId,
    string Name,
    Guid OperatorId,
    DateTimeOffset RecordedAtUtc,
    double ScaleRatio,
    string DecoderKind,
    string MetadataDigest,
    int? Cv3,
    int? Cv4,
    ImmutableArray<LocomotiveSpeedTiming> Forward,
    ImmutableArray<LocomotiveSpeedTiming> Reverse,
    bool Applicable,
    string? ApplicabilityReason = null);

/// <summary>
/// One sample: the distance covered in millimetres and the seconds it took at a given speed step.
/// </summary>
public sealed record LocomotiveSpeedTiming(
    int Step,
    double DistanceMm,
    double ElapsedSeconds);
