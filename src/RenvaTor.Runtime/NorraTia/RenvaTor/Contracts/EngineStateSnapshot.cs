/*
 * Holds one engine-state snapshot as an immutable record for System.Text.Json, mapping each
 * positional property to a snake_case JSON key beside an epoch string, a long next_since value and
 * several facet objects.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// NextSince is read and written through LenientInt64JsonConverter rather than default number
/// handling; PackageStage and ControlAuthority default to null, so constructor calls and JSON input
/// may omit them.
/// </summary>
public sealed record EngineStateSnapshot(
    [property: JsonPropertyName("emitter_epoch")] string EmitterEpoch,
    [property: JsonPropertyName("next_since"), JsonConverter(typeof(LenientInt64JsonConverter))] long NextSince,
    [property: JsonPropertyName("observed_at")] DateTimeOffset? ObservedAt,
    [property: JsonPropertyName("engine_scope")] EngineScopeFacet EngineScope,
    [property: JsonPropertyName("cloud_reachability")] CloudReachabilityFacet CloudReachability,
    [property: JsonPropertyName("cloud_uplink")] CloudUplinkFacet CloudUplink,
    [property: JsonPropertyName("mounted_package")] MountedPackageFacet MountedPackage,
    [property: JsonPropertyName("briefcase_sync")] BriefcaseSyncFacet BriefcaseSync,
    [property: JsonPropertyName("package_stage")] PackageStageFacet? PackageStage = null,
    [property: JsonPropertyName("control_authority")] IReadOnlyList<ControlAuthorityFacet>? ControlAuthority = null
);
