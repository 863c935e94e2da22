#nullable enable
using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>Exact OCS-local stage+activate request shape; immutable identifiers and no package bytes.</summary>
public sealed record OperatePackageStageActivateRequest(
    [property: JsonPropertyName("stage_token")] string StageToken,
    [property: JsonPropertyName("organization_id")] Guid OrganizationId,
    [property: JsonPropertyName("layout_id")] Guid LayoutId,
    [property: JsonPropertyName("staging_path")] string StagingPath,
    [property: JsonPropertyName("active_package_path")] string ActivePackagePath,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mounted_role")] string MountedRole);

/// <summary>Compact stage+activate ACK with optional activation and rollback tokens.</summary>
public sealed record OperatePackageStageActivateAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string? State = null,
    [property: JsonPropertyName("activation_token")] string? ActivationToken = null,
    [property: JsonPropertyName("rollback_token")] string? RollbackToken = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("package")] OperatePackageProjection? Package = null);

/// <summary>Compact advisory stage-transition request.</summary>
public sealed record OperatePackageStageTransitionRequest(
    [property: JsonPropertyName("stage_token")] string StageToken,
    [property: JsonPropertyName("organization_id")] Guid OrganizationId,
    [property: JsonPropertyName("layout_id")] Guid LayoutId,
    [property: JsonPropertyName("staging_path")] string StagingPath,
    [property: JsonPropertyName("active_package_path")] string ActivePackagePath,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mounted_role")] string MountedRole,
    [property: JsonPropertyName("activation_token")] string? ActivationToken = null,
    [property: JsonPropertyName("rollback_token")] string? RollbackToken = null);

/// <summary>Compact ACK with reason-only failure.</summary>
public sealed record OperatePackageStageTransitionAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("reason")] string? Reason = null);

/// <summary>Advisory stage-status ACK carrying activation/rollback tokens when present.</summary>
public sealed record OperatePackageStageStatusAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string? State = null,
    [property: JsonPropertyName("activation_token")] string? ActivationToken = null,
    [property: JsonPropertyName("rollback_token")] string? RollbackToken = null,
    [property: JsonPropertyName("reason")] string? Reason = null);
