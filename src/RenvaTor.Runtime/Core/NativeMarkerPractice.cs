/*
 * Defines parameter records for native marker practice actions. Each record fixes its own action
 * name, such as train.rampSpeed, through the base constructor, and holds most settings as unparsed
 * expression strings. SameValue compares two parameter sets by kind and settings but ignores
 * Reason, whereas built-in record equality would also compare Reason.
 */
namespace RenvaTor.Runtime.Core;

public abstract record NativeMarkerPracticeParameters(string Action, string Reason)
{
    /// <summary>
    /// Implementations return false when other is a different record type, because each one checks
    /// its own type with a pattern before comparing fields.
    /// </summary>
    public abstract bool SameValue(NativeMarkerPracticeParameters other);
}

public sealed record NativeMarkerRampParameters(
    string TargetKmhExpression,
    decimal? ZeroTargetKmh,
    string StartMmExpression,
    string LengthMmExpression,
    string CompensationExpression,
    bool ImproveCompensation,
    decimal CommandCadenceMs,
    string Reason) : NativeMarkerPracticeParameters("train.rampSpeed", Reason)
{
    public const decimal MaximumKmh = 1000m;
    public const decimal MaximumCadenceMs = 60_000m;

    /// <summary>
    /// ZeroTargetKmh is nullable, so two nulls match while null against 0 does not. Decimals
    /// compare by value, so 5.0 equals 5.00 here.
    /// </summary>
    public override bool SameValue(NativeMarkerPracticeParameters other) =>
        other is NativeMarkerRampParameters ramp
        && ramp.TargetKmhExpression == TargetKmhExpression
        && ramp.ZeroTargetKmh == ZeroTargetKmh
        && ramp.StartMmExpression == StartMmExpression
        && ramp.LengthMmExpression == LengthMmExpression
        && ramp.CompensationExpression == CompensationExpression
        && ramp.ImproveCompensation == ImproveCompensation
        && ramp.CommandCadenceMs == CommandCadenceMs;
}

public sealed record NativeMarkerBrakeToStandParameters(
    string FromMmExpression,
    string Note,
    string Reason) : NativeMarkerPracticeParameters("train.brakeToStand", Reason)
{
    /// <summary>
    /// Note counts as part of the value and strings compare ordinally, so a change only in letter
    /// case makes two sets differ.
    /// </summary>
    public override bool SameValue(NativeMarkerPracticeParameters other) =>
        other is NativeMarkerBrakeToStandParameters brake
        && brake.FromMmExpression == FromMmExpression
        && brake.Note == Note;
}

public sealed record NativeMarkerStopAtParameters(
    string AtMmExpression,
    string Reason) : NativeMarkerPracticeParameters("train.stopAt", Reason)
{
    public override bool SameValue(NativeMarkerPracticeParameters other) =>
        other is NativeMarkerStopAtParameters stop
        && stop.AtMmExpression == AtMmExpression;
}

public sealed record NativeMarkerStopContactSearchParameters(
    string SearchMmExpression,
    string Reason) : NativeMarkerPracticeParameters("train.stopContactSearch", Reason)
{
    public override bool SameValue(NativeMarkerPracticeParameters other) =>
        other is NativeMarkerStopContactSearchParameters stopContactSearch
        && stopContactSearch.SearchMmExpression == SearchMmExpression;
}
