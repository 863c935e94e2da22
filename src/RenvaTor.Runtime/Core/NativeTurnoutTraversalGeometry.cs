/*
 * Works out the turnout facts a speed rule needs: the frog number, the operating class, and, for a
 * traversal through a single-point turnout, whether it takes the diverging route and whether it
 * enters at the facing point. The constructor indexes the layout once: nodes, edges, which edges
 * touch each node, turnout definitions, and turnout-band panel cells. Capture clears the derived
 * fields, fills the frog and the class separately, and then checks the traversal against port
 * names, the continuing route and each edge's turnout constraints. It reads current turnout
 * positions through the caller's callback. Errors raised inside become reason fields rather than
 * escaping, and PointDependencies lists the turnouts a successful capture consulted.
 */
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeTurnoutTraversalGeometry
{
    private readonly IReadOnlyDictionary<Guid, RuntimeGraphNode> nodes;
    private readonly IReadOnlyDictionary<Guid, RuntimeGraphEdge> edges;
    private readonly IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> definitions;
    /// <summary>
    /// Panel cells grouped by graph node; Capture rejects a node that has more than one cell.
    /// </summary>
    private readonly ILookup<Guid, RuntimePanelCell> cells;
    /// <summary>
    /// Maps a cell id to its graph node, so constraints that name a cell can be compared with
    /// node-keyed identities.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, Guid> cellNodes;
    /// <summary>
    /// Each edge is listed under both of its endpoints, so a node's entry holds every edge touching
    /// it.
    /// </summary>
    private readonly ILookup<Guid, RuntimeGraphEdge> incidentEdges;

    internal NativeTurnoutTraversalGeometry(LayoutRuntimeDefinition layout)
    {
        // ToDictionary throws on repeated ids, so a layout with duplicate node or edge ids fails
        // here.
        nodes = layout.Nodes.ToDictionary(row => row.Id);
        edges = layout.Edges.ToDictionary(row => row.Id);
        incidentEdges = layout.Edges.SelectMany(edge =>
            new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) })
                .ToLookup(row => row.Item1, row => row.Item2);
        definitions = RuntimeTurnoutDefinitions.Build(layout);
        // Only turnout-band cells bound to a graph node are kept, which is what makes the
        // null-forgiving reads of GraphNodeId below hold.
        RuntimePanelCell[] turnoutCells = TurnoutControlProjection.SelectTurnoutPanels(layout).Panels
            .SelectMany(row => row.Cells)
            .Where(row => row.Band == (int)NorraTia.Domain.Enums.RenvaTor.SwitchboardBand.Turnout && row.GraphNodeId is not null)
            .ToArray();
        cells = turnoutCells.ToLookup(row => row.GraphNodeId!.Value);
        cellNodes = turnoutCells.ToDictionary(row => row.CellId, row => row.GraphNodeId!.Value);
    }

    internal NativeTurnoutSpeedFacts Capture(NativeTurnoutSpeedFacts facts,
        Func<TurnoutIdentity, TurnoutPosition?> actualPosition)
    {
        // Clearing every derived field first means no value from an earlier capture survives if a
        // later step fails.
        facts = facts with
        {
            FrogNumber = null,
            FrogNumberKnown = false,
            FrogNumberReason = null,
            OperatingClass = null,
            OperatingClassKnown = false,
            OperatingClassReason = null,
            DivergingRoute = null,
            FacingPoint = null,
            GeometryReason = null
        };
        try
        {
            if (!nodes.TryGetValue(facts.Point.NodeId, out RuntimeGraphNode? node))
            {
                throw Invalid("point_required");
            }
            // A lookup returns an empty sequence for a node without cells, so cell becomes null
            // rather than throwing.
            RuntimePanelCell[] panelCells = cells[node.Id].ToArray();
            if (panelCells.Length > 1)
            {
                throw Invalid("geometry_ambiguous");
            }
            RuntimePanelCell? cell = panelCells.SingleOrDefault();
            // Frog and class are captured before the geometry checks and catch their own errors,
            // so they are still reported when the geometry is unsupported or invalid.
            facts = CaptureFrog(facts, node, cell);
            facts = CaptureOperatingClass(facts, node, cell);
            // Only a turnout with exactly one set of points, and a single definition on its node,
            // is handled.
            if (facts.Point.Points != 1
                || definitions.Keys.Count(point => point.NodeId == node.Id) > 1)
            {
                throw Invalid("geometry_unsupported");
            }
            if (!edges.TryGetValue(facts.IncomingEdgeId, out RuntimeGraphEdge? incoming)
                || !edges.TryGetValue(facts.OutgoingEdgeId, out RuntimeGraphEdge? outgoing)
                || incoming.Id == outgoing.Id)
            {
                throw Invalid("traversal_required");
            }
            // A plain turnout has exactly three edges, for example on ports Trunk, Normal and
            // Reverse. The check requires three distinct non-blank names, compared
            // case-insensitively, with exactly one Trunk.
            string[] ports = incidentEdges[node.Id].ToArray().Select(edge => Port(edge, node.Id)).ToArray();
            if (ports.Length != 3 || ports.Any(string.IsNullOrWhiteSpace)
                || ports.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3
                || ports.Count(IsTrunk) != 1)
            {
                throw Invalid("geometry_unsupported");
            }
            string incomingPort = Port(incoming, node.Id);
            string outgoingPort = Port(outgoing, node.Id);
            // The traversal must pass between the trunk and a branch; branch-to-branch or
            // trunk-to-trunk is rejected.
            if (IsTrunk(incomingPort) == IsTrunk(outgoingPort))
            {
                throw Invalid("traversal_required");
            }
            // The cell's config is used when a cell exists; Continuing falls back to "Normal" when
            // the config is blank or lacks the property.
            string continuing = Continuing(cell?.ConfigJson ?? node.ConfigJson);
            // The continuing route must be one of this node's branch ports, never the trunk.
            if (IsTrunk(continuing) || !ports.Contains(continuing, StringComparer.OrdinalIgnoreCase))
            {
                throw Invalid("continuing_route_required");
            }
            // Both edges' constraints must match the positions reported right now; any mismatch or
            // unreadable state gives alignment_required.
            foreach (RuntimeGraphEdge edge in new[] { incoming, outgoing })
            {
                bool localPoint = false;
                foreach (RuntimeTurnoutConstraint constraint in edge.RequiredTurnoutStates)
                {
                    if (!TurnoutIdentity.TryParse(constraint.TurnoutCellId, out TurnoutIdentity required))
                    {
                        throw Invalid("alignment_required");
                    }
                    if (cellNodes.TryGetValue(required.NodeId, out Guid requiredNode))
                    {
                        // Constraint ids naming a panel cell are rewritten to that cell's node, so
                        // they match facts.Point and the node-keyed callback.
                        required = new TurnoutIdentity(requiredNode, required.Points);
                    }
                    TurnoutPosition? requiredPosition = Position(constraint.RequiredState);
                    if (requiredPosition is null
                        || actualPosition(required) != requiredPosition)
                    {
                        throw Invalid("alignment_required");
                    }
                    // A constraint on this same turnout must name the edge's own branch port and
                    // demand Normal exactly when that port is the continuing route. For example,
                    // with continuing "Normal", an edge on port "Reverse" must require reverse,
                    // thrown or diverging.
                    if (required == facts.Point)
                    {
                        localPoint = true;
                        string edgePort = Port(edge, node.Id);
                        if (!edgePort.Equals(constraint.Port, StringComparison.OrdinalIgnoreCase)
                            || IsTrunk(edgePort)
                            || requiredPosition != (edgePort.Equals(continuing,
                                StringComparison.OrdinalIgnoreCase)
                                    ? TurnoutPosition.Normal
                                    : TurnoutPosition.Reverse))
                        {
                            throw Invalid("geometry_conflict");
                        }
                    }
                }
                // The branch-side edge has to carry a constraint on this turnout; the trunk-side
                // edge needs none.
                if (!IsTrunk(Port(edge, node.Id)) && !localPoint)
                {
                    throw Invalid("alignment_required");
                }
            }
            // Example: incoming on Trunk and outgoing on Reverse, with continuing Normal, gives
            // DivergingRoute true and FacingPoint true. Incoming on Normal and outgoing on Trunk
            // gives false and false.
            string divergent = IsTrunk(incomingPort) ? outgoingPort : incomingPort;
            return facts with
            {
                DivergingRoute = !divergent.Equals(continuing, StringComparison.OrdinalIgnoreCase),
                FacingPoint = IsTrunk(incomingPort),
                GeometryReason = null
            };
        }
        catch (Exception exception) when (exception is
            InvalidDataException or JsonException or ArgumentException)
        {
            // Messages that already carry the prefix are kept; JSON and argument errors collapse
            // to the generic geometry reason. The frog and class fields keep whatever their own
            // captures set.
            string reason = exception.Message.StartsWith("turnout_speed_", StringComparison.Ordinal)
                ? exception.Message
                : "turnout_speed_rule_geometry_invalid";
            return facts with
            {
                DivergingRoute = null,
                FacingPoint = null,
                GeometryReason = reason
            };
        }
    }

    /// <summary>
    /// Lazily yields the point itself first, even when the geometry failed, and only that point in
    /// that case. Otherwise it adds every constraint turnout on both edges, remapped from cell to
    /// node. Unknown edges and unparseable ids are skipped here instead of throwing, and repeats
    /// are not removed.
    /// </summary>
    internal IEnumerable<TurnoutIdentity> PointDependencies(NativeTurnoutSpeedFacts facts)
    {
        yield return facts.Point;
        if (facts.GeometryReason is not null)
        {
            yield break;
        }
        foreach (Guid edgeId in new[] { facts.IncomingEdgeId, facts.OutgoingEdgeId })
        {
            if (!edges.TryGetValue(edgeId, out RuntimeGraphEdge? edge))
            {
                continue;
            }
            foreach (RuntimeTurnoutConstraint constraint in edge.RequiredTurnoutStates)
            {
                if (!TurnoutIdentity.TryParse(constraint.TurnoutCellId, out TurnoutIdentity point))
                {
                    continue;
                }
                if (cellNodes.TryGetValue(point.NodeId, out Guid requiredNode))
                {
                    point = new TurnoutIdentity(requiredNode, point.Points);
                }
                yield return point;
            }
        }
    }

    /// <summary>
    /// Reads the frog from up to three sources: the cell config, the node's Data and the node
    /// config. Any two present values that differ are a conflict. The value is taken from the cell
    /// first, then Data, then config. For example, with no cell, Data {"frogNumber": 8} and no
    /// config value, the result is 8, known true.
    /// </summary>
    private static NativeTurnoutSpeedFacts CaptureFrog(NativeTurnoutSpeedFacts facts,
        RuntimeGraphNode node, RuntimePanelCell? cell)
    {
        try
        {
            NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogValue cellFrog = cell is null
                ? default
                : NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogNumber.Read(cell.ConfigJson);
            NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogValue graphFrog =
                GraphFrog(node.Data);
            NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogValue configFrog =
                NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogNumber.Read(node.ConfigJson);
            if ((cellFrog.IsPresent && graphFrog.IsPresent
                    && cellFrog.Number != graphFrog.Number)
                || (cellFrog.IsPresent && configFrog.IsPresent
                    && cellFrog.Number != configFrog.Number)
                || (graphFrog.IsPresent && configFrog.IsPresent
                    && graphFrog.Number != configFrog.Number))
            {
                throw Invalid("frog_conflict");
            }
            return facts with
            {
                FrogNumber = cellFrog.IsPresent ? cellFrog.Number
                    : graphFrog.IsPresent ? graphFrog.Number : configFrog.Number,
                FrogNumberKnown = cell is not null || node.Data.ValueKind == JsonValueKind.Object,
                FrogNumberReason = null
            };
        }
        catch (Exception exception) when (exception is
            InvalidDataException or JsonException or ArgumentException)
        {
            return facts with
            {
                FrogNumber = null,
                FrogNumberKnown = false,
                FrogNumberReason = exception.Message.StartsWith("turnout_speed_", StringComparison.Ordinal)
                    ? exception.Message
                    : "turnout_speed_rule_frog_invalid"
            };
        }
    }

    /// <summary>
    /// Same pattern as the frog with two sources; the keys are compared ordinally, so a difference
    /// in case is a conflict.
    /// </summary>
    private static NativeTurnoutSpeedFacts CaptureOperatingClass(NativeTurnoutSpeedFacts facts,
        RuntimeGraphNode node, RuntimePanelCell? cell)
    {
        try
        {
            NorraTia.Domain.RenvaTor.ConfigJson.TurnoutOperatingClassValue cellClass = cell is null
                ? default
                : NorraTia.Domain.RenvaTor.ConfigJson.TurnoutOperatingClass
                    .Read(cell.ConfigJson);
            NorraTia.Domain.RenvaTor.ConfigJson.TurnoutOperatingClassValue configClass =
                NorraTia.Domain.RenvaTor.ConfigJson.TurnoutOperatingClass
                    .Read(node.ConfigJson);
            if (cellClass.IsPresent && configClass.IsPresent
                && !string.Equals(cellClass.Key, configClass.Key, StringComparison.Ordinal))
            {
                throw Invalid("operating_class_conflict");
            }
            return facts with
            {
                OperatingClass = cellClass.IsPresent ? cellClass.Key : configClass.Key,
                OperatingClassKnown = cell is not null || node.Data.ValueKind == JsonValueKind.Object,
                OperatingClassReason = null
            };
        }
        catch (Exception exception) when (exception is
            InvalidDataException or JsonException or ArgumentException)
        {
            return facts with
            {
                OperatingClass = null,
                OperatingClassKnown = false,
                OperatingClassReason = exception.Message.StartsWith(
                    "turnout_speed_", StringComparison.Ordinal)
                    ? exception.Message : "turnout_speed_rule_operating_class_invalid"
            };
        }
    }

    private static NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogValue GraphFrog(
        JsonElement data)
    {
        // Undefined means the node has no data at all; any other non-object kind, JSON null
        // included, is invalid.
        if (data.ValueKind == JsonValueKind.Undefined)
        {
            return default;
        }
        if (data.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("frog_invalid");
        }
        JsonProperty[] matches = data.EnumerateObject()
            .Where(row => row.Name.Equals("frogNumber", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            return default;
        }
        // The name match ignores case, so two properties differing only in case are rejected
        // rather than one being picked.
        if (matches.Length != 1)
        {
            throw Invalid("frog_invalid");
        }
        // An explicit JSON null counts as present with no number.
        if (matches[0].Value.ValueKind == JsonValueKind.Null)
        {
            return new NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogValue(true, null);
        }
        if (matches[0].Value.ValueKind != JsonValueKind.Number
            || !matches[0].Value.TryGetDecimal(out decimal value))
        {
            throw Invalid("frog_invalid");
        }
        NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogNumber.Validate(value);
        return new NorraTia.Domain.RenvaTor.ConfigJson.TurnoutFrogValue(true, value);
    }

    private static string Continuing(string config)
    {
        if (string.IsNullOrWhiteSpace(config))
        {
            return "Normal";
        }
        using JsonDocument document = JsonDocument.Parse(config);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("geometry_invalid");
        }
        JsonProperty[] matches = document.RootElement.EnumerateObject()
            .Where(row => row.Name.Equals("continuingRoute", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            return "Normal";
        }
        // The property must appear once as a non-blank string; a duplicate, a non-string or a
        // blank value is an error rather than a fall back to "Normal".
        if (matches.Length != 1 || matches[0].Value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(matches[0].Value.GetString()))
        {
            throw Invalid("continuing_route_required");
        }
        return matches[0].Value.GetString()!;
    }

    private static string Port(RuntimeGraphEdge edge, Guid node)
    {
        if (edge.SourceNodeId == node)
        {
            return edge.SourcePortName;
        }
        if (edge.TargetNodeId == node)
        {
            return edge.TargetPortName;
        }
        // An edge that does not touch the node cannot belong to this traversal.
        throw Invalid("traversal_required");
    }

    private static bool IsTrunk(string port)
    { return port.Equals("Trunk", StringComparison.OrdinalIgnoreCase); }

    private static TurnoutPosition? Position(string value)
    {
        // Lowering the value makes the match case-insensitive; an unrecognised word yields null,
        // which Capture reports as alignment_required.
        return value.ToLowerInvariant() switch
        {
            "normal" or "closed" or "straight" => TurnoutPosition.Normal,
            "reverse" or "thrown" or "diverging" => TurnoutPosition.Reverse,
            _ => null
        };
    }

    private static InvalidDataException Invalid(string detail)
    {
        // The shared prefix lets every catch block pass these messages through unchanged as
        // reasons.
        return new InvalidDataException("turnout_speed_rule_" + detail);
    }
}
