using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// <para>
/// One committed timed-operation fact, announced over the shared rule event bus.
/// </para>
/// <para>
/// Identity includes its owning schedule-run stream and that stream's append sequence.
/// Returning to the same place, and one member's arrival repeating for another journey,
/// are therefore new facts rather than redelivery of an old one.
/// </para>
/// </summary>
internal sealed record NativeScheduleOperationOccurrence
{
    /// <summary>Closed occurrence kind; the trigger factory requires exactly this one.</summary>
    internal const string Kind = "ScheduleOperations";

    /// <summary>
    /// Throws on any broken rule, so an instance that exists always has non-empty ids, a positive
    /// sequence, and member and block set together or not at all.
    /// </summary>
    internal NativeScheduleOperationOccurrence(
        Guid runId,
        Guid scheduleId,
        Guid trainId,
        string slot,
        Guid? memberId,
        Guid? blockId,
        long sequence)
    {
        // A null member or block passes the Guid.Empty test because a lifted comparison with null
        // is false. Only the pairing rule ties them together: a member without a block, or the
        // reverse, is rejected.
        if (runId == Guid.Empty || scheduleId == Guid.Empty || trainId == Guid.Empty
                || memberId == Guid.Empty || blockId == Guid.Empty
                || memberId.HasValue != blockId.HasValue || sequence <= 0)
        {
            // Names runId whichever argument failed. The message code is the only distinction.
            throw new ArgumentException("schedule_operation_occurrence_invalid", nameof(runId));
        }

        // The rank is discarded. The call runs only for what it enforces on slot, before any
        // property is assigned.
        _ = AuthoredScheduleOperationSlot.Rank(slot);
        RunId = runId;
        ScheduleId = scheduleId;
        TrainId = trainId;
        Slot = slot;
        MemberId = memberId;
        BlockId = blockId;
        Sequence = sequence;
    }

    internal Guid RunId { get; }

    internal Guid ScheduleId { get; }

    internal Guid TrainId { get; }

    internal string Slot { get; }

    internal Guid? MemberId { get; }

    internal Guid? BlockId { get; }

    internal long Sequence { get; }

    /// <summary>The compiled trigger's target identity: schedule and slot plus the slot's
    /// corresponding member identity.</summary>
    internal string TargetId => NativeScheduleOperationTrigger.KeyOf(ScheduleId, Slot, MemberId);

    /// <summary>
    /// The "D" format gives the lowercase, hyphenated 36-character form, e.g.
    /// "schedule-run:0f8fad5b-d9cb-469f-a165-70867728950e".
    /// </summary>
    internal string StreamId => $"schedule-run:{RunId:D}";

    /// <summary>
    /// The invariant culture keeps the digits identical on every machine, e.g.
    /// "schedule-run:0f8fad5b-d9cb-469f-a165-70867728950e:7". A repeat arrival gets a new sequence
    /// and so a new identity.
    /// </summary>
    internal string Identity
        => StreamId + ":" + Sequence.ToString(CultureInfo.InvariantCulture);

    /// <summary>The rule-expression view, exposing its exact identifiers.</summary>
    internal NativeRuleExpressionValue ExpressionValue => NativeRuleExpressionValue.Record(
    [
        new("kind", NativeRuleExpressionValue.String(Kind)),
        new("id", NativeRuleExpressionValue.String(Identity)),
        new("event", NativeRuleExpressionValue.String(Slot)),
        new("scheduleId", NativeRuleExpressionValue.String(ScheduleId.ToString("D"))),
        new("runId", NativeRuleExpressionValue.String(RunId.ToString("D"))),
        new("trainId", NativeRuleExpressionValue.String(TrainId.ToString("D"))),
        new("memberId", MemberId is { } member
            ? NativeRuleExpressionValue.String(member.ToString("D"))
            : NativeRuleExpressionValue.Null),
        new("blockId", BlockId is { } block
            ? NativeRuleExpressionValue.String(block.ToString("D"))
            : NativeRuleExpressionValue.Null),
        new("sequence", NativeRuleExpressionValue.Number(Sequence))
    ]);
}
