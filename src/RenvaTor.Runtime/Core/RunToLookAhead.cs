/*
 * Splits a Run-to path's turnout points into one group per block, then cuts windows from those
 * groups as a train moves along. Segments walks the path's edges to rebuild its node order. It
 * files each turnout point under the block the walk is heading into at that node. At takes those
 * segments, indexed by block, with a head and an optional front block index. It returns the blocks
 * and points from head to one block past the front, and a look-ahead window for the next block
 * when that block has points.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal static class RunToLookAhead {
    /// <summary>
    /// Turnout points for each Block segment of a directed run path.  <c>segments[i]</c>
    /// holds the points passed on the way into <c>Blocks[i]</c>; points that are not
    /// found on the walked path fall into the first segment.
    /// </summary>
    internal static ImmutableArray<ImmutableArray<(TurnoutIdentity Identity, TurnoutPosition Position)>>
        Segments(RunToPath path, IReadOnlyList<RuntimeGraphEdge> edges) {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(edges);

        var blockCount = path.Blocks.Length;
        // At least one list exists even for an empty block list, so leftover points always have a
        // slot.
        var result = Enumerable.Range(0, Math.Max(1, blockCount)).Select(_ => new List<(TurnoutIdentity, TurnoutPosition)>()).ToArray();
        var byNode = path.Turnouts.GroupBy(row => row.Item1.NodeId)
            .ToDictionary(group => group.Key, group => group.ToList());
        // For duplicate edge ids the first edge wins.
        var byId = edges.GroupBy(row => row.Id).ToDictionary(group => group.Key, group => group.First());

        // Walk the directed path edge by edge; stop at the first unknown edge or
        // structural gap rather than drifting down a different side of a crossover/diamond.
        var nodes = new List<Guid>();
        for (var index = 0; index < path.Edges.Length; ++index) {
            if (!byId.TryGetValue(path.Edges[index], out var edge)) break;
            if (index == 0) {
                // Orients the first edge by the node it shares with the second edge. For edges A–B
                // then B–C, the shared node is B, so nodes begins [A, B]. With a single edge, the
                // end block is used if the edge touches it, otherwise its target.
                Guid? first = path.Edges.Length > 1 && byId.TryGetValue(path.Edges[1], out var second)
                    ? Shared(edge, second)
                    : edge.SourceNodeId == path.EndBlockId || edge.TargetNodeId == path.EndBlockId
                        ? path.EndBlockId
                        : edge.TargetNodeId;
                // If the first two edges share no node, the walk yields no nodes and every point
                // falls into the leftover loop.
                if (first is not { } start) break;
                nodes.Add(Other(edge, start));
                nodes.Add(start);
            } else nodes.Add(Other(edge, nodes[^1]));
        }

        // Starts at 1, so points met before reaching Blocks[1] land in segment 1. Reaching a block
        // advances the counter, and that node's own points are not taken.
        var visited = 1;
        foreach (var node in nodes) {
            if (visited < blockCount && node == path.Blocks[visited]) { ++visited; continue; }
            // Remove makes each node's points be added at most once, even if the walk revisits the
            // node.
            if (byNode.Remove(node, out var points))
                result[Math.Min(visited, blockCount - 1)].AddRange(points);
        }
        // Points on nodes the walk never reached go into segment 1, or into segment 0 when there
        // is a single block.
        foreach (var points in byNode.Values)
            result[Math.Min(1, blockCount - 1)].AddRange(points);
        return ImmutableCollectionsMarshal.AsImmutableArray(result.Select(row => row.ToImmutableArray()).ToArray());
    }

    internal static (Window Current, Window? Next) At(RunToPath path,
        ImmutableArray<ImmutableArray<(TurnoutIdentity, TurnoutPosition)>> segments, int headIndex, int? frontIndex = null) {
        var finalIndex = path.Blocks.Length - 1;
        var head = Math.Clamp(headIndex, 0, finalIndex);
        // Example with five blocks, head 1 and no front: reachedFront is 2. Current holds blocks 1
        // and 2 and only segment 2. With head 0, current holds blocks 0 and 1 and segments 0 and
        // 1.
        var reachedFront = Math.Min(Math.Clamp(Math.Max(frontIndex ?? head, head), head, finalIndex) + 1, finalIndex);
        var current = new Window([.. path.Blocks.Skip(head).Take(reachedFront - head + 1)],
            [.. segments.Skip(head == 0 ? 0 : head + 1).Take(head == 0 ? reachedFront + 1 : reachedFront - head).SelectMany(row => row)]);
        var nextIndex = reachedFront + 1;
        // No look-ahead past the final block or when the next block's segment has no points.
        return nextIndex > finalIndex || segments[nextIndex].IsEmpty
            ? (current, null)
            : (current, new([path.Blocks[nextIndex]], segments[nextIndex]));
    }

    /// <summary>
    /// Returns the edge's source node if it touches the next edge, otherwise its target, or null
    /// when they share no node.
    /// </summary>
    private static Guid? Shared(RuntimeGraphEdge edge, RuntimeGraphEdge next) =>
        edge.SourceNodeId == next.SourceNodeId || edge.SourceNodeId == next.TargetNodeId ? edge.SourceNodeId :
        edge.TargetNodeId == next.SourceNodeId || edge.TargetNodeId == next.TargetNodeId ? edge.TargetNodeId :
        null;

    private static Guid Other(RuntimeGraphEdge edge, Guid node) => edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;

    internal sealed record Window(ImmutableArray<Guid> Blocks, ImmutableArray<(TurnoutIdentity Identity, TurnoutPosition Position)> Points);
}
