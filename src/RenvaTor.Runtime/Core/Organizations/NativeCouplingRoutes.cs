namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The route check between two trains of one coupling: coupled (or just parted) trains may share
/// blocks, so the ordinary occupancy test does not stop one of them from running through the
/// other. A movement of one train may stand beside its partner in the blocks they share and may
/// leave toward its own free end, but no block on the partner's side of the coupling may lie on
/// its route: the partner's own blocks and the first blocks beyond the partner's far end.
/// </summary>
internal static class NativeCouplingRoutes
{
    internal const string RouteThroughCoupling = "native_composition_route_through_coupling";

    /// <summary>The walk beyond a partner's far end gives up after this many edge hops.</summary>
    internal const int MaximumWalkHops = 4096;

    /// <summary>
    /// The refusal of moving <paramref name="trainId"/> onto <paramref name="body"/> against its
    /// coupling partner, or null when the move is allowed. <paramref name="contacts"/> tells whether
    /// the move touches a block the two trains share, so the partner stands beside it there.
    /// The partner's side is asked for only when the move leaves the shared blocks.
    /// </summary>
    internal static string? Refusal(
        NativeCouplingPair pair,
        Guid trainId,
        IReadOnlySet<Guid> shared,
        IReadOnlySet<Guid> body,
        Func<IReadOnlySet<Guid>> partnerSide,
        out bool contacts)
    {
        ArgumentNullException.ThrowIfNull(pair);
        ArgumentNullException.ThrowIfNull(shared);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(partnerSide);
        contacts = false;
        // A pair that does not name the mover couples it to nothing.
        if (!pair.Names(trainId)) return null;
        contacts = body.Overlaps(shared);
        var leaving = body.Where(block => !shared.Contains(block)).ToArray();
        if (leaving.Length == 0) return null;
        var side = partnerSide();
        return leaving.Any(side.Contains) ? RouteThroughCoupling : null;
    }

    /// <summary>
    /// The blocks on the partner's side of the coupling: the partner's blocks the moving train does
    /// not occupy, and the first blocks reached beyond the partner's far end, the end opposite the
    /// coupling end <paramref name="couplingEnd"/>. <paramref name="body"/> is the partner's body
    /// ordered from its locomotive end, each span running from FromMm toward the locomotive end.
    /// </summary>
    internal static IReadOnlySet<Guid> PartnerSide(
        Graph graph,
        IReadOnlyList<NativeSimulationTrackSpan> body,
        NativeCompositionEnd couplingEnd,
        IReadOnlySet<Guid> partnerBlocks,
        IReadOnlySet<Guid> trainBlocks)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(partnerBlocks);
        ArgumentNullException.ThrowIfNull(trainBlocks);
        var side = new HashSet<Guid>(partnerBlocks.Where(block => !trainBlocks.Contains(block)));
        if (body.Count == 0) return side;
        // The lead end lies at the ToMm of the first span, the rear end at the FromMm of the last.
        // The far end is the one the coupling is not at; the walk leaves the body there.
        var far = couplingEnd == NativeCompositionEnd.Lead ? body[^1] : body[0];
        var outwardToMm = couplingEnd != NativeCompositionEnd.Lead;
        foreach (var block in graph.BlocksBeyond(far, outwardToMm, partnerBlocks))
        {
            if (!trainBlocks.Contains(block)) side.Add(block);
        }
        return side;
    }

    /// <summary>
    /// The track graph the coupling check walks: nodes, edges, each node's edges, the block nodes,
    /// and the resolver of the turnout cells an edge's points requirements name.
    /// </summary>
    internal sealed class Graph
    {
        private readonly IReadOnlyDictionary<Guid, RuntimeGraphNode> nodes;
        private readonly IReadOnlyDictionary<Guid, RuntimeGraphEdge> edges;
        private readonly IReadOnlyDictionary<Guid, RuntimeGraphEdge[]> adjacency;
        private readonly IReadOnlySet<Guid> blocks;
        private readonly JunctionTraversal.PointResolver resolve;

        internal Graph(
            IReadOnlyDictionary<Guid, RuntimeGraphNode> nodes,
            IReadOnlyDictionary<Guid, RuntimeGraphEdge> edges,
            IReadOnlyDictionary<Guid, RuntimeGraphEdge[]> adjacency,
            IReadOnlySet<Guid> blocks,
            JunctionTraversal.PointResolver resolve)
        {
            ArgumentNullException.ThrowIfNull(nodes);
            ArgumentNullException.ThrowIfNull(edges);
            ArgumentNullException.ThrowIfNull(adjacency);
            ArgumentNullException.ThrowIfNull(blocks);
            ArgumentNullException.ThrowIfNull(resolve);
            this.nodes = nodes;
            this.edges = edges;
            this.adjacency = adjacency;
            this.blocks = blocks;
            this.resolve = resolve;
        }

        /// <summary>
        /// The first blocks outside <paramref name="through"/> reached by walking on from the end of
        /// <paramref name="span"/>: its ToMm end when <paramref name="outwardToMm"/>, else its FromMm
        /// end. Blocks in <paramref name="through"/> are passed, every admissible branch is followed,
        /// and a branch stops at the first other block.
        /// </summary>
        internal IReadOnlySet<Guid> BlocksBeyond(NativeSimulationTrackSpan span, bool outwardToMm, IReadOnlySet<Guid> through)
        {
            var found = new HashSet<Guid>();
            if (!edges.TryGetValue(span.EdgeId, out var start)) return found;
            // The span runs toward the target node when its ToMm is the larger offset; a span
            // without length is taken along the edge.
            var towardTarget = span.ToMm >= span.FromMm;
            var leavesByTarget = outwardToMm == towardTarget;
            var firstNode = leavesByTarget ? start.TargetNodeId : start.SourceNodeId;
            var visited = new HashSet<Guid> { start.Id };
            var pending = new Queue<(Guid Node, RuntimeGraphEdge Entering)>();
            pending.Enqueue((firstNode, start));
            var budget = MaximumWalkHops;
            while (pending.Count > 0)
            {
                var (nodeId, entering) = pending.Dequeue();
                if (blocks.Contains(nodeId) && !through.Contains(nodeId))
                {
                    found.Add(nodeId);
                    continue;
                }
                if (!adjacency.TryGetValue(nodeId, out var links) || !nodes.TryGetValue(nodeId, out var node)) continue;
                foreach (var edge in links)
                {
                    if (--budget < 0) return found;
                    if (edge.Id == entering.Id || visited.Contains(edge.Id)) continue;
                    // A one-way edge is taken only from its source.
                    if (!edge.IsBidirectional && edge.SourceNodeId != nodeId) continue;
                    if (node.Kind == RuntimeGraphNodeKind.Junction
                        && !JunctionTraversal.Admits(nodeId, entering, edge, resolve, JunctionTraversal.AdmittedOnPath))
                        continue;
                    visited.Add(edge.Id);
                    pending.Enqueue((edge.SourceNodeId == nodeId ? edge.TargetNodeId : edge.SourceNodeId, edge));
                }
            }
            return found;
        }
    }
}
