using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Current Operate session lease context: whether a lease is active, its
/// generation and, where known, its expiry, layout, session, receipt and
/// tracking details.
/// Capability:
/// <c>operate_session_lease_v1</c>.
/// </summary>
public sealed record OperateSessionContextResponse(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("lease_generation")] long LeaseGeneration,
    [property: JsonPropertyName("accepted")] bool? Accepted = null,
    [property: JsonPropertyName("expires_at_utc")] string? ExpiresAtUtc = null,
    [property: JsonPropertyName("layout_id")] Guid? LayoutId = null,
    [property: JsonPropertyName("session_id")] Guid? SessionId = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("admission_receipt")] OperateSessionAdmissionReceipt? AdmissionReceipt = null,
    [property: JsonPropertyName("session_tracking_holder")] OperateSessionTrackingHolder? SessionTrackingHolder = null);
