/*
 * Defines a checkpoint of rule-notification state and turns one notification occurrence into a
 * phone notice whose text joins train name, reason, optional severity and advice, and rule number.
 */
using System;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;
internal sealed record NativeRuleNotificationCheckpoint(int SchemaVersion, Guid LayoutId, long Revision, long Sequence, bool HistoryGap, System.Collections.Immutable.ImmutableArray<RuleNotificationOccurrence> Occurrences, System.Collections.Immutable.ImmutableArray<RuleNotificationTriage> Triage, long ObservationVersion);
/// <summary>
/// A null severity or advice drops its part, so "T1", "Halt", null, "Stop", rule 12 gives "T1:
/// Halt. Stop (12)"; the text goes through Label with 480, and the raw severity is still passed on.
/// </summary>
internal static class NativeRuleNotificationDelivery { internal static NativePhoneRuleNotice Project(RuleNotificationOccurrence row) => new(row.Id, row.OriginSessionId, row.Sequence, NativeRuleNotificationState.Label(row.TrainName + ": " + row.Reason + (row.Severity is null ? "" : " [" + row.Severity + "]") + (row.Advice is null ? "" : ". " + row.Advice) + " (" + row.RuleNumber + ")", 480), row.Severity); }
