using System.Collections.Immutable;

using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The physical extent of a freight body on the drawn network: the spans it
/// covers, its exact length, the edge and signed offset of each end, and the
/// track blocks and turnouts its extent touches or fouls.
/// </summary>
/// <param name="Spans">The interior spans between the two endpoints.</param>
/// <param name="LengthMm">The exact endpoint-to-endpoint separation.</param>
/// <param name="FrontEdgeId">The edge the front end occupies.</param>
/// <param name="FrontOffsetMm">The signed offset of the front end on <paramref name="FrontEdgeId"/>.</param>
/// <param name="FrontAlongEdge">Whether the front end faces along the edge's orientation.</param>
/// <param name="RearEdgeId">The edge the rear end occupies.</param>
/// <param name="RearOffsetMm">The signed offset of the rear end on <paramref name="RearEdgeId"/>.</param>
/// <param name="TouchedBlockIds">The track blocks the body's full extent touches.</param>
/// <param name="FouledTurnoutNodeIds">The turnouts the body fouls.</param>
internal sealed record NativePhysicalFreightBody(
    ImmutableArray<NativeSimulationTrackSpan> Spans,
    double LengthMm,
    Guid FrontEdgeId,
    double FrontOffsetMm,
    bool FrontAlongEdge,
    Guid RearEdgeId,
    double RearOffsetMm,
    ImmutableArray<Guid> TouchedBlockIds,
    ImmutableArray<Guid> FouledTurnoutNodeIds)
{
    /// <summary>
    /// Reports whether any covered span of this body lies on one of the given edges.
    /// </summary>
    /// <param name="edgeIds">The network edges to test against.</param>
    /// <returns><see langword="false"/> when no covered span lies on the given edges, including when none are given.</returns>
    internal bool LiesOn(IEnumerable<Guid> edgeIds)
    {
        // The edges are read once into a set, so each covered span is checked in constant time and
        // duplicate ids count once. An empty sequence gives an empty set, and the result is then
        // false.
        HashSet<Guid> path = edgeIds.ToHashSet();
        // The test reads Covered, which every initializer must set, not the positional Spans, so
        // only the spans placed in Covered decide the result. Any stops at the first matching
        // span.
        return Covered.Any(span => path.Contains(span.EdgeId));
    }

    /// <summary>
    /// Whether the body's extent crosses an element the mapped network cannot measure.
    /// </summary>
    internal bool CrossesUnmeasured { get; init; }

    /// <summary>The spans the body covers.</summary>
    internal required ImmutableArray<NativeSimulationTrackSpan> Covered { get; init; }
}
