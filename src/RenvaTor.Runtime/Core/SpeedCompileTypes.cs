/*
 * Plain value records for speed compilation: curve points map a step to scale miles per hour with
 * an optional stopping distance, and a resolution carries millimetres per second with its source.
 */
namespace RenvaTor.Runtime.Core;

internal readonly record struct SpeedCurvePoint(
    int Step,
    double ScaleMilesPerHour,
    double StoppingDistanceMm = 0);

internal readonly record struct SpeedLevelPoint(int Level, double ScaleMilesPerHour);

internal readonly record struct SpeedResolution(
    double MillimetresPerSecond,
    SpeedResolutionSource Source,
    string? Reason = null)
{
    /// <summary>
    /// True for every source except Unresolved.
    /// </summary>
    internal bool IsResolved => Source is not SpeedResolutionSource.Unresolved;

    internal string? Provenance { get; init; }
}
