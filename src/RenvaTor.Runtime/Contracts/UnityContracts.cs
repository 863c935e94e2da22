/*
 * Immutable records carrying simulation clock commands and snapshots, block occupancy observations
 * and baggage work state; they hold data only.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Time and Ratio default to null, so a command may leave either out.
/// </summary>
public sealed record SimulationClockCommand(
    Guid SessionId,
    long ExpectedRevision,
    string Action,
    DateTimeOffset? Time = null,
    float? Ratio = null);

public sealed record SimulationClockSnapshot(
    long Revision,
    DateTimeOffset Time,
    float Ratio,
    bool Running,
    bool Advancing);

/// <summary>
/// Record equality compares ImmutableArray fields by underlying array reference, not by contents.
/// </summary>
public sealed record SimulationBlockObservation(
    Guid BlockId,
    bool OccupancyKnown,
    bool Occupied,
    ImmutableArray<Guid> TrainIds);

/// <summary>
/// Enumerating a default ImmutableArray throws, so each array field needs a value, even an empty
/// one.
/// </summary>
public sealed record SimulationBaggageWork(
    Guid BaggageJobId,
    ImmutableArray<SimulationBaggageCapacity> Capacity,
    ImmutableArray<SimulationBaggageItem> Items,
    ImmutableArray<SimulationBaggageHandling> Handling,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    ImmutableArray<SimulationBaggageLocation> Locations,
    ImmutableArray<SimulationBaggageEvent> Events,
    ImmutableArray<string> AllowedActions,
    string? Reason);
