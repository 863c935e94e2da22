/*
 * Groups a path plan, run, train, route, leg index, footprint spans, current block and execution
 * scope into one object. Each property is get-only and is set once by the constructor, so an
 * instance never changes after it is built.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Equals is not overridden, so two instances are equal only when they are the same reference, even
/// if every value matches.
/// </summary>
internal sealed class NativeSimulationScheduleClearanceProof
{
    /// <summary>
    /// Stores each argument unchanged with no validation. References such as Plan, Owner and
    /// Generation are shared with the caller, not copied. Both occurrence counters are 0 when
    /// omitted.
    /// </summary>
    public NativeSimulationScheduleClearanceProof(
        object owner,
        NativeSimulationSchedulePathPlan plan,
        Guid runId,
        Guid trainId,
        Guid routeId,
        long legIndex,
        object generation,
        ImmutableArray<NativeSimulationTrackSpan> footprint,
        Guid currentBlock,
        SimulationExecutionScope executionScope,
        bool canReleaseRoute,
        long headOccurrence = 0,
        long objectiveOccurrence = 0)
    {
        Owner = owner;
        Plan = plan;
        RunId = runId;
        TrainId = trainId;
        RouteId = routeId;
        LegIndex = legIndex;
        Generation = generation;
        Footprint = footprint;
        CurrentBlock = currentBlock;
        ExecutionScope = executionScope;
        CanReleaseRoute = canReleaseRoute;
        HeadOccurrence = headOccurrence;
        ObjectiveOccurrence = objectiveOccurrence;
    }

    internal object Owner { get; }
    internal NativeSimulationSchedulePathPlan Plan { get; }
    internal Guid RunId { get; }
    internal Guid TrainId { get; }
    internal Guid RouteId { get; }
    internal long LegIndex { get; }
    internal object Generation { get; }
    internal ImmutableArray<NativeSimulationTrackSpan> Footprint { get; }
    internal Guid CurrentBlock { get; }
    internal SimulationExecutionScope ExecutionScope { get; }
    internal bool CanReleaseRoute { get; }
    internal long HeadOccurrence { get; }
    internal long ObjectiveOccurrence { get; }
}
