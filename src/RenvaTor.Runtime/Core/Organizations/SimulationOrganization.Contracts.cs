/*
 * Declares immutable record contracts: an in-memory train observation bundling tick, time, speed
 * readings and restricted snapshots, and three JSON records for occupancy checkpoints, turnout
 * traversals and retired trains. All three JSON records reject unknown properties when they are
 * deserialized.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativePhysicalTrainObservation(
    long Tick,
    DateTimeOffset AtUtc,
    CivilSpeedObservation CivilSpeed,
    TurnoutSpeedObservation TurnoutSpeed,
    ImmutableArray<PhysicalRestrictedSnapshot> Restricted)
{
    internal const int StalePeriods = 3;
}

/// <summary>
/// Properties here are not JsonRequired, so a missing one deserializes to its default value rather
/// than failing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationCivilOccupancyCheckpoint(
    Guid EventId,
    Guid TrainId,
    Guid BlockId,
    DateTimeOffset EventAtUtc,
    long ObservationVersion,
    decimal? BlockSpeedLimitMph,
    decimal? CurrentSpeedMph,
    long FormationRevision,
    bool Forward,
    string? OriginalSourceDigest = null);

/// <summary>
/// A payload missing any property throws on deserialization, because each property is JsonRequired.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSignalTurnoutTraversal(
    [property: JsonRequired] string TurnoutId,
    [property: JsonRequired] Guid EdgeId,
    [property: JsonRequired] bool Forward,
    [property: JsonRequired] string RequiredState);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeRetiredTrain(
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] Guid ConsistId);
