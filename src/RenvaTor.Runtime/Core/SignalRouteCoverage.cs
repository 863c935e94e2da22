/*
 * Selects which signal relations from topology bindings apply to a route, in two ways.
 * BuildDirectional keeps a relation when its source is a gate, its destination is a gate or
 * terminal mast, its blocks are all protected, and its edge path matches a contiguous run of the
 * corridor in travel direction. Build walks relation chains depth-first from the entrance to the
 * exit mast and keeps the chains that cover exactly the route's blocks. It then adds shorter
 * relations that start at passed masts. Both methods throw InvalidDataException past a work limit
 * and return frozen sets.
 */
namespace RenvaTor.Runtime.Core;
using System.Collections.Frozen;
internal sealed record SignalProgressionRule(
    string NextAspectCode,
    string ResultingAspectCode,
    bool IsDivergingRoute,
    string DivergingSpeedClass,
    int? MinNumberOfHeads,
    bool IsDistantSignal);

/// <summary>
/// ViaGraphNodeIds should hold one more entry than ViaGraphEdgeIds, with nodes i and i+1 bounding
/// edge i, and ids are compared as normalized strings rather than Guids.
/// </summary>
internal sealed record SignalRelation(
    string SourceMastId,
    string DestMastId,
    IReadOnlyList<string> ViaGraphNodeIds,
    IReadOnlyList<string> ViaGraphEdgeIds,
    IReadOnlyList<SignalCriterion> Criteria)
{
    /// <summary>
    /// Masts the relation runs past; Build uses them to add relations that start at one of these
    /// masts and share the tail of this path.
    /// </summary>
    internal IReadOnlyList<string> PassedMastIds                        { get; init; } = [];
}

internal static class SignalRouteCoverage
{
    internal static IReadOnlySet<SignalRelation> BuildDirectional(
        SignalRouteDirectionalView view,
        IEnumerable<SignalTopologyBinding> bindings,
        IReadOnlyDictionary<Guid, RuntimeGraphEdge> edges,
        IReadOnlySet<Guid> protectedBlocks,
        ref long work)
    {
        var rows = new HashSet<SignalRelation>();
        var gates = view.Gates.ToDictionary(gate => gate.MastId);
        var terminalNodes = view.Gates.ToDictionary(gate => gate.MastId, gate => gate.NodeId);
        // TryAdd keeps the gate's node when a terminal mast is also a gate.
        foreach (var terminal in view.TerminalMasts)
            terminalNodes.TryAdd(terminal.Key, terminal.Value);
        foreach (var relation in bindings.SelectMany(binding => binding.Relations))
        {
            // One counter covers both relations and per-edge comparisons, and it is shared with
            // the caller through ref, so the limit spans the whole build.
            if (++work > 1000000)
                throw new System.IO.InvalidDataException("signal_route_coverage_work_limit");
            // Skips the relation unless every precondition holds; a single Block criterion with an
            // unparsable or unprotected block drops the whole relation.
            if (!Guid.TryParse(relation.SourceMastId, out var source) ||
                !gates.TryGetValue(source, out var sourceGate) ||
                !Guid.TryParse(relation.DestMastId, out var destination) ||
                !terminalNodes.TryGetValue(destination, out var expectedDestination) ||
                relation.ViaGraphNodeIds.Count != relation.ViaGraphEdgeIds.Count + 1 ||
                relation.ViaGraphEdgeIds.Count is 0 ||
                relation.ViaGraphNodeIds[0] != SignalTopologyIdentity.Normalize(sourceGate.NodeId.ToString()) ||
                relation.ViaGraphNodeIds[^1] != SignalTopologyIdentity.Normalize(expectedDestination.ToString()) ||
                relation.Criteria.Where(row => row.Kind == "Block").Any(row =>
                    !Guid.TryParse(row.TargetId, out var blockId) || !protectedBlocks.Contains(blockId)))
                continue;
            // Slides the relation's edge path over the corridor; with 3 edges and a corridor of 5,
            // offsets 0 to 2 are tried.
            for (var offset = 0; offset + relation.ViaGraphEdgeIds.Count <= view.Corridor.Length; offset++)
            {
                var candidate = true;
                for (var index = 0; index < relation.ViaGraphEdgeIds.Count; index++)
                {
                    if (++work > 1000000)
                        throw new System.IO.InvalidDataException("signal_route_coverage_work_limit");
                    var corridor = view.Corridor[offset + index];
                    var edge = edges[corridor.EdgeId];
                    // When ToMm is greater than FromMm the corridor runs source to target, and
                    // otherwise, including when they are equal, target to source.
                    var fromNode = corridor.ToMm > corridor.FromMm ? edge.SourceNodeId : edge.TargetNodeId;
                    var toNode = corridor.ToMm > corridor.FromMm ? edge.TargetNodeId : edge.SourceNodeId;
                    if (relation.ViaGraphEdgeIds[index] != SignalTopologyIdentity.Normalize(corridor.EdgeId.ToString()) ||
                        relation.ViaGraphNodeIds[index] != SignalTopologyIdentity.Normalize(fromNode.ToString()) ||
                        relation.ViaGraphNodeIds[index + 1] != SignalTopologyIdentity.Normalize(toNode.ToString()))
                    {
                        candidate = false;
                        break;
                    }
                }
                if (!candidate)
                    continue;
                rows.Add(relation);
                // The first matching offset is enough, so later offsets are not checked.
                break;
            }
        }
        return rows.ToFrozenSet();
    }

    internal static IReadOnlySet<SignalRelation> Build(
        SignalRoutePlan route, IEnumerable<SignalTopologyBinding> bindings)
    {
        if (route.RefusalReason is not null)
            return FrozenSet<SignalRelation>.Empty;

        // Relations without a destination are dropped, and Guid.Parse throws on a malformed source
        // mast id.
        var outgoing = bindings
            .SelectMany(b => b.Relations)
            .Where(r => r.DestMastId is not null)
            .GroupBy(r => Guid.Parse(r.SourceMastId))
            .ToDictionary(g => g.Key, g => g.ToArray());

        var result = new HashSet<SignalRelation>();
        // Each stack entry owns its copies of the visited masts, collected blocks and relation
        // chain, so sibling branches never share state.
        var stack = new Stack<(
            Guid Current,
            HashSet<Guid> Visited,
            HashSet<Guid> Blocks,
            List<SignalRelation> Rows)>();
        stack.Push((route.EntranceMastId,
            [route.EntranceMastId],
            [],
            []));

        var visitedCount = 0;
        long translated = 0;
        while (stack.TryPop(out var item))
        {
            // Limits popped entries, chain length and the total rows copied into new chains,
            // because that copying grows with depth.
            if (++visitedCount > 1000000
                || item.Rows.Count > 8192
                || translated > 1000000)
                throw new System.IO.InvalidDataException("signal_route_coverage_work_limit");
            if (item.Current == route.ExitMastId)
            {
                // A chain counts only if its blocks equal the route's blocks exactly; reaching the
                // exit with fewer blocks discards it.
                if (item.Blocks.SetEquals(route.Blocks))
                    result.UnionWith(item.Rows);
                continue;
            }

            foreach (var relation in outgoing.GetValueOrDefault(item.Current, []))
            {
                var dest = Guid.Parse(relation.DestMastId!);
                var relationBlocks = relation.Criteria
                    .Where(c => c.Kind == "Block")
                    .Select(c => Guid.Parse(c.TargetId))
                    .ToArray();
                // The visited check stops cycles, and a relation needing any block outside the
                // route cannot belong to a valid chain.
                if (item.Visited.Contains(dest) || relationBlocks.Any(b => !route.Blocks.Contains(b)))
                    continue;
                var blocks = new HashSet<Guid>(item.Blocks);
                blocks.UnionWith(relationBlocks);
                var visited = new HashSet<Guid>(item.Visited) { dest };
                var rows = new List<SignalRelation>(item.Rows) { relation };
                translated += rows.Count;
                stack.Push((dest, visited, blocks, rows));
            }
        }

        // ToArray snapshots the set because the loop adds to result; relations added here are not
        // expanded again.
        foreach (var relation in result.Where(row => row.PassedMastIds.Count is not 0).ToArray())
        {
            foreach (var passedText in relation.PassedMastIds)
            {
                if (Guid.TryParse(passedText, out var passed))
                {
                    foreach (var previous in outgoing.GetValueOrDefault(passed, []))
                    {
                        // Adds a relation from the passed mast to the same destination whose edges
                        // are a suffix of this one; for example, edges [e1,e2,e3] accept [e2,e3].
                        if (previous.DestMastId == relation.DestMastId &&
                            previous.ViaGraphEdgeIds.Count <= relation.ViaGraphEdgeIds.Count &&
                            relation.ViaGraphEdgeIds.Skip(relation.ViaGraphEdgeIds.Count - previous.ViaGraphEdgeIds.Count)
                                .SequenceEqual(previous.ViaGraphEdgeIds))
                            result.Add(previous);
                    }
                }
            }
        }

        return result.ToFrozenSet();
    }
}
