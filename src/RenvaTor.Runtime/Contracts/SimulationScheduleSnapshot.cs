using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Immutable schedule and run state.</summary>
public sealed record SimulationScheduleSnapshot(
    long Revision,
    bool CatalogPresent,
    ImmutableArray<SimulationScheduleObservation> Schedules,
    ImmutableArray<SimulationScheduleRunObservation> Runs,
    string? Reason = null);

/// <summary>Immutable observation of a pending game-clock start retry.</summary>
public sealed record SimulationScheduleStartRetryObservation(
    long WindowMs,
    long RemainingWindowMs,
    long Attempts,
    int RemainingRetryTicks,
    string LastRefusal);
