/*
 * Maps up to sixteen measured speed points, keyed by level on a 0 to 1000 scale, onto steps 1 to
 * 128 and derives a step-to-speed table ordered by step. Valid checks the input, and Derive throws
 * when it fails. Fifteen evenly spaced ordinary levels supply the measurements. At most one
 * off-grid level is treated as a threshold, kept only when it fits between its neighbours. A
 * separate helper reports whether a rule's trigger, action or expression touches speed warning
 * facts.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Measurements is sorted by step and holds only steps from MinimumMotionStep up; BelowFirstStep
/// counts derived points that fell below it, and ThresholdLeftOut is null unless the threshold was
/// refused, when it holds one of the three reason constants.
/// </summary>
public sealed record NativeSpeedLevelDerivation(
    ImmutableArray<(int Step, double MillimetresPerSecond)> Measurements,
    int BelowFirstStep,
    string ThresholdLeftOut);

public static class NativeSpeedLevelCurve
{
    public const int MaximumLevel = 1000;
    public const int OrdinaryPoints = 15;
    public const int MaximumPoints = 16;
    public const int MinimumMotionStep = 2;
    public const int MaximumStep = 128;
    public const string OnASavedPointsStep = "on_a_saved_points_step";
    public const string FasterThanTheNextPoint = "faster_than_the_next_point";
    public const string SlowerThanThePointBefore = "slower_than_the_point_before";

    /// <summary>
    /// Index 1 gives round(66.67) = 67 and index 15 gives 1000; the Min cap holds any larger index
    /// at 1000.
    /// </summary>
    public static int OrdinaryLevel(int index) => (int)Math.Min(MaximumLevel, Math.Round(index * (double)MaximumLevel / OrdinaryPoints, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Share 0 maps to step 1 and share 1 to step 128, with halves rounded away from zero.
    /// </summary>
    public static int StepOfShare(double share) => 1 + (int)Math.Round(share * 127, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Level 67 gives 0.067 × 127 = 8.509, rounded to 9, so step 10.
    /// </summary>
    public static int StepOf(int level) => StepOfShare(level / (double)MaximumLevel);
    /// <summary>
    /// Works as the inverse of StepOf without rounding, so it can return a fractional level.
    /// </summary>
    public static double LevelOf(double step) => (step - 1) * (double)MaximumLevel / 127;
    /// <summary>
    /// Levels must rise strictly from above zero to at most MaximumLevel, speeds must be finite and
    /// non-negative, and only one level may fall off the ordinary grid.
    /// </summary>
    public static bool Valid(ImmutableArray<NativeSpeedLevelPoint> points)
    {
        if (points.IsDefaultOrEmpty || points.Length > MaximumPoints) return false;
        int previous = 0, extra = 0;
        foreach (var point in points)
        {
            if (point is null || point.Level <= previous || point.Level > MaximumLevel ||
                !double.IsFinite(point.MillimetresPerSecond) || point.MillimetresPerSecond < 0) return false;
            if (!IsOrdinary(point.Level)) extra++;
            previous = point.Level;
        }
        return extra <= 1;
    }
    public static bool IsOrdinary(int level)
    {
        // Level 67 gives 1.005, rounded to index 1, whose ordinary level is 67, so it counts as
        // ordinary; level 500 gives 7.5, rounded to 8, whose ordinary level is 533, so it does
        // not.
        var index = (int)Math.Round(level * (double)OrdinaryPoints / MaximumLevel, MidpointRounding.AwayFromZero);
        return index is >= 1 and <= OrdinaryPoints && OrdinaryLevel(index) == level;
    }

    public static NativeSpeedLevelDerivation Derive(ImmutableArray<NativeSpeedLevelPoint> points)
    {
        if (!Valid(points)) throw new InvalidDataException("native_speed_levels_invalid");
        var measurements = new List<(int Step, double MillimetresPerSecond)>();
        NativeSpeedLevelPoint? threshold = null;
        foreach (var point in points)
        {
            // Ordinary points with zero speed are dropped rather than recorded as measurements.
            if (!IsOrdinary(point.Level)) threshold = point;
            else if (point.MillimetresPerSecond > 0) measurements.Add((StepOf(point.Level), point.MillimetresPerSecond));
        }

        var derived = new List<(int Step, double MillimetresPerSecond)>(measurements);
        string? leftOut = null;
        if (threshold is not null && threshold.MillimetresPerSecond > 0)
        {
            var step = StepOf(threshold.Level); var speed = threshold.MillimetresPerSecond;
            // A threshold that disagrees with the ordinary points around its step is refused.
            var slower = measurements.Where(point => point.Step < step).Select(point => point.MillimetresPerSecond).DefaultIfEmpty(0).Max();
            var faster = measurements.Where(point => point.Step > step).Select(point => point.MillimetresPerSecond).DefaultIfEmpty(double.MaxValue).Min();
            // A threshold at level 68 also lands on step 10, the step of ordinary level 67, so it
            // is refused as on a saved point's step whatever its speed.
            leftOut = measurements.Any(point => point.Step == step) ? OnASavedPointsStep : speed > faster ? FasterThanTheNextPoint : speed < slower ? SlowerThanThePointBefore : null;
            if (leftOut is null) derived.Add((step, speed));
        }
        // Ordinary levels start at 67 (step 10), so only a threshold at level 3 or lower can reach
        // step 1 and be counted here.
        var below = derived.Count(point => point.Step < MinimumMotionStep);
        // Sorting matters because an accepted threshold is appended after the already ascending
        // measurements.
        return new NativeSpeedLevelDerivation([.. derived.Where(point => point.Step >= MinimumMotionStep)
            .OrderBy(point => point.Step)], below, leftOut);
    }
}

internal static class NativeSpeedWarningCapability
{
    internal static bool Hook(string trigger, string action) =>
        trigger == "TrainSpeedChanged" && action == "Warn" || trigger == "SpeedThresholdCrossed" && action == "WarnOverspeed";
    /// <summary>
    /// A null expression is compiled as an empty one; either kind of match yields 8, otherwise 0.
    /// </summary>
    internal static int Minimum(string trigger, string action, string expression) =>
        Hook(trigger, action) || NativeRuleExpression.Compile(expression ?? "").Expression?.UsesSpeedWarningFacts == true ? 8 : 0;
}
