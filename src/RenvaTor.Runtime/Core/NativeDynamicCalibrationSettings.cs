/*
 * Holds the dynamic calibration limits as an immutable record, with one built-in value set and a
 * check that rejects any set outside fixed bounds.
 */
using System.IO;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeDynamicCalibrationSettings(
    double MinimumDistanceMm,
    double Alpha,
    int RecentCount,
    double AnomalyMinRatio,
    double AnomalyMaxRatio,
    double ConservativeFloor,
    int MaximumProfiles,
    int MaximumHistory,
    int MaximumPathNodes,
    int MaximumAmbiguousExplored)
{
    internal const int SchemaVersion = 1;
    /// <summary>
    /// Shared default set whose values all pass Validate; for example, Alpha 0.3 lies strictly
    /// between 0 and 1.
    /// </summary>
    internal static NativeDynamicCalibrationSettings Approved { get; } = new(
        609.6,
        0.3,
        3,
        0.5,
        3.0,
        0.9,
        256,
        1024,
        32,
        64);

    internal void Validate()
    {
        // The finiteness tests come first because NaN fails every comparison and would otherwise
        // slip past the range tests.
        if (!double.IsFinite(MinimumDistanceMm) || MinimumDistanceMm <= 0.0 ||
            !double.IsFinite(Alpha) || Alpha <= 0.0 || Alpha >= 1.0 ||
            RecentCount is < 1 or > 16 ||
            !double.IsFinite(AnomalyMinRatio) || !double.IsFinite(AnomalyMaxRatio) ||
            AnomalyMinRatio <= 0.0 || AnomalyMaxRatio <= AnomalyMinRatio ||
            !double.IsFinite(ConservativeFloor) || ConservativeFloor <= 0.0 || ConservativeFloor > 1.0 ||
            MaximumProfiles is < 1 or > 4096 ||
            MaximumHistory is < 1 or > 16384 ||
            MaximumPathNodes is < 2 or > 128 ||
            MaximumAmbiguousExplored is < 1 or > 256)
        {
            // One message covers every failed bound, so callers cannot tell which field was
            // rejected.
            throw new InvalidDataException("dynamic_calibration_settings_invalid");
        }
    }
}
