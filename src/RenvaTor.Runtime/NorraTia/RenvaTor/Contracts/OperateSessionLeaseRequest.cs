using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Authenticated request concerning an Operate session lease.
/// Capability:
/// <c>operate_session_lease_v1</c>.
/// </summary>
public sealed record OperateSessionLeaseRequest(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("lease_generation")] long LeaseGeneration);
