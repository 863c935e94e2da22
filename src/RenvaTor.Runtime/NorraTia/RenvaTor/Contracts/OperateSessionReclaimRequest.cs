using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Authenticated request to reclaim an Operate session lease using its admission
/// receipt. Capability:
/// <c>operate_session_lease_v1</c>.
/// </summary>
public sealed record OperateSessionReclaimRequest(
    [property: JsonPropertyName("admission_receipt")] OperateSessionAdmissionReceipt AdmissionReceipt);
