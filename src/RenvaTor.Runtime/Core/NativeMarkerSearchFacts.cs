/*
 * Holds the block, train and schedule facts used when searching for a marker and turns them into a
 * rule-expression context with block, run, schedule and train records.
 */
using System;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeMarkerSearchFacts(
    Guid BlockId,
    double MaximumTrainLengthMm,
    bool StopsHere,
    Guid? ScheduleId,
    Guid TrainId)
{
    /// <summary>
    /// Both ids must be non-empty, and the maximum train length must be finite and between 0 and
    /// 10^12 mm inclusive, which also keeps the decimal cast in ToContext from overflowing.
    /// </summary>
    internal bool Valid =>
        BlockId != Guid.Empty
        && TrainId != Guid.Empty
        && double.IsFinite(MaximumTrainLengthMm)
        && MaximumTrainLengthMm is >= 0d and <= 1_000_000_000_000d;

    /// <summary>
    /// A missing schedule id becomes the expression Null value rather than an empty string.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at) =>
        NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(
                ("block", NativeRuleExpressionValue.Record(
                    ("id", NativeRuleExpressionValue.String(BlockId.ToString("D"))),
                    ("maximumTrainLengthMm", NativeRuleExpressionValue.Number((decimal)MaximumTrainLengthMm)))),
                ("run", NativeRuleExpressionValue.Record(
                    ("stopsHere", NativeRuleExpressionValue.Boolean(StopsHere)))),
                ("schedule", NativeRuleExpressionValue.Record(
                    ("id", ScheduleId is { } id
                        ? NativeRuleExpressionValue.String(id.ToString("D"))
                        : NativeRuleExpressionValue.Null))),
                ("train", NativeRuleExpressionValue.Record(
                    ("id", NativeRuleExpressionValue.String(TrainId.ToString("D")))))),
            at);
}
