using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Non-secret record of a tracked Operate session and the time it started.
/// Capability:
/// <c>operate_session_lease_v1</c>.
/// </summary>
public sealed record OperateSessionTrackingHolder(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("started_at_utc")] string StartedAtUtc);
