/*
 * Describes one counter change, checks its inputs on construction and projects itself into a
 * rule-expression record. The constructor rejects an empty id, a non-positive sequence, and a time
 * that is MinValue or not at zero offset. Value accepts any int. State comes only from IsOn, so
 * NativeAutomationCounterChangeTrigger.Matches sees On or Off whatever Value holds.
 */
using System.Globalization;
namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationCounterOccurrence
{
  internal NativeAutomationCounterOccurrence(
    Guid counterId,
    bool isOn,
    int value,
    long sequence,
    DateTimeOffset changedAtUtc)
  {
    if (counterId == Guid.Empty)
    {
      throw new ArgumentException("automation_counter_occurrence_id_invalid", nameof(counterId));
    }
    if (sequence <= 0)
    {
      throw new ArgumentException("automation_counter_occurrence_sequence_invalid", nameof(sequence));
    }
    if (changedAtUtc.Offset != TimeSpan.Zero || changedAtUtc == DateTimeOffset.MinValue)
    {
      throw new ArgumentException("automation_counter_occurrence_time_invalid", nameof(changedAtUtc));
    }

    CounterId = counterId;
    IsOn = isOn;
    Value = value;
    Sequence = sequence;
    ChangedAtUtc = changedAtUtc;
  }

  internal Guid CounterId { get; }
  internal bool IsOn { get; }
  internal int Value { get; }
  internal long Sequence { get; }
  internal DateTimeOffset ChangedAtUtc { get; }

  internal string State => IsOn ? NativeAutomationCounterChangeTrigger.StateOn : NativeAutomationCounterChangeTrigger.StateOff;
  internal string TargetId => CounterId.ToString("D");
  internal string StreamId => "counter:" + TargetId;
  /// <summary>
  /// For example, sequence 12 yields "counter:&lt;id in D format&gt;:12". The prefix keeps it
  /// distinct from control identities.
  /// </summary>
  internal string Identity => StreamId + ":" + Sequence.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Unlike the control record, this one carries "value" and has no source or controlKind field.
  /// "changedAt" is round-trip formatted with a +00:00 offset.
  /// </summary>
  internal NativeRuleExpressionValue ExpressionValue => NativeRuleExpressionValue.Record(new[] {
    new KeyValuePair<string, NativeRuleExpressionValue>("kind",
      NativeRuleExpressionValue.String("CounterChange")),
    new KeyValuePair<string, NativeRuleExpressionValue>("id",
      NativeRuleExpressionValue.String(Identity)),
    new KeyValuePair<string, NativeRuleExpressionValue>("counterId",
      NativeRuleExpressionValue.String(TargetId)),
    new KeyValuePair<string, NativeRuleExpressionValue>("state",
      NativeRuleExpressionValue.String(State)),
    new KeyValuePair<string, NativeRuleExpressionValue>("on",
      NativeRuleExpressionValue.Boolean(IsOn)),
    new KeyValuePair<string, NativeRuleExpressionValue>("value",
      NativeRuleExpressionValue.Number(Value)),
    new KeyValuePair<string, NativeRuleExpressionValue>("sequence",
      NativeRuleExpressionValue.Number(Sequence)),
    new KeyValuePair<string, NativeRuleExpressionValue>("changedAt",
      NativeRuleExpressionValue.String(
        ChangedAtUtc.ToString("O", CultureInfo.InvariantCulture)))});
}
