namespace RenvaTor.Runtime.Contracts;

/// <summary>Owner-authorized write of one rule-notification disposition.</summary>
public sealed record RuleNotificationTriageRequest(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    Guid SessionId,
    long ExpectedRevision,
    Guid OccurrenceId,
    string Action);

/// <summary>Concrete triaged read model and the single committed receipt (or refusal).</summary>
public sealed record RuleNotificationTriageResult(
    bool Success,
    RuleNotificationSnapshot Notifications,
    RuleNotificationTriageReceipt Receipt,
    string? ErrorMessage = null);
