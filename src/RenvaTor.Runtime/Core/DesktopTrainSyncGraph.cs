/*
 * Holds the node and edge ids of one layout definition in frozen sets, so a sync placement can be
 * checked against that layout.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

internal sealed class DesktopTrainSyncGraph
{
    private readonly FrozenSet<Guid> nodes;
    private readonly FrozenSet<Guid> edges;

    private DesktopTrainSyncGraph(
        FrozenSet<Guid> nodes,
        FrozenSet<Guid> edges) =>
        (this.nodes, this.edges) = (nodes, edges);

    internal static DesktopTrainSyncGraph From(
        LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return new(
            definition.Nodes.Select(row => row.Id).ToFrozenSet(),
            definition.Edges.Select(row => row.Id).ToFrozenSet());
    }

    /// <summary>
    /// True only when every block id is a node and every footprint span's edge is an edge of the
    /// layout. A placement with no blocks and no spans holds.
    /// </summary>
    internal bool Holds(DesktopTrainSyncPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return placement.BlockIds.All(nodes.Contains) &&
            placement.Footprint.All(span => edges.Contains(span.EdgeId));
    }
}
