using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

// Pure value contracts for dynamic-brake-rate sensor calibration and
// directed braking capture.

/// <summary>
/// Request to cancel the active custodial braking-calibration walk for a
/// given (mount, run). Mirrors <see cref="CancelSensorCalibrationRequest"/>
/// exactly so the deceleration walk shares the existing cancel shape.
/// </summary>
public sealed record CancelBrakingCaptureRequest(
    Guid MountId,
    Guid RunId,
    long ExpectedRevision);

/// <summary>
/// Baseline train load used when computing braking force in the
/// deceleration walk. <paramref name="Origin"/> records whether the
/// mass was typed manually or could not be determined.
/// </summary>
public sealed record BrakingLoadEvidence(
    long? TotalMassGrams,
    string Origin)
{
    /// <summary>
    /// Origin is an unchecked string, so the record does not tie this label to a null
    /// TotalMassGrams; consumers should check both before using the mass.
    /// </summary>
    public const string UnknownOrigin = "unknown";
    public const string OperatorEnteredOrigin = "operator-entered";
}

/// <summary>
/// Final resting position for a braking run, relative to the directed
/// reference established by <see cref="BrakingDirectedReference"/>. The
/// origin marks whether the rest was supplied manually by an operator.
/// </summary>
public sealed record BrakingRestEvidence(
    double DistanceFromReferenceMm,
    DateTimeOffset ObservedAtUtc,
    string Origin)
{
    /// <summary>
    /// This is the only rest origin defined here, but the record accepts any string, so evidence
    /// checks must compare against this constant.
    /// </summary>
    public const string OperatorObservedOrigin = "operator-observed";
}

/// <summary>
/// Directed reference established by the operator marking a service or
/// request reference in the plan. Origin carries the discriminator of
/// how the reference was marked.
/// </summary>
public sealed record BrakingDirectedReference(
    string Grade,
    string ZoneKey,
    ImmutableArray<Guid> EdgeIds,
    ImmutableArray<Guid> NodeIds,
    Guid SourceLayoutId,
    string Label,
    string Origin,
    DateTimeOffset TriggeredAtUtc)
{
    /// <summary>
    /// Origins are matched as exact strings, so changing this text changes which references are
    /// recognised.
    /// </summary>
    public const string OperatorMarkedServiceRequestOrigin =
        "operator-marked-service-request";
}
