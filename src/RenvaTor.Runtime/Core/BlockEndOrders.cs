using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>The topology the server projects for one runtime: the authored panel geometry and each block's derived
/// end order. Projection memoises on the runtime, so the panel scan is paid once per runtime rather than once per
/// request — a block end's order is fixed for the whole runtime.</summary>
internal static class BlockEndOrders
{
    // Keyed by runtime identity, never by value: two distinct runtimes must never share an order because their topology
    // agrees.
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, Cache> Caches = new();

    /// <summary>The whole panel geometry of the runtime, projected from its panels in panel order.</summary>
    internal static IReadOnlyList<BlockEndGeometryPanel> Panels(LayoutRuntimeDefinition layout)
    {
        // The runtime is held weakly, so its projection is dropped with it and never keeps a
        // finished runtime alive.
        ArgumentNullException.ThrowIfNull(layout);
        return Caches.GetValue(layout, Build).Panels;
    }

    /// <summary>One block's end order, derived once from the topology panels and its incident track.</summary>
    internal static BlockEndOrdering For(LayoutRuntimeDefinition layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var entry = Caches.GetValue(layout, Build);
        // One derivation per block per runtime: the panel projection never changes for a runtime and BlockEndOrders
        // holds no clock, so a block's ordering is a pure function of its id.
        return entry.Orders.GetOrAdd(blockId, id => BlockEndOrderRule.Order(entry.TopologyPanels, id,
            Tracks(layout, id)));
    }

    /// <summary>The block's incident track, found by walking the topology from each incident edge away from the block
    /// through splicing nodes down to the node beyond them.</summary>
    internal static BlockEndTrack[] Tracks(LayoutRuntimeDefinition layout, Guid blockId)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Each edge is listed under both its ends, so a node's lookup row holds every edge
        // touching it.
        var incident = layout.Edges
            .SelectMany(edge => new[] { (Node: edge.SourceNodeId, Edge: edge), (Node: edge.TargetNodeId, Edge: edge) })
            .ToLookup(row => row.Node, row => row.Edge);
        // Nodes repeated under one id keep the kind of the first, so a duplicate id cannot throw.
        var kinds = layout.Nodes.GroupBy(node => node.Id).ToDictionary(group => group.Key, group => group.First().Kind);
        return BlockEndDirections.Incident(layout, blockId).Select(edge =>
        {
            var neighbour = edge.SourceNodeId == blockId ? edge.TargetNodeId : edge.SourceNodeId;
            var beyond = new List<BlockEndTrack>();
            var walkedEdges = new HashSet<Guid> { edge.Id };
            var walkedNodes = new HashSet<Guid> { blockId, neighbour };
            var current = neighbour;
            var arrived = edge.Id;
            // The walk stops when it comes back to the block; a loop through splicing nodes ends
            // there and does not run on.
            while (current != blockId)
            {
                // Only junction and passthrough nodes splice track through; any other kind, or a
                // node id with no kind, ends the walk at that node.
                if (!Splices(kinds.GetValueOrDefault(current))) break;
                // Duplicate edge ids are collapsed so a repeated edge does not count as a second
                // branch.
                var through = incident[current].DistinctBy(row => row.Id).ToArray();
                // A splicing node is followed only when exactly two distinct edges meet there; a
                // branch or a dead end stops the walk.
                if (through is not { Length: 2 }) break;
                var onward = through.Single(row => row.Id != arrived);
                // An edge already walked ends the walk, so a cycle cannot loop forever.
                if (!walkedEdges.Add(onward.Id)) break;
                var next = onward.SourceNodeId == current ? onward.TargetNodeId : onward.SourceNodeId;
                // Reaching the block again is allowed so the closing edge is recorded; any other
                // node seen before ends the walk.
                if (next != blockId && !walkedNodes.Add(next)) break;
                current = next;
                arrived = onward.Id;
                beyond.Add(new BlockEndTrack(onward.Id, current));
            }
            return new BlockEndTrack(edge.Id, neighbour) { Beyond = beyond };
        }).ToArray();
    }

    private static bool Splices(RuntimeGraphNodeKind kind) => kind is
        RuntimeGraphNodeKind.Junction or RuntimeGraphNodeKind.Passthrough;

    /// <summary>One panel in the shared geometry shape. Panels(layout) and the topology projection go through this one
    /// selection so the two presentations of the same panels cannot drift: the block element is identified by its
    /// element type prefix.</summary>
    internal static BlockEndGeometryPanel Geometry(RuntimePanel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        var number = panel.Index;
        var cells = new List<BlockEndGeometryCell>();
        cells.AddRange(panel.Cells.Select(cell => new BlockEndGeometryCell(
            cell.CellId, cell.Col, cell.Row, cell.SpanWidth, cell.SpanHeight, cell.GraphNodeId, cell.GraphEdgeId,
            cell.ElementTypeCode.StartsWith("block", StringComparison.OrdinalIgnoreCase))
        {
            IsEndBumper = string.Equals(cell.ElementTypeCode, StubCode, StringComparison.OrdinalIgnoreCase),
            ConfigJson = cell.ConfigJson
        }));
        return new BlockEndGeometryPanel(panel.PanelId, number, cells.AsReadOnly());
    }

    internal const string StubCode = "stub";

    /// <summary>The projection for one runtime: Panels drawn from the document's panels, TopologyPanels from its
    /// topology panels. Both are put in panel order by the shared BlockEndGeometry.InPanelOrder.</summary>
    private static Cache Build(LayoutRuntimeDefinition layout) => new(
        BlockEndGeometry.InPanelOrder(layout.PanelDocument.Panels.Select(Geometry)),
        BlockEndGeometry.InPanelOrder(layout.PanelDocument.TopologyPanels.Select(Geometry)));

    private sealed class Cache(IReadOnlyList<BlockEndGeometryPanel> panels,
        IReadOnlyList<BlockEndGeometryPanel> topologyPanels)
    {
        internal IReadOnlyList<BlockEndGeometryPanel> Panels { get; } = panels;
        internal IReadOnlyList<BlockEndGeometryPanel> TopologyPanels { get; } = topologyPanels;
        /// <summary>
        /// Concurrent because requests may ask for orders on one runtime at the same time; GetOrAdd
        /// may run the derivation twice but keeps one result.
        /// </summary>
        internal ConcurrentDictionary<Guid, BlockEndOrdering> Orders { get; } = new();
    }
}
