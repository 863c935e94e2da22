/*
 * Immutable record of a head block and head edge plus sets of block and edge ids, with a
 * track-span list that starts empty unless set at init.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationRunToFootprint(
    Guid HeadBlockId,
    Guid HeadEdgeId,
    ImmutableHashSet<Guid> Blocks,
    ImmutableHashSet<Guid> Edges
)
{
    internal ImmutableArray<NativeSimulationTrackSpan> Spans { get; init; } = [];
}
