using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One appended operating-job event (engineer, conductor, yardmaster and the other job streams),
/// announced to automation rules. Its stream is the job's source kind and id, the same key the
/// session's event heads are kept under, and its identity adds the stream's append sequence.
/// </summary>
internal sealed record NativeAutomationOperationEvent
{
    /// <summary>
    /// Throws on an empty source kind, id, session or event type, or a sequence below one, so an
    /// instance that exists always names its stream and its place in it.
    /// </summary>
    internal NativeAutomationOperationEvent(
        string sourceKind,
        Guid sourceId,
        Guid trainId,
        long sequence,
        Guid sessionId,
        long tick,
        string eventType)
    {
        if (string.IsNullOrWhiteSpace(sourceKind) || sourceId == Guid.Empty || sessionId == Guid.Empty
            || sequence <= 0 || tick < 0 || string.IsNullOrWhiteSpace(eventType))
        {
            throw new ArgumentException("automation_operation_event_invalid", nameof(sourceKind));
        }

        SourceKind = sourceKind;
        SourceId = sourceId;
        TrainId = trainId;
        Sequence = sequence;
        SessionId = sessionId;
        Tick = tick;
        EventType = eventType;
    }

    internal string SourceKind { get; }

    internal Guid SourceId { get; }

    internal Guid TrainId { get; }

    internal long Sequence { get; }

    internal Guid SessionId { get; }

    internal long Tick { get; }

    internal string EventType { get; }

    /// <summary>The stream key, e.g. "engineer:0f8fad5b-d9cb-469f-a165-70867728950e".</summary>
    internal string StreamId => SourceKind + ":" + SourceId.ToString("D");

    /// <summary>The stream key and append sequence, which no other event shares.</summary>
    internal string Identity => StreamId + ":" + Sequence.ToString(CultureInfo.InvariantCulture);

    /// <summary>The rule-expression view: its type, identity, stream, train, sequence and tick.</summary>
    internal NativeRuleExpressionValue ExpressionValue => NativeRuleExpressionValue.Record(
    [
        new("type", NativeRuleExpressionValue.String(EventType)),
        new("id", NativeRuleExpressionValue.String(Identity)),
        new("source", NativeRuleExpressionValue.String(SourceKind)),
        new("sourceId", NativeRuleExpressionValue.String(SourceId.ToString("D"))),
        new("streamId", NativeRuleExpressionValue.String(StreamId)),
        new("trainId", TrainId == Guid.Empty
            ? NativeRuleExpressionValue.Null
            : NativeRuleExpressionValue.String(TrainId.ToString("D"))),
        new("sequence", NativeRuleExpressionValue.Number(Sequence)),
        new("tick", NativeRuleExpressionValue.Number(Tick))
    ]);
}
