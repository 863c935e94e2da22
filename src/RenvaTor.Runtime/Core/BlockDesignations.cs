using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using NorraTia.Domain.RenvaTor.ConfigJson;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The single reader of a layout's block designations for command, dispatch, detection and
/// every consumer that decides behaviour from what a block IS. An immutable, lock-free
/// projection built once per layout and cached for it, safe to share across evaluation shards.
///
/// A designation is read from the marker cells that carry it. Markers that disagree within
/// themselves are not treated as a designation: the truthful answer is Unknown, and the
/// disagreement surfaces on <see cref="Diagnostics"/>, because a mixture has no single truth
/// to act on.
///
/// Every resolution row names its source. Each answer is computed once and remembered for
/// the run.
/// </summary>
internal sealed class BlockDesignations
{
    internal const int DetectionBand = 4;
    private const string LevelDirection = "Level";
    private const string AscendingTowardEnd2 = "AscendingAtoB";
    private const string DescendingTowardEnd2 = "DescendingAtoB";
    private const int MaximumServedWalk = 64;
    private const string ThreeWayCode = "turnout-three-way";

    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, BlockDesignations> Cache = new();

    private readonly LayoutRuntimeDefinition layout;
    private readonly FrozenSet<Guid> blocks;
    private readonly FrozenDictionary<Guid, RuntimeGraphNode> nodes;
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge> edges;
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge[]> incident;
    private readonly FrozenDictionary<Guid, RuntimePanelCell[]> markers;
    private readonly FrozenDictionary<Guid, Guid[]> coveringBlocks;
    private readonly FrozenDictionary<Guid, Guid[]> coveringNodeBlocks;
    private readonly FrozenDictionary<Guid, Guid> cellBlocks;
    /// <summary>
    /// The resolution caches use GetOrAdd with a factory, and two threads may both run that factory
    /// for one key. That is harmless because resolution is deterministic and Note deduplicates its
    /// lines.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, BlockClassValue> classes = new();
    private readonly ConcurrentDictionary<Guid, BlockSpeedValue> speeds = new();
    private readonly ConcurrentDictionary<Guid, BlockSpeedValue> edgeSpeeds = new();
    private readonly ConcurrentDictionary<Guid, BlockSpeedValue> authoredSpeeds = new();
    private readonly ConcurrentDictionary<Guid, BlockSpeedValue> authoredEdgeSpeeds = new();
    private readonly TrackSpeed book;
    private readonly ConcurrentDictionary<Guid, BlockGradeValue> grades = new();
    private readonly ConcurrentDictionary<string, byte> diagnostics = new(StringComparer.Ordinal);

    private BlockDesignations(LayoutRuntimeDefinition layout)
    {
        this.layout = layout;
        this.book = layout.TrackSpeedBook ?? TrackSpeed.Product;
        // Duplicate node ids keep the first occurrence, so a repeated row cannot make the frozen
        // dictionary throw.
        nodes = layout.Nodes.GroupBy(node => node.Id).Select(group => group.First())
            .ToFrozenDictionary(node => node.Id);
        edges = layout.Edges.GroupBy(edge => edge.Id).Select(group => group.First())
            .ToFrozenDictionary(edge => edge.Id);
        blocks = layout.Blocks.Select(block => block.BlockId).ToFrozenSet();
        // Each edge is indexed under both of its endpoints. DistinctBy keeps a self-loop from
        // being listed twice at its node, and ordering by id makes walks and intersections
        // deterministic.
        incident = edges.Values.SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) })
            .GroupBy(row => row.Item1)
            .ToFrozenDictionary(
                group => group.Key,
                group => group.Select(row => row.Item2).DistinctBy(edge => edge.Id).OrderBy(edge => edge.Id).ToArray());

        var painted = layout.PanelDocument.Panels
            .SelectMany(panel => panel.Cells.Select(cell => (panel.PanelId, cell))).ToArray();
        var topology = layout.PanelDocument.TopologyPanels.Select(panel => panel.PanelId).ToHashSet();
        // Only markers on topology panels whose owner is a known block designate class, speed and
        // grade. Each block's markers are sorted by cell id, so disagreement text and min-folding
        // see a stable order.
        markers = painted
            .Where(row => topology.Contains(row.Item1) && BlockDesignations.IsMarker(row.Item2)
                          && row.Item2.GraphNodeId is { } owner && blocks.Contains(owner))
            .GroupBy(row => row.Item2.GraphNodeId!.Value)
            .ToFrozenDictionary(
                group => group.Key,
                group => group.Select(row => row.Item2).OrderBy(cell => cell.CellId).ToArray());

        // Unlike the markers above, strokes come from every panel, not only topology panels, so
        // painted coverage on display panels can still attribute cells to a block.
        var strokes = painted
            .Where(row => BlockDesignations.IsMarker(row.Item2)
                          && row.Item2.GraphNodeId is { } owner && blocks.Contains(owner))
            .OrderBy(row => row.Item1.ToString(), StringComparer.Ordinal)
            .ThenBy(row => row.Item2.Row).ThenBy(row => row.Item2.Col).ThenBy(row => row.Item2.CellId.ToString(),
                StringComparer.Ordinal)
            .ToArray();
        // Strokes were sorted by panel, row, column and cell id, so when one cell id appears more
        // than once, First picks the same owning block on every build.
        var strokeBlock = strokes.GroupBy(row => row.Item2.CellId).ToDictionary(
            group => group.Key, group => group.First().Item2.GraphNodeId!.Value);
        var coverage = BlockTrackCoverage.Index(
            strokes.Select(row => new BlockCoverageMarker(row.Item2.CellId, row.Item1, row.Item2.Col, row.Item2.Row,
                row.Item2.SpanWidth, row.Item2.SpanHeight)),
            painted.Where(row => IsBlockGovernedBand(row.Item2.Band))
                .Select(row => (row.Item1, row.Item2.Col, row.Item2.Row)).ToHashSet());

        var covering = new Dictionary<Guid, SortedSet<Guid>>();
        var authority = new Dictionary<Guid, SortedSet<Guid>>();
        var attribution = new Dictionary<Guid, Guid>();
        foreach (var (panelId, cell) in painted)
        {
            if (IsBlockGovernedBand(cell.Band)
                && coverage.TryGetValue(new ValueTuple<Guid, int, int>(panelId, cell.Col, cell.Row), out var marker))
            {
                // Coverage answers with the marker cell that governs this position, and every
                // marker id it can return is one of the strokes, so the indexer lookup cannot
                // miss.
                var block = strokeBlock[marker];
                // TryAdd keeps the first attribution for a cell id that is painted more than once.
                attribution.TryAdd(cell.CellId, block);
                // Only topology panels give edges and nodes covering blocks; other panels only
                // feed the cell attribution used for display.
                if (topology.Contains(panelId))
                {
                    if (cell.GraphEdgeId is { } edge && edges.ContainsKey(edge))
                    {
                        BlockDesignations.AddCovering(covering, edge, block);
                    }
                    if (cell.GraphNodeId is { } node && nodes.ContainsKey(node))
                    {
                        BlockDesignations.AddCovering(authority, node, block);
                    }
                }
            }
        }
        coveringBlocks = covering.ToFrozenDictionary(
            pair => pair.Key, pair => pair.Value.ToArray());
        cellBlocks = attribution.ToFrozenDictionary();
        var terminals = painted
            .Where(row => topology.Contains(row.Item1) && BlockDesignations.IsMarker(row.Item2)
                          && row.Item2.GraphNodeId is { } owner && blocks.Contains(owner))
            .Select(row => row.Item2.GraphNodeId!.Value).ToHashSet();
        foreach (var (nodeId, rows) in incident)
        {
            if (!terminals.Contains(nodeId) && rows.Length != 0)
            {
                // A node that carries no block marker of its own inherits only the blocks that
                // cover every one of its incident edges. The aggregate starts from null so the
                // first edge's set is taken whole and each later edge narrows it. An edge with no
                // covering block empties the result, so the node gets no authority at all.
                foreach (var block in rows.Select(CoveringOf).Aggregate<Guid[], IEnumerable<Guid>?>(
                        null, (all, next) => all is null ? next : all.Intersect(next))!.ToArray())
                {
                    BlockDesignations.AddCovering(authority, nodeId, block);
                }
            }
        }
        coveringNodeBlocks = authority.ToFrozenDictionary(pair => pair.Key, pair => pair.Value.ToArray());
    }

    internal static BlockDesignations For(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The cache is keyed by the layout instance itself and is weak, so a projection lives
        // exactly as long as its layout object. A rebuilt layout gets a new projection even when
        // its content is equal.
        return Cache.GetValue(layout, static definition => new BlockDesignations(definition));
    }

    /// <summary>
    /// Each read returns a sorted snapshot, so callers see a stable order whatever order threads
    /// recorded the lines in.
    /// </summary>
    internal IReadOnlyList<string> Diagnostics
        => diagnostics.Keys.Order(StringComparer.Ordinal).ToArray();

    internal bool IsBlock(Guid nodeId) => blocks.Contains(nodeId);

    internal IReadOnlyList<Guid> BlocksCovering(Guid edgeId)
        => coveringBlocks.GetValueOrDefault(edgeId, Array.Empty<Guid>());

    internal IReadOnlyList<Guid> BlocksCoveringNode(Guid nodeId)
        => coveringNodeBlocks.GetValueOrDefault(nodeId, Array.Empty<Guid>());

    /// <summary>Current occupant of one block. A stored value outside the shared vocabulary
    /// is rejected the way an out-of-range enum is: Unknown, not a guess.</summary>
    internal BlockClassValue Class(Guid blockId) => classes.GetOrAdd(blockId, ResolveClass);

    /// <summary>Occupant of this block when a move ENTERS it through
    /// <paramref name="entering"/>: an authored block class always wins; an unclassified
    /// block falls back to the track class of the edge that leads in. Nothing in either
    /// answer preserves the block's own answer.</summary>
    internal BlockClassValue PathClass(Guid blockId, RuntimeGraphEdge entering)
    {
        ArgumentNullException.ThrowIfNull(entering);
        var own = Class(blockId);
        // An authored class, or a class left unknown because markers disagree, is returned as is.
        // Only a block with no class answer at all (a default value, source None) borrows the
        // entering edge's class.
        return own.Answered && own.Source != BlockDesignationSource.None ? own : entering.TrackClass is { } carried
            ? new BlockClassValue(carried, BlockDesignationSource.ConnectorFallback)
            : own;
    }

    /// <summary>Speed limit of one block: the track class rule set first, the authored block
    /// speed second. When no limit can be found the answer is unavailable and surfaced.</summary>
    internal BlockSpeedValue SpeedLimit(Guid blockId) => speeds.GetOrAdd(blockId, ResolveTrackSpeed);

    internal BlockSpeedValue AuthoredSpeedLimit(Guid blockId) => authoredSpeeds.GetOrAdd(blockId, ResolveSpeed);

    /// <summary>
    /// A block id the projection does not know is never reported as unavailable. An edge id is
    /// always resolved.
    /// </summary>
    internal bool TrackSpeedUnavailable(Guid elementId, NativeCivilSpeedElementKind kind)
        => kind switch
        {
            NativeCivilSpeedElementKind.Block => blocks.Contains(elementId)
                                                 && SpeedLimit(elementId).Source == BlockDesignationSource.TrackSpeedUnavailable,
            NativeCivilSpeedElementKind.Edge => EdgeSpeedLimit(elementId).Source == BlockDesignationSource.TrackSpeedUnavailable,
            _ => false,
        };

    /// <summary>
    /// A block id goes through the full speed resolution. Any other node reports its own positive
    /// speed, and zero or less means no limit.
    /// </summary>
    internal decimal? NodeSpeedLimitMph(Guid nodeId)
        => blocks.Contains(nodeId) ? SpeedLimit(nodeId).Mph
           : nodes.TryGetValue(nodeId, out var node) && node.MaxSpeedMph > 0
               ? RuntimeDefinitionJson.ExactDecimal(node.MaxSpeedMph) : null;

    internal BlockSpeedValue EdgeSpeedLimit(Guid edgeId) => edgeSpeeds.GetOrAdd(edgeId, ResolveEdgeTrackSpeed);

    internal BlockSpeedValue AuthoredEdgeSpeedLimit(Guid edgeId)
        => authoredEdgeSpeeds.GetOrAdd(edgeId, ResolveEdgeSpeed);

    /// <summary>Longitudinal grade of one block, measured End1→End2.
    /// Null signed percent means nothing authored.</summary>
    internal BlockGradeValue Grade(Guid blockId) => grades.GetOrAdd(blockId, ResolveGrade);

    /// <summary>Grade from the train's travel direction along one track of the block: the
    /// authored End1→End2 value is negated for travel from End 2. Null when either fact is
    /// unknown.</summary>
    internal decimal? DirectedGrade(Guid blockId, Guid edgeId, Guid neighbourNodeId, bool leaving)
    {
        var grade = Grade(blockId);
        if (!grade.Known || grade.SignedPctEnd1ToEnd2 is null)
            return null;
        // A signed value is present here. A Known grade with a null value returns null above,
        // because both are checked first.
        var signed = grade.SignedPctEnd1ToEnd2!.Value;
        if (signed == 0)
            return 0;
        // The end is looked up from the track and its far neighbour. An edge the block's end order
        // cannot place gives null rather than a guessed sign.
        var end = BlockEndOrders.For(layout, blockId)
            .EndOf(new BlockEndTrack(edgeId, neighbourNodeId));
        if (end is null)
            return null;
        // Travel leaving toward End 2 climbs at +signed; travel entering toward End1.
        return leaving ? end == 2 ? signed : -signed
            : end == 1 ? signed : -signed;
    }

    /// <summary>
    /// The freight block(s) a non-block node serves: the maximal path of <see cref="PassesThrough"/>
    /// nodes reachable from the node, stopping each at the first block encountered or at a
    /// branch. Each distinct block answers once.
    /// </summary>
    internal IReadOnlyList<Guid> BlocksServedBy(Guid nodeId)
    {
        // The sorted set lets a block reached by several legs answer once, in Guid order.
        var found = new SortedSet<Guid>();
        if (!incident.TryGetValue(nodeId, out var firstLeg))
            return Array.Empty<Guid>();
        foreach (var start in firstLeg)
        {
            var previous = nodeId;
            var current = start;
            var travelled = new HashSet<Guid> { start.Id };
            // The step bound caps a walk along a long pass-through chain at MaximumServedWalk
            // edges.
            for (var step = 0; step < MaximumServedWalk; step++)
            {
                // The far end of the current edge is found relative to the node just left, so the
                // walk keeps moving outward.
                var beyond = current.SourceNodeId == previous ? current.TargetNodeId : current.SourceNodeId;
                // A walk that loops back to its start node stops without recording a block.
                if (beyond == nodeId)
                    break;
                if (blocks.Contains(beyond))
                {
                    found.Add(beyond);
                    break;
                }

                // Only pass-through node kinds continue the walk. A junction, an unknown id or any
                // other kind ends that leg with no result.
                if (!nodes.TryGetValue(beyond, out var node) || !PassesThrough(node.Kind))
                    break;
                // Edges already travelled on this leg are excluded. Anything other than exactly
                // one onward edge is a branch or a dead end and stops the leg.
                var onward = incident.GetValueOrDefault(beyond, Array.Empty<RuntimeGraphEdge>())
                    .Where(row => !travelled.Contains(row.Id)).ToArray();
                if (onward.Length != 1)
                    break;
                previous = beyond;
                current = onward[0];
                travelled.Add(current.Id);
            }
        }

        return found.ToArray();
    }

    /// <summary>
    /// The occupant a non-block node resolves through: the unique occupant among the freight
    /// blocks it serves, then its own declared track class when the design declares one.
    /// </summary>
    internal BlockClassValue ResourceClass(Guid nodeId)
    {
        if (blocks.Contains(nodeId))
        {
            var own = Class(nodeId);
            // Answered includes a block whose markers disagree, and that unknown answer is
            // returned as it stands instead of falling back to tracks.
            if (own.Answered)
                return own;
            // An unclassified block falls back to the one class its incident tracks agree on.
            var byTrack = UniqueClass(incident.GetValueOrDefault(nodeId, Array.Empty<RuntimeGraphEdge>())
                .Select(static edge => edge.TrackClass));
            return byTrack is not null ? new BlockClassValue(byTrack, BlockDesignationSource.ConnectorFallback) : own;
        }
        // Of the non-block nodes, only junctions resolve a class. Every other node answers
        // default.
        if (!nodes.TryGetValue(nodeId, out var node) || node.Kind != RuntimeGraphNodeKind.Junction)
            return default;
        var answered = BlocksServedBy(nodeId).Select(Class).Where(static value => value.Answered).ToArray();
        // Served blocks that answered with disagreement carry a null value. Any such null, or
        // served classes that differ, make the junction's answer unknown. In either case the first
        // served block's source is kept.
        if (answered.Length != 0)
            return UniqueClass(answered.Select(static value => value.Value))
                   is { } agreed && answered.All(static value => value.Value is not null)
                ? new BlockClassValue(agreed, answered[0].Source)
                : new BlockClassValue(null, answered[0].Source);
        // A junction's own declared class is used only when no served block answered.
        return node.TrackClassSpecified ? new BlockClassValue(node.TrackClass, BlockDesignationSource.Turnout) : default;
    }

    /// <summary>The class to draw a marker cell with: the designating block's own class once
    /// one exists, the marker's own until then.</summary>
    internal string? MarkerClass(RuntimePanelCell marker)
    {
        ArgumentNullException.ThrowIfNull(marker);
        if (marker.GraphNodeId is { } owner && blocks.Contains(owner))
        {
            var value = Class(owner);
            if (value.Answered)
            {
                return value.Value;
            }
        }
        return marker.TrackClass;
    }

    /// <summary>The rendered class of one painted cell: a marker decorates itself; every
    /// other cell wears the occupant class of its block, whatever was authored beside it.
    /// Rule and exception both live here.</summary>
    internal string? DisplayClass(RuntimePanelCell cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        if (IsMarker(cell))
        {
            return MarkerClass(cell);
        }
        if (cellBlocks.TryGetValue(cell.CellId, out var owner))
        {
            var value = Class(owner);
            if (value.Answered)
            {
                return value.Value;
            }
        }
        return cell.TrackClass;
    }

    internal static bool IsMarker(RuntimePanelCell cell) => DetectionBandRoles.IsBlockOccupancyMarker(
        (SwitchboardBand)cell.Band, cell.ElementTypeCode, cell.IsBlockSegment);

    private BlockClassValue ResolveClass(Guid blockId)
    {
        if (!blocks.Contains(blockId))
            return default;
        // A class set on the block node itself overrides every marker.
        if (nodes.TryGetValue(blockId, out var node) && node.TrackClassSpecified)
            return new BlockClassValue(node.TrackClass, BlockDesignationSource.BlockNode);
        var values = markers.GetValueOrDefault(blockId, Array.Empty<RuntimePanelCell>())
            .Select(static cell => cell.TrackClass).Where(static value => value is not null)
            .Distinct(StringComparer.Ordinal).ToArray();
        // Null marker classes are ignored. Markers that carry no class at all leave the block
        // unclassified, which is not the same as conflicting markers.
        if (values.Length == 0)
            return default;
        if (values.Length > 1)
        {
            Note($"block_class_markers_disagree:{blockId:D}:{string.Join('|', values.Order(StringComparer.Ordinal))}");
            return new BlockClassValue(null, BlockDesignationSource.BlockMarker);
        }
        return new BlockClassValue(values[0], BlockDesignationSource.BlockMarker);
    }

    private BlockSpeedValue ResolveSpeed(Guid blockId)
    {
        if (!nodes.TryGetValue(blockId, out var node))
            return default;
        decimal? fromMarkers = null;
        foreach (var marker in markers.GetValueOrDefault(blockId, Array.Empty<RuntimePanelCell>()))
        {
            if (ConfigSpeed(marker.ConfigJson) is not { } marked)
                continue;
            // Differing marker speeds fold to the lowest. For example, markers of 30 and 25 record
            // a disagreement and resolve to 25. Every new differing value is noted against the
            // running minimum.
            if (fromMarkers is { } earlier && earlier != marked)
                Note($"block_speed_markers_disagree:{blockId:D}:{Format(earlier)}|{Format(marked)}:using={Format(Math.Min(earlier, marked))}");
            fromMarkers = fromMarkers is { } current ? Math.Min(current, marked) : marked;
        }
        // Marker speeds, when any exist, replace the block node's own config speed rather than
        // being compared with it.
        var fromBlock = fromMarkers ?? ConfigSpeed(node.ConfigJson);
        var fromRow = RowSpeed(node);
        if (fromBlock is { } authored)
        {
            // A positive row speed that differs from the authored one is resolved to the lower of
            // the two. For example, block 40 and row 30 give 30 with source MostRestrictive.
            if (fromRow is > 0 && fromRow != authored)
            {
                var applied = Math.Min(authored, fromRow.Value);
                Note($"block_speed_row_disagrees:{blockId:D}:block={Format(authored)}:row={Format(fromRow.Value)}:using={Format(applied)}");
                return new BlockSpeedValue(applied, BlockDesignationSource.MostRestrictive);
            }
            return new BlockSpeedValue(authored, fromMarkers is null ? BlockDesignationSource.BlockNode : BlockDesignationSource.BlockMarker);
        }
        // With nothing authored, the row speed stands alone as the block node's answer.
        return fromRow is { } rowAuthored ? new BlockSpeedValue(rowAuthored, BlockDesignationSource.BlockNode) : default;
    }

    private BlockSpeedValue ResolveTrackSpeed(Guid blockId)
    {
        // The authored value is resolved first even for non-blocks, so an edge-less or unknown id
        // still returns whatever the authored path found.
        var authored = AuthoredSpeedLimit(blockId);
        if (!blocks.Contains(blockId))
        {
            return authored;
        }
        var occupant = Class(blockId);
        // The rule book receives both the occupant class and the authored speed. Its Source
        // decides which of them sets the limit.
        var legal = book.For(occupant.Value, authored.Mph);
        return legal.Source switch
        {
            // The designed class sets the limit from the rule set's table.
            TrackSpeedSource.RuleSet => new BlockSpeedValue(legal.Mph, BlockDesignationSource.TrackClass),
            TrackSpeedSource.Block => authored,
            _ => Unavailable($"track_speed_unavailable:{blockId:D}:class={occupant.Value ?? "unclassified"}"),
        };
    }

    /// <summary>
    /// An edge's limit combines the class limits of its covering blocks with its authored speed.
    /// </summary>
    private BlockSpeedValue ResolveEdgeTrackSpeed(Guid edgeId)
    {
        var authored = AuthoredEdgeSpeedLimit(edgeId);
        if (!edges.TryGetValue(edgeId, out var edge))
        {
            return authored;
        }
        var covering = BlocksCovering(edgeId);
        decimal? derived = null;
        foreach (var blockId in covering)
        {
            var resolved = SpeedLimit(blockId);
            if (resolved.Source.Equals(BlockDesignationSource.TrackSpeedUnavailable))
            {
                // A single covering block without a usable limit makes the whole edge unavailable.
                // It is never skipped in favour of the other covering blocks.
                return new BlockSpeedValue(null, BlockDesignationSource.TrackSpeedUnavailable);
            }

            // Each covering block contributes its class-table limit, with no authored speed passed
            // in. The tightest class limit across the blocks is kept.
            var byClass = book.For(Class(blockId).Value, null).Mph;
            if (byClass is { } legal) derived = derived is { } current ? Math.Min(current, legal) : legal;
        }
        if (covering.Count == 0)
        {
            // No block covers the edge: its own track class sets the limit; with neither a
            // class limit nor an authored speed the limit is unavailable.
            derived = book.For(edge.TrackClass, null).Mph;
            // An edge that no block covers is unavailable only when it has neither a class limit
            // nor a positive authored speed.
            if (derived is null && authored.Mph is not (> 0))
            {
                return Unavailable($"track_speed_unavailable:edge={edgeId:D}:class={edge.TrackClass ?? "unclassified"}");
            }
        }

        // The authored speed wins only when it is positive and no higher than the derived class
        // limit. For example, authored 40 with derived 25 gives 25 from TrackClass, while authored
        // 20 with derived 25 keeps 20.
        return authored.Mph is > 0 && (derived is null || authored.Mph <= derived) ? authored
            : derived is { } limit ? new BlockSpeedValue(limit, BlockDesignationSource.TrackClass) : authored;
    }

    private BlockSpeedValue Unavailable(string line)
    {
        Note(line);
        return new BlockSpeedValue(null, BlockDesignationSource.TrackSpeedUnavailable);
    }

    private BlockSpeedValue ResolveEdgeSpeed(Guid edgeId)
    {
        if (!edges.TryGetValue(edgeId, out var edge))
            return default;
        decimal? coveringBlock = null;
        // Authored speeds from covering blocks fold to the lowest positive value. Zero or missing
        // values are ignored.
        foreach (var blockId in BlocksCovering(edgeId))
        {
            var value = AuthoredSpeedLimit(blockId).Mph;
            if (value is > 0)
                coveringBlock = coveringBlock is { } earlier ? Math.Min(earlier, value.Value) : value;
        }
        var own = edge.MaxSpeedMph > 0 ? RuntimeDefinitionJson.ExactDecimal(edge.MaxSpeedMph) : (decimal?)null;
        if (coveringBlock is { } fromBlocks)
        {
            // When the edge's own speed differs from its covering blocks, the lower one applies
            // and the difference is logged. For example, block 30 and edge 45 give 30 with source
            // MostRestrictive.
            if (own is { } authored && authored != fromBlocks)
            {
                var applied = Math.Min(fromBlocks, authored);
                Note($"block_edge_speed_disagree:{edgeId:D}:block={Format(fromBlocks)}:edge={Format(authored)}:using={Format(applied)}");
                return new BlockSpeedValue(applied, BlockDesignationSource.MostRestrictive);
            }
            return new BlockSpeedValue(fromBlocks, BlockDesignationSource.BlockMarker);
        }
        // With no covering block speed, the edge's own positive speed is the answer, attributed to
        // ConnectorFallback.
        return own is { } ownSpeed ? new BlockSpeedValue(ownSpeed, BlockDesignationSource.ConnectorFallback) : default;
    }

    private BlockGradeValue ResolveGrade(Guid blockId)
    {
        if (!nodes.TryGetValue(blockId, out var node) || !blocks.Contains(blockId))
            return default;
        BlockGradeValue? fromMarkers = null;
        foreach (var marker in markers.GetValueOrDefault(blockId, Array.Empty<RuntimePanelCell>()))
        {
            if (ConfigGrade(marker.ConfigJson) is not { } marked)
                continue;
            // Two markers with different signed grades make the grade Known but valueless. A grade
            // is never averaged or chosen between.
            if (fromMarkers is { } earlier
                && earlier.SignedPctEnd1ToEnd2 != marked.SignedPctEnd1ToEnd2)
            {
                Note($"block_grade_markers_disagree:{blockId:D}");
                return new BlockGradeValue(true, null, BlockDesignationSource.BlockMarker);
            }
            // Markers that agree collapse to one value, and the marker source replaces the None
            // that ConfigGrade returns.
            fromMarkers = marked with { Source = BlockDesignationSource.BlockMarker };
        }
        if (fromMarkers.HasValue)
            return fromMarkers.Value;
        // The block node's config is consulted only when no marker authors a grade.
        return ConfigGrade(node.ConfigJson) is { } authored
            ? authored with { Source = BlockDesignationSource.BlockNode } : default;
    }

    private void Note(string line)
    {
        // Diagnostics are deduplicated by exact text and capped at 1024 distinct lines per
        // projection. Lines past the cap are neither kept nor traced.
        if (diagnostics.Count < 1024 && diagnostics.TryAdd(line, 0))
        {
            RuntimeTrace.Write($"block-designation layout={layout.LayoutId:D} {line}");
        }
    }

    private static bool IsBlockGovernedBand(int band) => BlockGovernedBands.Contains((SwitchboardBand)band);

    /// <summary>
    /// Materials separate tracks and establish junctions and endpoints, but do not claim a
    /// guideway by themselves.
    /// </summary>
    private static bool PassesThrough(RuntimeGraphNodeKind kind) => kind switch
    {
        RuntimeGraphNodeKind.ModuleBoundary or RuntimeGraphNodeKind.Display or RuntimeGraphNodeKind.Street
            or RuntimeGraphNodeKind.Control or RuntimeGraphNodeKind.Anchor
            or RuntimeGraphNodeKind.EdgeConnector or RuntimeGraphNodeKind.Signal or RuntimeGraphNodeKind.Sensor
            or RuntimeGraphNodeKind.GradeCrossing or RuntimeGraphNodeKind.Bridge or RuntimeGraphNodeKind.Tunnel => true,
        _ => false,
    };

    private static string? UniqueClass(IEnumerable<string?> values)
    {
        string? only = null;
        foreach (var value in values)
        {
            if (value is null)
            {
                continue;
            }
            if (only is null)
            {
                only = value;
            }
            else if (!string.Equals(only, value, StringComparison.Ordinal))
            {
                return null;
            }
        }
        return only;
    }

    private static decimal? RowSpeed(RuntimeGraphNode node)
    {
        // The node's own speed column wins over the speed member of its data.
        if (node.MaxSpeedMph > 0)
        {
            return RuntimeDefinitionJson.ExactDecimal(node.MaxSpeedMph);
        }
        if (node.Data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var member = RuntimeDefinitionJson.Field(node.Data, "maxSpeedMph");
        if (member.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        // A non-numeric or negative data member yields no row speed. The speed column is consulted
        // only when it is above zero.
        return member.ValueKind == JsonValueKind.Number && member.TryGetDecimal(out var value) && value >= 0
            ? value : null;
    }

    private static decimal? ConfigSpeed(string? configJson) => WithConfig<decimal?>(configJson, root =>
    {
        // The designation record under "speedLimits" is read first; a bare "maxSpeedMph"
        // member on the block config is the legacy fallback.
        foreach (var scope in Scopes(root))
            if (Member(scope, "speedLimits") is { ValueKind: JsonValueKind.Object } record
                && Positive(Member(record, "maxSpeedMph")) is { } fromRecord)
                return fromRecord;
        foreach (var scope in Scopes(root))
            if (Positive(Member(scope, "maxSpeedMph")) is { } fromMember)
                return fromMember;
        return null;
    });

    private static BlockGradeValue? ConfigGrade(string? configJson) => WithConfig<BlockGradeValue?>(configJson, root =>
    {
        foreach (var scope in Scopes(root))
            if (Member(scope, "gradePercent") is { ValueKind: JsonValueKind.Number } magnitude
                && magnitude.TryGetDecimal(out var authored))
            {
                var direction = Member(scope, "gradeDirection")?.ValueKind == JsonValueKind.String
                    ? Member(scope, "gradeDirection")!.Value.GetString() : null;
                var magnitudePct = Math.Abs(authored);
                // A zero magnitude or an explicit Level direction both mean flat. The authored
                // sign of gradePercent is discarded, and only the direction sets the sign. For
                // example, a gradePercent of -1.5 with AscendingAtoB gives +1.5.
                if (magnitudePct == 0 || string.Equals(direction,
                        LevelDirection, StringComparison.OrdinalIgnoreCase))
                {
                    return new BlockGradeValue(true, 0, BlockDesignationSource.None);
                }
                if (string.Equals(direction, AscendingTowardEnd2,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new BlockGradeValue(true, magnitudePct, BlockDesignationSource.None);
                }
                return string.Equals(direction, DescendingTowardEnd2,
                        StringComparison.OrdinalIgnoreCase)
                    ? new BlockGradeValue(true, -magnitudePct, BlockDesignationSource.None)
                    // Magnitude without a defensible direction is not a grade.
                    : new BlockGradeValue(true, null, BlockDesignationSource.None);
            }
        return null;
    });

    private static IEnumerable<JsonElement> Scopes(JsonElement root)
    {
        if (BlockGovernedConfiguration.Root(root) is { } it)
        {
            yield return it;
        }
    }

    private static T? WithConfig<T>(string? configJson, Func<JsonElement, T?> read)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return default;
        try
        {
            // Config text is parsed with a depth limit of 64. Malformed JSON, blank text or a
            // non-object root all read as nothing authored.
            using var document = JsonDocument.Parse(configJson, new JsonDocumentOptions { MaxDepth = 64 });
            return document.RootElement.ValueKind == JsonValueKind.Object ? read(document.RootElement) : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Zero, negative or non-decimal numbers count as not authored.
    /// </summary>
    private static decimal? Positive(JsonElement? value)
        => value is { ValueKind: JsonValueKind.Number } member && member.TryGetDecimal(out var number) && number > 0
            ? number : null;

    private static JsonElement? Member(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        JsonElement? folded = null;
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.Ordinal))
                return property.Value;
            // An exact-case name match returns at once. Otherwise the first case-insensitive match
            // is used, so exact spelling wins wherever the keys sit in the object.
            folded ??= string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                ? property.Value : null;
        }
        return folded;
    }

    /// <summary>
    /// Values are formatted invariantly with trailing zeros trimmed, so diagnostic text stays
    /// identical across cultures and scale differences. For example, 25.50 is written as 25.5.
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.############", CultureInfo.InvariantCulture);

    private Guid[] CoveringOf(RuntimeGraphEdge edge)
        => coveringBlocks.GetValueOrDefault(edge.Id, Array.Empty<Guid>());

    internal static void AddCovering(Dictionary<Guid, SortedSet<Guid>> into, Guid key, Guid block)
    {
        if (!into.TryGetValue(key, out var set))
        {
            into[key] = set = new SortedSet<Guid>();
        }
        set.Add(block);
    }

    // ----- the network's own answers: junctions, their identity, and their restrictions -----

    /// <summary>Everything the layout's own turnouts are declared to be, resolved once: the
    /// control catalog's restrictions and three-way flags per node, and the cell→node
    /// projection of the panels' turnout cells.</summary>
    private sealed record SwitchTable(FrozenDictionary<Guid, SwitchFacts> Switches,
        FrozenDictionary<Guid, Guid> CellNodes);

    private sealed record SwitchFacts(TurnoutRestrictions.Values Restrictions, bool ThreeWay);

    private SwitchTable? switchTable;

    private SwitchTable Switches =>
        LazyInitializer.EnsureInitialized(ref switchTable, BuildSwitches);

    /// <summary>True when the node is a junction of the network — the only kind a turnout
    /// answer can concern.</summary>
    internal bool IsSwitch(Guid nodeId)
        => nodes.TryGetValue(nodeId, out var node) && node.Kind == RuntimeGraphNodeKind.Junction;

    /// <summary>The junction joining two network tracks end to end: the network's shared
    /// endpoint when there is exactly one; otherwise where geometric travel along the first
    /// track reaches.</summary>
    internal Guid? Junction(Guid beforeEdgeId, double beforeFromMm, double beforeToMm, Guid afterEdgeId)
    {
        if (!edges.TryGetValue(beforeEdgeId, out var before) || !edges.TryGetValue(afterEdgeId, out var after))
            return null;
        // Distinct keeps a self-loop from counting its node twice.
        var shared = new[] { before.SourceNodeId, before.TargetNodeId }.Distinct()
            .Where(node => node == after.SourceNodeId || node == after.TargetNodeId).ToArray();
        return shared.Length switch
        {
            0 => (Guid?)null,
            1 => shared[0],
            _ => beforeToMm > beforeFromMm ? before.TargetNodeId : before.SourceNodeId,
        };
    }

    /// <summary>The authored guideway leaves a junction through one leg only: taking it
    /// safely needs the operator's conscious act of pointing the turnout.</summary>
    internal bool TrailingPointOnly(Guid nodeId)
        => Switches.Switches.TryGetValue(nodeId, out var facts) && facts.Restrictions.TrailingPointOnly;

    /// <summary>The route a train takes THROUGH the junction: the point states each
    /// neighbouring track casts on the junction, composed through the authored bindings. One
    /// side alone proves its states; two sides must agree, and contradicting sides, or none,
    /// leave the route unknown. A second point, or a turnout declared three-way, composes both
    /// points into one three-way position.</summary>
    internal SwitchRoute RouteThrough(Guid nodeId, Guid? enteringEdgeId, Guid? leavingEdgeId)
    {
        var entering = enteringEdgeId is { } inbound ? edges.GetValueOrDefault(inbound) : null;
        var leaving = leavingEdgeId is { } outbound ? edges.GetValueOrDefault(outbound) : null;
        var fromEntering = entering is null ? new Dictionary<int, TurnoutPosition>()
            : JunctionTraversal.StatesAt(entering, nodeId, ResolvePoint);
        var fromLeaving = leaving is null ? new Dictionary<int, TurnoutPosition>()
            : JunctionTraversal.StatesAt(leaving, nodeId, ResolvePoint);
        // Both sides must name the same points with the same positions. A one-sided answer is
        // accepted alone, and any mismatch in keys or values leaves states null.
        Dictionary<int, TurnoutPosition>? states = fromEntering.Count == 0 && fromLeaving.Count == 0 ? null
            : fromEntering.Count == 0 ? fromLeaving
            : fromLeaving.Count == 0 ? fromEntering
            : fromEntering.Count == fromLeaving.Count
              && fromEntering.All(row => fromLeaving.TryGetValue(row.Key, out var other) && other == row.Value)
                ? fromEntering : null;
        if (states is null)
        {
            return SwitchRoute.Unknown;
        }
        // The && binds tighter than ||, so the turnout is three-way when point 2 has a state, or
        // when the turnout is declared three-way.
        var pointThree = states.ContainsKey(2)
            || Switches.Switches.TryGetValue(nodeId, out var three) && three.ThreeWay;
        // A missing point 1 state becomes Unknown, and the switches below map it to an unknown
        // route.
        var point1 = states.GetValueOrDefault(1, TurnoutPosition.Unknown);
        return pointThree
            ? ThreeWayTurnout.Compose(point1, states.GetValueOrDefault(2, TurnoutPosition.Unknown)) switch
            {
                TurnoutPosition.Normal => SwitchRoute.Normal,
                TurnoutPosition.Left => SwitchRoute.Left,
                TurnoutPosition.Right => SwitchRoute.Right,
                _ => SwitchRoute.Unknown,
            }
            : point1 switch
            {
                TurnoutPosition.Normal => SwitchRoute.Normal,
                TurnoutPosition.Reverse => SwitchRoute.Diverging,
                _ => SwitchRoute.Unknown,
            };
    }

    /// <summary>
    /// The speed restriction the junction's turnout declares for one route; an unknown route
    /// takes the most restrictive declared value.
    /// </summary>
    internal decimal? SwitchRouteLimitMph(Guid nodeId, SwitchRoute route)
    {
        if (!Switches.Switches.TryGetValue(nodeId, out var facts))
        {
            return null;
        }
        var restrictions = facts.Restrictions;
        int? mph = route switch
        {
            SwitchRoute.Normal => restrictions.NormalMph,
            SwitchRoute.Diverging => restrictions.DivergingMph,
            SwitchRoute.Left => restrictions.LeftMph,
            SwitchRoute.Right => restrictions.RightMph,
            _ => new[] { restrictions.NormalMph, restrictions.DivergingMph, restrictions.LeftMph, restrictions.RightMph }.Min(),
        };
        return mph is { } value ? value : null;
    }

    /// <summary>The speed limit of one specific move through a node: the node's own limit,
    /// and for a declared turnout the most restrictive of that and the limit of the route
    /// the move takes through it (<see cref="RouteThrough"/>).</summary>
    internal decimal? TraversalSpeedLimitMph(Guid nodeId, Guid? enteringEdgeId, Guid? leavingEdgeId)
    {
        var trackSpeed = NodeSpeedLimitMph(nodeId);
        // Only a declared turnout carries route-specific facts; any other node keeps its
        // single-value answer.
        if (!Switches.Switches.ContainsKey(nodeId))
        {
            return trackSpeed;
        }
        // The turnout limit can only tighten the node's own limit, never relax it.
        return NativeCivilSpeedDecision.Minimum(trackSpeed, SwitchRouteLimitMph(
            nodeId, RouteThrough(nodeId, enteringEdgeId, leavingEdgeId)));
    }

    /// <summary>
    /// The FRA track class a block, junction or crossing declares.
    /// </summary>
    internal int? FraClass(Guid nodeId)
        => nodes.TryGetValue(nodeId, out var node) && (blocks.Contains(nodeId)
                                                       || node.Kind is RuntimeGraphNodeKind.Junction or RuntimeGraphNodeKind.Crossing)
            ? node.FraTrackClass : null;

    /// <summary>The FRA track class of the guideway along one edge: the lowest class among
    /// the blocks covering it.</summary>
    internal int? EdgeFraClass(Guid edgeId)
        => BlocksCovering(edgeId).Select(FraClass).Where(value => value.HasValue).Min();

    /// <summary>
    /// Resolves a panel's turnout cell id onto the network node it was authored against,
    /// through the panels' turnout cells: the painted strip itself carries no column, so the
    /// placed cell is the only fact naming which point it concerns.
    /// </summary>
    internal bool ResolvePoint(string turnoutCellId, out TurnoutIdentity point)
    {
        if (!TurnoutIdentity.TryParse(turnoutCellId, out point))
        {
            return false;
        }
        // A cell id that names a turnout panel cell is rewritten to its node. An unmapped id is
        // kept as parsed and is accepted only when that id is itself a node.
        if (Switches.CellNodes.TryGetValue(point.NodeId, out var resolvedNode))
        {
            point = new TurnoutIdentity(resolvedNode, point.Points);
        }
        return nodes.ContainsKey(point.NodeId);
    }

    private SwitchTable BuildSwitches()
    {
        // The layout's turnout controls, keyed by node from their first point; a turnout is
        // three-way when its element type says so or when it also declares a second point.
        // The panels' turnout cells map their cell ids onto the nodes they were authored
        // against. A network with no wiring resolves to empty maps and every turnout question
        // degrades to unknown.
        var cells = TurnoutControlProjection.Resolve(layout);
        var cellNodes = TurnoutControlProjection.SelectTurnoutPanels(layout).Panels
            .SelectMany(static panel => panel.Cells)
            .Where(static cell => cell.Band == 1 && cell.GraphNodeId is not null)
            .GroupBy(static cell => cell.CellId)
            .ToFrozenDictionary(static group => group.Key, static group => group.First().GraphNodeId!.Value);
        var switches = cells.Controls.Values
            .Where(static control => control.Id.Points == 1)
            .ToFrozenDictionary(static control => control.Id.NodeId,
                control => new SwitchFacts(control.Restrictions,
                    control.ElementType.Equals(ThreeWayCode, StringComparison.OrdinalIgnoreCase)
                    || cells.Controls.ContainsKey(new TurnoutIdentity(control.Id.NodeId, 2))));
        return new SwitchTable(switches, cellNodes);
    }

}
