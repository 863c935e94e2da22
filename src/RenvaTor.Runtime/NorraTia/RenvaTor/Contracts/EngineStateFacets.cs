/*
 * Defines the immutable facet records an engine-state snapshot is built from, with the wire name
 * of every property pinned by attribute rather than by the naming policy. They cover scope and
 * sign-in, cloud reachability, the uplink owner, the mounted package, briefcase sync, package
 * staging and control authority. Under the contract's serializer options, null members are left
 * out of written JSON, while bool and long members are always written.
 */
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

// The facets of EngineStateSnapshot, one per delta kind of EngineStateEvent; JsonPropertyName fixes
// the same wire names the events carry.

public sealed record EngineScopeFacet(
    [property: JsonPropertyName("organization_id")] string? OrganizationId,
    [property: JsonPropertyName("layout_id")] string? LayoutId,
    [property: JsonPropertyName("authenticated")] bool Authenticated,
    [property: JsonPropertyName("desktop_admitted")] bool DesktopAdmitted,
    [property: JsonPropertyName("credential")] string? Credential);

/// <summary>
/// Reachable alone cannot tell a measured false from one never measured; Measured carries that. For
/// example, Measured true with Reachable false gives MeasuredReachable false, while Measured null
/// or false gives null whatever Reachable holds.
/// </summary>
public sealed record CloudReachabilityFacet(
    [property: JsonPropertyName("reachable")] bool Reachable,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("measured")] bool? Measured)
{
    /// <summary>Reachability as measured; null while it has not been measured.</summary>
    [JsonIgnore]
    public bool? MeasuredReachable => Measured == true ? Reachable : null;
}

/// <summary>
/// Generation is a 64-bit value written as a JSON number; the owner and both refusal strings are
/// nullable and omitted when null.
/// </summary>
public sealed record CloudUplinkFacet(
    [property: JsonPropertyName("owner_node_id")] string? OwnerNodeId,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("fenced")] bool Fenced,
    [property: JsonPropertyName("is_local")] bool IsLocal,
    [property: JsonPropertyName("candidacy_refusal")] string? CandidacyRefusal,
    [property: JsonPropertyName("witness_refusal")] string? WitnessRefusal);

/// <summary>
/// Mounted is always written, so a record with Mounted false still carries whatever role, layout
/// and hash it was given.
/// </summary>
public sealed record MountedPackageFacet(
    [property: JsonPropertyName("role")] string? Role,
    [property: JsonPropertyName("layout_id")] string? LayoutId,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("mounted")] bool Mounted,
    [property: JsonPropertyName("package_path")] string? PackagePath,
    [property: JsonPropertyName("layout_name")] string? LayoutName);

/// <summary>
/// StageToken shares the wire name stage_token with PackageStageFacet, and Terminal is always
/// written even when false.
/// </summary>
public sealed record BriefcaseSyncFacet(
    [property: JsonPropertyName("request_id")] string? RequestId,
    [property: JsonPropertyName("operation")] string? Operation,
    [property: JsonPropertyName("stage")] string? Stage,
    [property: JsonPropertyName("terminal")] bool Terminal,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("stage_token")] string? StageToken);

public sealed record PackageStageFacet(
    [property: JsonPropertyName("stage_token")] string? StageToken,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("sha256")] string? Sha256);

/// <summary>
/// VirtualAddress is a nullable long: written as a JSON number when present and omitted when null.
/// </summary>
public sealed record ControlAuthorityFacet(
    [property: JsonPropertyName("cab_id")] string? CabId,
    [property: JsonPropertyName("bound")] bool Bound,
    [property: JsonPropertyName("authorized")] bool Authorized,
    [property: JsonPropertyName("refusal_reason")] string? RefusalReason,
    [property: JsonPropertyName("operator_action")] string? OperatorAction,
    [property: JsonPropertyName("train_id")] string? TrainId,
    [property: JsonPropertyName("virtual_address")] long? VirtualAddress);
