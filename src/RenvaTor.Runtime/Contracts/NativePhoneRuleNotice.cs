/*
 * Carries one rule notice as JSON; Severity is a free-form string rather than an enum, and
 * Sequence is a long.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record NativePhoneRuleNotice(
    [property: JsonPropertyName("occurrence_id")] Guid OccurrenceId,
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("severity")] string Severity);
