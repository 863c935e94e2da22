/*
 * Immutable record holding one throttle-rule notice's ids, sequence number, text and severity.
 */
namespace NorraTia.App.Services;

public sealed record ThrottleRuleNoticeView(Guid OccurrenceId, Guid SessionId, long Sequence, string Text, string Severity);
