namespace RenvaTor.Runtime.Core;

/// <summary>
/// How far a train needs to stop: the distance in millimetres, whether it could be resolved,
/// whether it comes from a measured stop rather than a derived one, and why it could not be
/// resolved.
/// </summary>
internal readonly record struct SpeedBrakingEstimate(
    double DistanceMillimetres,
    bool IsResolved,
    bool IsMeasured,
    string? Reason = null);
