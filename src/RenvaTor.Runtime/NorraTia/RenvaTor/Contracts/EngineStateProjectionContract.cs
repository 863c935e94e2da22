using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// The engine-state projection's wire contract, shared by the backend that publishes
/// <c>/api/v1/engine/state</c> and <c>/api/v1/events</c> and the desktop client that reads them: the
/// event kinds that change a snapshot facet, and the serializer options both ends use.
/// </summary>
public static class EngineStateProjectionContract
{
    public const string EngineScopeDelta = "engine_scope_delta";
    public const string CloudReachabilityDelta = "cloud_reachability_delta";
    public const string CloudUplinkDelta = "cloud_uplink_delta";
    public const string MountedPackageDelta = "mounted_package_delta";
    public const string PackageStageDelta = "package_stage_delta";
    public const string BriefcaseSyncDelta = "briefcase_sync_delta";

    /// <summary>
    /// Web defaults with snake_case names (explicit JsonPropertyName attributes win); null members
    /// are left out of the written JSON.
    /// </summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// True for the kinds that map to a snapshot facet (ordinal, exact); diagnostic kinds and kinds
    /// of a later slice are not engine-state kinds.
    /// </summary>
    public static bool IsEngineStateKind(string? kind) => kind is EngineScopeDelta or CloudReachabilityDelta
        or CloudUplinkDelta or MountedPackageDelta or PackageStageDelta or BriefcaseSyncDelta;
}
