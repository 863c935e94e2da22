/*
 * Describes one control changing state, checks its inputs on construction and projects itself into
 * a rule-expression record. The constructor rejects an empty id, an undefined kind, a non-positive
 * sequence, an unknown source, and a time that is MinValue or not at zero offset. The derived
 * strings build on each other: TargetId feeds StreamId, which feeds Identity. State reuses the
 * trigger's On/Off constants so NativeAutomationControlChangeTrigger.Matches can compare them
 * directly.
 */
using System.Globalization;
namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationControlOccurrence
{
  internal const string OperatorSource = "operator";
  internal const string RuleSource = "rule";
  internal const string ReleaseSource = "release";
  internal const string InputSource = "input";
  internal const string SignalSource = "signal";

  internal NativeAutomationControlOccurrence(
    Guid controlId,
    AutomationDefinitions.ControlKind controlKind,
    bool isOn,
    long sequence,
    string source,
    DateTimeOffset changedAtUtc)
  {
    if (controlId == Guid.Empty)
    {
      throw new ArgumentException("automation_control_occurrence_id_invalid", nameof(controlId));
    }
    if (!Enum.IsDefined(controlKind))
    {
      throw new ArgumentException("automation_control_occurrence_kind_invalid", nameof(controlKind));
    }
    if (sequence <= 0)
    {
      throw new ArgumentException("automation_control_occurrence_sequence_invalid", nameof(sequence));
    }
    // Only the five source constants above are accepted, compared ordinally.
    if (source is not OperatorSource and not RuleSource and not ReleaseSource and
      not InputSource and not SignalSource)
    {
      throw new ArgumentException("automation_control_occurrence_source_invalid", nameof(source));
    }
    // Requires an exact zero offset, so the same instant given at +02:00 is rejected, not
    // converted.
    if (changedAtUtc.Offset != TimeSpan.Zero || changedAtUtc == DateTimeOffset.MinValue)
    {
      throw new ArgumentException("automation_control_occurrence_time_invalid", nameof(changedAtUtc));
    }

    ControlId = controlId;
    ControlKind = controlKind;
    IsOn = isOn;
    Sequence = sequence;
    Source = source;
    ChangedAtUtc = changedAtUtc;
  }

  internal Guid ControlId { get; }
  internal AutomationDefinitions.ControlKind ControlKind { get; }
  internal bool IsOn { get; }
  internal long Sequence { get; }
  internal string Source { get; }
  internal DateTimeOffset ChangedAtUtc { get; }

  internal string State => IsOn ? NativeAutomationControlChangeTrigger.StateOn : NativeAutomationControlChangeTrigger.StateOff;
  internal string TargetId => ControlId.ToString("D");
  internal string StreamId => "control:" + TargetId;
  /// <summary>
  /// Example: id 3f2504e0-4f89-11d3-9a0c-0305e82c3301 with sequence 7 gives
  /// "control:3f2504e0-4f89-11d3-9a0c-0305e82c3301:7". Invariant culture keeps the digits free of
  /// locale formatting.
  /// </summary>
  internal string Identity => StreamId + ":" + Sequence.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// Any value other than the three named kinds maps to "PushButton", including an undefined one
  /// passed straight to this static method. Occurrence instances never carry an undefined kind,
  /// because the constructor checks it.
  /// </summary>
  internal static string KindWord(AutomationDefinitions.ControlKind kind)
  {
    return kind switch
    {
      AutomationDefinitions.ControlKind.OnOffSwitch => "OnOffSwitch",
      AutomationDefinitions.ControlKind.ToggleSwitch => "ToggleSwitch",
      AutomationDefinitions.ControlKind.Indicator => "Indicator",
      _ => "PushButton",
    };
  }

  /// <summary>
  /// Built anew on each read. "changedAt" uses the round-trip "O" format, which here always ends in
  /// +00:00 because the constructor enforces a zero offset.
  /// </summary>
  internal NativeRuleExpressionValue ExpressionValue => NativeRuleExpressionValue.Record(
    new KeyValuePair<string, NativeRuleExpressionValue>("kind",
      NativeRuleExpressionValue.String("ControlChange")),
    new KeyValuePair<string, NativeRuleExpressionValue>("id",
      NativeRuleExpressionValue.String(Identity)),
    new KeyValuePair<string, NativeRuleExpressionValue>("controlId",
      NativeRuleExpressionValue.String(TargetId)),
    new KeyValuePair<string, NativeRuleExpressionValue>("controlKind",
      NativeRuleExpressionValue.String(KindWord(ControlKind))),
    new KeyValuePair<string, NativeRuleExpressionValue>("state",
      NativeRuleExpressionValue.String(State)),
    new KeyValuePair<string, NativeRuleExpressionValue>("on",
      NativeRuleExpressionValue.Boolean(IsOn)),
    new KeyValuePair<string, NativeRuleExpressionValue>("sequence",
      NativeRuleExpressionValue.Number(Sequence)),
    new KeyValuePair<string, NativeRuleExpressionValue>("source",
      NativeRuleExpressionValue.String(Source)),
    new KeyValuePair<string, NativeRuleExpressionValue>("changedAt",
      NativeRuleExpressionValue.String(
        ChangedAtUtc.ToString("O", CultureInfo.InvariantCulture))));
}
