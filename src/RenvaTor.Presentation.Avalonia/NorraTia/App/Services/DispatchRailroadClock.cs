/*
 * A required JSON-mapped clock reading; Strict number handling rejects a ratio sent as a quoted
 * string.
 */
using System.Text.Json.Serialization;

namespace NorraTia.App.Services;

public sealed record DispatchRailroadClock
{
    [JsonPropertyName("time")]
    public required DateTimeOffset Time { get; init; }

    [JsonPropertyName("ratio")]
    [JsonNumberHandling(JsonNumberHandling.Strict)]
    public required float Ratio { get; init; }

    [JsonPropertyName("running")]
    public required bool Running { get; init; }
}
