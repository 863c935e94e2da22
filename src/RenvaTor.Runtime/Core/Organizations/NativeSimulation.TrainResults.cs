/*
 * Immutable records that describe train movement and simulation results, with System.Text.Json
 * attributes controlling how they serialize. Deserialization rejects unknown JSON members on the
 * two attributed records and fails when a property marked JsonRequired is missing.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The three optional arrays default to an uninitialized ImmutableArray and are left out of JSON
/// while default, so a reader must check IsDefault before using them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationTrainMovement(
    [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] double LengthMm,
    [property: JsonRequired] Guid CurrentBlockId,
    [property: JsonRequired] bool Forward,
    [property: JsonRequired] ImmutableArray<NativeSimulationTrackSpan> Footprint,
    NativeSimulationGoverningSignalSpeed? GoverningSpeed = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<NativeSimulationTurnoutSpeedRestriction> TurnoutSpeedRestrictions = default,
    [property: JsonIgnore(
        Condition = JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<NativeSimulationRestrictedCheckpoint> RestrictedEncounters = default,
    [property: JsonIgnore(
        Condition = JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<NativeSimulationCivilOccupancyCheckpoint> CivilOccupancyEvents = default);

/// <summary>
/// All three members are required, so a restriction pairs a speed observation with a path index and
/// head-exit flag.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationTurnoutSpeedRestriction(
    [property: JsonRequired] NativeSimulationGoverningSignalSpeed Observation,
    [property: JsonRequired] int LastEnteredPathIndex,
    [property: JsonRequired] bool HeadExitedFinalPath);

/// <summary>
/// Snapshot is nullable, so callers must handle a result without one.
/// </summary>
internal sealed record NativeSimulationTrainResult(
    bool Success,
    string Reason,
    NativeSimulationTrainSnapshot? Snapshot);

internal sealed record NativeSimulationTrainSnapshot(
    Guid LayoutId,
    long TickSequence,
    ImmutableArray<NativeSimulationTrain> Trains,
    ImmutableDictionary<Guid, Guid> OccupiedBlocks)
{
    /// <summary>
    /// Declared outside the positional list, so Deconstruct omits it, though record equality still
    /// compares it.
    /// </summary>
    internal SimulationOccupancySnapshot? SimulatedDetectors { get; init; }
}
