/*
 * Holds one immutable calibration sample as plain data: the zone and command hashes, the start and
 * end blocks and times, the measured distance, elapsed time and speed, the units, commands and
 * locomotives involved, requested versus actual lead step, and the baseline it was compared
 * against, all meant for JSON round-tripping.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Reading is strict: any JSON property with no matching member, or any missing member marked
/// required, makes deserialization throw. BaselineIdentity is the one exception: it defaults to
/// null, may be absent when read, and is left out when written as null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeDynamicCalibrationSample(
    [property: JsonRequired] string FormationHash,
    [property: JsonRequired] string ZoneKey,
    [property: JsonRequired] string CommandHash,
    [property: JsonRequired] Guid StartBlockId,
    [property: JsonRequired] Guid EndBlockId,
    [property: JsonRequired] double DistanceMm,
    [property: JsonRequired] double ElapsedSeconds,
    [property: JsonRequired] double SpeedMmPerSec,
    [property: JsonRequired] DateTimeOffset StartUtc,
    [property: JsonRequired] DateTimeOffset EndUtc,
    [property: JsonRequired] ImmutableArray<Guid> AttributedLocomotiveIds,
    [property: JsonRequired] ImmutableArray<NativeDynamicCalibrationUnit> Members,
    [property: JsonRequired] ImmutableArray<NativeManualUnitCommand> Commands,
    [property: JsonRequired] int RequestedLeadStep,
    [property: JsonRequired] int ActualLeadStep,
    [property: JsonRequired] double BaselineMmPerSec,
    [property: JsonRequired] string BaselineSource,
    [property: JsonRequired] ImmutableArray<Guid> ZoneEdgeIds,
    [property: JsonRequired] ImmutableArray<Guid> ZoneNodeIds,
    [property: JsonRequired] string Grade,
    [property: JsonRequired] Guid RuntimeId,
    [property: JsonRequired] long CommandGeneration,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BaselineIdentity = null);
