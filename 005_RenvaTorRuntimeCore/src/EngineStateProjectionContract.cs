using System.Text.Json;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// The engine-state projection's wire rules shared by the backend, its routes and the desktop
/// subscriber: which event kinds carry a snapshot facet change, and the JSON options the snapshot
/// and event pages are written and read with (the contract records name their own fields).
/// </summary>
public static class EngineStateProjectionContract
{
    private static readonly HashSet<string> EngineStateKinds = new(StringComparer.Ordinal)
    {
        "engine_scope_delta",
        "cloud_reachability_delta",
        "cloud_uplink_delta",
        "mounted_package_delta",
        "briefcase_sync_delta",
        "package_stage_delta",
    };

    public static JsonSerializerOptions JsonSerializerOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Whether <paramref name="kind"/> is an event kind that changes a snapshot facet.</summary>
    public static bool IsEngineStateKind(string? kind) => kind is not null && EngineStateKinds.Contains(kind);
}
