/*
 * Immutable snapshot of one engineer's progress through a schedule plan for a job, including
 * stage, leg, delay, notes, events, position and arrival.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativePhysicalEngineerState(
    Guid JobId,
    NativePhysicalSchedulePlan Plan,
    string Briefing,
    string Stage,
    int LegIndex,
    long AssignmentGeneration,
    Guid? LastOperatorId,
    bool ArrivalAcknowledged,
    int RemainingDelayMs,
    ImmutableArray<string> Notes,
    ImmutableArray<SimulationEngineerJobEvent> Events,
    NativePhysicalPositionEstimate Position,
    PhysicalScheduleArrival Arrival,
    string Reason)
{
    /// <summary>
    /// DefinitionRevision sits outside the positional parameters, so it is set only by an
    /// initializer or `with`, yet still counts in equality.
    /// </summary>
    public long DefinitionRevision { get; init; }
}
