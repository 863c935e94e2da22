namespace NorraTia.RenvaTor.Contracts;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One <c>GET /api/v1/events</c> long-poll response: the batch of events appended since a
/// client's cursor, plus the continuation metadata a caller needs to keep polling or re-baseline.</summary>
/// <remarks>
/// <para><paramref name="NextSince"/> is the cursor to poll from next. It is read leniently: a JSON
/// number, a quoted numeric string, or null (which reads as 0) are all accepted, and it is always
/// written back as a JSON number.</para>
/// </remarks>
public sealed record EngineStateEventBatch(
    [property: JsonPropertyName("emitter_epoch")] string EmitterEpoch,
    [property: JsonPropertyName("events")] IReadOnlyList<EngineStateEvent> Events,
    [property: JsonPropertyName("gap")] bool Gap,
    [property: JsonPropertyName("next_since"), JsonConverter(typeof(LenientInt64JsonConverter))] long NextSince);
