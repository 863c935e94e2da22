/*
 * Carries one observed successor or terminal state as a JSON record: a free-form status, nullable
 * link, schedule and run ids, a remaining delay in milliseconds and an optional reason.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>One observed successor/terminal state for a returned physical handoff/result.</summary>
public sealed record ScheduleSuccessorObservation(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("linkId")] Guid? LinkId,
    [property: JsonPropertyName("scheduleId")] Guid? ScheduleId,
    [property: JsonPropertyName("runId")] Guid? RunId,
    [property: JsonPropertyName("remainingDelayMs")] int RemainingDelayMs,
    [property: JsonPropertyName("reason")] string? Reason)
{
    /// <summary>
    /// The record type does not limit Status to these four values.
    /// </summary>
    public const string Pending = "pending";
    public const string Waiting = "waiting";
    public const string Started = "started";
    public const string Ended = "ended";
}
