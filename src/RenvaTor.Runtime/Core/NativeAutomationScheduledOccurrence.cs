namespace RenvaTor.Runtime.Core;

/// <summary>
/// One firing of a scheduled automation rule: the rule and the instant it was scheduled for.
/// </summary>
internal sealed record NativeAutomationScheduledOccurrence(Guid RuleId, DateTimeOffset ScheduledAtUtc);
