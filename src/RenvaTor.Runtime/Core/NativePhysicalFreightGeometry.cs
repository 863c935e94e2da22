/*
 * Reconstructs, splits, joins and checks freight bodies as ordered lists of track spans over a
 * read-only index of one layout graph. A canonical body runs rear span first, and each span runs
 * from its rear offset to its front offset. Reconstruct walks back from a front position, checking
 * turnout alignment at each node, and FrontFromRear wraps it to place a body against a block.
 * Split and AttachToRear cut and couple bodies, then recheck the result with MeasuredBody.
 * FoulableBehind searches behind a head for turnout nodes in reach. Most failures throw
 * InvalidDataException whose message is a reason code, while FrontFromRear returns null and
 * FoulableBehind returns an empty array instead.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
namespace RenvaTor.Runtime.Core;
internal sealed class NativePhysicalFreightGeometry
{
    /// <summary>
    /// Caps how many spans a body may hold, which also bounds the edge walk in Reconstruct.
    /// </summary>
    internal const int MaximumFootprintEdges = 256;
    internal const double MaximumLengthMm = 1_000_000;
    /// <summary>
    /// Tolerance for offset and length comparisons; spans no longer than this count as zero length.
    /// </summary>
    internal const double Epsilon = 0.000001;
    // NativeCoupling uses the existing 1mm standing separation.
    internal const double CouplingClearanceMm = 1.0;
    /// <summary>
    /// Looser tolerance for summed lengths, which can drift more than a single offset does.
    /// </summary>
    internal const double LengthToleranceMm = 0.001;
    /// <summary>
    /// Reason code MeasuredBody throws when a body checked without a current block touches an
    /// unmeasured edge.
    /// </summary>
    internal const string BodyOverUnmeasuredTrack = "native_physical_freight_body_over_unmeasured_track";
    private readonly FrozenDictionary<Guid, RuntimeGraphNode> nodes;
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge> edges;
    private readonly FrozenSet<Guid> blockIds;
    /// <summary>
    /// Incident edges per node with duplicates removed, so a node with no edges maps to an empty
    /// array.
    /// </summary>
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge[]> adjacency;
    /// <summary>
    /// Maps a turnout cell id to its runtime node id, so TryPoint accepts either form of key.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid> cellNodes;
    /// <summary>
    /// Nodes that count as fouled turnouts: every node with a turnout definition plus every
    /// Junction node.
    /// </summary>
    private readonly FrozenSet<Guid> turnoutNodes;
    private Organizations.NativeCouplingRoutes.Graph? couplingGraph;
    /// <summary>
    /// Results of FoulableBehind for calls with no usable length; the offset is ignored in that
    /// case, so the key needs only edge and direction.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid Edge, bool Front), ImmutableArray<Guid>> foulableWithoutLength = new();
    internal NativePhysicalFreightGeometry(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // An empty layout id, or a layout with no nodes or no edges, is rejected before anything
        // is indexed.
        if (layout.LayoutId == Guid.Empty || layout.Nodes.Count == 0 || layout.Edges.Count == 0)
        {
            throw Invalid("native_physical_freight_layout_invalid");
        }
        nodes = layout.Nodes.ToFrozenDictionary(node => node.Id);
        edges = layout.Edges.ToFrozenDictionary(edge => edge.Id);
        blockIds = layout.Blocks.Select(block => block.BlockId).ToFrozenSet();
        // Rejects empty ids, duplicate block ids (they collapse in the set and the counts differ),
        // blocks that are not nodes, dangling edges, self-loops and negative lengths.
        if (nodes.ContainsKey(Guid.Empty) || edges.ContainsKey(Guid.Empty)
            || blockIds.Count != layout.Blocks.Count || blockIds.Any(id => !nodes.ContainsKey(id))
            || edges.Values.Any(edge => !nodes.ContainsKey(edge.SourceNodeId) || !nodes.ContainsKey(edge.TargetNodeId)
                || edge.SourceNodeId == edge.TargetNodeId || edge.LengthMm < 0))
        {
            throw Invalid("native_physical_freight_graph_invalid");
        }
        // Lists each edge under both of its endpoints, so adjacency treats the graph as
        // undirected.
        var links = edges.Values.SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) }).ToLookup(pair => pair.Item1, pair => pair.Item2);
        adjacency = nodes.Keys.ToFrozenDictionary(id => id, id => links[id].DistinctBy(edge => edge.Id).ToArray());
        var turnouts = RuntimeTurnoutDefinitions.Build(layout);
        // When several turnout rows share a cell id, DistinctBy keeps the first row's node.
        cellNodes = turnouts.Values.Where(row => row.CellId.HasValue).DistinctBy(row => row.CellId).ToFrozenDictionary(row => row.CellId!.Value, row => row.Id.NodeId);
        turnoutNodes = turnouts.Keys.Select(id => id.NodeId)
            .Concat(nodes.Values.Where(node => node.Kind == RuntimeGraphNodeKind.Junction).Select(node => node.Id))
            .ToFrozenSet();
    }
    /// <summary>
    /// Builds the body by walking backward from the front. When frontAlongEdge is true the front
    /// faces the edge's target and the body extends toward its source. Example: front at 800 on a
    /// 1000 mm edge, length 1200: this edge gives span 0→800; the walk leaves by the source node
    /// into a 500 mm edge entered at its target end and takes 100→500. The rear-first result is
    /// [100→500, 0→800].
    /// </summary>
    internal NativePhysicalFreightBody Reconstruct(
        Guid frontEdgeId,
        double frontOffsetMm,
        bool frontAlongEdge,
        double lengthMm,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition>? points)
    {
        // A null points map means no turnout states are known, so every constraint on a reached
        // point fails as unconfirmed.
        points ??= ImmutableDictionary<TurnoutIdentity, ManualTurnoutPosition>.Empty;
        if (!ValidPosition(frontEdgeId, frontOffsetMm) || !ValidLength(lengthMm))
        {
            // An invalid length takes precedence over an invalid position when both are wrong.
            throw Invalid(ValidLength(lengthMm) ? "native_physical_freight_position_invalid" : "native_physical_freight_length_invalid");
        }
        var edge = edges[frontEdgeId]; var along = frontAlongEdge; var offset = frontOffsetMm;
        var remaining = lengthMm;
        var spans = new List<Organizations.NativeSimulationTrackSpan>();
        var visited = new HashSet<Guid>();
        ImmutableArray<Organizations.NativeSimulationTrackSpan> covered;
        while (remaining > Epsilon)
        {
            // The visited set stops loops, because a body may never cover the same edge twice.
            if (spans.Count >= MaximumFootprintEdges || !visited.Add(edge.Id))
            {
                throw Invalid("native_physical_freight_path_limit");
            }
            // Track behind the front on this edge, meaning the most this edge can contribute.
            var edgeRemaining = along ? offset : edge.LengthMm - offset;
            var amount = Math.Min(remaining, edgeRemaining);
            // exposedStart is track ahead of the front and exposedEnd is track left behind the
            // rear, both on this edge.
            var exposedStart = along ? edge.LengthMm - offset : offset;
            var exposedEnd = edgeRemaining - amount;
            // Only nodes the body actually touches are passed on. The node ahead counts once this
            // is not the front edge or the front sits on it; the node behind counts once the body
            // reaches it.
            var endpoints = (spans.Count > 0 || exposedStart <= Epsilon ? [along ? edge.TargetNodeId : edge.SourceNodeId] : Array.Empty<Guid>())
                .Concat(exposedEnd <= Epsilon ? [along ? edge.SourceNodeId : edge.TargetNodeId] : Array.Empty<Guid>())
                .ToArray();
            // A turnout constraint on this edge is checked only for those touched nodes.
            if (EdgeReason(edge, points, endpoints) is { } half)
            {
                throw Invalid(half);
            }
            if (amount > Epsilon)
            {
                // The span is written rear offset to front offset. Example: along at offset 800
                // taking 300 gives 500→800.
                spans.Add(new(edge.Id, along ? offset - amount : offset + amount, offset));
            }
            else if (!edge.IsMeasured)
            {
                // A coincident entry-to-platform handoff keeps the new body
                // over unmeasured topology without creating a movement group.
                spans.Add(new(edge.Id, 0, 0));
            }
            remaining -= amount;
            if (remaining <= Epsilon)
            {
                break;
            }
            // The rear node of this edge, where the body continues onto the next edge.
            var outgoingNode = along ? edge.SourceNodeId : edge.TargetNodeId;
            if (NextOccupancy(edge.Id, outgoingNode, points, out var nextReason) is not { } next)
            {
                throw Invalid(nextReason ?? "native_physical_freight_does_not_fit");
            }
            edge = next;
            // If the next edge's target is the shared node, the body enters at its far end and
            // faces along it, so the walk starts from that edge's full length.
            along = edge.TargetNodeId == outgoingNode;
            offset = along ? edge.LengthMm : 0;
        }
        // Zero-length markers at the rear end give no footprint and are dropped first.
        while (spans.Count > 0 && Math.Abs(spans[^1].ToMm - spans[^1].FromMm) <= Epsilon)
        {
            spans.RemoveAt(spans.Count - 1);
        }
        // covered keeps front-end zero-length markers so occupancy and CrossesUnmeasured still see
        // unmeasured edges at the front.
        covered = [.. spans.AsEnumerable().Reverse()];
        // The detached front edge may be a zero-length handoff marker or a
        // telemetry edge coincident with the rear point. Only expose measured
        // topology outside the rear movement group.
        var firstMeasured = 0;
        // Spans are still front-first here, so this counts zero-length markers at the front end.
        while (firstMeasured < spans.Count && Math.Abs(spans[firstMeasured].ToMm - spans[firstMeasured].FromMm) <= Epsilon)
        {
            firstMeasured++;
        }
        spans.RemoveRange(0, firstMeasured);
        if (spans.Count == 0)
        {
            throw Invalid("native_physical_freight_does_not_fit");
        }
        // Reversing gives the canonical rear-first order that Body and the other methods expect.
        spans.Reverse();
        return Body(spans, covered, lengthMm);
    }
    /// <summary>
    /// Returns sorted turnout nodes the body could foul behind its head. An unknown edge or a
    /// non-finite offset returns empty instead of throwing.
    /// </summary>
    internal ImmutableArray<Guid> FoulableBehind(Guid headEdgeId, double headOffsetMm, bool frontAlongEdge, double? lengthMm)
    {
        if (!edges.TryGetValue(headEdgeId, out var head) || !double.IsFinite(headOffsetMm))
        {
            return [];
        }
        // A missing or out-of-range length falls back to the cached search, which follows only
        // unmeasured edges.
        var valid = lengthMm is { } supplied && ValidLength(supplied) ? supplied : (double?)null;
        if (valid is null)
        {
            return foulableWithoutLength.GetOrAdd((headEdgeId, frontAlongEdge),
                key => FoulableFrom(head, key.Front, null));
        }
        // admission_required already admits leading occupancy. Only the part of
        // the entry edge behind the front is a trailing fouling risk.
        var frontConsumed = head.IsMeasured ? (frontAlongEdge ? headOffsetMm : head.LengthMm - headOffsetMm) : 0;
        // Example: measured head of 1000 mm with the front along at 300: frontConsumed is 300, so
        // a 1200 mm body searches from the rear node with 900 mm. A 200 mm body stays on the head
        // edge and returns empty.
        return valid.Value >= frontConsumed - Epsilon
            ? FoulableFrom(head, frontAlongEdge, valid.Value - Math.Max(0, frontConsumed))
            : [];
    }
    /// <summary>
    /// Best-first search that records, for each node, the largest length of body still left on
    /// reaching it. A null remainingMm follows only unmeasured edges, at zero cost.
    /// </summary>
    private ImmutableArray<Guid> FoulableFrom(RuntimeGraphEdge head, bool frontAlongEdge, double? remainingMm)
    {
        var best = new Dictionary<Guid, double>();
        var queue = new PriorityQueue<Guid, double>();
        // Keeps only a strictly better remaining length; the priority is negated so the queue pops
        // the largest remainder first.
        void Reach(Guid node, double remaining)
        {
            if (best.TryGetValue(node, out var prior) && prior >= remaining - Epsilon)
            {
                return;
            }
            best[node] = remaining;
            queue.Enqueue(node, -remaining);
        }
        // Starts from the rear node of the head edge; with no length the walk starts with nothing
        // to spend.
        var consumedRemaining = remainingMm ?? 0;
        Reach(frontAlongEdge ? head.SourceNodeId : head.TargetNodeId, consumedRemaining);
        if (!head.IsMeasured)
        {
            // The twin entry record describes one boundary-to-boundary
            // transition. A coincident handoff occupies either endpoint.
            Reach(frontAlongEdge ? head.TargetNodeId : head.SourceNodeId, consumedRemaining);
        }
        // A node can be queued more than once; entries older than its best value are skipped
        // below.
        while (queue.TryDequeue(out var node, out var neg))
        {
            var remaining = best[node];
            if (-neg < remaining - Epsilon)
            {
                continue;
            }
            foreach (var edge in adjacency[node])
            {
                // The head edge is never walked back into, so the search spreads only behind the
                // front.
                if (edge.Id == head.Id || (edge.IsMeasured && remainingMm is null))
                {
                    continue;
                }
                // Unmeasured edges cost nothing. Measured edges spend their length, and a small
                // negative result is clamped to zero.
                var next = remaining - (edge.IsMeasured ? edge.LengthMm : 0);
                if (next < -Epsilon)
                {
                    continue;
                }
                Reach(edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId,
                    Math.Max(0, next));
            }
        }
        // Every reached node is reported, including the start node and nodes reached with zero
        // left, provided it is a turnout node.
        return best.Keys.Where(turnoutNodes.Contains).Order().ToImmutableArray();
    }
    /// <summary>
    /// Places a body whose front stands at the block end of the incoming edge and returns null
    /// rather than throwing.
    /// </summary>
    internal NativePhysicalFreightBody? FrontFromRear(RuntimeGraphEdge incoming, Guid block, double lengthMm, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition>? points)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        // If the block is the edge's target, the front sits at the full length facing along;
        // otherwise it sits at 0 facing back.
        var along = incoming.TargetNodeId == block;
        try
        {
            var body = Reconstruct(incoming.Id, along ? incoming.LengthMm : 0,
                along, lengthMm, points);
            // A bound track is evidence-backed geometry, not a simulated
            // body. The body sharing a coincident frontier edge is the only
            // valid straddle.
            return body.CrossesUnmeasured ? null : body;
        }
        catch (InvalidDataException)
        {
            // Any failure from Reconstruct, such as no fit, a misaligned point or a path limit,
            // becomes null.
            return null;
        }
    }
    /// <summary>
    /// Cuts tailLengthMm off the rear of a canonical body. Example: [e1 100→500, e2 0→800] with
    /// tail 600 gives detached [e1 100→500, e2 0→200] and retained [e2 200→800].
    /// </summary>
    internal NativePhysicalFreightSplit Split(IReadOnlyList<Organizations.NativeSimulationTrackSpan> canonicalBody, double tailLengthMm)
    {
        // Validates the body and gets its length; with no current block required, unmeasured edges
        // are rejected here.
        var length = MeasuredBody(canonicalBody, requireCurrentBlock: false, currentBlockId: Guid.Empty);
        if (!double.IsFinite(tailLengthMm) || tailLengthMm <= Epsilon || tailLengthMm >= length - Epsilon)
        {
            throw Invalid("native_physical_freight_split_invalid");
        }
        // SplitBody consumes from the rear, so detached is the rear part and retained the front
        // part.
        SplitBody(canonicalBody, tailLengthMm, out var detached, out var retained);
        var detachedLength = SpanLength(detached);
        var retainedLength = SpanLength(retained);
        // Both parts must be non-empty, match the requested lengths, add up to the whole, and keep
        // the original rear start and front end.
        if (detached.Count == 0 || retained.Count == 0 || Math.Abs(detachedLength - tailLengthMm) > LengthToleranceMm ||
            Math.Abs(retainedLength - (length - tailLengthMm)) > LengthToleranceMm || Math.Abs(detachedLength + retainedLength - length) > Epsilon ||
            detached[0].EdgeId != canonicalBody[0].EdgeId || Math.Abs(detached[0].FromMm - canonicalBody[0].FromMm) > Epsilon ||
            retained[^1].EdgeId != canonicalBody[^1].EdgeId || Math.Abs(retained[^1].ToMm - canonicalBody[^1].ToMm) > Epsilon)
        {
            throw Invalid("native_physical_freight_split_invalid");
        }
        // A cut inside one edge must meet at a single offset without overlap; a cut at an edge
        // boundary must be a zero-gap node joint.
        if (detached[^1].EdgeId == retained[0].EdgeId)
        {
            if (Math.Abs(detached[^1].ToMm - retained[0].FromMm) > Epsilon ||
                InteriorsOverlap(detached[^1], retained[0]))
            {
                throw Invalid("native_physical_freight_split_invalid");
            }
        }
        else if (!CouplingGap(detached[^1], retained[0], out var detachedGap) || detachedGap > Epsilon)
        {
            throw Invalid("native_physical_freight_split_invalid");
        }
        return new NativePhysicalFreightSplit([.. detached], [.. retained], detachedLength, retainedLength);
    }
    /// <summary>
    /// Couples a standing cut behind the rear of a train's canonical body and returns the joined
    /// rear-first body. When selectedCars is a partial prefix of the cut's cars, only that length
    /// is taken and the rest stays behind as a retained cut.
    /// </summary>
    internal NativePhysicalFreightPickup AttachToRear(
        IReadOnlyList<Organizations.NativeSimulationTrackSpan> trainCanonicalBody,
        Organizations.NativeEnginelessTrain cut,
        ImmutableArray<Guid>? selectedCars = null,
        double? measuredLengthMm = null)
    {
        if (trainCanonicalBody is null || trainCanonicalBody.Count == 0)
        {
            throw Invalid("native_physical_freight_placement_required");
        }
        var trainLength = MeasuredBody(trainCanonicalBody, requireCurrentBlock: false, currentBlockId: Guid.Empty);
        ValidateStanding(cut);
        // The train's rear span is the point the cut must couple to.
        var rear = trainCanonicalBody[0];
        var body = cut.Footprint.ToList();
        var attachedReversed = false;
        ImmutableArray<Guid> attachedOrder;
        // The cut's front span must meet the train's rear. Otherwise the footprint is reversed,
        // along with the car order, and tried once more.
        if (CouplingGap(body[^1], rear, out var gap))
        {
            attachedOrder = cut.CarIds;
        }
        else
        {
            // Reversing flips both span order and each span's direction, so the same track reads
            // from the other end.
            body = ReverseBody(body);
            if (!CouplingGap(body[^1], rear, out gap))
            {
                throw Invalid("native_physical_freight_rear_not_adjacent");
            }
            attachedOrder = [.. cut.CarIds.Reverse()];
            attachedReversed = true;
        }
        // Selected cars must be a leading run of attachedOrder, so a pick never skips a car.
        var selected = selectedCars ?? attachedOrder;
        if (selected.IsDefaultOrEmpty || selected.Length > attachedOrder.Length ||
            !selected.SequenceEqual(attachedOrder.Take(selected.Length)))
        {
            throw Invalid("native_physical_freight_pickup_selection_invalid");
        }
        var partial = selected.Length < attachedOrder.Length;
        // A partial pick needs a measured length strictly inside the cut's length; a full pick
        // must not supply one.
        if (partial
            ? (measuredLengthMm is not { } measured || !double.IsFinite(measured) ||
                measured <= Epsilon || measured >= cut.LengthMm - Epsilon)
            : measuredLengthMm.HasValue)
        {
            throw Invalid("native_physical_freight_pickup_length_required");
        }
        var pickedLength = partial ? measuredLengthMm!.Value : cut.LengthMm;
        // A positive same-edge gap of up to the coupling clearance is added because the join
        // closes it. A small negative gap counts as zero.
        var combinedLength = trainLength + pickedLength + Math.Max(0, gap);
        if (combinedLength > MaximumLengthMm)
        {
            throw Invalid("native_physical_freight_length_invalid");
        }
        // Captured from the whole cut before any partial split, so it is always the cut span that
        // faced the train.
        var volumeAnchor = body[^1];
        Organizations.NativeEnginelessTrain? retainedCut = null;
        if (partial)
        {
            // Splitting at cut length minus picked length leaves the far part as retained and the
            // part next to the train as picked.
            SplitBody(body, cut.LengthMm - pickedLength, out var retained, out var picked);
            var retainedBody = attachedReversed ? ReverseBody(retained) : retained;
            // The retained part goes back to its original orientation before its block is located.
            var currentBlock = FindCurrentBlock(retainedBody, cut.CurrentBlockId);
            if (currentBlock == Guid.Empty)
            {
                throw Invalid("native_physical_freight_block_location_required");
            }
            // The retained cut keeps the cars that were not selected, in original CarIds order,
            // whichever way the cut was attached.
            retainedCut = cut with
            {
                CarIds = [.. attachedReversed ? cut.CarIds.Take(cut.CarIds.Length - selected.Length) : cut.CarIds.Skip(selected.Length)],
                LengthMm = cut.LengthMm - pickedLength,
                CurrentBlockId = currentBlock,
                Footprint = [.. retainedBody]
            };
            ValidateStanding(retainedCut);
            body = picked;
        }
        // Remove the logical cut boundary gap. If its rear edge is the first
        // train edge, the walk below unifies the two contiguous spans exactly.
        if (gap > Epsilon)
        {
            // Closes a same-edge gap by stretching the cut's front to the train's rear offset.
            // Example: cut e1 100→399, train e1 400→900, gap 1: the span becomes 100→400 and the
            // loop below merges it into 100→900.
            body[^1] = body[^1] with { ToMm = trainCanonicalBody[0].FromMm };
        }
        // Contiguous spans on the same edge are merged; any other span is appended, keeping the
        // train's order.
        foreach (var span in trainCanonicalBody)
        {
            if (body[^1].EdgeId == span.EdgeId && Math.Abs(body[^1].ToMm - span.FromMm) <= Epsilon)
            {
                body[^1] = body[^1] with { ToMm = span.ToMm };
            }
            else
            {
                body.Add(span);
            }
        }
        // Merging can still leave more spans than the cap allows.
        if (body.Count > MaximumFootprintEdges)
        {
            throw Invalid("native_physical_freight_path_limit");
        }
        // Track the retained cut still occupies cannot also belong to the picked body.
        if (retainedCut is not null && BodiesOverlap(body, retainedCut.Footprint))
        {
            throw Invalid("native_physical_freight_cut_occupied");
        }
        // Rechecks the joined body for continuity, unique edges and measured track; only its
        // validity matters, not the returned length.
        MeasuredBody(body, requireCurrentBlock: false, currentBlockId: Guid.Empty);
        return new NativePhysicalFreightPickup(
            [.. body], selected, combinedLength, pickedLength, Math.Max(0, gap),
            attachedReversed, volumeAnchor, retainedCut);
    }
    /// <summary>
    /// Checks a standing cut and returns its occupancy. It differs from Split and AttachToRear in
    /// also requiring its block and allowing unmeasured edges.
    /// </summary>
    internal NativePhysicalFreightOccupancy ValidateStanding(Organizations.NativeEnginelessTrain? cut)
    {
        if (cut is null || cut.Footprint.IsDefaultOrEmpty || cut.CurrentBlockId == Guid.Empty ||
            !double.IsFinite(cut.LengthMm) || cut.LengthMm <= 0 || cut.LengthMm > MaximumLengthMm)
        {
            throw Invalid("native_physical_freight_geometry_invalid");
        }
        // The footprint must sum to the cut's length within tolerance and touch its current block.
        MeasuredBody(cut.Footprint, requireCurrentBlock: true, cut.CurrentBlockId, cut.LengthMm);
        return Occupancy(cut.Footprint);
    }
    /// <summary>
    /// Reports every block and turnout node at either end of each span's edge, even when the span
    /// does not reach that end. Sorted sets give stable order.
    /// </summary>
    internal NativePhysicalFreightOccupancy Occupancy(IReadOnlyList<Organizations.NativeSimulationTrackSpan> spans)
    {
        if (spans is null || spans.Count == 0)
        {
            throw Invalid("native_physical_freight_geometry_invalid");
        }
        var blocksIn = new SortedSet<Guid>();
        var turnoutsIn = new SortedSet<Guid>();
        foreach (var span in spans)
        {
            if (!edges.TryGetValue(span.EdgeId, out var edge))
            {
                throw Invalid("native_physical_freight_geometry_invalid");
            }
            if (blockIds.Contains(edge.SourceNodeId))
            {
                blocksIn.Add(edge.SourceNodeId);
            }
            if (blockIds.Contains(edge.TargetNodeId))
            {
                blocksIn.Add(edge.TargetNodeId);
            }
            if (turnoutNodes.Contains(edge.SourceNodeId))
            {
                turnoutsIn.Add(edge.SourceNodeId);
            }
            if (turnoutNodes.Contains(edge.TargetNodeId))
            {
                turnoutsIn.Add(edge.TargetNodeId);
            }
        }
        return new([.. blocksIn], [.. turnoutsIn]);
    }
    /// <summary>
    /// Packages a reconstructed body. Length and front/rear come from the measured spans, while
    /// occupancy uses covered so that zero-length markers still count.
    /// </summary>
    private NativePhysicalFreightBody Body(List<Organizations.NativeSimulationTrackSpan> spans, ImmutableArray<Organizations.NativeSimulationTrackSpan> covered, double lengthMm)
    {
        if (Math.Abs(SpanLength(spans) - lengthMm) > LengthToleranceMm)
        {
            throw Invalid("native_physical_freight_length_invalid");
        }
        // The front faces along its edge when its span increases in offset.
        var front = spans[^1]; var rear = spans[0]; var occupancy = Occupancy(covered);
        return new([.. spans], lengthMm, front.EdgeId, front.ToMm, front.ToMm > front.FromMm,
            rear.EdgeId, rear.FromMm, occupancy.TouchedBlockIds, occupancy.FouledTurnoutNodeIds)
        {
            Covered = covered,
            CrossesUnmeasured = covered.Any(span => !edges[span.EdgeId].IsMeasured)
        };
    }
    /// <summary>
    /// Validates a canonical body and returns its summed length. A body that fails any check
    /// throws.
    /// </summary>
    private double MeasuredBody(IReadOnlyList<Organizations.NativeSimulationTrackSpan> spans, bool requireCurrentBlock, Guid currentBlockId, double? expectedLengthMm = null)
    {
        if (spans is null || spans.Count > MaximumFootprintEdges || spans.Count == 0)
        {
            throw Invalid("native_physical_freight_geometry_invalid");
        }
        // Only bodies checked without a current block are barred from unmeasured edges; standing
        // cuts skip this check.
        if (!requireCurrentBlock && spans.Any(span => span is not null && edges.TryGetValue(span.EdgeId, out var edge)
            && !edge.IsMeasured))
        {
            // A logical body from a simulated signal.occupancy_cleared witness
            // may briefly coexist beyond a platform boundary while a pending
            // half-occupancy recommitment is still in flight. Such geometry is
            // deliberately inadmissible for length admission and browser truth.
            throw Invalid(BodyOverUnmeasuredTrack);
        }
        var edgesIn = new HashSet<Guid>();
        Organizations.NativeSimulationTrackSpan? previous = null;
        double length = 0;
        foreach (var span in spans)
        {
            // Each span needs a known edge not used before, finite offsets within the edge, and
            // non-zero length.
            if (span is null || !edges.TryGetValue(span.EdgeId, out var edge) || !edgesIn.Add(span.EdgeId) ||
                !double.IsFinite(span.FromMm) || !double.IsFinite(span.ToMm) || span.FromMm < 0 || span.ToMm < 0 ||
                span.FromMm > edge.LengthMm || span.ToMm > edge.LengthMm || Math.Abs(span.ToMm - span.FromMm) <= Epsilon)
            {
                throw Invalid("native_physical_freight_geometry_invalid");
            }
            if (previous is not null)
            {
                // Because consecutive spans must lie on different edges, CouplingGap here accepts
                // only an exact end-to-start joint at a shared node.
                if (!CouplingGap(previous, span, out var gap) || gap > Epsilon || previous.EdgeId == span.EdgeId)
                {
                    throw Invalid("native_physical_freight_geometry_invalid");
                }
            }
            length += Math.Abs(span.ToMm - span.FromMm);
            previous = span;
        }
        if (expectedLengthMm is { } expected && Math.Abs(length - expected) > LengthToleranceMm)
        {
            throw Invalid("native_physical_freight_geometry_invalid");
        }
        // The current block must be a block node at an end of one of the body's edges.
        if (requireCurrentBlock && (currentBlockId == Guid.Empty || !blockIds.Contains(currentBlockId) ||
            !Occupied(spans).Contains(currentBlockId)))
        {
            throw Invalid("native_physical_freight_block_location_required");
        }
        return length;
    }
    /// <summary>
    /// The block part of Occupancy, returned unsorted for membership tests.
    /// </summary>
    private HashSet<Guid> Occupied(IReadOnlyList<Organizations.NativeSimulationTrackSpan> spans)
    {
        var result = new HashSet<Guid>();
        foreach (var edge in spans.Select(span => edges[span.EdgeId]))
        {
            if (blockIds.Contains(edge.SourceNodeId))
            {
                result.Add(edge.SourceNodeId);
            }
            if (blockIds.Contains(edge.TargetNodeId))
            {
                result.Add(edge.TargetNodeId);
            }
        }
        return result;
    }
    /// <summary>
    /// Chooses the retained cut's current block, scanning spans from the front. A front that sits
    /// exactly on a block node picks that node; on the front span, the previous block wins if it
    /// lies on that edge; then a trailing block node is used. Returns previous, possibly empty,
    /// when nothing matches.
    /// </summary>
    private Guid FindCurrentBlock(IReadOnlyList<Organizations.NativeSimulationTrackSpan> footprint, Guid previous)
    {
        // The logical cut keeps its last accepted occupancy center. If that
        // actual point just left a block edge, only the adjacent block is a
        // proven handoff context. Never guess an older/cut-out block.
        for (var i = footprint.Count - 1; i >= 0; i--)
        {
            var span = footprint[i];
            var edge = edges[span.EdgeId];
            var forward = span.ToMm > span.FromMm;
            var leading = forward ? edge.TargetNodeId : edge.SourceNodeId;
            var trailing = forward ? edge.SourceNodeId : edge.TargetNodeId;
            // The leading node counts only when the span reaches the very end of the edge.
            if (blockIds.Contains(leading) && Math.Abs(span.ToMm - (forward ? edge.LengthMm : 0)) <= Epsilon)
            {
                return leading;
            }
            if (i == footprint.Count - 1 && previous != Guid.Empty && (previous == leading || previous == trailing))
            {
                return previous;
            }
            if (blockIds.Contains(trailing))
            {
                return trailing;
            }
            // Without a previous block, a leading block node is accepted even if the span stops
            // short of it.
            if (previous == Guid.Empty && blockIds.Contains(leading))
            {
                return leading;
            }
        }
        return previous;
    }
    /// <summary>
    /// Chooses the edge the body continues onto past nodeId, setting reason whenever no edge comes
    /// back.
    /// </summary>
    private RuntimeGraphEdge? NextOccupancy(Guid incoming, Guid nodeId, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, out string? reason)
    {
        var node = nodes[nodeId];
        reason = null;
        // Exits and bumpers end the track, so the rest of the body does not fit.
        if (node.Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper)
        {
            reason = "native_physical_freight_does_not_fit";
            return null;
        }
        if (node.Kind is RuntimeGraphNodeKind.Crossover or RuntimeGraphNodeKind.CrossSlip or RuntimeGraphNodeKind.TwoWayTurnout or RuntimeGraphNodeKind.Unknown)
        {
            reason = "native_physical_freight_movable_alignment_required";
            return null;
        }
        var current = edges[incoming];
        // The incoming edge is checked again, now with this node reached, before any candidate is
        // considered.
        if (EdgeReason(current, points, [nodeId]) is { } incomingReason)
        {
            reason = incomingReason;
            return null;
        }
        var candidates = new List<RuntimeGraphEdge>();
        // The last rejected candidate's reason is kept in reason, so it survives if no candidate
        // is left.
        foreach (var candidate in adjacency[nodeId])
        {
            if (candidate.Id == incoming)
            {
                continue;
            }
            if (EdgeReason(candidate, points, [nodeId]) is { } candidateReason)
            {
                reason = candidateReason;
                continue;
            }
            // At a Junction, a candidate must also be admitted for this incoming edge; TryPoint
            // and the same edge check are passed in.
            if (node.Kind == RuntimeGraphNodeKind.Junction &&
                !JunctionTraversal.Admits(nodeId, current, candidate, TryPoint,
                    edge => EdgeReason(edge, points, [nodeId]) is null))
            {
                reason = "native_physical_freight_point_binding_required"; continue;
            }
            candidates.Add(candidate);
        }
        // The final pick checks constraints with both ends of each candidate treated as reached,
        // and passes reasons for ambiguous and empty outcomes.
        return NativePhysicalManualGraph.Choose(candidates, edge => EdgeReason(edge, points, [edge.SourceNodeId, edge.TargetNodeId]),
            ref reason, "native_physical_freight_path_ambiguous", "native_physical_freight_does_not_fit");
    }
    /// <summary>
    /// Returns the first reason the edge cannot be covered, or null. Points whose node the body has
    /// not reached are ignored.
    /// </summary>
    private string? EdgeReason(RuntimeGraphEdge edge, IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, IReadOnlyCollection<Guid> reached)
    {
        foreach (var kind in new[] { nodes[edge.SourceNodeId].Kind, nodes[edge.TargetNodeId].Kind })
        {
            if (kind is RuntimeGraphNodeKind.Crossover or RuntimeGraphNodeKind.CrossSlip or RuntimeGraphNodeKind.TwoWayTurnout or RuntimeGraphNodeKind.Unknown)
            {
                return "native_physical_freight_movable_alignment_required";
            }
        }
        // A constraint whose point cannot be parsed is never skipped, so it fails as unconfirmed.
        foreach (var constraint in edge.RequiredTurnoutStates)
        {
            if (TryPoint(constraint.TurnoutCellId, out var point) && !reached.Contains(point.NodeId))
            {
                continue;
            }
            // The point needs a recorded state that is confirmed and has a known position.
            if (!TryPoint(constraint.TurnoutCellId, out var confirmed) || !points.TryGetValue(confirmed, out var state) ||
                !state.Confirmed || state.Position == TurnoutPosition.Unknown)
            {
                return "native_physical_freight_point_unconfirmed";
            }
            // Maps several spellings of a required state onto the two positions,
            // case-insensitively; any other spelling counts as misaligned.
            var required = constraint.RequiredState.ToLowerInvariant() switch
            {
                "normal" or "closed" or "straight" => TurnoutPosition.Normal,
                "reverse" or "thrown" or "diverging" => TurnoutPosition.Reverse,
                _ => TurnoutPosition.Unknown
            };
            if (required == TurnoutPosition.Unknown || state.TurnoutId != confirmed || state.Position != required)
            {
                return "native_physical_freight_point_misaligned";
            }
        }
        return null;
    }
    /// <summary>
    /// Tests whether the cut's front end meets the train's rear start and returns the gap in
    /// millimetres. On different edges a match is an exact node joint with gap 0.
    /// </summary>
    private bool CouplingGap(Organizations.NativeSimulationTrackSpan cut, Organizations.NativeSimulationTrackSpan train, out double gap)
    {
        gap = 0;
        if (cut.EdgeId == train.EdgeId)
        {
            // Opposing points on one track are a real gap, not a shared edge.
            if (Math.Sign(cut.ToMm - cut.FromMm) != Math.Sign(train.ToMm - train.FromMm))
            {
                return false;
            }
            // Signed distance in the direction of travel. Example: cut e 200→100, train e 99→0:
            // (99−100)×(−1) gives 1, which is within the clearance.
            gap = (train.FromMm - cut.ToMm) * Math.Sign(cut.ToMm - cut.FromMm);
            return gap is >= -Epsilon and <= CouplingClearanceMm + Epsilon;
        }
        if (!edges.TryGetValue(cut.EdgeId, out var cutEdge) || !edges.TryGetValue(train.EdgeId, out var trainEdge))
        {
            return false;
        }
        var cutForward = cut.ToMm > cut.FromMm; var trainForward = train.ToMm > train.FromMm;
        // The cut must end at its edge's leading end and the train must start at its edge's
        // trailing end, both at the same node.
        return (Math.Abs(cut.ToMm - (cutForward ? cutEdge.LengthMm : 0)) <= Epsilon)
            && (Math.Abs(train.FromMm - (trainForward ? 0 : trainEdge.LengthMm)) <= Epsilon)
            && (cutForward ? cutEdge.TargetNodeId : cutEdge.SourceNodeId) == (trainForward ? trainEdge.SourceNodeId : trainEdge.TargetNodeId);
    }
    /// <summary>
    /// An unmeasured edge accepts only offset 0, so Reconstruct can only start at that edge's zero
    /// end.
    /// </summary>
    private bool ValidPosition(Guid edgeId, double offset) =>
        edges.TryGetValue(edgeId, out var edge) && double.IsFinite(offset) && offset >= 0
            && (edge.IsMeasured ? offset <= edge.LengthMm : offset == 0);
    /// <summary>
    /// Built on first access from the shared indexes and reused afterwards.
    /// </summary>
    internal Organizations.NativeCouplingRoutes.Graph CouplingGraph => couplingGraph ??= new(
        nodes, edges, adjacency, blockIds, TryPoint);
    /// <summary>
    /// Parses a turnout id and swaps a cell id for its node id; it fails when the resulting node is
    /// not in the layout.
    /// </summary>
    private bool TryPoint(string text, out TurnoutIdentity id)
    {
        if (!TurnoutIdentity.TryParse(text, out id))
        {
            return false;
        }
        // Accept the physical cell form for compatibility, but normalize it
        // to the runtime node key before any variant/alignment reasoning.
        if (cellNodes.TryGetValue(id.NodeId, out var nodeId))
        {
            id = new(nodeId, id.Points);
        }
        return nodes.ContainsKey(id.NodeId);
    }
    /// <summary>
    /// Walks the body from the rear, giving up to tailLength to detached and the rest to retained.
    /// A span crossed by the cut is split in two at the boundary.
    /// </summary>
    private static void SplitBody(IEnumerable<Organizations.NativeSimulationTrackSpan> body, double tailLength, out List<Organizations.NativeSimulationTrackSpan> detached, out List<Organizations.NativeSimulationTrackSpan> retained)
    {
        detached = [];
        retained = [];
        foreach (var span in body)
        {
            var available = Math.Abs(span.ToMm - span.FromMm);
            var amount = Math.Min(tailLength, available);
            // The boundary is measured from the span's rear in its own direction, so backward
            // spans work the same way.
            var boundary = span.FromMm + Math.Sign(span.ToMm - span.FromMm) * amount;
            if (amount > Epsilon)
            {
                detached.Add(span with { ToMm = boundary });
            }
            // A span wholly consumed leaves nothing for retained.
            if (Math.Abs(span.ToMm - boundary) > Epsilon)
            {
                retained.Add(span with { FromMm = boundary });
            }
            tailLength -= amount;
        }
    }
    /// <summary>
    /// Reverses span order and swaps each span's ends, so the rear becomes the front.
    /// </summary>
    private static List<Organizations.NativeSimulationTrackSpan> ReverseBody(IEnumerable<Organizations.NativeSimulationTrackSpan> body) =>
        body.Reverse().Select(span => new Organizations.NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm)).ToList();
    private static double SpanLength(IEnumerable<Organizations.NativeSimulationTrackSpan> body) => body.Sum(span => Math.Abs(span.ToMm - span.FromMm));
    /// <summary>
    /// Lengths must be finite, positive and no more than MaximumLengthMm.
    /// </summary>
    private static bool ValidLength(double value) => double.IsFinite(value) && value is > 0 and <= MaximumLengthMm;
    private static bool InteriorsOverlap(Organizations.NativeSimulationTrackSpan first, Organizations.NativeSimulationTrackSpan second)
    {
        if (first.EdgeId != second.EdgeId)
        {
            return false;
        }
        // Overlap length on one edge with direction ignored; spans that only touch at a point do
        // not overlap.
        return Math.Min(Math.Max(first.FromMm, first.ToMm), Math.Max(second.FromMm, second.ToMm)) -
            Math.Max(Math.Min(first.FromMm, first.ToMm), Math.Min(second.FromMm, second.ToMm)) > Epsilon;
    }
    /// <summary>
    /// Compares every pair of spans, so cost grows with the product of both body sizes.
    /// </summary>
    private static bool BodiesOverlap(IEnumerable<Organizations.NativeSimulationTrackSpan> first, IEnumerable<Organizations.NativeSimulationTrackSpan> second) =>
        first.Any(a => second.Any(b => InteriorsOverlap(a, b)));
    /// <summary>
    /// The reason code becomes the exception message, which callers use as the failure reason.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(reason);
}
