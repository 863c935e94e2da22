/*
 * Turns a captured runtime layout and its current movable-device catalog into a
 * MovableProtectionCatalog. Each bridge or turntable device gets its exits, its approach paths to
 * blocks, and a relation for every signal-mast path that crosses it. ResolveCaptured first checks
 * the graph's structure and throws InvalidDataException on bad input. It then runs three stages
 * that share one dictionary of DeviceBuilders: ParseDevice reads each device's authoring JSON,
 * WalkApproaches searches outward from its exits, and WalkMasts enumerates mast-to-mast paths and
 * marks them with declared interlocking routes. Problems with a device's authoring are collected
 * as issues on its builder rather than thrown, and Finish turns each builder into its final
 * immutable device.
 */
using System.Collections.Immutable;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>Resolves bridge/turntable protection from runtime or captured movable definitions.</summary>
internal static class MovableProtectionResolver
{
    /// <summary>
    /// Indexes into PortRoles: 7 is "Endpoint" and 8 is "Bridge", and EnumValue returns these
    /// positions.
    /// </summary>
    private const int EndpointRole = 7;
    private const int BridgeRole = 8;
    /// <summary>
    /// Order matters, because a numeric role in the JSON is read as a position in this array.
    /// </summary>
    private static readonly string[] PortRoles = ["Trunk", "Normal", "Reverse", "Through", "Diverge", "Entry", "Exit", "Endpoint", "Bridge"];
    /// <summary>
    /// Position 0, "Rail", is the only transport mode a device port may declare.
    /// </summary>
    private static readonly string[] TransportModes = ["Rail", "Road", "Maritime", "Aviation", "Pedestrian", "Pipeline"];

    /// <summary>
    /// Hyphenated "D" form, lowercase hex in 8-4-4-4-12 groups; WalkMasts keys the signal-topology
    /// nodes and edges with these strings and parses the first-hop edge ids back from them.
    /// </summary>
    internal static string Id(Guid id) => id.ToString("D");

    /// <summary>Resolves movable protection from an immutable captured runtime layout.</summary>
    internal static MovableProtectionCatalog Resolve(LayoutRuntimeDefinition layout, CancellationToken cancellationToken = default)
    {
        // Both the captured layout and the catalog come from the same capture, so the layout-id
        // match that ResolveCaptured demands holds.
        ArgumentNullException.ThrowIfNull(layout);
        cancellationToken.ThrowIfCancellationRequested();
        var captured = MovableRuntimeDefinitionCapture.Capture(layout, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return ResolveCaptured(captured, CurrentMovableCatalog.Compose(captured, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Throws InvalidDataException("movable_protection_input_invalid") on any structural defect in
    /// the graph. Authoring defects on individual devices become issues on the result instead,
    /// except when route coverage cannot be resolved, which also throws.
    /// </summary>
    internal static MovableProtectionCatalog ResolveCaptured(LayoutRuntimeDefinition layout, CurrentMovableCatalog catalog, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The catalog must describe the same non-empty layout, or no device could be matched to
        // its node.
        if (layout == null || catalog == null || layout.LayoutId == Guid.Empty || catalog.LayoutId != layout.LayoutId)
        {
            throw Invalid();
        }

        // Each index rejects a null list, a null entry, an empty id or a repeated id, so later
        // lookups by id are unambiguous.
        var nodes = Index(layout.Nodes, node => node.Id, cancellationToken);
        var edgeCatalog = Index(layout.Edges, edge => edge.Id, cancellationToken);
        var blocks = Index(layout.Blocks, block => block.BlockId, cancellationToken);
        var masts = Index(layout.SignalMasts, mast => mast.MastId, cancellationToken);
        var declarations = ImmutableArray.ToImmutableArray(layout.SignalInterlockingRoutes);
        // Route ids must all parse to distinct non-empty Guids. CoverRoutes calls Guid.Parse on
        // them without further checks and uses them as set members.
        if (declarations.Any(route => route is null || !Guid.TryParse(route.Id, out var id) || id == Guid.Empty)
            || declarations.Select(route => Guid.Parse(route.Id)).Distinct().Count() != declarations.Length)
        {
            throw Invalid();
        }

        // Every node gets a list, even an isolated one, so incident[...] lookups for known nodes
        // never miss.
        var incident = nodes.Keys.ToDictionary(id => id, _ => new List<RuntimeGraphEdge>());
        // Adding edges in id order keeps each node's adjacency order, and so the walk order and
        // path order, the same for the same input.
        foreach (var edge in edgeCatalog.Values.OrderBy(edge => edge.Id))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Self-loops are refused; Other and Port would otherwise be unable to tell the two
            // ends apart.
            if (!nodes.ContainsKey(edge.SourceNodeId) || !nodes.ContainsKey(edge.TargetNodeId) || edge.SourceNodeId == edge.TargetNodeId
                || edge.SourcePortName is null || edge.TargetPortName is null || edge.RequiredTurnoutStates is null)
            {
                throw Invalid();
            }

            // An edge appears in both endpoint lists, so walks can cross it in either direction.
            incident[edge.SourceNodeId].Add(edge);
            incident[edge.TargetNodeId].Add(edge);
        }

        foreach (var block in blocks.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every block must sit on a node of the matching kind, for example a Turntable block
            // on a Turntable node.
            if (!nodes.TryGetValue(block.BlockId, out var node) || !MatchesBlock(node.Kind, block.Kind))
            {
                throw Invalid();
            }
        }

        foreach (var node in nodes.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // && binds tighter than ||. An undefined kind fails outright, while the five original
            // block kinds, Turntable and TransferTable fail only when they have no block entry.
            if (!Enum.IsDefined(node.Kind) || (IsOriginalBlock(node.Kind) || node.Kind is RuntimeGraphNodeKind.Turntable or RuntimeGraphNodeKind.TransferTable) && !blocks.ContainsKey(node.Id))
            {
                throw Invalid();
            }
        }

        foreach (var mast in masts.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A mast needs a known node and a facing port before SignalMastFacingResolver can pick
            // its first hops.
            if (!nodes.ContainsKey(mast.NodeId) || mast.FacingPort is null)
            {
                throw Invalid();
            }
        }

        // A device whose node is not in the layout gets a null Node. ParseDevice then reports
        // current_author_unresolved, and the device has no incident list, so its approach walk is
        // skipped.
        var devices = catalog.Devices.Values.OrderBy(device => device.NodeId).ToDictionary(device => device.NodeId, device => new DeviceBuilder(device, nodes.GetValueOrDefault(device.NodeId), cancellationToken));
        foreach (var builder in devices.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The empty fallback covers a device whose node id has no incident entry, so the
            // external-port check simply runs over nothing.
            ParseDevice(builder, incident.GetValueOrDefault(builder.Id) ?? new List<RuntimeGraphEdge>(), cancellationToken);
            // The device's own node must also be registered as a block flagged as a bridge.
            if (!blocks.TryGetValue(builder.Id, out var block) || !block.IsBridge)
            {
                builder.Add("movable_protection_bridge_block_unresolved");
            }
        }

        foreach (var builder in devices.Values)
        {
            // Approaches are walked only after all devices are parsed, because the walk starts
            // from the Exits filled in by ParseDevice.
            if (incident.TryGetValue(builder.Id, out var edges))
            {
                WalkApproaches(builder, edges, nodes, incident, blocks, cancellationToken);
            }
        }

        var issues = ImmutableArray.CreateBuilder<MovableProtectionIssue>();
        // Cells the catalog could not attribute to any device become layout-level issues, keyed
        // only by node.
        foreach (var issue in catalog.UnattributedCells)
        {
            cancellationToken.ThrowIfCancellationRequested(); issues.Add(new("movable_protection_author_unattributed", issue.NodeId));
        }
        // WalkMasts needs every device's exits and internal routes in place, because it checks
        // each crossing against them.
        WalkMasts(nodes, incident, masts, devices, blocks, declarations, cancellationToken, issues);
        cancellationToken.ThrowIfCancellationRequested();
        // Finish runs last, so issues added by WalkMasts also mark that device's relations as
        // incomplete.
        return new MovableProtectionCatalog(layout.LayoutId, devices.ToImmutableDictionary(pair => pair.Key, pair => pair.Value.Finish()), issues.ToImmutable(), declarations);
    }

    /// <summary>
    /// Builds a Guid-keyed lookup, throwing Invalid on a null list, null item, Guid.Empty key or
    /// duplicate key.
    /// </summary>
    private static Dictionary<Guid, T> Index<T>(IReadOnlyList<T> values, Func<T, Guid> key, CancellationToken cancellationToken) where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (values == null)
        {
            throw Invalid();
        }
        var index = new Dictionary<Guid, T>();
        foreach (var value in values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // TryAdd both detects a duplicate and inserts, so the first occurrence of an id is
            // never silently replaced.
            if (value is null || key(value) == Guid.Empty || !index.TryAdd(key(value), value))
            {
                throw Invalid();
            }
        }
        return index;
    }

    /// <summary>
    /// A strict one-to-one pairing of node kinds and block kinds; any other node kind never matches
    /// a block.
    /// </summary>
    private static bool MatchesBlock(RuntimeGraphNodeKind node, BlockNodeKind block) => node switch
    {
        RuntimeGraphNodeKind.Block => block == BlockNodeKind.Block,
        RuntimeGraphNodeKind.Staging => block == BlockNodeKind.Staging,
        RuntimeGraphNodeKind.Station => block == BlockNodeKind.Station,
        RuntimeGraphNodeKind.EngineHouse => block == BlockNodeKind.EngineHouse,
        RuntimeGraphNodeKind.Industry => block == BlockNodeKind.Industry,
        RuntimeGraphNodeKind.Turntable => block == BlockNodeKind.Turntable,
        RuntimeGraphNodeKind.TransferTable => block == BlockNodeKind.TransferTable,
        _ => false
    };

    /// <summary>
    /// Returns the far end of an edge from the given node. It assumes the node is one endpoint;
    /// otherwise it returns the source.
    /// </summary>
    private static Guid Other(RuntimeGraphEdge edge, Guid node) => edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;

    /// <summary>
    /// Returns the port name on the given node's side of the edge, for example its SourcePortName
    /// when the node is the source.
    /// </summary>
    private static string Port(RuntimeGraphEdge edge, Guid node) => edge.SourceNodeId == node ? edge.SourcePortName : edge.TargetPortName;

    /// <summary>
    /// Reads three JSON documents: the node's ConfigJson, and the Data fields "portsJson" and
    /// "internalRoutesJson". It cross-checks them against the authored device's "trackExits" and
    /// fills device.Exits and the internal-route set. The first failed check ends parsing for the
    /// device and is recorded as a single issue.
    /// </summary>
    private static void ParseDevice(DeviceBuilder device, IReadOnlyList<RuntimeGraphEdge> incident, CancellationToken cancellationToken)
    {
        var graph = device.Node;
        // Parsing needs the layout node, a resolved current configuration and an author cell id;
        // without any of these only current_author_unresolved is recorded.
        if (graph is not null && device.Current.HasResolvedCurrentConfiguration && device.Current.AuthorCellId is { } authorId)
        {
            try
            {
                var configuration = ParseConfiguration(graph.ConfigJson, cancellationToken);
                var positions = Rows(Field(configuration, "requiredBridgePositions"));
                // An empty or missing requiredBridgePositions list makes the device unusable and
                // is reported as tags_absent.
                if (positions.Length == 0) throw Malformed("movable_protection_tags_absent");
                var ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Port names are compared case-insensitively, so "BridgeHead" and "bridgehead"
                // would collide.
                foreach (var item in Rows(ParseConfiguration(Text(graph.Data, "portsJson"), cancellationToken)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A port without a role defaults to Endpoint.
                    var name = Text(item, "name"); var role = EnumValue(Field(item, "role"), PortRoles, EndpointRole);
                    if (name.Length == 0 || !ports.TryAdd(name, role)) throw Malformed("movable_protection_ports_invalid");
                    var mode = Field(item, "transportMode");
                    // A transport mode that is present must resolve to Rail; a missing mode is
                    // accepted.
                    if (mode.ValueKind != JsonValueKind.Undefined && EnumValue(mode, TransportModes, 0) != 0) throw Malformed("movable_protection_nonrail_port");
                }
                // Both bridge ports must exist with role Bridge; a missing port gives -1 and
                // fails.
                if (ports.GetValueOrDefault("BridgeHead", -1) != BridgeRole || ports.GetValueOrDefault("BridgeTail", -1) != BridgeRole) throw Malformed("movable_protection_bridge_ports_invalid");
                // Internal routes may only join two different declared ports under a non-empty
                // route name.
                foreach (var row in Rows(ParseConfiguration(Text(graph.Data, "internalRoutesJson"), cancellationToken)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var from = Text(row, "fromPort"); var to = Text(row, "toPort"); var route = Text(row, "routeName");
                    if (!ports.ContainsKey(from) || !ports.ContainsKey(to) || from.Equals(to, StringComparison.OrdinalIgnoreCase) || route.Length == 0) throw Malformed("movable_protection_internal_routes_invalid");
                    // Routes are bidirectional unless the row says otherwise, in which case only
                    // from to to is recorded.
                    device.AddInternal(from, to, route, Flag(row, "isBidirectional", true));
                }
                var authored = device.Current.Authored;
                var track = new Dictionary<string, (int Head, int Opposite)>(StringComparer.OrdinalIgnoreCase);
                // Builds the authored exit table keyed "Exit" plus the absolute position, for
                // example position 3 becomes "Exit3".
                foreach (var exit in Rows(Field(authored.Data, "trackExits")))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Disabled exits, and exits with no "enabled" flag, are left out of the table.
                    if (!Flag(exit, "enabled", false)) continue;
                    // The head index falls back to the absolute position, and the opposite index
                    // falls back to "oppositePosition". Example: position 3, no headPositionIndex,
                    // oppositePosition 15 gives (3, 15).
                    var absolute = Integer(exit, "position"); var head = OptionalInteger(exit, "headPositionIndex") ?? absolute; var opposite = OptionalInteger(exit, "oppositePositionIndex") ?? Integer(exit, "oppositePosition");
                    // Two enabled exits with the same absolute position would share a key, so they
                    // are rejected as ambiguous.
                    if (!track.TryAdd("Exit" + absolute.ToString(CultureInfo.InvariantCulture), (head, opposite))) throw Malformed("movable_protection_track_ambiguous");
                }
                // Each required position must agree with the authored table. Example: port
                // "Exit3", positionIndex 3, oppositePositionIndex 15 needs track entry (3, 15), an
                // Endpoint role, wire mappings for 3 and 15, route name "Head@3" and an internal
                // route BridgeHead→Exit3 named "Head@3".
                foreach (var row in positions)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var port = Text(row, "port"); var first = Integer(row, "positionIndex"); var second = Integer(row, "oppositePositionIndex"); var route = Text(row, "routeName");
                    // Any single mismatch, including a different author cell or a port already in
                    // Exits, rejects the whole row with exit_invalid.
                    if (!Guid.TryParse(Text(row, "deviceCellId"), out var cell) || cell != authorId || !track.TryGetValue(port, out var lineal)
                        || lineal.Head != first || lineal.Opposite != second || first == second || ports.GetValueOrDefault(port, -1) != EndpointRole
                        || !authored.ModelToWire.TryGetValue(first, out var head) || !authored.ModelToWire.TryGetValue(second, out var opposite)
                        || !route.Equals("Head@" + first.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                        || !device.HasInternal("BridgeHead", port, route) || !device.Exits.TryAdd(port, new(port, cell, first, second, head, opposite, route))) throw Malformed("movable_protection_exit_invalid");
                }
                // The required positions must cover every enabled track exit and every non-bridge
                // port, and there must be at least one exit.
                if (track.Count == 0 || track.Count != device.Exits.Count || ports.Where(pair => pair.Value != BridgeRole).Any(pair => !device.Exits.ContainsKey(pair.Key))) throw Malformed("movable_protection_exit_set_incomplete");
                // Unlike the checks above, each external edge on a port that is not a known
                // endpoint exit is recorded separately and does not stop parsing.
                foreach (var edge in incident)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var port = Port(edge, device.Id);
                    if (ports.GetValueOrDefault(port, -1) != EndpointRole || !device.Exits.ContainsKey(port)) device.Add("movable_protection_external_port_invalid", edge.Id, port);
                }
            }
            catch (InvalidDataException error)
            {
                // Reasons raised here via Malformed keep their specific text. Any other
                // InvalidDataException, such as one from the shared JSON helpers, is collapsed to
                // authoring_invalid.
                device.Add(error.Message.StartsWith("movable_protection_", StringComparison.Ordinal) ? error.Message : "movable_protection_authoring_invalid");
            }
            catch (Exception error) when (error is JsonException or EncoderFallbackException or OverflowException)
            {
                device.Add("movable_protection_authoring_invalid");
            }
        }
        else
        {
            device.Add("movable_protection_current_author_unresolved");
        }
    }

    /// <summary>
    /// Blank or whitespace text is reported as authoring_absent before any parsing.
    /// </summary>
    private static JsonElement ParseConfiguration(string json, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(json)) throw Malformed("movable_protection_authoring_absent");
        // The strict encoder throws EncoderFallbackException on an unpaired surrogate, and
        // ParseDevice catches that.
        var bytes = Utf8.GetBytes(json);
        cancellationToken.ThrowIfCancellationRequested();
        // The strictly encoded bytes go to the shared parser together with a fixed 16 * 1024 *
        // 1024 = 16,777,216 figure.
        return RuntimeDefinitionJson.Parse(bytes, 16 * 1024 * 1024);
    }
    private static JsonElement Field(JsonElement data, string key) => RuntimeDefinitionJson.Field(data, key);
    private static string Text(JsonElement data, string key) => RuntimeDefinitionJson.Text(data, key);
    /// <summary>
    /// Accepts only a JSON number that fits in Int32 and is not negative; anything else, including
    /// a missing key, throws model_index_invalid.
    /// </summary>
    private static int Integer(JsonElement data, string key) { var v = Field(data, key); if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var i) || i < 0) throw Malformed("movable_protection_model_index_invalid"); return i; }
    /// <summary>
    /// Missing or explicit null means no value; any other value must pass Integer's checks.
    /// </summary>
    private static int? OptionalInteger(JsonElement data, string key) => Field(data, key).ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : Integer(data, key);
    private static bool Flag(JsonElement data, string key, bool absent) => RuntimeDefinitionJson.Flag(data, key, absent);
    /// <summary>
    /// Reads an enum from either its index or its name, ignoring case. Example with PortRoles:
    /// "reverse" gives 2, 8 gives 8, and 9 or "Siding" throws.
    /// </summary>
    private static int EnumValue(JsonElement value, string[] names, int absent)
    {
        if (value.ValueKind == JsonValueKind.Undefined) return absent;
        // Out-of-range numbers fall through to the throw rather than being clamped.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number >= 0 && number < names.Length) return number;
        if (value.ValueKind == JsonValueKind.String)
        {
            var index = Array.FindIndex(names, name => name.Equals(value.GetString(), StringComparison.OrdinalIgnoreCase));
            if (index >= 0) return index;
        }
        throw Malformed("movable_protection_port_role_invalid");
    }
    /// <summary>
    /// A missing field reads as no rows, but a present non-array value, including JSON null, is
    /// malformed.
    /// </summary>
    private static JsonElement[] Rows(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined => Array.Empty<JsonElement>(),
        JsonValueKind.Array => RuntimeDefinitionJson.Rows(value),
        _ => throw Malformed("movable_protection_authoring_invalid")
    };
    /// <summary>
    /// Structural failures of the input graph all share this reason, so they are not distinguished
    /// by cause.
    /// </summary>
    private static InvalidDataException Invalid() => new("movable_protection_input_invalid");
    private static InvalidDataException Malformed(string reason) => new(reason);

    /// <summary>
    /// Mutable per-device state, shared by ParseDevice, WalkApproaches, WalkMasts and CoverRoutes,
    /// that Finish freezes into a MovableProtectionDevice.
    /// </summary>
    private sealed class DeviceBuilder
    {
        public DeviceBuilder(CurrentMovableDevice current, RuntimeGraphNode node, CancellationToken cancellationToken)
        { this.cancellationToken = cancellationToken; Current = current; Node = node; Exits = new(StringComparer.OrdinalIgnoreCase); internalRoutes = new(MovableInternalRouteComparer.Instance); Approaches = new(); Relations = new(); DeclaredRoutes = new(); issues = new(); }
        internal Guid Id => Current.NodeId;
        internal CurrentMovableDevice Current { get; }
        internal RuntimeGraphNode Node { get; }
        internal Dictionary<string, MovableProtectionExit> Exits { get; }
        internal List<MovableApproachPath> Approaches { get; } internal List<MovableProtectionRelation> Relations { get; } internal HashSet<Guid> DeclaredRoutes { get; }
        private readonly CancellationToken cancellationToken;
        private readonly HashSet<(string From, string To, string Route)> internalRoutes;
        private readonly HashSet<MovableProtectionIssue> issues;
        /// <summary>
        /// Duplicate issues collapse in the HashSet, using the issue type's equality; cancellation
        /// is checked only when a new issue is added.
        /// </summary>
        internal void Add(string reason, Guid? edge = null, string? port = null, Guid? mast = null)
        {
            if (issues.Add(new(reason, Id, edge, port, mast)))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// A bidirectional route is stored as two directed triples, so HasInternal checks direction
        /// as well as names.
        /// </summary>
        internal void AddInternal(string from, string to, string name, bool bidirectional)
        { internalRoutes.Add((from, to, name)); if (bidirectional) internalRoutes.Add((to, from, name)); }
        internal bool HasInternal(string from, string to, string name) => internalRoutes.Contains((from, to, name));
        /// <summary>
        /// If the device has any issue, every relation is copied with Complete = false. Issues are
        /// sorted by reason, edge and port so the output order does not depend on the order they
        /// were found.
        /// </summary>
        internal MovableProtectionDevice Finish() => new(Id, Current.AuthorCellId, Exits.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase), Approaches.ToImmutableArray(), Approaches.Select(path => path.TerminalBlockId).ToImmutableHashSet(), Relations.Select(relation => issues.Count == 0 ? relation : relation with { Complete = false }).ToImmutableArray(), Relations.Select(relation => relation.SourceMastId).ToImmutableHashSet(), Relations.Select(relation => relation.SourceSignalNodeId).ToImmutableHashSet(), DeclaredRoutes.ToImmutableHashSet(), issues.OrderBy(issue => issue.Reason, StringComparer.Ordinal).ThenBy(issue => issue.EdgeId).ThenBy(issue => issue.Port, StringComparer.Ordinal).ToImmutableArray(), Node?.ConfigJson, Node?.Data);
    }

    /// <summary>
    /// UTF-8 without a byte-order mark, configured to throw on invalid input instead of
    /// substituting replacement characters.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// One stack entry in Walk's iterative depth-first search: the node reached and the edge used
    /// to reach it.
    /// </summary>
    private sealed class WalkFrame
    {
        public WalkFrame(Guid node, RuntimeGraphEdge incoming) { Node = node; Incoming = incoming; }
        internal Guid Node { get; }
        internal RuntimeGraphEdge Incoming { get; }
        /// <summary>
        /// Next is the position in the node's incident list still to be tried. Entered records that
        /// the terminal test already ran. HadBranch records whether any edge other than the
        /// incoming one was considered, even one that closed a cycle.
        /// </summary>
        internal int Next { get; set; } internal bool Entered { get; set; } internal bool HadBranch { get; set; }
    }
    /// <summary>
    /// For each parsed exit, finds every simple path from the device out through that exit's edges
    /// to the nearest block, and records it as an approach.
    /// </summary>
    private static void WalkApproaches(DeviceBuilder device, IReadOnlyList<RuntimeGraphEdge> starts, IReadOnlyDictionary<Guid, RuntimeGraphNode> nodes, IReadOnlyDictionary<Guid, List<RuntimeGraphEdge>> incident, IReadOnlyDictionary<Guid, BlockOccupancyDefinition> blocks, CancellationToken cancellationToken)
    {
        // Groups the device's edges by its own port name, ignoring case like Exits, so one exit
        // may have several parallel edges.
        var grouped = new Dictionary<string, List<RuntimeGraphEdge>>(StringComparer.OrdinalIgnoreCase);
        foreach (var exit in starts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var port = Port(exit, device.Id);
            if (!grouped.TryGetValue(port, out var list))
            {
                grouped.Add(port, list = new());
            }
            list.Add(exit);
        }
        foreach (var exit in device.Exits.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An exit that no edge touches has no approach and is reported by port.
            var edges = grouped.GetValueOrDefault(exit.Port);
            if (edges is null)
            {
                device.Add("movable_protection_exit_unconnected", port: exit.Port);
                continue;
            }
            // A path stops at the first node that has a block entry.
            Walk(device.Id, edges, incident, cancellationToken, (id, _) => blocks.ContainsKey(id), (path, approachEdges, terminal) =>
            {
                // A dead end that reaches no block is reported against the last edge walked.
                if (!terminal) device.Add("movable_protection_approach_unresolved", approachEdges[^1].Id, exit.Port);
                else
                {
                    // A path through a node of Unknown kind is still recorded, but the device gets
                    // an issue.
                    if (path.Any(id => nodes[id].Kind == RuntimeGraphNodeKind.Unknown)) device.Add("movable_protection_approach_node_unknown", port: exit.Port);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Copies the live lists handed over by Walk, because Walk keeps changing them
                    // after this callback returns.
                    device.Approaches.Add(new(exit.Port, path[^1], path.ToImmutableArray(), approachEdges.Select(edge => edge.Id).ToImmutableArray(), Requirements(approachEdges)));
                }
            }, edge => device.Add("movable_protection_approach_cycle", edge.Id, exit.Port));
        }
    }

    /// <summary>
    /// One mast-to-mast or mast-to-dead-end path. Destination is null for a dead end, and Blocks
    /// holds only the original block kinds on the path.
    /// </summary>
    private sealed record MastPath(SignalMastDefinition Source, Guid? Destination, ImmutableArray<Guid> Nodes, ImmutableArray<RuntimeGraphEdge> Edges, ImmutableArray<Guid> EdgeIds, ImmutableHashSet<Guid> Blocks, ImmutableArray<RuntimeTurnoutConstraint> Requirements);

    /// <summary>
    /// Enumerates paths from each mast in its facing direction to the next node carrying a mast.
    /// Each path is then tagged with declared routes it covers and turned into a relation on every
    /// device it crosses.
    /// </summary>
    private static void WalkMasts(IReadOnlyDictionary<Guid, RuntimeGraphNode> nodes, IReadOnlyDictionary<Guid, List<RuntimeGraphEdge>> incident, IReadOnlyDictionary<Guid, SignalMastDefinition> masts, IReadOnlyDictionary<Guid, DeviceBuilder> devices, IReadOnlyDictionary<Guid, BlockOccupancyDefinition> blocks, ImmutableArray<SignalInterlockingDefinition> routes, CancellationToken cancellationToken, ImmutableArray<MovableProtectionIssue>.Builder issues)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Records a problem both at layout level and on every device, so it marks every device's
        // relations as incomplete, not just those involved.
        void Unresolved(string to, Guid? node = null, Guid? edge = null, Guid? currentMast = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            issues.Add(new(to, node, edge, null, currentMast));
            foreach (var builder in devices.Values)
            {
                builder.Add(to, edge, null, currentMast);
            }
        }

        // The topology types use string ids, so Guids are converted once with Id.
        var topologyNodes = nodes.ToDictionary(pair => Id(pair.Key), pair => { cancellationToken.ThrowIfCancellationRequested(); return new SignalTopologyNode(Id(pair.Key), pair.Value.Kind, pair.Value.GridX, pair.Value.GridY); });
        var byNode = masts.Values.ToLookup(mast => { cancellationToken.ThrowIfCancellationRequested(); return mast.NodeId; });
        var topologyEdges = new Dictionary<Guid, SignalTopologyEdge[]>();
        var paths = new List<MastPath>();
        foreach (var mast in masts.Values.OrderBy(mast => mast.MastId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var incidentEdges = incident[mast.NodeId];
            // Edges are converted once per node and reused by every mast on that node.
            if (!topologyEdges.TryGetValue(mast.NodeId, out var localEdges))
            {
                cancellationToken.ThrowIfCancellationRequested();
                localEdges = incidentEdges.Select(edge => { cancellationToken.ThrowIfCancellationRequested(); return new SignalTopologyEdge(Id(edge.Id), Id(edge.SourceNodeId), Id(edge.TargetNodeId), edge.SourcePortName, edge.TargetPortName, edge.RequiredTurnoutStates); }).ToArray();
                topologyEdges.Add(mast.NodeId, localEdges);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Only the first hops chosen by the facing resolver seed the walk; their string ids
            // are parsed back to Guids.
            var first = SignalMastFacingResolver.FirstHops(new(Id(mast.MastId), Id(mast.NodeId), mast.FacingPort, mast.Role, mast.IsAdvance, mast.HeadCount), localEdges, topologyNodes).Select(edge => Guid.Parse(edge.Id)).ToHashSet();
            cancellationToken.ThrowIfCancellationRequested();
            // A mast with no usable first hop produces no paths and is flagged on every device.
            if (first.Count == 0)
            {
                Unresolved("movable_protection_mast_facing_unresolved", mast.NodeId, null, mast.MastId);
                continue;
            }
            // Collects the devices entered by this mast's walk, including its own node if it is a
            // device.
            var reachedDevices = new HashSet<Guid>();
            void Reach(Guid node)
            {
                if (devices.ContainsKey(node) && !reachedDevices.Contains(node))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    reachedDevices.Add(node);
                }
            }

            var before = paths.Count;
            Reach(mast.NodeId);
            // Reach runs on every node entered, before the walk decides whether the node is
            // terminal. A node is terminal when any mast stands on it. Cycles are ignored here.
            Walk(mast.NodeId, incidentEdges.Where(edge => first.Contains(edge.Id)).ToArray(), incident, cancellationToken, (node, _) => { Reach(node); return byNode[node].Any(); }, (path, edges, terminal) =>
            {
                if (path.Any(id => nodes[id].Kind == RuntimeGraphNodeKind.Unknown)) Unresolved("movable_protection_mast_path_unknown", path[^1]);
                // A terminal node with two masts yields two paths with different destinations, and
                // a dead end yields one path with a null destination.
                foreach (var destination in terminal ? byNode[path[^1]].Select(value => (Guid?)value.MastId).ToArray() : [(Guid?)null]) { cancellationToken.ThrowIfCancellationRequested(); paths.Add(new(mast, destination, path.ToImmutableArray(), edges.ToImmutableArray(), edges.Select(edge => edge.Id).ToImmutableArray(), path.Where(id => IsOriginalBlock(nodes[id].Kind)).ToImmutableHashSet(), Requirements(edges))); }
            }, null);
            // Devices that remain were entered only on branches where every continuation closed a
            // cycle, so no recorded path crosses them.
            foreach (var unreached in paths.Skip(before).SelectMany(path => path.Nodes))
            {
                reachedDevices.Remove(unreached);
            }

            foreach (var node in reachedDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                issues.Add(new("movable_protection_reached_path_unresolved", node, MastId: mast.MastId));
                devices[node].Add("movable_protection_reached_path_unresolved", mast: mast.MastId);
            }
        }
        // Coverage is computed before relations so each relation can carry the route ids of its
        // path.
        var coverage = CoverRoutes(paths, routes, blocks.Keys.ToImmutableHashSet(), masts, devices, cancellationToken);
        foreach (var path in paths)
        {
            // A path can cross several devices, and each gets its own relation.
            for (var index = 0; index < path.Nodes.Length; index++)
            {
                if (!devices.TryGetValue(path.Nodes[index], out var device))
                {
                    continue;
                }
                var ports = ImmutableArray.CreateBuilder<string>();
                // The entry port is on the edge before this node, and the exit port is on the edge
                // after it. The first node has only the exit port and the last node only the entry
                // port.
                if (index > 0)
                {
                    ports.Add(Port(path.Edges[index - 1], device.Id));
                }
                if (index < path.Edges.Length)
                {
                    ports.Add(Port(path.Edges[index], device.Id));
                }

                // Example: a path of nodes [A, D, B] where D is a device gives D the kind Through
                // with two ports. A device at A or B gets Internal with one port.
                var kind = index == 0 || index == path.Nodes.Length - 1 ? MovableTraversalKind.Internal : MovableTraversalKind.Through;
                // outbound is true only at the mast's own node, where the train leaves the device.
                var satisfying = Satisfying(device, ports.ToImmutable(), kind, index == 0);
                if (satisfying.IsEmpty)
                {
                    device.Add("movable_protection_relation_unresolved");
                }
                cancellationToken.ThrowIfCancellationRequested();
                device.Relations.Add(new(path.Source.MastId, path.Source.NodeId, path.Destination, kind, ports.ToImmutable(), path.Nodes, path.EdgeIds, path.Requirements, satisfying, coverage[path], !satisfying.IsEmpty));
            }
        }
    }

    /// <summary>
    /// Returns the wire positions at which the device lets the traversal through; an empty set
    /// means no position works.
    /// </summary>
    private static ImmutableHashSet<int> Satisfying(DeviceBuilder device, ImmutableArray<string> ports, MovableTraversalKind kind, bool outbound)
    {
        // A first port that is not a parsed exit can never be satisfied.
        if (ports.IsEmpty || !device.Exits.TryGetValue(ports[0], out var first)) return ImmutableHashSet.Create<int>();
        // Internal: the single port's exit route must lead out of BridgeHead when outbound, or
        // into it when inbound. Both wire indices of that exit are then accepted.
        if (kind == MovableTraversalKind.Internal) return ports.Length == 1 && (outbound ? device.HasInternal("BridgeHead", first.Port, first.RouteName) : device.HasInternal(first.Port, "BridgeHead", first.RouteName)) ? ImmutableHashSet.Create(first.WirePositionIndex, first.WireOppositePositionIndex) : ImmutableHashSet.Create<int>();
        // Through needs two different exits whose model positions are mutual opposites. Example:
        // Exit3 (3 opposite 15) and Exit15 (15 opposite 3) pass, while Exit3 and Exit9 (9 opposite
        // 21) do not.
        if (ports.Length != 2 || ports[0].Equals(ports[1], StringComparison.OrdinalIgnoreCase) || !device.Exits.TryGetValue(ports[1], out var second) || first.ModelPositionIndex != second.ModelOppositePositionIndex || first.ModelOppositePositionIndex != second.ModelPositionIndex) return ImmutableHashSet.Create<int>();
        var result = ImmutableHashSet.CreateBuilder<int>();
        // Tests one alignment: route "Head@N" between head.Port and BridgeHead and "Tail@N"
        // between BridgeTail and tail.Port, with N the head's model position. The direction of
        // each route depends on enterHead.
        void Orientation(MovableProtectionExit head, MovableProtectionExit tail, bool enterHead)
        {
            var key = head.ModelPositionIndex.ToString(CultureInfo.InvariantCulture);
            var headRoute = enterHead ? device.HasInternal(head.Port, "BridgeHead", "Head@" + key) : device.HasInternal("BridgeHead", head.Port, "Head@" + key);
            var tailRoute = enterHead ? device.HasInternal("BridgeTail", tail.Port, "Tail@" + key) : device.HasInternal(tail.Port, "BridgeTail", "Tail@" + key);
            if (headRoute && tailRoute) result.Add(head.WirePositionIndex);
        }
        // Continuing the example, the first call checks Exit3→BridgeHead "Head@3" and
        // BridgeTail→Exit15 "Tail@3". The second checks BridgeHead→Exit15 "Head@15" and
        // Exit3→BridgeTail "Tail@15", so the result holds up to two wire positions.
        Orientation(first, second, true); Orientation(second, first, false);
        return result.ToImmutable();
    }

    /// <summary>
    /// Concatenates the turnout states required by each edge, in path order.
    /// </summary>
    private static ImmutableArray<RuntimeTurnoutConstraint> Requirements(IEnumerable<RuntimeGraphEdge> edges) => edges.SelectMany(edge => edge.RequiredTurnoutStates).ToImmutableArray();

    /// <summary>
    /// Maps every mast path to the declared route ids whose entrance-to-exit chain it forms part
    /// of; paths covered by no route map to an empty set.
    /// </summary>
    private static Dictionary<MastPath, ImmutableHashSet<Guid>> CoverRoutes(IReadOnlyList<MastPath> paths, ImmutableArray<SignalInterlockingDefinition> declarations, IReadOnlySet<Guid> blockIds, IReadOnlyDictionary<Guid, SignalMastDefinition> masts, IReadOnlyDictionary<Guid, DeviceBuilder> devices, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every path starts with an empty set, so the later indexer lookups on the result and on
        // the returned map never miss.
        var result = new Dictionary<MastPath, HashSet<Guid>>(); foreach (var path in paths) { cancellationToken.ThrowIfCancellationRequested(); result.Add(path, new()); }
        // Only paths ending at a mast can be hops in a route chain.
        var outgoing = paths.Where(path => path.Destination is not null).ToLookup(path => path.Source.MastId);
        foreach (var route in declarations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = Guid.Parse(route.Id);
            // Devices listed in a route's blockIds are marked as declared, whether or not the
            // route's plan is usable.
            if (RuntimeDefinitionJson.Field(route.Data, "blockIds") is { ValueKind: JsonValueKind.Array } blockArray)
            {
                foreach (var value in blockArray.EnumerateArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var device) && devices.TryGetValue(device, out var builder) && builder.DeclaredRoutes.Add(id))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }
            // Declarations that SignalRoutePlan refuses, or whose entrance or exit mast is
            // unknown, are skipped and cover nothing.
            var plan = SignalRoutePlan.Read(route, blockIds);
            if (plan.RefusalReason is not null || !masts.ContainsKey(plan.EntranceMastId) || !masts.ContainsKey(plan.ExitMastId))
            {
                continue;
            }
            // Expands a chain from the entrance mast using, at each mast, its outgoing paths as
            // hops, each with its destination mast and blocks.
            var covered = RouteChainCoverage.Cover<MastPath>(plan.EntranceMastId, plan.ExitMastId, plan.Blocks, mast =>
            {
                var hops = new List<RouteChainCoverage.Hop<MastPath>>();
                foreach (var path in outgoing[mast])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    hops.Add(new(path.Destination!.Value, path.Blocks, path));
                }
                return new(hops, null);
            }, maximumWork: null, cancellationToken: cancellationToken);
            // An unresolvable chain aborts the whole resolve with the coverage reason;
            // ParseDevice's handlers do not catch it.
            if (!covered.Resolved) throw new InvalidDataException(covered.UnresolvedReason);
            foreach (var path in covered.Covered) { cancellationToken.ThrowIfCancellationRequested(); result[path].Add(id); }
        }
        return result.ToDictionary(pair => pair.Key, pair => pair.Value.ToImmutableHashSet());
    }

    /// <summary>
    /// Iterative depth-first enumeration of every simple path from start through each seed edge.
    /// Each path stops at the first node where terminal returns true, or at a dead end, and is
    /// reported through retain. Edges that lead back onto the current path go to cycle instead.
    /// </summary>
    private static void Walk(Guid start, IReadOnlyList<RuntimeGraphEdge> starts, IReadOnlyDictionary<Guid, List<RuntimeGraphEdge>> incident, CancellationToken cancellationToken, Func<Guid, RuntimeGraphEdge, bool> terminal, Action<List<Guid>, List<RuntimeGraphEdge>, bool> retain, Action<RuntimeGraphEdge>? cycle)
    {
        foreach (var first in starts)
        {
            // Each seed edge gets fresh state, so paths from different seeds are enumerated
            // independently.
            var path = new List<Guid> { start };
            var edges = new List<RuntimeGraphEdge>();
            var visited = new HashSet<Guid> { start };
            var stack = new Stack<WalkFrame>();
            // Push extends the path, the edge list and the visited set, and opens a frame for the
            // far node.
            void Push(RuntimeGraphEdge edge)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var node = Other(edge, path[^1]);
                path.Add(node);
                edges.Add(edge);
                visited.Add(node);
                stack.Push(new(node, edge));
            }
            // Pop removes the node from visited, so another branch may pass through it again; only
            // the current path is kept free of repeats.
            void Pop()
            {
                stack.Pop(); visited.Remove(path[^1]); path.RemoveAt(path.Count - 1); edges.RemoveAt(edges.Count - 1);
            }
            Push(first);
            while (stack.TryPeek(out var frame))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The terminal test runs once per frame, and the start node itself is never
                // tested.
                if (!frame.Entered)
                {
                    frame.Entered = true;
                    // A terminal node is reported and backtracked at once, so the walk never
                    // continues beyond it.
                    if (terminal(frame.Node, frame.Incoming))
                    {
                        retain(path, edges, true);
                        Pop();
                        continue;
                    }
                }
                var nextEdges = incident[frame.Node];
                // All edges tried: a node with no edge other than the incoming one is a dead end
                // and is reported as non-terminal.
                if (frame.Next == nextEdges.Count)
                {
                    if (!frame.HadBranch)
                    {
                        retain(path, edges, false);
                    }
                    Pop();
                    continue;
                }
                var candidate = nextEdges[frame.Next++];
                // Skips only the exact edge used to arrive; a parallel edge back to the previous
                // node is a candidate and is caught below as a cycle.
                if (candidate.Id == frame.Incoming.Id)
                {
                    continue;
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Set before the cycle check, so a node whose only other edges close cycles is not
                // also reported as a dead end.
                frame.HadBranch = true;
                // Following an edge into a node already on the path would repeat a node, so it is
                // handed to cycle and skipped.
                if (visited.Contains(Other(candidate, frame.Node)))
                {
                    cycle?.Invoke(candidate);
                    continue;
                }
                Push(candidate);
            }
        }
    }

    /// <summary>
    /// The five ordinary block kinds; Turntable and TransferTable are left out, so movable devices
    /// never appear in a MastPath's Blocks.
    /// </summary>
    private static bool IsOriginalBlock(RuntimeGraphNodeKind kind) => kind is RuntimeGraphNodeKind.Block or RuntimeGraphNodeKind.Staging or RuntimeGraphNodeKind.EngineHouse or RuntimeGraphNodeKind.Industry or RuntimeGraphNodeKind.Station;
}
