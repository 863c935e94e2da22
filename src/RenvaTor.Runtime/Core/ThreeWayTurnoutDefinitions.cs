/*
 * Rewrites a layout definition so that a three-way turnout set through one reference becomes two
 * settings, one per physical leg. It does this in graph edge constraints and in the JSON turnout
 * settings of interlocking routes. Normalize finds the three-way nodes from the built turnout map
 * and passes each edge and route through Edge or Route. Those leave an item as it is unless it
 * holds an implicit row: a leg-one reference with a known state and no leg-two row for the same
 * node. Items without such a row keep their instances, and the definition itself is returned as it
 * was when nothing is rewritten.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Turns persisted three-way turnout references into the runtime's two physical
/// two-way legs. Rows of a turnout whose second leg is already named explicitly stay as they are.
/// </summary>
internal static class ThreeWayTurnoutDefinitions
{
    /// <summary>
    /// Marks a row whose position could not be mapped to two legs; rows already holding this state,
    /// compared case-insensitively, are never split.
    /// </summary>
    internal const string UnknownState = "Unknown";

    internal static LayoutRuntimeDefinition Normalize(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var turnouts = RuntimeTurnoutDefinitions.Build(definition);
        // A node counts as three-way only when the built map holds a key for it with Points 2.
        var threeWayNodes = turnouts.Keys.Where(id => id.Points == 2)
            .Select(id => id.NodeId).ToHashSet();
        if (threeWayNodes.Count == 0) return definition;

        // A reference may name the node itself or the cell of its first leg.
        var nodeByName = new Dictionary<Guid, Guid>();
        foreach (var nodeId in threeWayNodes)
        {
            nodeByName[nodeId] = nodeId;
            // The Points 1 entry's cell id, when present, becomes a second name that resolves to
            // the node.
            if (turnouts.TryGetValue(new TurnoutIdentity(nodeId, 1), out var legZero)
                && legZero.CellId is { } zeroCell)
                nodeByName[zeroCell] = nodeId;
        }

        var edges = definition.Edges.Select(edge => Edge(edge, nodeByName)).ToArray();
        var routes = definition.SignalInterlockingRoutes.Select(
            route => Route(route, threeWayNodes)).ToArray();
        // Edge and Route hand back their input when they change nothing, so comparing each result
        // with the entry at the same index finds the rewritten ones.
        bool edgesChanged = edges.Where((edge, index) => edge != definition.Edges[index]).Any();
        bool routesChanged = routes.Where(
            (route, index) => route != definition.SignalInterlockingRoutes[index]).Any();
        if (!edgesChanged && !routesChanged) return definition;
        return definition with
        {
            Edges = edgesChanged ? Array.AsReadOnly(edges) : definition.Edges,
            SignalInterlockingRoutes = routesChanged ? Array.AsReadOnly(routes)
                : definition.SignalInterlockingRoutes,
        };
    }

    private static RuntimeGraphEdge Edge(RuntimeGraphEdge edge,
        IReadOnlyDictionary<Guid, Guid> nodeByName)
    {
        if (edge.RequiredTurnoutStates.Count == 0) return edge;
        TurnoutIdentity? At(string text, int points)
        {
            return TurnoutIdentity.TryParse(text, out var id)
                && id.Points == points && nodeByName.ContainsKey(id.NodeId) ? id : null;
        }

        Guid? Node(RuntimeTurnoutConstraint row) => At(row.TurnoutCellId, 2) is { } id
            ? nodeByName[id.NodeId] : (Guid?)null;
        // Nodes whose second leg is already named in this edge; their leg-one rows are kept as
        // written.
        var explicitSecond = edge.RequiredTurnoutStates.Select(Node)
            .OfType<Guid>().ToHashSet();
        bool Implicit(RuntimeTurnoutConstraint row) =>
            At(row.TurnoutCellId, 1) is { } id
            && !explicitSecond.Contains(nodeByName[id.NodeId])
            && !row.RequiredState.Equals(UnknownState, StringComparison.OrdinalIgnoreCase);
        if (!edge.RequiredTurnoutStates.Any(Implicit)) return edge;

        var rows = new List<RuntimeTurnoutConstraint>(edge.RequiredTurnoutStates.Count + 1);
        foreach (var row in edge.RequiredTurnoutStates)
        {
            if (!Implicit(row))
            {
                rows.Add(row);
                continue;
            }
            // For an implicit leg-one row, the trimmed reference gets the first leg's state, and
            // the same reference plus "/2" gets the second. If state and port give no position or
            // no point pair, the single row stays with Unknown.
            if (ThreeWayTurnout.Leg(row.RequiredState, row.Port)
                    is { } position && ThreeWayTurnout.Points(position) is {} points)
            {
                string baseRef = row.TurnoutCellId.Trim();
                rows.Add(row with { TurnoutCellId = baseRef,
                    RequiredState = points.Item1.ToString() });
                rows.Add(row with { TurnoutCellId = baseRef + "/2",
                    RequiredState = points.Item2.ToString() });
            }
            else rows.Add(row with { RequiredState = UnknownState });
        }
        return edge with { RequiredTurnoutStates = Array.AsReadOnly(rows.ToArray()) };
    }

    private static SignalInterlockingDefinition Route(
        SignalInterlockingDefinition route, IReadOnlySet<Guid> threeWayNodes)
    {
        if (route.Data.ValueKind != JsonValueKind.Object) return route;
        var turnoutSettings = RuntimeDefinitionJson.Field(route.Data, "turnoutSettings");
        if (turnoutSettings.ValueKind != JsonValueKind.Array) return route;
        var rows = new List<(JsonElement Source, TurnoutIdentity? Id, string Ref, string Word)>();
        foreach (var item in turnoutSettings.EnumerateArray())
        {
            // A non-object item or a non-string turnoutId leaves the whole route untouched rather
            // than rewriting part of it.
            if (item.ValueKind != JsonValueKind.Object) return route;
            var id = RuntimeDefinitionJson.Field(item, "turnoutId");
            var position = RuntimeDefinitionJson.Field(item, "position");
            if (id.ValueKind != JsonValueKind.String) return route;
            // Ids that fail to parse keep a null Id and are copied through; a missing or
            // non-string position becomes an empty word.
            rows.Add((item, TurnoutIdentity.TryParse(id.GetString(), out var parsed)
                ? parsed : (TurnoutIdentity?)null, id.GetString()!.Trim(),
                position.ValueKind == JsonValueKind.String ? position.GetString()!.Trim() : ""));
        }
        var explicitSecond = rows.Where(row => row.Id is { } id && id.Points == 2)
            .Select(row => row.Id!.Value.NodeId).ToHashSet();
        // Here the parsed node id must itself be a three-way node; names are not resolved through
        // leg-one cell ids as they are for edges.
        bool Implicit((TurnoutIdentity? Id, string Word) row) =>
            row.Id is { Points: 1 } id && threeWayNodes.Contains(id.NodeId)
            && !explicitSecond.Contains(id.NodeId)
            && !row.Word.Equals(UnknownState, StringComparison.OrdinalIgnoreCase);
        if (!rows.Any(row => Implicit((row.Id, row.Word)))) return route;

        var array = new JsonArray();
        foreach (var row in rows)
        {
            if (!Implicit((row.Id, row.Word)))
            {
                array.Add(JsonNode.Parse(row.Source.GetRawText()));
                continue;
            }
            // Words are trimmed and lower-cased first, so "Straight " gives Normal; any other
            // word, empty included, becomes Unknown.
            TurnoutPosition? position = row.Word.ToLowerInvariant() switch
            {
                "normal" or "closed" or "straight" => TurnoutPosition.Normal,
                "left" => TurnoutPosition.Left, "right" => TurnoutPosition.Right,
                _ => null,
            };
            if (position is {} at && ThreeWayTurnout.Points(at) is {} points)
            {
                array.Add(Setting(row.Source, row.Ref, points.Item1.ToString()));
                array.Add(Setting(row.Source, row.Ref + "/2", points.Item2.ToString()));
            }
            else array.Add(Setting(row.Source, row.Ref, UnknownState));
        }
        var data = route.Data;
        // The whole data object is re-parsed so its other fields survive; only turnoutSettings is
        // replaced.
        var root = JsonNode.Parse(data.GetRawText())!.AsObject();
        Replace(root, "turnoutSettings", array);
        return route with { Data = JsonSerializer.SerializeToElement(root) };
    }

    private static void Replace(JsonObject target, string name, JsonNode value)
    {
        // Keys are copied to an array before removal because changing the object while enumerating
        // it would throw; removing every case variant leaves one property with the exact given
        // name.
        foreach (string key in target.Select(pair => pair.Key).Where(key =>
            key.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray())
            target.Remove(key);
        target[name] = value;
    }

    private static JsonNode Setting(JsonElement source, string turnoutId, string position)
    {
        // Each written setting copies its source object, so fields other than turnoutId and
        // position carry over to both legs.
        var node = JsonNode.Parse(source.GetRawText())!.AsObject();
        Replace(node, "turnoutId", turnoutId);
        Replace(node, "position", position);
        return node;
    }
}
