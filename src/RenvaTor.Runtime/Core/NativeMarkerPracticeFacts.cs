/*
 * Gathers the facts about a marker a train has reached into one immutable record and turns them
 * into a nested rule-expression context. The facts cover marker geometry, run-on and overrun
 * distances, block and train ids, schedule state and speed figures. Reached fills the record from
 * the marker, the residual decisions, the stop data and the speed controller. Valid checks that
 * the ids are set and that the numbers are finite and in range, and ToContext exposes the values
 * under marker, block, run, schedule and train records.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeMarkerPracticeFacts(
    string MarkerType,
    double DistanceMm,
    double RampMm,
    double AheadMm,
    double OverrunMm,
    bool StopMarkerThisWay,
    Guid BlockId,
    Guid? ScheduleId,
    bool StopsHere,
    Guid TrainId,
    double? SlowestRunningSpeedKmh,
    double BrakeCompensation)
{
    /// <summary>
    /// Upper bound on the absolute value of every number Valid checks; values this size still
    /// convert to decimal in Number without overflow.
    /// </summary>
    internal const double MaximumMagnitude = 1_000_000_000_000d;
    internal double AlignmentOffsetMm { get; init; }
    /// <summary>
    /// NaN means no aligned figure was set, so AlignedAhead falls back to AheadMm in both Valid and
    /// ToContext.
    /// </summary>
    internal double AlignedAheadMm { get; init; } = double.NaN;

    /// <summary>
    /// A null SlowestRunningSpeedKmh counts as 0 and passes, while BrakeCompensation is held only
    /// to the finite and magnitude checks, so it may be negative.
    /// </summary>
    internal bool Valid =>
        !string.IsNullOrEmpty(MarkerType)
        && BlockId != Guid.Empty
        && TrainId != Guid.Empty
        && new[]
        {
            DistanceMm, RampMm, AheadMm, OverrunMm,
            AlignmentOffsetMm, AlignedAhead, BrakeCompensation, SlowestRunningSpeedKmh ?? 0d
        }.All(value => double.IsFinite(value) && Math.Abs(value) <= MaximumMagnitude)
        && DistanceMm >= 0d
        && RampMm >= 0d
        && AheadMm >= 0d
        && OverrunMm >= 0d
        && AlignmentOffsetMm >= 0d
        && AlignedAhead >= 0d
        && (SlowestRunningSpeedKmh is not { } speed || speed >= 0d);

    private double AlignedAhead =>
        double.IsNaN(AlignedAheadMm) ? AheadMm : AlignedAheadMm;

    /// <summary>
    /// Builds the facts for a reached marker: AheadMm and OverrunMm come from residual,
    /// AlignedAheadMm from aligned.RunFirstMm, and the stop flag and block id from stops.
    /// </summary>
    internal static NativeMarkerPracticeFacts Reached(
        OrganizationBlockEventMarker marker,
        MarkerResidualDecision residual,
        double alignmentOffsetMm,
        MarkerResidualDecision aligned,
        OrganizationBlockMarkerStop stops,
        Guid? scheduleId,
        bool stopsHere,
        Guid trainId,
        SpeedController speeds,
        SoftwareConsistDefinition consist,
        Guid leadLocomotiveId,
        bool forward)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ArgumentNullException.ThrowIfNull(stops);
        ArgumentNullException.ThrowIfNull(speeds);
        ArgumentNullException.ThrowIfNull(consist);
        // The minimum running speed is in millimetres per second; multiplied by the locomotive's
        // scale ratio and divided by 277.77… (1,000,000 mm per 3,600 s) it becomes km/h, so 1,000
        // mm/s at ratio 1 gives 3.6 km/h, and an unresolved minimum gives null.
        var scale = speeds.GetScaleRatioForLoco(leadLocomotiveId);
        var minimum = speeds.MinimumRunningSpeed(consist, forward);
        return new(
            marker.Type,
            marker.DistanceMm,
            marker.RampMm,
            residual.RunFirstMm,
            residual.OverrunMm,
            stops.HasStopMarkerThisWay,
            stops.BlockId,
            scheduleId,
            stopsHere,
            trainId,
            minimum.IsResolved ? minimum.MillimetresPerSecond * scale / 277.77777777777777 : null,
            speeds.BrakeCompensation(consist, forward))
        {
            AlignmentOffsetMm = alignmentOffsetMm,
            AlignedAheadMm = aligned.RunFirstMm
        };
    }

    /// <summary>
    /// A missing schedule id or slowest speed becomes the expression Null value, and run.kind is
    /// "runTo" without a schedule or "schedule" with one; GUIDs are written in the hyphenated D
    /// format.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at) =>
        NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(
                ("marker", NativeRuleExpressionValue.Record(
                    ("type", Text(MarkerType)),
                    ("distanceMm", Number(DistanceMm)),
                    ("rampMm", Number(RampMm)),
                    ("aheadMm", Number(AheadMm)),
                    ("overrunMm", Number(OverrunMm)),
                    ("alignmentOffsetMm", Number(AlignmentOffsetMm)),
                    ("alignedAheadMm", Number(AlignedAhead)),
                    ("stopMarkerThisWay", NativeRuleExpressionValue.Boolean(StopMarkerThisWay)))),
                ("block", NativeRuleExpressionValue.Record(("id", Text(BlockId.ToString("D"))))),
                ("run", NativeRuleExpressionValue.Record(
                    ("kind", Text(ScheduleId is null ? "runTo" : "schedule")),
                    ("stopsHere", NativeRuleExpressionValue.Boolean(StopsHere)))),
                ("schedule", NativeRuleExpressionValue.Record(("id", ScheduleId is { } id ? Text(id.ToString("D")) : NativeRuleExpressionValue.Null))),
                ("train", NativeRuleExpressionValue.Record(
                    ("id", Text(TrainId.ToString("D"))),
                    ("slowestRunningSpeedKmh", SlowestRunningSpeedKmh is { } speed ? Number(speed) : NativeRuleExpressionValue.Null),
                    ("brakeCompensation", Number(BrakeCompensation))))),
            at);

    private static NativeRuleExpressionValue Text(string value) =>
        NativeRuleExpressionValue.String(value);

    /// <summary>
    /// The explicit decimal cast throws OverflowException for NaN, infinity or values beyond the
    /// decimal range, which the Valid limits rule out.
    /// </summary>
    internal static NativeRuleExpressionValue Number(double value) =>
        NativeRuleExpressionValue.Number((decimal)value);
}
