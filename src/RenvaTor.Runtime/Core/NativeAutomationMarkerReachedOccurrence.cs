/*
 * Describes one occurrence of a train reaching a marker, identified by three non-empty GUIDs. It
 * turns them into string identifiers and a rule-expression record that rule evaluation can read.
 * Sequence is fixed at 1, so each reach id yields exactly one event identity in its stream.
 */
using System.Globalization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationMarkerReachedOccurrence
{
    internal const string Kind = "MarkerReached";
    internal const string Detail = "reached";

    internal NativeAutomationMarkerReachedOccurrence(Guid reachId, Guid markerId, Guid trainId)
    {
        // An empty value in any of the three ids rejects the whole occurrence, so every instance
        // carries three real GUIDs.
        if (reachId == Guid.Empty || markerId == Guid.Empty || trainId == Guid.Empty)
        {
            throw new ArgumentException("marker_reached_occurrence_invalid", nameof(reachId));
        }

        ReachId = reachId;
        MarkerId = markerId;
        TrainId = trainId;
    }

    internal Guid ReachId { get; }
    internal Guid MarkerId { get; }
    internal Guid TrainId { get; }
    /// <summary>
    /// The constant sequence makes Identity deterministic: a reach id formatted as "D" text X gives
    /// StreamId "marker-reached:X" and Identity "marker-reached:X:1".
    /// </summary>
    internal long Sequence => 1L;
    internal string TargetId => MarkerId.ToString("D");
    internal string StreamId => $"marker-reached:{ReachId:D}";
    internal string Identity => $"{StreamId}:{Sequence.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A new record is built on each read, with kind, id (the Identity), markerId and trainId, all
    /// as strings.
    /// </summary>
    internal NativeRuleExpressionValue ExpressionValue =>
        NativeRuleExpressionValue.Record(
        [
            new KeyValuePair<string, NativeRuleExpressionValue>("kind", NativeRuleExpressionValue.String(Kind)),
            new KeyValuePair<string, NativeRuleExpressionValue>("id", NativeRuleExpressionValue.String(Identity)),
            new KeyValuePair<string, NativeRuleExpressionValue>("markerId", NativeRuleExpressionValue.String(MarkerId.ToString("D"))),
            new KeyValuePair<string, NativeRuleExpressionValue>("trainId", NativeRuleExpressionValue.String(TrainId.ToString("D")))
        ]);
}
