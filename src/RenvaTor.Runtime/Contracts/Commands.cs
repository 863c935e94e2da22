/*
 * Defines immutable positional records that carry command and notification data, compared by
 * value.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Every field is set through the constructor, and equal field values make two requests equal.
/// </summary>
public sealed record RestBrakingCaptureRequest(
    Guid MountId,
    Guid RunId,
    long ExpectedRevision,
    double DistanceFromReferenceMm,
    string Origin);

public sealed record RuleNotificationOccurrence(
    Guid Id,
    Guid OriginSessionId,
    long Sequence,
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    string SourceKind,
    string SourceDigest,
    string RuleNumber,
    string Name,
    string SourceCitation,
    string TriggerType,
    string ActionType,
    Guid TrainId,
    string TrainName,
    Guid BlockId,
    string BlockName,
    string Status,
    string Activation,
    DateTimeOffset FirstObservedAtUtc,
    DateTimeOffset LastObservedAtUtc,
    DateTimeOffset EvaluatedAtUtc,
    decimal? CurrentSpeedMph,
    string SpeedProvenance,
    decimal? BlockSpeedLimitMph,
    string Reason,
    string Severity,
    string Advice,
    string ActionParamsJson,
    bool CrossingHistoryAvailable)
{
    /// <summary>
    /// Declared outside the positional list, so the constructor and Deconstruct omit it, yet
    /// equality still compares it; set it with an initializer or a with expression.
    /// </summary>
    public string? EvaluationReason { get; init; }
}
