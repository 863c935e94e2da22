/*
 * Derives, for each signal mast, the routes it protects and the conditions each route needs, by
 * walking a validated graph of nodes and edges. Derive first indexes and checks the input, then
 * builds a sorted list of edges at each node. For each mast it does a depth-first walk over simple
 * paths. A walk ends at the first mast that stops it, which Pass decides, and Emit turns each such
 * path into a relation with its criteria. If a mast gets no relation, one greedy walk produces a
 * relation with no destination. Shared counters enforce work and output limits across all masts,
 * and both outputs are sorted so the result is deterministic.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class SignalTopologyDeriver {
    /// <summary>
    /// One step of the depth-first walk: the node reached, the edge that reached it, the next
    /// incident edge to try, and whether this step added a mast to the passed list, so that
    /// backtracking removes exactly what this step added.
    /// </summary>
    private sealed class WalkFrame(string node, string? incomingEdge) {
        internal string Node => node;
        internal string? IncomingEdge => incomingEdge;
        internal int NextEdge { get; set; }
        internal bool Passed { get; set; }
    }
    internal static SignalTopologyDerivation Derive(SignalTopologyInput input, SignalDerivationLimits? limits = null, CancellationToken cancellationToken = default) {
        // A null limits object gets defaults, and the limits are validated before any work starts.
        ArgumentNullException.ThrowIfNull(input); limits ??= new(); limits.Validate(); cancellationToken.ThrowIfCancellationRequested();
        var nodes = Index(input.Nodes, n => n.Id);
        var edges = Index(input.Edges, e => e.Id);
        var masts = Index(input.Masts, m => m.Id);
        // Routes are indexed only to reject blank or duplicate ids; later code scans the route
        // list directly.
        Index(input.InterlockingRoutes, r => r.Id);
        // Every declared node gets a list, even one with no edges, so later lookups by node id
        // never miss.
        var incident = nodes.Keys.ToDictionary(id => id, _ => new List<SignalTopologyEdge>(), StringComparer.Ordinal);
        foreach (var edge in edges.Values) {
            // Dangling edges and self-loops are rejected before they reach any incident list.
            if (!nodes.ContainsKey(edge.SourceNodeId) || !nodes.ContainsKey(edge.TargetNodeId) || edge.SourceNodeId == edge.TargetNodeId) throw new InvalidDataException("Signal edge has an undeclared or identical endpoint.");
            foreach (var c in edge.TurnoutStates ?? []) RequireTag(c.TurnoutCellId, c.RequiredState);
            incident[edge.SourceNodeId].Add(edge); incident[edge.TargetNodeId].Add(edge);
        }
        foreach (var bus in nodes.Values) {
            if (!Enum.IsDefined(bus.Kind)) throw new InvalidDataException("Signal topology node kind is invalid.");
            // RequireTag(c.FromPort, c.ToPort) validates FromPort as an identity and ToPort as
            // non-blank; the two ports are then compared case-insensitively.
            foreach (var c in bus.CrossingRoutes ?? []) { RequireTag(c.CellId, c.RequiredState); RequireTag(c.FromPort, c.ToPort); RequireTag(c.RouteName, c.RequiredState); if (string.Equals(c.FromPort, c.ToPort, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Signal crossing requirement must name two distinct ports."); }
        }
        // Sorting by edge id fixes the order in which both walks try branches, so the same input
        // yields the same paths and the same greedy choice.
        foreach (var list in incident.Values) list.Sort((a, b) => StringComparer.Ordinal.Compare(a.Id, b.Id));
        foreach (var mast in masts.Values) if (!nodes.ContainsKey(mast.NodeId)) throw new InvalidDataException("Signal mast anchor is undeclared.");
        // Masts at a node are ordered by id, so FirstOrDefault in Pass picks the lowest-id match.
        var mastsByNode = input.Masts.GroupBy(m => m.NodeId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.OrderBy(m => m.Id, StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
        // Nodes of unknown kind stay in the graph and are walked; they are only reported.
        var issues = nodes.Values.Where(n => n.Kind == RuntimeGraphNodeKind.Unknown).Select(n => new SignalTopologyIssue("unknown_node_type", n.Id)).ToList();
        var relations = new List<SignalRelation>();
        // The work count covers every edge pushed for every mast, and depth is the path length
        // after the push. With MaximumPathNodes 3, adding a fourth node gives depth 4 and throws.
        long work = 0, pathNodes = 0; long ApplyWork(int depth) { cancellationToken.ThrowIfCancellationRequested(); long v = ++work; if (v > limits.MaximumExpandedStates || depth > limits.MaximumPathNodes) throw new InvalidDataException("signal_derivation_work_limit"); return v; }
        void Emit(SignalTopologyMast mast, string? destination, List<string> nodePath, List<string> edgePath, List<string> passed) {
            // pathNodes sums the lengths of all emitted paths. The check runs before the add, so
            // at most MaximumRelations relations are produced.
            cancellationToken.ThrowIfCancellationRequested(); pathNodes += nodePath.Count; if (relations.Count >= limits.MaximumRelations || pathNodes > limits.MaximumTotalPathNodes) throw new InvalidDataException("signal_derivation_output_limit");
            // An exit signal's own block is not one of its
            // clearance criteria.
            var exitsOwnBlock = mast.AttachmentRole == "Exit" && mast.AttachmentBlock.Length > 0 && (mast.NodeId == mast.AttachmentBlock || nodes[mast.NodeId].CoveredBlockIds.Contains(mast.AttachmentBlock, StringComparer.Ordinal));
            // A mast with no attachment role stands in for the blocks its own node covers. Those
            // blocks are dropped from the blocks covered by edges, but not from block nodes on the
            // path.
            var standsIn = mast.AttachmentRole.Length > 0 ? Array.Empty<string>() : nodes[mast.NodeId].CoveredBlockIds;
            // Blocks come from block-kind nodes on the path and from blocks covered by each edge.
            // They are deduplicated ordinally.
            var criteria = nodePath.Where(n => IsBlock(nodes[n].Kind)).Concat(edgePath.SelectMany(id => edges[id].CoveredBlockIds).Where(n => !standsIn.Contains(n, StringComparer.Ordinal))).Where(n => !exitsOwnBlock || mast.AttachmentBlock != n).Distinct(StringComparer.Ordinal).Select(n => new SignalCriterion("Block", n)).ToList();
            criteria.AddRange(nodePath.Where(n => nodes[n].Kind == RuntimeGraphNodeKind.Sensor).Select(n => new SignalCriterion("Sensor", n, "Inactive")));
            AppendDevices(edgePath.Select(id => edges[id]), nodes, criteria);
            // Mutual-mast criteria apply only when the path goes through a crossing or
            // grade-crossing node.
            if (nodePath.Any(n => nodes[n].Kind is RuntimeGraphNodeKind.Crossing or RuntimeGraphNodeKind.GradeCrossing)) {
                HashSet<string> contention = new(StringComparer.Ordinal);
                // A conflict counts if either route lists the other. Any opposing entrance signal
                // that is non-empty and different is required at Stop, and contention adds each
                // such signal once.
                foreach (var c in input.InterlockingRoutes.Where(r => r.EntranceSignalId == mast.Id)) foreach (var o in input.InterlockingRoutes.OrderBy(r => r.Id, StringComparer.Ordinal)) if (o.Id != c.Id && (c.ConflictingRouteIds.Contains(o.Id, StringComparer.OrdinalIgnoreCase) || o.ConflictingRouteIds.Contains(c.Id, StringComparer.OrdinalIgnoreCase)) && o.EntranceSignalId.Length > 0 && o.EntranceSignalId != mast.Id && contention.Add(o.EntranceSignalId)) criteria.Add(new("MutualMast", o.EntranceSignalId, "Stop"));
            }
            // Only passed masts that share the source's role, block and end become AheadMast
            // criteria.
            criteria.AddRange(passed.Where(id => SameBlockEnd(mast, masts[id])).Select(id => new SignalCriterion("AheadMast", id, "Proceed")));
            // Criteria are sorted by kind, target, state and internal route, so discovery order
            // does not affect output.
            relations.Add(new(mast.Id, destination, Array.AsReadOnly(nodePath.ToArray()), Array.AsReadOnly(edgePath.ToArray()), Array.AsReadOnly(criteria.OrderBy(c => c.Kind, StringComparer.Ordinal).ThenBy(c => c.TargetId, StringComparer.Ordinal).ThenBy(c => c.RequiredState, StringComparer.Ordinal).ThenBy(c => c.InternalRoute, StringComparer.Ordinal).ToArray())) { PassedMastIds = passed.Count == 0 ? [] : Array.AsReadOnly(passed.ToArray()) });
        }
        SignalTopologyMast? Pass(SignalTopologyMast source, string node, SignalTopologyEdge incoming, out bool pass) {
            pass = false;
            // A node without masts never stops the walk.
            if (!mastsByNode.TryGetValue(node, out var candidates)) return null;
            // A mast attached to a junction faces one branch,
            // so the walk arrives at a specific one. Only on
            // that branch does it conclude the run.
            var passing = candidates.FirstOrDefault(m => SignalMastFacingResolver.FacesBeyondIncoming(m, incoming, incident[node], nodes))
                ?? (input.DirectionalMastGates ? null : candidates.FirstOrDefault(m => !m.IsBlockEndSignal || !SignalMastFacingResolver.DepartsBackAlong(m, incoming, incident[node], nodes)));
            if (passing is null) return null;
            // An exit is carried past the entry of another block,
            // and past a mast at its own block end.
            pass = source.AttachmentRole == "Exit" && passing.AttachmentRole == "Entry" && (source.AttachmentBlock.Length == 0 || passing.AttachmentBlock.Length == 0 || !string.Equals(source.AttachmentBlock, passing.AttachmentBlock, StringComparison.Ordinal)) || SameBlockEnd(source, passing);
            return passing;
        }
        foreach (var mast in input.Masts.OrderBy(m => m.Id, StringComparer.Ordinal)) {
            // A mast whose facing port resolves to no hops is reported, yet it still reaches the
            // greedy walk below, which emits a path of just its node.
            var firstHops = SignalMastFacingResolver.FirstHops(mast, incident[mast.NodeId], nodes);
            if (mast.FacingPort.Length > 0 && firstHops.Count == 0) issues.Add(new("mast_facing_unresolved", mast.NodeId, mast.Id));
            // Keys are the serialized edge sequence, so each path is emitted at most once per
            // mast.
            var terminal = new HashSet<string>(StringComparer.Ordinal);
            int emittedForMast = relations.Count;
            foreach (var first in firstHops) {
                List<string> nodePath = [mast.NodeId], edgePath = [];
                // visited holds only nodes on the current path and loses them on backtrack, so a
                // node can be reached again by another route but no path repeats a node.
                var visited = new HashSet<string>(nodePath, StringComparer.Ordinal);
                var passed = new List<string>();
                var frames = new Stack<WalkFrame>();
                void Push(SignalTopologyEdge edge) {
                    string current = nodePath[^1], next = edge.OtherEnd(current);
                    ApplyWork(nodePath.Count + 1); nodePath.Add(next); edgePath.Add(edge.Id); visited.Add(next); frames.Push(new(next, edge.Id));
                }
                Push(first);
                while (frames.TryPeek(out var f)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A node's masts are checked when the walk enters it.
                    if (f.NextEdge == 0 && !f.Passed && Pass(mast, f.Node, edges[f.IncomingEdge!], out var entryPass) is SignalTopologyMast atEntry) {
                        if (entryPass) { f.Passed = true; passed.Add(atEntry.Id); }
                        else {
                            // A stopping mast ends this path: emit a relation to it, then
                            // backtrack without exploring beyond it.
                            string key = JsonSerializer.Serialize(edgePath);
                            if (terminal.Add(key)) Emit(mast, atEntry.Id, nodePath, edgePath, passed);
                            frames.Pop(); if (f.Passed) passed.RemoveAt(passed.Count - 1); visited.Remove(nodePath[^1]); nodePath.RemoveAt(nodePath.Count - 1); edgePath.RemoveAt(edgePath.Count - 1);
                            continue;
                        }
                    }
                    var incoming = incident[f.Node];
                    // Once every incident edge has been tried, this frame's additions are undone
                    // in reverse order.
                    if (f.NextEdge == incoming.Count) { frames.Pop(); if (f.Passed) passed.RemoveAt(passed.Count - 1); visited.Remove(nodePath[^1]); nodePath.RemoveAt(nodePath.Count - 1); edgePath.RemoveAt(edgePath.Count - 1); continue; }
                    var edge = incoming[f.NextEdge++];
                    // The arriving edge and edges to nodes already on the path are skipped. A dead
                    // end with no stopping mast emits nothing.
                    if (edge.Id != f.IncomingEdge && !visited.Contains(edge.OtherEnd(f.Node))) Push(edge);
                }
            }
            // The greedy walk runs only when the depth-first walk emitted nothing for this mast.
            if (relations.Count == emittedForMast) {
                List<string> nodePath = [mast.NodeId]; List<string> edgePath = []; HashSet<string> visited = new(nodePath, StringComparer.Ordinal); List<string> passed = [];
                // Only the first of the first hops is used. When there are none, the loop is
                // skipped.
                SignalTopologyEdge? edge = firstHops.FirstOrDefault();
                string current = mast.NodeId; SignalTopologyEdge? incoming = null;
                while (edge is not null) {
                    // The first step takes the first hop itself. After that it takes the lowest-id
                    // edge, other than the incoming one, that leads to an unvisited node. visited
                    // never shrinks here, so the walk must end.
                    var next = (incoming is null ? [edge] : incident[current].Where(e => e.Id != incoming.Id)).FirstOrDefault(e => !visited.Contains(e.OtherEnd(current)));
                    if (next is null) break; string n = next.OtherEnd(current); ApplyWork(nodePath.Count + 1);
                    nodePath.Add(n); edgePath.Add(next.Id); visited.Add(n); current = n; incoming = next;
                    // A stopping mast ends the walk with its node on the path, yet the destination
                    // stays null.
                    if (Pass(mast, n, next, out var pass) is SignalTopologyMast found) { if (!pass) break; passed.Add(found.Id); }
                }
                Emit(mast, null, nodePath, edgePath, passed);
            }
        }
        // Relations and issues are sorted on every key shown here, so output order is independent
        // of walk order.
        return new(Array.AsReadOnly(relations.OrderBy(r => r.SourceMastId, StringComparer.Ordinal).ThenBy(r => r.DestMastId, StringComparer.Ordinal).ThenBy(r => string.Join(',', r.ViaGraphNodeIds), StringComparer.Ordinal).ThenBy(r => string.Join(',', r.ViaGraphEdgeIds), StringComparer.Ordinal).ToArray()), Array.AsReadOnly(issues.OrderBy(i => i.Reason, StringComparer.Ordinal).ThenBy(i => i.NodeId, StringComparer.Ordinal).ThenBy(i => i.MastId, StringComparer.Ordinal).ToArray()));
    }
    /// <summary>
    /// Keys are ordinal; each id is validated, and any repeat throws instead of overwriting.
    /// </summary>
    private static Dictionary<string, T> Index<T>(IEnumerable<T> values, Func<T, string> key) { Dictionary<string, T> result = new(StringComparer.Ordinal); foreach (var value in values) { var id = key(value); SignalTopologyIdentity.Require(id); if (!result.TryAdd(id, value)) throw new InvalidDataException("Signal topology contains duplicate identities."); } return result; }
    private static void RequireTag(string id, string state) { SignalTopologyIdentity.Require(id); if (string.IsNullOrWhiteSpace(state)) throw new InvalidDataException("Signal device requirement is incomplete."); }
    /// <summary>
    /// Only the source's fields must be non-empty; the other mast just has to equal them. An empty
    /// source role therefore never matches.
    /// </summary>
    private static bool SameBlockEnd(SignalTopologyMast source, SignalTopologyMast other) => source.AttachmentRole.Length > 0 && source.AttachmentBlock.Length > 0 && source.AttachmentEnd.Length > 0 && string.Equals(source.AttachmentRole, other.AttachmentRole, StringComparison.Ordinal) && string.Equals(source.AttachmentBlock, other.AttachmentBlock, StringComparison.Ordinal) && string.Equals(source.AttachmentEnd, other.AttachmentEnd, StringComparison.Ordinal);
    internal static bool IsBlock(RuntimeGraphNodeKind kind) => kind is RuntimeGraphNodeKind.Block or RuntimeGraphNodeKind.Staging or RuntimeGraphNodeKind.EngineHouse or RuntimeGraphNodeKind.Industry or RuntimeGraphNodeKind.Station;
    private static void AppendDevices(IEnumerable<SignalTopologyEdge> path, IReadOnlyDictionary<string, SignalTopologyNode> nodes, List<SignalCriterion> criteria) {
        Dictionary<string, List<SignalCriterion>> devices = new(StringComparer.Ordinal); Dictionary<string, HashSet<string>> ports = new(StringComparer.Ordinal);
        // Each device keeps one criterion per kind, state and internal route, compared
        // case-insensitively.
        void Add(SignalCriterion requirement) { if (!devices.TryGetValue(requirement.TargetId, out var list)) devices.Add(requirement.TargetId, list = []); if (!list.Any(c => c.Kind == requirement.Kind && string.Equals(c.RequiredState, requirement.RequiredState, StringComparison.OrdinalIgnoreCase) && string.Equals(c.InternalRoute, requirement.InternalRoute, StringComparison.OrdinalIgnoreCase))) list.Add(requirement); }
        // Empty ports are ignored, and port names at a node are compared case-insensitively.
        void Attach(string node, string port) { if (port.Length == 0) return; if (!ports.TryGetValue(node, out var names)) ports.Add(node, names = new(StringComparer.OrdinalIgnoreCase)); names.Add(port); }
        foreach (var edge in path) { foreach (var c in edge.TurnoutStates ?? []) Add(new("Turnout", c.TurnoutCellId, c.RequiredState)); Attach(edge.SourceNodeId, edge.SourcePort); Attach(edge.TargetNodeId, edge.TargetPort); }
        // A node touched through exactly two distinct ports is crossed between them. Edges
        // reaching X on "n" and leaving on "s" match a crossing route from n to s.
        foreach (var traversal in ports.Where(p => p.Value.Count == 2)) foreach (var c in nodes[traversal.Key].CrossingRoutes ?? []) if (!string.Equals(c.FromPort, c.ToPort, StringComparison.OrdinalIgnoreCase) && traversal.Value.Contains(c.FromPort) && traversal.Value.Contains(c.ToPort)) Add(new("Crossing", c.CellId, c.RequiredState, c.RouteName));
        // A device required in more than one state, ignoring case, also gets a Conflict criterion
        // with a null state.
        foreach (var entry in devices) { criteria.AddRange(entry.Value); if (entry.Value.Select(c => c.RequiredState).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) criteria.Add(new("Conflict", entry.Key, null)); }
    }
}
