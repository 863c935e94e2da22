using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Read-only simulation drive detail for an engineer assignment.
/// </summary>
public sealed record SimulationEngineerJobObservation(
    Guid JobId,
    Guid ScheduleId,
    Guid TrainId,
    string ScheduleName,
    string Briefing,
    string Stage,
    int LegIndex,
    int LegCount,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    bool ArrivalAcknowledged,
    int RemainingDelayMs,
    double? RemainingDistanceMm,
    ImmutableArray<string> Notes,
    ImmutableArray<SimulationEngineerJobEvent> Events,
    ImmutableArray<string> AllowedActions,
    string Reason)
{
    /// <summary>
    /// Immutable conductor stop rows for this leg; empty by default.
    /// </summary>
    public ImmutableArray<SimulationConductorStop> Stops { get; init; } =
        ImmutableArray<SimulationConductorStop>.Empty;

    /// <summary>
    /// Optional read-only duty context for this leg.
    /// </summary>
    public SimulationEngineerDutyObservation? Duty { get; init; }
}
