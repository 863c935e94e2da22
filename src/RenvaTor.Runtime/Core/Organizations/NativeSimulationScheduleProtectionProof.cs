/*
 * Bundles one run's plan, train, route, leg index, footprint spans, current block and allowed
 * occupied blocks into one object. Each primary-constructor argument is stored once in a get-only
 * property, and the last three default to false, 0 and 0. Turnback and Ahead can only be set
 * through an object initializer, and RouteView is rebuilt on every read.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class NativeSimulationScheduleProtectionProof(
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
    ImmutableHashSet<Guid> allowedOccupiedBlocks,
    bool requiresExistingClaim = false,
    long headOccurrence = 0,
    long objectiveOccurrence = 0)
{
    internal NativeSimulationScheduleTurnbackCandidate? Turnback { get; init; }
    /// <summary>
    /// Stays 1 unless an object initializer sets another value.
    /// </summary>
    internal int Ahead { get; init; } = 1;
    /// <summary>
    /// Null when the plan has no shuttle. Otherwise the flag uses integer division and flips each
    /// time HeadOccurrence passes a whole multiple of the leg count. With 3 legs, occurrences 0 to
    /// 2 give (0 + 1) % 2, so false, and 3 to 5 give (1 + 1) % 2, so true.
    /// </summary>
    internal SignalRouteViewKey? RouteView => Plan.Shuttle is null
        ? null
        : new(RouteId, (HeadOccurrence / Plan.Legs.Length + 1) % 2 == 0);
    internal object Owner { get; } = owner;
    internal NativeSimulationSchedulePathPlan Plan { get; } = plan;
    internal Guid RunId { get; } = runId;
    internal Guid TrainId { get; } = trainId;
    internal Guid RouteId { get; } = routeId;
    internal long LegIndex { get; } = legIndex;
    internal object Generation { get; } = generation;
    internal ImmutableArray<NativeSimulationTrackSpan> Footprint { get; } = footprint;
    internal Guid CurrentBlock { get; } = currentBlock;
    internal SimulationExecutionScope ExecutionScope { get; } = executionScope;
    internal ImmutableHashSet<Guid> AllowedOccupiedBlocks { get; } = allowedOccupiedBlocks;
    internal bool RequiresExistingClaim { get; } = requiresExistingClaim;
    internal long HeadOccurrence { get; } = headOccurrence;
    internal long ObjectiveOccurrence { get; } = objectiveOccurrence;
}
