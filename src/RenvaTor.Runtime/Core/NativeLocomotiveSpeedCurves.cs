/*
 * Turns a stored speed variant into a runtime speed profile by converting measured distances and
 * times into scale miles per hour. ToSpeedProfile expands each direction through Expand, which
 * checks the points with RequireDirection and fills every step from the first to the last measured
 * one, exactly or by linear interpolation. Optional level points are converted the same way, and
 * the profile version joins the variant id with the binding digest.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal static class NativeLocomotiveSpeedCurves
{
    /// <summary>
    /// One mile per hour is 447.04 mm/s, so scale mph = real mm/s × scale ratio / 447.04; e.g. 100
    /// mm in 2 s at ratio 87 gives 50 × 87 / 447.04 ≈ 9.73.
    /// </summary>
    private const double MilesPerHourMillimetresPerSecond = 447.04;

    internal static LocomotiveSpeedProfile ToSpeedProfile(NativeLocomotiveSpeedVariant variant)
    {
        ArgumentNullException.ThrowIfNull(variant);
        ArgumentNullException.ThrowIfNull(variant.Binding);
        var version = variant.VariantId.ToString("N") +
                      "|" + variant.Binding.MetadataDigest;
        // A variant with a Source counts as imported, which allows 3 to 127 points per direction
        // instead of exactly 3.
        var imported = variant.Source is not null;
        var profile = new LocomotiveSpeedProfile(
            variant.Binding.LocomotiveId,
            variant.Binding.ScaleRatio,
            true,
            Expand(variant.Forward, variant.Binding.ScaleRatio, imported),
            Expand(variant.Reverse, variant.Binding.ScaleRatio, imported),
            variant.Binding.Cv3,
            variant.Binding.Cv4,
            version);
        var levels = variant.Levels;
        return levels is null
            ? profile
            : profile.WithLevels(
                Levels(levels.Forward, variant.Binding.ScaleRatio),
                Levels(levels.Reverse, variant.Binding.ScaleRatio));
    }

    private static SpeedLevelPoint[] Levels(
        ImmutableArray<NativeSpeedLevelPoint> points,
        double scaleRatio)
    {
        return points.IsDefaultOrEmpty
            ? []
            : points.Select(point => new SpeedLevelPoint(
                point.Level,
                point.MillimetresPerSecond * scaleRatio / MilesPerHourMillimetresPerSecond)).ToArray();
    }

    /// <summary>
    /// Steps must be 2 to 128 and strictly rising, distance and time finite and positive, and speed
    /// may not fall more than 0.0001 mph below the previous point. Starting from step 1 and 0 mph
    /// lets the first point pass on a valid step and positive speed alone.
    /// </summary>
    internal static void RequireDirection(
        ImmutableArray<NativeLocomotiveSpeedMeasurement> measurements,
        double scaleRatio,
        bool imported = false)
    {
        if (imported
            ? measurements.Length is < 3 or > 127
            : measurements.Length != 3)
        {
            throw new InvalidDataException("native_speed_profile_measurement_invalid");
        }
        var previousStep = 1;
        var previousMph = 0.0;
        var steps = new HashSet<int>();
        foreach (var measurement in measurements)
        {
            if (measurement.Step is < 2 or > 128 ||
                !steps.Add(measurement.Step) ||
                measurement.Step <= previousStep ||
                !double.IsFinite(measurement.DistanceMm) ||
                measurement.DistanceMm <= 0 ||
                !double.IsFinite(measurement.ElapsedSeconds) ||
                measurement.ElapsedSeconds <= 0)
            {
                throw new InvalidDataException("native_speed_profile_measurement_invalid");
            }
            var mph = ScaleMilesPerHour(measurement, scaleRatio);
            if (mph + .0001 < previousMph)
            {
                throw new InvalidDataException("native_speed_profile_measurement_invalid");
            }
            previousStep = measurement.Step;
            previousMph = mph;
        }
    }

    internal static double ScaleMilesPerHour(
        NativeLocomotiveSpeedMeasurement measurement,
        double scaleRatio)
    {
        var realMillimetresPerSecond = measurement.DistanceMm / measurement.ElapsedSeconds;
        // Checked after computing because a huge distance over a tiny time can overflow to
        // infinity, and a tiny result can underflow to zero.
        var scaleMph = realMillimetresPerSecond * scaleRatio /
                       MilesPerHourMillimetresPerSecond;
        if (!double.IsFinite(realMillimetresPerSecond) ||
            realMillimetresPerSecond <= 0 ||
            !double.IsFinite(scaleMph) ||
            scaleMph <= 0)
        {
            throw new InvalidDataException("native_speed_profile_measurement_invalid");
        }
        return scaleMph;
    }

    /// <summary>
    /// Null means no curve for that direction; otherwise one point per step from first to last,
    /// e.g. steps 10, 40 and 100 give 91 points.
    /// </summary>
    private static IReadOnlyList<SpeedCurvePoint>? Expand(
        ImmutableArray<NativeLocomotiveSpeedMeasurement> measurements,
        double scaleRatio,
        bool imported)
    {
        if (measurements.IsDefaultOrEmpty)
        {
            return null;
        }
        RequireDirection(measurements, scaleRatio, imported);
        var first = measurements[0].Step;
        var last = measurements[^1].Step;
        var result = new SpeedCurvePoint[last - first + 1];
        for (var step = first; step <= last; step++)
        {
            result[step - first] = new SpeedCurvePoint(
                step,
                Interpolate(measurements, scaleRatio, step),
                0);
        }
        return result;
    }

    /// <summary>
    /// An exact step uses its own measurement; otherwise speed is interpolated between the
    /// surrounding points, e.g. step 20 between 5 mph at step 10 and 20 mph at step 40 gives 5 + 15
    /// × 10/30 = 10.
    /// </summary>
    private static double Interpolate(
        ImmutableArray<NativeLocomotiveSpeedMeasurement> measurements,
        double scaleRatio,
        int step)
    {
        for (var index = 0; index < measurements.Length; index++)
        {
            if (measurements[index].Step == step)
            {
                return ScaleMilesPerHour(measurements[index], scaleRatio);
            }
        }
        for (var index = 1; index < measurements.Length; index++)
        {
            var left = measurements[index - 1];
            var right = measurements[index];
            if (step > left.Step && step < right.Step)
            {
                var leftMph = ScaleMilesPerHour(left, scaleRatio);
                var rightMph = ScaleMilesPerHour(right, scaleRatio);
                var fraction = (double)(step - left.Step) / (right.Step - left.Step);
                return leftMph + (rightMph - leftMph) * fraction;
            }
        }
        // Reached only for a step outside the measured range.
        throw new InvalidDataException("native_speed_profile_measurement_invalid");
    }
}
