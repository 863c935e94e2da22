/*
 * Turns a train's stop facts into a rule-expression context: a root record holding a notice record
 * and a train record, stamped with the supplied operating time. Field lookup in both inner records
 * ignores case.
 */
namespace RenvaTor.Runtime.Core;

// Outcome of a train's record changing (its position was lost, or a safety or control stop applied).
internal sealed record NativeSafetyNoticeFacts(
    System.Guid TrainId,
    string TrainName,
    string Event,
    string Cause,
    string StopKind
)
{
    /// <summary>
    /// ToContext copies Event, Cause and StopKind as given, without checking them against these
    /// constants.
    /// </summary>
    internal const string LostPositionStop = "lost-position-stop";
    internal const string SafetyStop = "safety-stop";
    internal const string ControlLapseStop = "control-lapse-stop";
    internal const string BoardLeaseLapsed = "board-lease-lapsed";

    internal string? LastBlockName { get; init; }

    internal System.Guid? LastBlockId { get; init; }

    internal NativeRuleExpressionContext ToContext(System.DateTimeOffset operatingTimeUtc)
    {
        var notice = new System.Collections.Generic.Dictionary<string, NativeRuleExpressionValue>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["event"] = NativeRuleExpressionValue.String(Event),
            ["cause"] = NativeRuleExpressionValue.String(Cause),
            ["stopKind"] = NativeRuleExpressionValue.String(StopKind)
        };

        // lastBlockName is added only when set, so expressions see it as absent otherwise;
        // LastBlockId is never exposed.
        if (LastBlockName is string blockName)
        {
            notice["lastBlockName"] = NativeRuleExpressionValue.String(blockName);
        }

        var train = new System.Collections.Generic.Dictionary<string, NativeRuleExpressionValue>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = NativeRuleExpressionValue.String(TrainId.ToString("D")),
            ["name"] = NativeRuleExpressionValue.String(TrainName)
        };

        // The root record has exactly two keys, notice and train.
        return NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new System.Collections.Generic.KeyValuePair<string, NativeRuleExpressionValue>("notice", NativeRuleExpressionValue.Record(notice)),
                new System.Collections.Generic.KeyValuePair<string, NativeRuleExpressionValue>("train", NativeRuleExpressionValue.Record(train))
            ]),
            operatingTimeUtc);
    }
}
