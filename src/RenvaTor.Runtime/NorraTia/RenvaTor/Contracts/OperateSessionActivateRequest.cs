using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Authenticated request to activate the Operate session on the given layout.
/// Carries the lease generation the caller expects to be current.
/// </summary>
public sealed record OperateSessionActivateRequest(
    [property: JsonPropertyName("session_id")] Guid SessionId,
    [property: JsonPropertyName("layout_id")] Guid LayoutId,
    [property: JsonPropertyName("expected_lease_generation")] long ExpectedLeaseGeneration,
    [property: JsonPropertyName("activation_request_id")] Guid ActivationRequestId);
