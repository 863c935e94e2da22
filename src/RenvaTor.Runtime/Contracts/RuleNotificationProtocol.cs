/*
 * Holds the routes, size limits, validation checks and immutable record shapes used to triage rule
 * notifications. A triage request names one occurrence by its identifiers and an expected
 * revision, and chooses to acknowledge or dismiss it. A snapshot carries current and saved
 * revisions with the occurrence and triage lists. A receipt repeats the request's identifiers,
 * expected revision and action, and adds the operator, resulting revisions and time.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// JSON contracts for rule notification triage.
/// </summary>
public static class RuleNotificationProtocol
{
    public const string PhysicalTriagePath = "/api/v1/organization-files/physical-control/notifications/triage";
    public const string SimulationTriagePath = "/api/v1/simulation-session/notifications/triage";
    public const int MaximumRequestBytes = 4096;
    public const int MaximumOccurrences = 64;
    public const int MaximumTriage = 256;
    public const int MaximumTextLength = 1024;
    public const int MaximumSourceTextLength = 4096;
    public const int MaximumNameLength = 256;
    public const int MaximumSeverityLength = 64;
    public const int MaximumSnapshotBytes = 262_144;
    public const int MaximumStateBytes = 262_144;

    /// <summary>
    /// Rejects null, any empty identifier, and an expected revision outside 1 through long.MaxValue
    /// minus 1. The action must match exactly in lowercase, so "Acknowledge" fails.
    /// </summary>
    public static bool ValidRequest(RuleNotificationTriageRequest value) =>
        value is not null
        && value.MountId != Guid.Empty && value.OrganizationId != Guid.Empty &&
           value.LayoutId != Guid.Empty && value.SessionId != Guid.Empty &&
           value.OccurrenceId != Guid.Empty && value.ExpectedRevision is > 0 and < long.MaxValue
        && value.Action is "acknowledge" or "dismiss";

    public static bool ValidStatus(string? value) =>
        value is "active" or "resolved" or "unevaluable" or "superseded" or "historical";
    public static bool ValidActivation(string? value) =>
        value is "baseline" or "crossing" or "current-exceedance" or "state";
    /// <summary>
    /// Accepts text only when it is non-null, no longer than maximum, free of control characters
    /// and equal to its trimmed form. A blank string is allowed only when empty is true. For
    /// example, " a" fails the trim check, and "" passes only with empty set.
    /// </summary>
    public static bool Text(string? value, int maximum, bool empty = false) =>
        value is not null && value.Length <= maximum &&
        (empty || !string.IsNullOrWhiteSpace(value)) && value == value.Trim() &&
        !value.Any(char.IsControl);
}

public sealed record RuleNotificationSnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    Guid SessionId,
    long Revision,
    long SavedRevision,
    bool HistoryGap,
    ImmutableArray<RuleNotificationOccurrence> Occurrences,
    ImmutableArray<RuleNotificationTriage> Triage,
    string? PersistenceReason)
{
    public string? EvaluationReason { get; init; }
    public long ObservationVersion { get; init; }
    public long SavedObservationVersion { get; init; }
}

public sealed record RuleNotificationTriage(
    Guid SessionId,
    Guid OccurrenceId,
    Guid OperatorId,
    string Action,
    DateTimeOffset AtUtc,
    long Sequence);

/// <summary>Durable acknowledgement of a triage request.</summary>
public sealed record RuleNotificationTriageReceipt(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    Guid SessionId,
    Guid OccurrenceId,
    long ExpectedRevision,
    string Action,
    Guid OperatorId,
    long Revision,
    long SavedRevision,
    DateTimeOffset AtUtc);
