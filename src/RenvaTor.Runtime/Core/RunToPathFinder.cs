/*
 * Plans a train's run across the layout graph from the block it stands in, using a cost-ordered
 * label search over edges. The constructor indexes nodes, edges, blocks, dark blocks, lengths and
 * reversal bans once. Find then runs Search up to several times with different settings, and
 * either returns a path built by Finish or FinishTurned or names why no run is possible. Search
 * grows Labels through Initial, Continuations and Extend, and each Label links to its predecessor
 * so the path can be rebuilt backwards. The only state that changes after construction is the
 * stop-marker cache, which MayReverseIn fills.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>Dijkstra over the model-space graph. A diverging turnout costs 1 500 mm; a dark block costs 1 000 mm more. The destination must be a block.</summary>
internal sealed class RunToPathFinder
{
    /// <summary>
    /// The work budget for one Search, counted in dequeued labels, and for one DeadEndDark walk,
    /// counted in popped steps. When Search runs out it returns null, which counts as no path. When
    /// DeadEndDark runs out it reports a dead end.
    /// </summary>
    internal const int MaximumLabels = 50_000;

    /// <summary>
    /// Caps the turns in one search. A turn taken at the start already counts as one, so only three
    /// more may follow it.
    /// </summary>
    internal const int MaximumReversals = 4;

    /// <summary>The cost one reversal adds to a path.</summary>
    internal const double ReversalMm = 20_000;

    /// <summary>
    /// The most stack pops NextBlocks makes. When it runs out it returns whatever blocks it has
    /// found so far.
    /// </summary>
    private const int NextBlockSearchLimit = 50_000;

    /// <summary>
    /// Holds only blocks whose measured length is positive. MayReverseIn uses the absence of a
    /// block here to treat it as having no known length.
    /// </summary>
    private readonly FrozenDictionary<Guid, double> knownBlockLengths;

    /// <summary>
    /// Chosen at construction. It widens the set of blocks that count as lengthless and lets
    /// MayReverseIn skip the stop-marker check.
    /// </summary>
    private readonly bool simulated;

    /// <summary>
    /// Blocks whose node configuration sets canReverse to false. No reversal is offered in them,
    /// and none at the start block when it is one of them.
    /// </summary>
    private readonly FrozenSet<Guid> noReversal;

    /// <summary>
    /// Kept for the geometry and stop-marker lookups made after construction.
    /// </summary>
    private readonly LayoutRuntimeDefinition definition;

    private readonly FrozenDictionary<Guid, RuntimeGraphNode> nodes;

    private readonly FrozenDictionary<Guid, RuntimeGraphEdge> edges;

    /// <summary>
    /// Every edge that touches a node, from either end, without duplicates and sorted by id. The
    /// fixed order keeps the order of continuations, and so the search result, the same from run to
    /// run.
    /// </summary>
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge[]> adjacency;

    private readonly BlockDesignations designations;

    /// <summary>
    /// Only block ids that are also graph nodes, so every nodes[id] lookup on a block succeeds.
    /// </summary>
    private readonly FrozenSet<Guid> blocks;

    /// <summary>
    /// Unlike blocks, this set is not filtered against the node table.
    /// </summary>
    private readonly FrozenSet<Guid> dark;

    /// <summary>
    /// Maps a turnout's cell id to its node id. Resolve uses it so that a constraint naming either
    /// the cell or the node lands on the same point.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid> cellNodes;

    /// <summary>
    /// Filled lazily by StopMarkerGoverns, one entry per block and entry edge. It is the only
    /// collection here that changes after construction.
    /// </summary>
    private readonly Dictionary<(Guid BlockId, Guid EntryEdgeId), bool> stopMarkerGoverns = [];

    /// <summary>
    /// Every block has an entry here. A block with no positive measured length costs a flat 1000
    /// mm, so the cost of entering it never depends on a missing value.
    /// </summary>
    private readonly FrozenDictionary<Guid, double> blockLengths;

    /// <summary>
    /// The blocks that Initial and Extend refuse to enter unless a search admits lengthless blocks.
    /// In simulation only blocks with unusable lengths are barred.
    /// </summary>
    private readonly FrozenSet<Guid> lengthless;

    private readonly FrozenSet<Guid> unusableLengths;

    private readonly FrozenSet<Guid> unmeasured;

    /// <summary>
    /// Capacity limits kept only for unmeasured blocks that report a positive maximum train length.
    /// </summary>
    private readonly FrozenDictionary<Guid, double> maximumTrainLengths;

    internal RunToPathFinder(LayoutRuntimeDefinition definition, bool simulated = false)
    {
        this.simulated = simulated;
        ArgumentNullException.ThrowIfNull(definition);
        this.definition = definition;
        designations = BlockDesignations.For(definition);
        // When two nodes share an id, the first one is kept. The edge table on the next line does
        // the same.
        nodes = definition.Nodes.GroupBy(node => node.Id).ToFrozenDictionary(group => group.Key, group => group.First());
        edges = definition.Edges.GroupBy(edge => edge.Id).ToFrozenDictionary(group => group.Key, group => group.First());
        // Lists each edge under both its source and its target, so a node sees every edge that
        // touches it whatever the edge's direction.
        var links = edges.Values.SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) }).ToLookup(row => row.Item1, row => row.Item2);
        adjacency = nodes.Keys.ToFrozenDictionary(id => id, id => links[id].DistinctBy(edge => edge.Id).OrderBy(edge => edge.Id).ToArray());
        blocks = definition.Blocks.Select(block => block.BlockId).Where(nodes.ContainsKey).ToFrozenSet();
        dark = definition.Blocks.Where(block => block.IsDarkTerritory).Select(block => block.BlockId).ToFrozenSet();
        cellNodes = RuntimeTurnoutDefinitions.Build(definition).Values.Where(row => row.CellId.HasValue).DistinctBy(row => row.CellId).ToFrozenDictionary(row => row.CellId!.Value, row => row.Id.NodeId);
        // For example, a block whose measured length is null or 0 gets 1000 here, while one
        // measured at 2400 keeps 2400.
        blockLengths = blocks.ToFrozenDictionary(id => id, id => { var length = NativePhysicalBlockGeometry.BlockLengthMm(definition, id); return length is > 0 ? length.Value : 1000; });
        knownBlockLengths = blocks.Select(id => (id, length: NativePhysicalBlockGeometry.BlockLengthMm(definition, id))).Where(row => row.length is > 0).ToFrozenDictionary(row => row.id, row => row.length!.Value);
        var discarded = NativePhysicalBlockGeometry.Lengthless(definition, blocks);
        unusableLengths = NativePhysicalBlockGeometry.UnusableLengths(definition, discarded);
        unmeasured = NativePhysicalBlockGeometry.Unmeasured(definition, discarded);
        // Depends on unusableLengths above, so these assignments must stay in this order.
        lengthless = simulated ? unusableLengths : NativePhysicalBlockGeometry.Unrunnable(definition, blocks);
        maximumTrainLengths = unmeasured.Select(id => (id, length: NativeBlockTrainCapacity.MaximumTrainLengthMm(definition, id))).Where(row => row.length is > 0).ToFrozenDictionary(row => row.id, row => row.length!.Value);
        // Safe to index nodes here, because blocks holds only ids present in nodes.
        noReversal = blocks.Where(id => NotAPlaceToReverse(nodes[id].ConfigJson)).ToFrozenSet();
    }

    // Only a canReverse of plain false counts. A document that is not an object, or one that cannot be read, leaves the block ordinary.
    private static bool NotAPlaceToReverse(string? configJson)
    {
        // With no configuration text, nothing is parsed and reversal stays allowed.
        if (string.IsNullOrWhiteSpace(configJson)) return false;
        try
        {
            // The parsed document is disposed when the method returns.
            using var document = System.Text.Json.JsonDocument.Parse(configJson);
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && document.RootElement.TryGetProperty("canReverse", out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.False;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries searches from strictest to loosest. The first one that succeeds decides the outcome,
    /// so a refusal about reversing outranks one about block lengths, and both outrank NoPath and
    /// Blocked. The head edge and alongEdge give where the train's head stands and which way it
    /// faces along that edge.
    /// </summary>
    internal RunToPathResult Find(Guid startBlockId, Guid headEdgeId, bool alongEdge, Guid destinationBlockId, IReadOnlySet<Guid>? closedBlocks = null, RunToReversalAllowance? reversal = null, bool headClear = false)
    {
        // An unknown start or head edge is reported before the destination is looked at.
        if (!blocks.Contains(startBlockId) || !edges.ContainsKey(headEdgeId)) return new(null, RunToPathRefusal.NotPlaced);
        // Checked before the destination's own validity, so naming the start block as destination
        // always yields AlreadyThere.
        if (startBlockId == destinationBlockId) return new(null, RunToPathRefusal.AlreadyThere);
        if (!blocks.Contains(destinationBlockId)) return new(null, RunToPathRefusal.NoPath);
        var closed = closedBlocks ?? FrozenSet<Guid>.Empty;
        // The plain search, with no turning and with trailing-point-only junctions refused when
        // taken facing.
        var found = Search(startBlockId, headEdgeId, alongEdge, destinationBlockId, closed, true, null, headClear: headClear);
        if (found is null)
        {
            // When a run may turn, a route that needs turning round is searched for before the run is refused.
            if (reversal is not null && reversal.MayReverse)
            {
                var allowance = reversal;
                // Turning is allowed only in blocks that MayReverseIn accepts, or at the start
                // when the allowance permits it.
                var turned = Search(startBlockId, headEdgeId, alongEdge, destinationBlockId, closed, true, allowance);
                if (turned is not null) return FinishTurned(turned, startBlockId, destinationBlockId);
                // Repeats the search with turning allowed in any block. If a route exists only
                // that way, the refusal says no block on it is fit to turn in.
                if (Search(startBlockId, headEdgeId, alongEdge, destinationBlockId, closed, true, allowance, true) is not null) return new(null, RunToPathRefusal.NoPlaceToReverse);
            }
            else if (Search(startBlockId, headEdgeId, alongEdge, destinationBlockId, closed, true, new(true, null), true) is not null)
            {
                return new(null, RunToPathRefusal.ReverseRequired);
            }
            // Lets lengthless blocks be entered, only so the refusal can name the first one in the
            // way.
            var admit = Search(startBlockId, headEdgeId, alongEdge, destinationBlockId, closed, true, null, admitLengthless: true, headClear: headClear);
            if (admit is not null)
            {
                var block = FirstLengthless(admit, startBlockId);
                return new(null, unusableLengths.Contains(block) ? RunToPathRefusal.UnusableBlockLength : RunToPathRefusal.TrainLengthUnknown) { UnmeasuredBlockId = block };
            }
            // The last search ignores the trailing-point rule. Finding a route then means the only
            // way goes facing through trailing-point-only junctions, which is reported as Blocked
            // rather than NoPath.
            return new(null, Search(startBlockId, headEdgeId, alongEdge, destinationBlockId, closed, false, headClear: headClear) is null ? RunToPathRefusal.NoPath : RunToPathRefusal.Blocked);
        }
        return Finish(found, startBlockId, destinationBlockId, headClear);
    }

    /// <summary>Finds a destination for a train that has none: every open block but the start is tried and the best way found is kept.</summary>
    internal RunToPathResult FindSpontaneous(Guid startBlockId, Guid headEdgeId, bool alongEdge, IReadOnlySet<Guid>? closedBlocks = null, bool headClear = false)
    {
        if (!blocks.Contains(startBlockId) || !edges.ContainsKey(headEdgeId)) return new(null, RunToPathRefusal.NotPlaced);
        var closed = closedBlocks ?? FrozenSet<Guid>.Empty;
        RunToPath? best = null;
        // Candidates are tried in Guid order, each with a full Find, so the cost grows with the
        // number of blocks.
        foreach (var candidate in blocks.Where(id => id != startBlockId && !closed.Contains(id)).Order())
        {
            // Refusals for single candidates are dropped. Only a found path takes part in the
            // comparison.
            var path = Find(startBlockId, headEdgeId, alongEdge, candidate, closed, RunToReversalAllowance.None, headClear).Path;
            if (path is not null && (best is null || BetterSpontaneous(path, best))) best = path;
        }
        return best is null ? new(null, RunToPathRefusal.NoPath) : new(best, RunToPathRefusal.None);
    }

    // The way through more blocks wins; where two pass as many, the cheaper, then the one with fewer diverging turnouts, then the lower edge text, then the lower destination id decides.
    private static bool BetterSpontaneous(RunToPath candidate, RunToPath current)
    {
        // For example, a path through four blocks beats one through three, whatever the costs.
        if (candidate.Blocks.Length != current.Blocks.Length) return candidate.Blocks.Length > current.Blocks.Length;
        // Costs closer than this are treated as equal, so floating-point noise cannot decide
        // between two paths.
        const double CostTolerance = 0.000001;
        if (Math.Abs(candidate.CostMm - current.CostMm) > CostTolerance) return candidate.CostMm < current.CostMm;
        if (candidate.DivergingTurnouts != current.DivergingTurnouts) return candidate.DivergingTurnouts < current.DivergingTurnouts;
        var a = string.Join('|', candidate.Edges.Select(id => id.ToString("N")));
        var b = string.Join('|', current.Edges.Select(id => id.ToString("N")));
        var compared = string.CompareOrdinal(a, b);
        // && binds tighter than ||, so the destination id is compared only when the edge texts are
        // equal.
        return compared < 0 || compared == 0 && candidate.RequestedDestinationBlockId.CompareTo(current.RequestedDestinationBlockId) < 0;
    }

    /// <summary>
    /// Returns the path only as far as the first block where the train turns. It records every
    /// turning block and whether the train first turned at the start.
    /// </summary>
    private RunToPathResult FinishTurned(Label found, Guid start, Guid destination)
    {
        var order = new List<Label>();
        for (var step = found; step is not null; step = step.Previous) order.Add(step);
        order.Reverse();
        // Only labels made by turning inside a block carry Turned. A turn at the start sets
        // TurnedAtStart instead, so such a label never sits first in the order.
        var reversals = order.Select((label, index) => (label, index)).Where(row => row.label.Turned).ToList();
        var spanStart = order[0].TurnedAtStart;
        // When the only turn was at the start, or there was none, the whole path to the
        // destination is returned, marked with whether the start turned it.
        if (reversals.Count == 0) return Finish(found, start, destination) with { ReversesAtStart = spanStart };
        var before = order[reversals[0].index - 1];
        // The block where the first turn happens is handed to Finish as the destination. Finish
        // then builds the first leg, and its requested destination is put back just below.
        var span = Finish(before, start, before.Node);
        var path = span.Path;
        if (path is null) return span;
        return span with
        {
            Path = path with
            {
                RequestedDestinationBlockId = destination
            },
            ReversesAtStart = spanStart,
            ReversalBlocks = reversals.Select(row => row.label.Node).ToImmutableArray()
        };
    }

    /// <summary>
    /// Rebuilds the path from the chain of labels and lists the blocks it passes with their
    /// positions in that chain. It may shorten a dark destination and collects the points the run
    /// needs, in the order they are met, each point once.
    /// </summary>
    private RunToPathResult Finish(Label found, Guid start, Guid destination, bool headClear = false)
    {
        var ladder = new List<Label>();
        for (var step = found; step is not null; step = step.Previous) ladder.Add(step);
        ladder.Reverse();
        // The start block gets index -1, since no label enters it. Later steps must never read
        // ladder at that index.
        var blockIndices = new List<(Guid, int)> { (start, -1) };
        for (var i = 0; i < ladder.Count; i++)
        {
            if (blocks.Contains(ladder[i].Node) && ladder[i].Node != start) blockIndices.Add((ladder[i].Node, i));
        }
        var finalIndex = blockIndices.Count - 1;
        // A dark destination whose stretch is a dead end from where the path enters it is cut short at the last block before that stretch.
        Guid? darkBlock = null;
        if (dark.Contains(destination))
        {
            var lastClear = finalIndex;
            while (lastClear > 1 && dark.Contains(blockIndices[lastClear - 1].Item1)) lastClear--;
            // The edge by which the path first enters the trailing dark run. The dead-end test
            // starts from here.
            var entering = ladder[blockIndices[lastClear].Item2].Edge;
            if (DeadEndDark(blockIndices[lastClear].Item1, entering))
            {
                darkBlock = blockIndices[lastClear].Item1;
                // Continuing the example, the path now ends at A. If the dark run starts at the
                // very first block after the start, nothing is left to run, and DarkBoundary is
                // returned naming that dark block.
                finalIndex = lastClear - 1;
                if (finalIndex == 0) return new(null, RunToPathRefusal.DarkBoundary, darkBlock);
            }
        }
        var length = blockIndices[finalIndex].Item2;
        // Keeps the labels up to and including the one that enters the final block, so cost and
        // edges stop there too.
        var prefix = ladder.Take(length + 1).ToArray();
        var requiredPoints = new List<(TurnoutIdentity Point, TurnoutPosition Position)>();
        var seen = new HashSet<TurnoutIdentity>();
        var diverging = 0;
        // A train whose head stands clear of its own points does not take the points on its first link with it.
        foreach (var step in prefix.Skip(headClear ? 1 : 0).Select(step => edges[step.Edge]))
        {
            foreach (var row in Requirements(step))
            {
                var (identity, position) = row;
                // When several edges name the same point, the first position met is kept. The
                // search has already rejected paths whose edges disagree on a point.
                if (!seen.Add(identity)) continue;
                requiredPoints.Add((identity, position));
                if (position == TurnoutPosition.Reverse) diverging++;
            }
        }
        // The listed edges leave out the head edge the train already stands on, whether or not
        // headClear is set. The cost is that of the last kept label, so a shortened dark path
        // reports its shorter cost.
        return new(new(start, destination, blockIndices[finalIndex].Item1, [.. blockIndices.Take(finalIndex + 1).Select(row => row.Item1)], [.. prefix.Skip(1).Select(step => step.Edge)], [.. requiredPoints], prefix[^1].Cost, diverging)
        {
            DarkBlockId = darkBlock
        }, RunToPathRefusal.None);
    }

    /// <summary>
    /// A best-first search over labels whose priority is LabelOrder. A label is dropped once its
    /// edge, node, reversal count and turned flag have been seen. The flags choose whether
    /// trailing-point-only junctions are refused, whether and where the train may turn, whether the
    /// head's points are skipped and whether lengthless blocks may be entered. It returns the label
    /// that reaches the destination, or null.
    /// </summary>
    private Label? Search(Guid start, Guid headEdgeId, bool along, Guid destination, IReadOnlySet<Guid> closed, bool respectTrailing, RunToReversalAllowance? turning = null, bool anywhere = false, bool headClear = false, bool admitLengthless = false)
    {
        var queue = new PriorityQueue<Label, Label>(LabelOrder.Instance);
        var initial = Initial(start, headEdgeId, along, destination, closed, 0, 0, false, headClear, admitLengthless);
        if (initial is not null) queue.Enqueue(initial, initial);
        // With anywhere set, the start always gets a second, reversed starting label. Otherwise
        // the allowance must permit a turn at the start, and the start block must not forbid
        // reversing.
        if (turning is not null && (anywhere || turning.AtStart && !noReversal.Contains(start)))
        {
            // The reversed start label begins with one reversal and the full reversal cost of 20
            // 000 mm.
            var turned = Initial(start, headEdgeId, !along, destination, closed, 1, ReversalMm, true, admitLengthless: admitLengthless);
            if (turned is not null) queue.Enqueue(turned, turned);
        }
        var visited = new HashSet<(Guid EdgeId, Guid NodeId, int Reversals, bool Turned)>();
        var remainingLabels = MaximumLabels;
        while (queue.TryDequeue(out var label, out _))
        {
            if (--remainingLabels < 0) return null;
            if (!visited.Add((label.Edge, label.Node, label.Reversals, label.Turned))) continue;
            // A label that has just turned sits at a block but has not left it, so it cannot end
            // the search.
            if (label.Node == destination && !label.Turned) return label;
            if (label.Turned)
            {
                // A turned train goes back along its edge only where that edge may be run away from the node it stands at.
                var turnedEdge = edges[label.Edge];
                // A turned train heads back out along the edge it came in by. This is allowed only
                // when the edge runs both ways or starts at this node.
                if (!turnedEdge.IsBidirectional && turnedEdge.SourceNodeId != label.Node) continue;
                // The edge is not excluded here, because the turned label's edge set is empty for
                // the new leg.
                var extension = Extend(label, turnedEdge, destination, closed, start, admitLengthless);
                if (extension is not null && !visited.Contains((extension.Edge, extension.Node, extension.Reversals, extension.Turned))) queue.Enqueue(extension, extension);
                continue;
            }
            // The search goes no further from an exit, a crossing, a movable bridge, a turntable, a transfer table, a bumper or an unknown node.
            var kind = nodes[label.Node].Kind;
            if (kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Crossing or RuntimeGraphNodeKind.MovableBridge or RuntimeGraphNodeKind.Turntable or RuntimeGraphNodeKind.TransferTable or RuntimeGraphNodeKind.Bumper or RuntimeGraphNodeKind.Unknown) continue;
            // A turn is offered only in a block other than the start, and only while under the
            // reversal cap. The anywhere search skips the suitability test so it can tell whether
            // turning anywhere would help.
            if (turning is not null && label.Reversals < MaximumReversals && label.Node != start && blocks.Contains(label.Node) && (anywhere || MayReverseIn(label.Node, label.Edge, turning, closed)))
            {
                // After a turn, the point settings, the set of blocks and the set of edges start
                // afresh. The next leg may therefore set points differently and pass blocks
                // already passed, while cost, reversals and total block count carry on.
                var turnedAt = label with
                {
                    Cost = label.Cost + ReversalMm,
                    Reversals = label.Reversals + 1,
                    Turned = true,
                    Previous = label,
                    Points = ImmutableDictionary<TurnoutIdentity, TurnoutPosition>.Empty,
                    Blocks = [label.Node],
                    Edges = [],
                    BlockCount = label.BlockCount,
                    Key = $"{label.Key}|R"
                };
                if (!visited.Contains((turnedAt.Edge, turnedAt.Node, turnedAt.Reversals, turnedAt.Turned))) queue.Enqueue(turnedAt, turnedAt);
            }
            // Edges already used in the current leg are not taken again, which keeps a leg from
            // looping over its own track.
            foreach (var next in Continuations(label.Node, edges[label.Edge], respectTrailing)
                .Where(next => !label.Edges.Contains(next.Id)))
            {
                var extension = Extend(label, next, destination, closed, start, admitLengthless);
                if (extension is not null && !visited.Contains((extension.Edge, extension.Node, extension.Reversals, extension.Turned))) queue.Enqueue(extension, extension);
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the first label from the head edge. It returns null when the train cannot start that
    /// way: running against a one-way edge, unresolved or conflicting points, a barred lengthless
    /// block, or a closed block that is not the destination.
    /// </summary>
    private Label? Initial(Guid start, Guid headEdgeId, bool along, Guid destination, IReadOnlySet<Guid> closed, int reversals, double cost, bool turnedAtStart, bool headClear = false, bool admitLengthless = false)
    {
        var headEdge = edges[headEdgeId];
        if (along is false && headEdge.IsBidirectional is false) return null;
        if (Requirements(headEdge) is not { } required) return null;
        // Facing along the edge means leaving by its target, otherwise by its source.
        var next = along ? headEdge.TargetNodeId : headEdge.SourceNodeId;
        // A lengthless block bars entry unless the search admits them as a last resort (see Find).
        if (!admitLengthless && NativePhysicalBlockGeometry.LengthlessEntered(headEdge, next, start, lengthless) is not null) return null;
        var points = ImmutableDictionary<TurnoutIdentity, TurnoutPosition>.Empty;
        // With headClear set, the head edge's points are not claimed, so a later edge may set them
        // either way.
        foreach (var (identity, position) in headClear ? [] : required)
        {
            // This rejects a head edge that needs the same point in two positions.
            if (points.TryGetValue(identity, out var selected) && selected != position) return null;
            points = points.SetItem(identity, position);
        }
        var blockSet = ImmutableHashSet.Create(start);
        if (blocks.Contains(next) && next != start)
        {
            if (next != destination && closed.Contains(next)) return null;
            blockSet = blockSet.Add(next);
            // Points on the head edge never add the 1500 mm diverging cost. Only entering a block
            // costs anything here.
            cost += BlockCost(next, headEdge);
        }
        // Diverging starts at 0 and the block count covers the start plus any block just entered.
        // The key is prefixed with R| when the train turned at the start, so it sorts apart from
        // the unturned label.
        return new(headEdgeId, next, cost, 0, blockSet.Count, null, points, blockSet, [headEdgeId], $"{(turnedAtStart ? "R|" : "")}{headEdgeId:N}") { Reversals = reversals, TurnedAtStart = turnedAtStart };
    }

    private Label? Extend(Label label, RuntimeGraphEdge next, Guid destination, IReadOnlySet<Guid> closed, Guid start, bool admitLengthless)
    {
        var previous = label.Node;
        // The node reached is the far end of the edge from where the label stands, whichever way
        // the edge is drawn.
        var node = next.SourceNodeId == previous ? next.TargetNodeId : next.SourceNodeId;
        if (Requirements(next) is not { } required) return null;
        // A lengthless block bars entry here too unless the search admits them.
        if (!admitLengthless && NativePhysicalBlockGeometry.LengthlessEntered(next, node, start, lengthless) is not null) return null;
        var points = label.Points;
        var diverging = 0;
        // A point already set earlier in this leg must match, and it costs nothing again. Only
        // newly set Reverse points add 1500 mm each. Two new diverging points plus entering a 2400
        // mm block therefore add 3000 plus that block's cost.
        foreach (var (identity, position) in required)
        {
            if (points.TryGetValue(identity, out var selected))
            {
                if (selected != position) return null;
                continue;
            }
            points = points.SetItem(identity, position);
            if (position == TurnoutPosition.Reverse) diverging++;
        }
        var blockSet = label.Blocks;
        var added = diverging * 1500.0;
        if (blocks.Contains(node))
        {
            // A block already passed in this leg cannot be entered again. A closed block can be
            // entered only when it is the destination.
            if (blockSet.Contains(node) || node != destination && closed.Contains(node)) return null;
            blockSet = blockSet.Add(node);
            added += BlockCost(node, next);
        }
        // BlockCount rises by one exactly when a block was added here. The key grows by one edge
        // id.
        return new(next.Id, node, label.Cost + added, label.Diverging + diverging, label.BlockCount + blockSet.Count - label.Blocks.Count, label, points, blockSet, label.Edges.Add(next.Id), $"{label.Key}|{next.Id:N}")
        {
            Reversals = label.Reversals,
            TurnedAtStart = label.TurnedAtStart
        };
    }

    // Whether a train may turn round in this block. Dark, closed and non-reversing blocks never qualify, nor does a train of unknown length. A block of known length must fit the train; one without is allowed only when it is unmeasured, a stop marker governs it (or the run is simulated) and its maximum train length admits the train.
    private bool MayReverseIn(Guid blockId, Guid entryEdgeId, RunToReversalAllowance turning, IReadOnlySet<Guid> closed)
    {
        // A train length of null, 0 or less fails the "is not > 0" test, so such a train never
        // turns.
        if (dark.Contains(blockId) || closed.Contains(blockId) || noReversal.Contains(blockId) || turning.TrainLengthMm is not > 0) return false;
        if (!knownBlockLengths.TryGetValue(blockId, out var blockLength))
        {
            // For a block with no known length, the fit check gets no block length, only the
            // block's train-length cap if it has one.
            return unmeasured.Contains(blockId) && (simulated || StopMarkerGoverns(blockId, entryEdgeId))
                && NativeBlockFit.Fits(turning.TrainLengthMm.Value, null, maximumTrainLengths.TryGetValue(blockId, out var maximumTrainLength) ? maximumTrainLength : null);
        }
        return NativeBlockFit.Fits(turning.TrainLengthMm.Value, blockLength, maximumTrainLengths.TryGetValue(blockId, out var cap) ? cap : null);
    }

    /// <summary>
    /// Works out, and caches, whether a stop marker applies when the block is entered by this edge.
    /// The direction of entry is judged by whether the edge's target is the block.
    /// </summary>
    private bool StopMarkerGoverns(Guid blockId, Guid entryEdgeId)
    {
        if (stopMarkerGoverns.TryGetValue((blockId, entryEdgeId), out var governs)) return governs;
        var entered = edges.TryGetValue(entryEdgeId, out var entry) && entry.TargetNodeId == blockId;
        var plan = OrganizationBlockStopGeometry.ResolveMarkers(definition, blockId, entryEdgeId, entered);
        // A null plan, or a plan with no marker of type "stop", counts as not governed.
        governs = plan?.MarkerStop?.Markers.Any(marker => marker.Type == "stop") == true;
        stopMarkerGoverns[(blockId, entryEdgeId)] = governs;
        return governs;
    }

    /// <summary>
    /// Lists the edges a train may take on from a node after arriving by the given edge. Since it
    /// is a lazy iterator, the junction checks run only as the caller enumerates it.
    /// </summary>
    private IEnumerable<RuntimeGraphEdge> Continuations(Guid nodeId, RuntimeGraphEdge entering, bool respectTrailing = true)
    {
        var junction = nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction;
        // A junction admits only what its points connect, and where trailing points are respected a trailing-point-only junction is not taken facing.
        foreach (var next in adjacency[nodeId].Where(next => next.Id != entering.Id && (next.IsBidirectional || next.SourceNodeId == nodeId) && (next.SourceNodeId != nodeId || next.TargetNodeId != nodeId) && (!junction || JunctionTraversal.Admits(nodeId, entering, next, Resolve, JunctionTraversal.AdmittedOnPath)) && (!junction || !respectTrailing || !designations.TrailingPointOnly(nodeId) || !JunctionTraversal.Facing(nodeId, entering, next, Resolve))))
        {
            yield return next;
        }
    }

    /// <summary>The blocks a train leaving this block by the given exit may reach next, each with the edge it enters by, found through every continuation of the nodes between that are not blocks.</summary>
    internal IReadOnlyList<(Guid BlockId, Guid EdgeId)> NextBlocks(Guid blockId, RuntimeGraphEdge exit)
    {
        ArgumentNullException.ThrowIfNull(exit);
        // An exit that the train cannot run along away from the block yields no blocks at all.
        if (!exit.IsBidirectional && exit.SourceNodeId != blockId) return [];
        var found = new List<(Guid BlockId, Guid EdgeId)>();
        var seen = new HashSet<(Guid NodeId, Guid EdgeId)>();
        var pending = new Stack<(Guid NodeId, RuntimeGraphEdge Edge)>();
        pending.Push((exit.SourceNodeId == blockId ? exit.TargetNodeId : exit.SourceNodeId, exit));
        var remaining = NextBlockSearchLimit;
        while (pending.TryPop(out var step))
        {
            if (--remaining < 0) break;
            var node = step.NodeId;
            var edge = step.Edge;
            // Walking back into the starting block, reaching an unknown node, or repeating a node
            // reached by the same edge ends that branch.
            if (node == blockId || !nodes.ContainsKey(node) || !seen.Add((node, edge.Id))) continue;
            // A reached block is recorded and not passed through, so only the first block on each
            // way is returned.
            if (blocks.Contains(node)) { found.Add((node, edge.Id)); continue; }
            // Trailing-point-only junctions are followed here even when taken facing, unlike in
            // the main search.
            foreach (var continued in Continuations(node, edge, respectTrailing: false))
                pending.Push((continued.SourceNodeId == node ? continued.TargetNodeId : continued.SourceNodeId, continued));
        }
        return [.. found.Distinct()];
    }

    /// <summary>Whether the dark stretch holding this dark block is a dead end from every place where it is entered from the side of the boundary block. A stretch that cannot be entered from there at all is not a dead end.</summary>
    internal bool DeadEndFrom(Guid boundaryBlockId, Guid darkBlockId)
    {
        // Returns false for a non-dark block or a boundary that is not a node.
        if (!dark.Contains(darkBlockId) || !nodes.ContainsKey(boundaryBlockId)) return false;
        var stretch = StretchNodes(darkBlockId);
        var entries = new List<(Guid DarkNode, Guid EnteredBy)>();
        var seen = new HashSet<Guid> { boundaryBlockId };
        // Walks out from the boundary through nodes that are not blocks, ignoring edge direction
        // and points. It records every edge that leads into this dark stretch and stops at any
        // block.
        var pending = new Queue<Guid>([boundaryBlockId]);
        while (pending.TryDequeue(out var node))
        {
            foreach (var edge in adjacency.GetValueOrDefault(node) ?? [])
            {
                var next = edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;
                if (dark.Contains(next))
                {
                    if (stretch.Contains(next)) entries.Add((next, edge.Id));
                    continue;
                }
                if (!blocks.Contains(next) && seen.Add(next)) pending.Enqueue(next);
            }
        }
        // With no entry found, the stretch is not a dead end. Otherwise each entry must be a dead
        // end when taken from there.
        return entries.Count > 0 && entries.All(entry => DeadEndDark(entry.DarkNode, entry.EnteredBy));
    }

    /// <summary>The dark blocks joined to <paramref name="darkBlockId"/>: itself plus every dark block reachable from it without crossing a lit block.</summary>
    internal IReadOnlySet<Guid> DarkStretch(Guid darkBlockId)
    {
        if (!dark.Contains(darkBlockId)) return new HashSet<Guid>();
        var stretch = StretchNodes(darkBlockId);
        // StretchNodes also returns nodes that are not blocks, so only the dark blocks are kept.
        return stretch.Where(dark.Contains).ToHashSet();
    }

    /// <summary>
    /// Collects the dark block and every node reachable from it through dark blocks and non-block
    /// nodes, stopping at lit blocks. It ignores edge direction and points.
    /// </summary>
    private HashSet<Guid> StretchNodes(Guid darkBlockId)
    {
        var reached = new HashSet<Guid> { darkBlockId };
        var pending = new Queue<Guid>([darkBlockId]);
        while (pending.TryDequeue(out var node))
        {
            foreach (var edge in adjacency.GetValueOrDefault(node) ?? [])
            {
                var next = edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;
                if ((dark.Contains(next) || !blocks.Contains(next)) && reached.Add(next)) pending.Enqueue(next);
            }
        }
        return reached;
    }

    /// <summary>Whether every way on from this block, entered by the given edge, ends without reaching a lit block. Exits and bumpers end a walk, and a walk too long to finish counts as a dead end.</summary>
    private bool DeadEndDark(Guid blockId, Guid entering)
    {
        // Each edge is walked only once in the whole test, and the entry edge counts as already
        // walked.
        var seen = new HashSet<Guid> { entering };
        var pending = new Stack<(Guid NodeId, RuntimeGraphEdge Entering)>();
        pending.Push((blockId, edges[entering]));
        var remaining = MaximumLabels;
        while (pending.TryPop(out var step))
        {
            if (--remaining < 0) return true;
            var kind = nodes[step.NodeId].Kind;
            if (kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper) continue;
            // Unlike StretchNodes, this walk obeys junction points and the trailing-point rule.
            foreach (var next in Continuations(step.NodeId, step.Entering))
            {
                if (!seen.Add(next.Id)) continue;
                var reached = next.SourceNodeId == step.NodeId ? next.TargetNodeId : next.SourceNodeId;
                // Reaching any lit block ends the test at once: the stretch has a way out.
                if (blocks.Contains(reached) && !dark.Contains(reached)) return false;
                pending.Push((reached, next));
            }
        }
        return true;
    }

    // The first lengthless block entered along the found path, counted from the head.
    private Guid FirstLengthless(Label found, Guid start)
    {
        var labels = new List<Label>();
        for (var step = found; step is not null; step = step.Previous) labels.Add(step);
        labels.Reverse();
        // Takes the labels in order from the head and returns the block entered by the first one
        // that enters a lengthless block.
        return labels.Select(label => NativePhysicalBlockGeometry.LengthlessEntered(edges[label.Edge], label.Node, start, lengthless)).First(block => block is not null)!.Value;
    }

    /// <summary>
    /// The cost of entering a block. For example, an unmeasured dark block costs 1000 (fallback
    /// length) plus its track-class cost plus 1000 for being dark.
    /// </summary>
    private double BlockCost(Guid blockId, RuntimeGraphEdge entering)
    {
        // The track class can depend on the edge by which the block is entered.
        var designation = designations.PathClass(blockId, entering).Value;
        return blockLengths[blockId] + RunToPathCosts.TrackClassMm(designation) + (dark.Contains(blockId) ? 1000 : 0);
    }

    /// <summary>
    /// Turns an edge's turnout constraints into resolved points and positions. A null result makes
    /// the edge impassable to Initial and Extend, and an edge with no constraints gives an empty
    /// list.
    /// </summary>
    private List<(TurnoutIdentity Point, TurnoutPosition Position)>? Requirements(RuntimeGraphEdge edge)
    {
        var rows = new List<(TurnoutIdentity Point, TurnoutPosition Position)>(edge.RequiredTurnoutStates.Count);
        foreach (var constraint in edge.RequiredTurnoutStates)
        {
            if (!Resolve(constraint.TurnoutCellId, out var point)) return null;
            // State words are matched without regard to case. For example, "Thrown" becomes
            // Reverse, and an unrecognised word makes the whole edge unusable.
            var position = constraint.RequiredState.ToLowerInvariant() switch
            {
                "normal" or "closed" or "straight" => TurnoutPosition.Normal,
                "reverse" or "thrown" or "diverging" => TurnoutPosition.Reverse,
                _ => TurnoutPosition.Unknown
            };
            if (position == TurnoutPosition.Unknown) return null;
            rows.Add((point, position));
        }
        return rows;
    }

    /// <summary>
    /// Parses a point and replaces a cell id with its turnout node id, keeping the point's Points
    /// part. It succeeds only if the resulting node exists in the graph.
    /// </summary>
    private bool Resolve(string? text, out TurnoutIdentity point)
    {
        if (!TurnoutIdentity.TryParse(text, out point)) return false;
        if (cellNodes.TryGetValue(point.NodeId, out var nodeId)) point = new(nodeId, point.Points);
        return nodes.ContainsKey(point.NodeId);
    }

    // Dijkstra ties (multiple shortest paths with equal cost) are broken deterministically by this comparator rather than relying on the
    // host priority queue's unspecified tie order: cost, then fewest direction changes, fewest diverging points taken, fewest blocks
    // occupied along the way, then the concatenated edge id text as a stable last resort.
    private sealed record Label(Guid Edge, Guid Node, double Cost, int Diverging, int BlockCount, Label? Previous, ImmutableDictionary<TurnoutIdentity, TurnoutPosition> Points, ImmutableHashSet<Guid> Blocks, ImmutableHashSet<Guid> Edges, string Key)
    {
        /// <summary>
        /// Counts every turn on the way to this label, including one at the start. The
        /// with-expressions in Search and Extend carry it forward.
        /// </summary>
        internal int Reversals { get; init; }

        /// <summary>
        /// Set only on the label made by turning inside a block. The next dequeue sends the train
        /// back along the same edge.
        /// </summary>
        internal bool Turned { get; init; }

        /// <summary>
        /// Carried unchanged along every later label, so the finished path can report a turn at the
        /// start.
        /// </summary>
        internal bool TurnedAtStart { get; init; }
    }

    private sealed class LabelOrder : IComparer<Label>
    {
        internal static readonly LabelOrder Instance = new();

        /// <summary>
        /// Costs within this margin compare as equal, so the next criterion decides.
        /// </summary>
        private const double Tolerance = 0.000001;

        public int Compare(Label? x, Label? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts first, before any label.
            if (x is null) return -1;
            if (y is null) return 1;
            if (Math.Abs(x.Cost - y.Cost) > Tolerance) return x.Cost.CompareTo(y.Cost);
            if (x.Reversals != y.Reversals) return x.Reversals.CompareTo(y.Reversals);
            if (x.Diverging != y.Diverging) return x.Diverging.CompareTo(y.Diverging);
            if (x.BlockCount != y.BlockCount) return x.BlockCount.CompareTo(y.BlockCount);
            // Keys hold the edge ids in path order, with R marking turns, so two distinct labels
            // that tie on everything else still get a fixed order.
            return string.CompareOrdinal(x.Key, y.Key);
        }
    }
}
