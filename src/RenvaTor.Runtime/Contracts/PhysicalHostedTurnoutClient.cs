/*
 * Describes one client connection by three required GUIDs and a string. Every later property is
 * optional and is left out of serialized JSON when null, so a client with no grant, status or
 * pending data serializes as just the four constructor fields.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>One turnout connection advertised by the current startup-owned controls endpoint.</summary>
public sealed record PhysicalHostedTurnoutClient(
    Guid ClientId,
    Guid SourceId,
    Guid ConnectionId,
    string Hu) {
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? GrantId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ActorId { get; init; }

    /// <summary>
    /// Nullable wrapper around the array: null omits the property entirely, while a non-null empty
    /// array is still written as an empty JSON list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<string>? AllowedTurnoutIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Status { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? PendingRequestId { get; init; }

    /// <summary>
    /// Null leaves this property out of the JSON, like every other optional member here.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PendingResourceId { get; init; }
}
