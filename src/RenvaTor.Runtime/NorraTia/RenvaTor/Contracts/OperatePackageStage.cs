/*
 * Defines the wire vocabulary for the daemon's package-stage operations: route paths, a contract
 * version, the state names a stage can report, one shared serializer configuration, and the
 * request and acknowledgement records for the admit step. Each record member names its JSON key
 * explicitly, so the snake-case naming policy only applies to members that lack such an attribute.
 */
namespace NorraTia.RenvaTor.Contracts;

using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class OperatePackageStageContract
{
    public const string AdmitPath = "/api/v1/operate/package-stage/admit";
    public const string ActivatePath = "/api/v1/operate/package-stage/activate";
    public const string FinalizePath = "/api/v1/operate/package-stage/finalize";
    public const string RollbackPath = "/api/v1/operate/package-stage/rollback";
    public const string AbortPath = "/api/v1/operate/package-stage/abort";
    public const string StatusPath = "/api/v1/operate/package-stage/status";
    public const string StageFromSourcePath = "/api/v1/operate/package-stage/stage-from-source";
    public const string PackageFileStatusPath = "/api/v1/operate/package-file/status";
    public const string PackageServerIdentityPath = "/api/v1/operate/package-file/server-identity";
    public const string InspectPath = "/api/v1/operate/package/inspect";
    public const string MountedProjectionPath = "/api/v1/operate/package/mounted-projection";
    public const int ContractVersion = 2;

    public const string TransferredState = "transferred";
    public const string PassiveState = "passive";
    public const string QuiescingState = "quiescing";
    public const string ActivatingState = "activating";
    public const string StartingState = "starting";
    public const string ActivatedState = "activated";
    public const string FinalizingState = "finalizing";
    public const string RollingBackState = "rolling_back";
    public const string AbortingState = "aborting";
    public const string FinalizedState = "finalized";
    public const string RolledBackState = "rolled_back";
    public const string AbortedState = "aborted";

    /// <summary>
    /// Web defaults make property matching case-insensitive when reading and allow numbers to be
    /// read from quoted strings. WhenWritingNull omits null members on write, so an ack without a
    /// reason or package leaves those keys out entirely.
    /// </summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

public sealed record OperatePackageStageAdmitRequest(
    [property: JsonPropertyName("stage_token")] string StageToken,
    [property: JsonPropertyName("organization_id")] Guid OrganizationId,
    [property: JsonPropertyName("layout_id")] Guid LayoutId,
    [property: JsonPropertyName("staging_path")] string StagingPath,
    [property: JsonPropertyName("active_package_path")] string ActivePackagePath,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("mounted_role")] string MountedRole);

/// <summary>
/// Reason and Package default to null, so a bare success ack can be built from Ok alone. With the
/// shared options those null members are then dropped when the ack is written.
/// </summary>
public sealed record OperatePackageStageAdmitAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("package")] OperatePackageProjection? Package = null);
