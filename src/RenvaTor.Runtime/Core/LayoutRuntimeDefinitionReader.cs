/*
 * Builds one LayoutRuntimeDefinition from a required graph JSON package and a set of optional byte
 * artifacts. Read first caps the automation inputs by size and builds the automation pieces. It
 * then parses the graph, checks that the graph belongs to the requested layout, and reads nodes,
 * edges, micro-nodes and hardware bindings in that order, because each later step checks its rows
 * against what was read before it. Blocks and switch detectors are then derived from the detector
 * bindings. Structural faults throw InvalidDataException, while softer problems go into one shared
 * diagnostics list that the result exposes. Track class tokens are normalized through two fixed
 * vocabularies, one current and one legacy.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Deserializes the runtime definition package.</summary>
internal static class LayoutRuntimeDefinitionReader
{
    /// <summary>
    /// The call order inside matters: nodes come before edges, micro-nodes before hardware
    /// bindings, and bindings before blocks and switch detectors. Signal masts come before signal
    /// head bindings. A non-empty layoutId is required, and it must equal the graph's own id.
    /// </summary>
    internal static LayoutRuntimeDefinition Read(
        Guid layoutId,
        ReadOnlyMemory<byte> graph,
        ReadOnlyMemory<byte>? hardware = null,
        ReadOnlyMemory<byte>? microNodes = null,
        ReadOnlyMemory<byte>? signalMasts = null,
        ReadOnlyMemory<byte>? interlockingRoutes = null,
        ReadOnlyMemory<byte>? signalingSystems = null,
        ReadOnlyMemory<byte>? customSignalRules = null,
        ReadOnlyMemory<byte>? turnoutControls = null,
        ReadOnlyMemory<byte>? movableDevices = null,
        ReadOnlyMemory<byte>? automationObjects = null,
        ReadOnlyMemory<byte>? fastClock = null,
        ReadOnlyMemory<byte>? signalHeadBindings = null,
        ReadOnlyMemory<byte>? automationRules = null,
        ReadOnlyMemory<byte>? automationTables = null)
    {
        // Automation objects and the fast clock are each capped at 16,777,216 bytes before any
        // copy or decode, and the given refusal code becomes the exception message. A null input
        // passes the check.
        RequireAutomationInputBound(automationObjects, "automation_objects_invalid");
        RequireAutomationInputBound(fastClock, "authored_clock_artifact_bound_invalid");
        // Rule source is bounded BEFORE it is decoded (1 MiB).
        if (automationRules is { Length: > 1_048_576 })
        {
            throw new InvalidDataException("automation_rule_source_size_invalid");
        }
        // Table source is bounded BEFORE it is decoded (4 MiB).
        if (automationTables is { Length: > 4_194_304 })
        {
            throw new InvalidDataException("automation_table_source_size_invalid");
        }
        // The copies are wrapped back into ReadOnlyMemory for AutomationDefinitionReader and
        // handed as arrays to AutomationSourceDocuments.Capture, so both work from the same bytes.
        var automationObjectBytes = automationObjects?.ToArray();
        var fastClockBytes = fastClock?.ToArray();
        var automation = AutomationDefinitionReader.Read(
            automationObjectBytes is null ? (ReadOnlyMemory<byte>?)null : new ReadOnlyMemory<byte>(automationObjectBytes),
            fastClockBytes is null ? (ReadOnlyMemory<byte>?)null : new ReadOnlyMemory<byte>(fastClockBytes));
        var automationSource = AutomationSourceDocuments.Capture(automationObjectBytes, fastClockBytes);
        var automationRuleBytes = automationRules?.ToArray();
        var automationRuleCatalog = automationRuleBytes is null
            ? NativeAutomationRuleCatalog.Absent
            : NativeAutomationRuleCatalog.Read(automationRuleBytes);
        // The rule catalog is combined with the parsed automation definition, so this step must
        // follow AutomationDefinitionReader.Read. An absent catalog also goes through it.
        automationRuleCatalog = automationRuleCatalog.WithFlagmanOperations(automation);
        // The table bytes are only copied here; they are parsed at the end, together with
        // layoutId.
        var automationTableBytes = automationTables?.ToArray();
        // This root element is reused by every later reader of layout-wide members: occupancy
        // hold, railroad direction, starting positions, primary era, operating style and
        // simulation flag.
        var document = RuntimeDefinitionJson.Parse(graph, 16_777_216);
        // An empty layoutId is refused even when the graph id is also empty, so a blank id can
        // never match.
        if (layoutId == Guid.Empty || RuntimeDefinitionJson.Id(document, "id") != layoutId)
        {
            throw new InvalidDataException("Runtime graph belongs to another layout.");
        }

        // Collects non-fatal codes such as "unknown_node_type:" plus an id, in read order. The
        // result exposes the list read-only.
        var diagnostics = new List<string>();
        var nodes = RuntimeDefinitionJson.Rows(RuntimeDefinitionJson.Field(document, "nodes"))
            .Select(row => Node(row, diagnostics)).ToArray();
        // Node ids are made unique before nodeIds is built. A hash set would silently merge
        // duplicates, and an edge could then bind to either node.
        RequireDistinct(nodes.Select(n => n.Id), "graph node");
        var nodeIds = nodes.Select(n => n.Id).ToHashSet();
        // Edges are read only after nodeIds exists, so that Edge can refuse any endpoint that is
        // not a declared node.
        var edges = RuntimeDefinitionJson.Rows(RuntimeDefinitionJson.Field(document, "edges"))
            .Select(row => Edge(row, nodeIds, diagnostics)).ToArray();
        RequireDistinct(edges.Select(e => e.Id), "graph edge");
        var microRows = RuntimeDefinitionJson.Wrapped(microNodes, "items", "microNodes");
        // A row whose layoutId differs from the requested layout fails the whole read; it is not
        // skipped.
        var micro = microRows.Select(row =>
        {
            var layout = RuntimeDefinitionJson.Id(row, "layoutId");
            if (layout != layoutId)
            {
                throw new InvalidDataException("Micro-node declaration belongs to another layout.");
            }

            return new RuntimeMicroNode(
                RuntimeDefinitionJson.Id(row, "id"), layout,
                new SensorInputKey(RuntimeDefinitionJson.Id(row, "connectionId"),
                    RuntimeDefinitionJson.Text(row, "protocol", optional: true),
                    RuntimeDefinitionJson.Text(row, "nodeId", optional: true)),
                RuntimeDefinitionJson.Flag(row, "isEnabled", true), row);
        }).ToArray();
        RequireDistinct(micro.Select(d => d.Id), "micro-node declaration");
        // The protocol is not part of this key. Two declarations on the same connection and nodeId
        // with different protocols are therefore refused, because bindings look up micro-nodes by
        // this pair alone through bySlot.
        RequireDistinct(micro.Select(d => (d.Input.ConnectionId, d.Input.NodeId)),
            "micro-node slot and node");
        var bySlot = micro.ToDictionary(d => (d.Input.ConnectionId, d.Input.NodeId));
        var bindings = RuntimeDefinitionJson.Wrapped(
            hardware, "hardwareBindings", "items", "bindings").Select(row =>
            {
                var bindingId = RuntimeDefinitionJson.Id(row, "id");
                var id = RuntimeDefinitionJson.Id(row, "connectionId");
                var elementId = RuntimeDefinitionJson.Id(row, "targetElementId");
                var target = RuntimeDefinitionJson.Token(row, "targetType");
                var targetKind = EnumToken<RuntimeHardwareTarget>(target)
                    ?? throw new InvalidDataException("Hardware binding target is unknown.");
                // A present, non-null protocolAddress must be a non-negative number. A missing or
                // null one means the binding has no numeric address.
                var protocolAddressValue = RuntimeDefinitionJson.Field(row, "protocolAddress");
                int? address = protocolAddressValue.ValueKind is not (
                    JsonValueKind.Null or JsonValueKind.Undefined)
                    ? Nonnegative(RuntimeDefinitionJson.Number(row, "protocolAddress"))
                    : null;
                var node = RuntimeDefinitionJson.Text(row, "protocolNodeId", optional: true);
                var segment = RuntimeDefinitionJson.Text(row, "protocolAddressText",
                    optional: true);
                var kind = RuntimeDefinitionJson.Text(row, "protocolAddressKind", optional: true);
                // Any one of nodeId, address text or address kind being non-empty makes the
                // binding symbolic.
                var hasSymbolicAddress =
                    node.Length > 0 || segment.Length > 0 || kind.Length > 0;
                SensorInputKey input;
                // Numeric-only shape: the input key is just the connection id, with no node or
                // protocol.
                if (address.HasValue && !hasSymbolicAddress)
                {
                    input = new SensorInputKey(id);
                }
                else if (!address.HasValue && hasSymbolicAddress &&
                    bySlot.TryGetValue((id, node), out var microNode))
                {
                    input = microNode.Input;
                    MicroNodeVocabulary.RequireSegment(segment);
                    kind = MicroNodeVocabulary.AddressKind(kind);
                    // The kind is compared only after MicroNodeVocabulary normalizes it. Sensor
                    // and Block both expect "Block", and targets not listed expect "Custom". For
                    // example, a Turnout binding whose kind normalizes to "Block" is refused.
                    var expectedKind = targetKind switch
                    {
                        RuntimeHardwareTarget.Sensor or RuntimeHardwareTarget.Block => "Block",
                        RuntimeHardwareTarget.Turnout => "Turnout",
                        RuntimeHardwareTarget.Signal => "Signal",
                        RuntimeHardwareTarget.PowerDistrict => "PowerDistrict",
                        _ => "Custom"
                    };
                    if (kind != expectedKind)
                    {
                        throw new InvalidDataException(
                            "Symbolic address kind differs from its hardware target.");
                    }
                }
                else
                {
                    throw new InvalidDataException(
                        "Hardware binding has an invalid or ambiguous address shape.");
                }

                // Address text and kind are stored only for symbolic bindings. A numeric binding
                // keeps them null even when empty strings were read.
                return new RuntimeHardwareBinding(
                    bindingId,
                    elementId, targetKind, input,
                    address, address.HasValue ? null : segment,
                    address.HasValue ? null : kind,
                    RuntimeDefinitionJson.Text(row, "description", optional: true), row);
            }).ToArray();
        RequireDistinct(bindings.Select(b => b.Id), "hardware binding");
        // Sensor and Block bindings count as detectors.
        var detectorBindings = bindings.Where(b =>
            b.Target is RuntimeHardwareTarget.Sensor or RuntimeHardwareTarget.Block).ToArray();
        // A duplicate (target, detector address) pair is only reported, not refused. There is one
        // entry per duplicated group, so a target with two different duplicated addresses gets two
        // identical entries.
        foreach (var duplicate in detectorBindings
            .GroupBy(b => (b.TargetId, b.DetectorAddress())).Where(g => g.Count() > 1))
        {
            diagnostics.Add("detector_duplicate:" + duplicate.Key.TargetId.ToString("D"));
        }

        // A lookup returns an empty sequence for a missing key, so a block with no detector
        // bindings gets an empty Detectors array instead of failing.
        var detectorsByTarget = detectorBindings.ToLookup(b => b.TargetId);
        // The layout-wide default hold is read once; each block's own hold is then resolved
        // against it.
        var layoutHold = BlockOccupancyHold.ReadLayoutDefault(document, diagnostics);
        // Only node kinds that BlockKind maps become blocks, which is why the null-forgiving Value
        // below holds. Distinct collapses the duplicate detector addresses that were reported
        // above.
        var blocks = nodes.Where(n => BlockKind(n.Kind) is not null).Select(n =>
            new BlockOccupancyDefinition(n.Id, BlockKind(n.Kind)!.Value)
            {
                Detectors = detectorsByTarget[n.Id].Select(binding =>
                    binding.DetectorAddress()).Distinct().ToImmutableArray(),
                Logical = LogicalBlockOccupancyDefinition.Read(n.Id, n.ConfigJson, detectorsByTarget),
                IsDarkTerritory = BlockOccupancyDefinition.ReadDarkTerritory(n.ConfigJson),
                OwnedSensorIds = BlockOccupancyDefinition.ReadOwnedSensorIds(n.ConfigJson),
                OccupancyHold = BlockOccupancyHold.Resolve(
                    BlockOccupancyHold.ReadBlock(n.Id, n.ConfigJson, diagnostics), layoutHold),
                BridgeOverlay = n.Kind is RuntimeGraphNodeKind.BridgePier or RuntimeGraphNodeKind.BridgeSpan
                    ? BridgeBlockOverlay.Read(n.Id, n.ConfigJson)
                    : null
            }).ToArray();
        var blockIds = blocks.Select(b => b.BlockId).ToHashSet();
        // Junction nodes are the switches. Only those with at least one detector binding get an
        // entry in switchDetectors.
        var switchIds = nodes.Where(n => n.Kind == RuntimeGraphNodeKind.Junction).Select(n => n.Id)
            .ToHashSet();
        var switchDetectors = switchIds.Where(id => detectorsByTarget[id].Any())
            .ToImmutableDictionary(id => id, id => detectorsByTarget[id].Select(binding =>
                binding.DetectorAddress()).Distinct().ToImmutableArray());
        // A detector bound to anything other than a block or a junction is reported by its binding
        // id, not its target id, and it is kept in bindings.
        foreach (var orphan in detectorBindings.Where(d =>
            !blockIds.Contains(d.TargetId) && !switchIds.Contains(d.TargetId)))
        {
            diagnostics.Add("detector_target_not_block:" + orphan.Id);
        }

        // Masts are read against the nodes and are then needed by NativeSignalBindingReader, so
        // they are read before the result is built.
        var masts = SignalArtifactReader.Masts(signalMasts, nodes);
        var railroadDirection = ReadRailroadDirection(document, diagnostics);
        var startingPositions = TrainStartingPositionReader.Read(document, diagnostics);
        // Custom signal rules receive only the ids of Signal nodes, turnout controls receive every
        // node id, and automation tables are read with layoutId or set to Absent when no bytes
        // were given.
        return new LayoutRuntimeDefinition(
            layoutId, RuntimeDefinitionJson.Text(document, "name", optional: true),
            RuntimeDefinitionJson.Text(document, "operationalStateStartupPolicy", "restore-last-known"),
            RuntimeDefinitionJson.Text(document, "deviceResetStartupPolicy", "manual"),
            RuntimeDefinitionJson.Text(document, "defaultSignalingSystemCode", optional: true),
            Array.AsReadOnly(nodes), Array.AsReadOnly(edges), Array.AsReadOnly(bindings),
            Array.AsReadOnly(micro), Array.AsReadOnly(blocks), diagnostics.AsReadOnly(),
            document)
        {
            PrimaryEra = ReadPrimaryEra(document),
            SwitchDetectors = switchDetectors,
            OperatingStyle = LayoutOperatingStyleProtocol.Resolve(
                RenvaTor.Runtime.Core.Organizations.LayoutOperatingStyleReader.Read(document)),
            SimulationOnly = RenvaTor.Runtime.Core.Organizations.LayoutSimulationOnlyReader.Read(document),
            RailroadDirection = railroadDirection,
            StartingPositions = startingPositions,
            SignalMasts = masts,
            SignalHeadBindings = NativeSignalBindingReader.Read(signalHeadBindings, masts),
            SignalInterlockingRoutes = SignalArtifactReader.Routes(interlockingRoutes),
            SignalingSystems = SignalingCatalog.Read(signalingSystems),
            CustomSignalRules = CustomSignalRuleBundle.Read(customSignalRules,
                nodes.Where(n => n.Kind == RuntimeGraphNodeKind.Signal).Select(n => n.Id)),
            TurnoutControls = TurnoutControlCatalog.Read(turnoutControls, nodeIds),
            RawMovableDevices = RawMovableDeviceCatalog.Read(movableDevices),
            Automation = automation,
            AutomationSource = automationSource,
            AutomationRules = automationRuleCatalog,
            AutomationTables = automationTableBytes is null
                ? NativeAutomationTableCatalog.Absent
                : NativeAutomationTableCatalog.Read(automationTableBytes, layoutId)
        };

        // Unlike the railroad direction, a bad era fails the whole load. A missing or null era
        // gives null, and any other value must be a string that NpcCrewVocabulary.Era accepts.
        string? ReadPrimaryEra(JsonElement root)
        {
            var value = RuntimeDefinitionJson.Field(root, "primaryEra");
            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return null;
            }

            string? era;
            if (value.ValueKind != JsonValueKind.String
                || (era = value.GetString()) == null
                || !NpcCrewVocabulary.Era(era))
            {
                throw new InvalidDataException("layout_primary_era_invalid");
            }

            return era;
        }
    }

    /// <summary>
    /// An unknown nodeType never throws. The node is kept as Unknown and a diagnostic is added.
    /// </summary>
    private static RuntimeGraphNode Node(JsonElement row, List<string> diagnostics)
    {
        var id = RuntimeDefinitionJson.Id(row, "id");
        var nodeType = RuntimeDefinitionJson.Token(row, "nodeType");
        var kind = EnumToken<RuntimeGraphNodeKind>(nodeType) ?? RuntimeGraphNodeKind.Unknown;
        if (kind == RuntimeGraphNodeKind.Unknown)
        {
            diagnostics.Add("unknown_node_type:" + id);
        }

        var trackClassValue = RuntimeDefinitionJson.Field(row, "trackClass");
        // A missing or null trackClass means the node has no class and adds no diagnostic. Nodes
        // always use the current vocabulary, never the legacy one.
        var hasTrackClass = trackClassValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
        var token = hasTrackClass ? RuntimeDefinitionJson.Token(row, "trackClass") : "";
        // A present but blank token gives null and, because it is not "Unclassified", a
        // diagnostic. A numeric token is an index into TrackClasses, so "3" reads as "Yard".
        var trackClass = hasTrackClass && !string.IsNullOrWhiteSpace(token) ? TrackClass(token, false) : null;
        if (hasTrackClass && trackClass is null && !NamedUnclassified(token))
        {
            diagnostics.Add("unclassified_node:" + id);
        }

        return new RuntimeGraphNode(
            id, RuntimeDefinitionJson.Text(row, "name", optional: true), kind, nodeType,
            RuntimeDefinitionJson.Number(row, "gridX"), RuntimeDefinitionJson.Number(row, "gridY"),
            RuntimeDefinitionJson.Coordinate(row, "worldX"), RuntimeDefinitionJson.Coordinate(row, "worldY"),
            RuntimeDefinitionJson.Coordinate(row, "worldZ"), NullableGraphNumber(row, "maxSpeedMph"),
            RuntimeDefinitionJson.Text(row, "configJson", optional: true), row, trackClass, hasTrackClass,
            FraTrackClass(row));
    }

    /// <summary>
    /// Both endpoints must already be declared nodes, so Edge relies on the completed nodeIds set.
    /// </summary>
    private static RuntimeGraphEdge Edge(JsonElement row, HashSet<Guid> nodeIds, List<string> diagnostics)
    {
        var id = RuntimeDefinitionJson.Id(row, "id");
        var sourceId = RuntimeDefinitionJson.Id(row, "sourceNodeId");
        var targetId = RuntimeDefinitionJson.Id(row, "targetNodeId");
        if (!nodeIds.Contains(sourceId) || !nodeIds.Contains(targetId))
        {
            throw new InvalidDataException("Runtime edge references an undeclared node.");
        }

        var token = RuntimeDefinitionJson.Token(row, "trackClass");
        // A blank trackClass marks the edge as legacy. The edgeType token is then read through the
        // legacy vocabulary and reported as track_class_absent, and that token is the one stored
        // on the edge.
        var legacy = string.IsNullOrWhiteSpace(token);
        if (legacy)
        {
            token = RuntimeDefinitionJson.Token(row, "edgeType");
            diagnostics.Add("track_class_absent:" + id);
        }

        var trackClass = TrackClass(token, legacy);
        // A legacy edge is reported as unclassified even when its token is "Unclassified", because
        // only current tokens may name that class.
        if (trackClass is null && (legacy || !NamedUnclassified(token)))
        {
            diagnostics.Add("unclassified_edge:" + id);
        }

        var states = RuntimeDefinitionJson.Field(row, "requiredTurnoutStates");
        // A JSON null gives no constraints; every other value is read as rows.
        IEnumerable<JsonElement> stateRows = states.ValueKind == JsonValueKind.Null
            ? Array.Empty<JsonElement>()
            : RuntimeDefinitionJson.Rows(states);
        var constraints = stateRows.Select(state =>
        {
            var cellId = RuntimeDefinitionJson.Text(state, "turnoutCellId", optional: true);
            var port = RuntimeDefinitionJson.Text(state, "port", optional: true);
            var requiredState = RuntimeDefinitionJson.Text(state, "requiredState", optional: true);
            // Each constraint needs a turnout cell id and a required state; the port may be empty.
            if (string.IsNullOrWhiteSpace(cellId) || string.IsNullOrWhiteSpace(requiredState))
            {
                throw new InvalidDataException("Turnout traversal constraint is incomplete.");
            }

            return new RuntimeTurnoutConstraint(cellId, port, requiredState);
        }).ToArray();

        return new RuntimeGraphEdge(
            id, sourceId, targetId, EdgeLengthMm(row, id), NullableGraphNumber(row, "maxSpeedMph"),
            RuntimeDefinitionJson.Flag(row, "isBidirectional", false), trackClass, token, legacy,
            RuntimeDefinitionJson.Text(row, "sourcePortName", optional: true),
            RuntimeDefinitionJson.Text(row, "targetPortName", optional: true),
            RuntimeDefinitionJson.Text(row, "configJson", optional: true),
            Array.AsReadOnly(constraints), row, NativeCalibrationGradePath.ReadOptionalPct(row));
    }

    /// <summary>Reads the authored layout railroad-direction member as data only.</summary>
    /// <remarks>
    /// An absent member, an explicit <c>null</c>, or an unset inner pair all mean
    /// <see cref="LayoutRailroadDirection.NotSet"/>: the layout opts out of the convention and no
    /// platform side is derived. A present but unrecognized shape is recorded as a diagnostic and
    /// likewise falls back to <see cref="LayoutRailroadDirection.NotSet"/>, so a malformed
    /// convention does not fail the whole layout load.
    /// </remarks>
    private static LayoutRailroadDirection ReadRailroadDirection(JsonElement root, List<string> diagnostics)
    {
        // The pair is recognized only when both pair and eastScreenDirection are strings and
        // RailroadDirection.IsValid accepts them.
        var member = RuntimeDefinitionJson.Field(root, "railroadDirection");
        if (member.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return LayoutRailroadDirection.NotSet;
        }

        if (member.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add("railroad_direction_unrecognized");
            return LayoutRailroadDirection.NotSet;
        }

        RailroadDirection? pair = null;
        var pairField = TryGetStringField(member, "pair");
        var eastField = TryGetStringField(member, "eastScreenDirection");
        if (pairField.present && eastField.present && pairField.value != null && eastField.value != null)
        {
            var candidate = new RailroadDirection(pairField.value, eastField.value);
            if (candidate.IsValid)
            {
                pair = candidate;
            }
        }

        // The diagnostic is skipped only when both members are absent or null. For example,
        // {pair:"x"} with no eastScreenDirection reads east as present but null, so pair stays
        // null and the diagnostic is added. {pair:5} reads as not present and is also reported.
        // Overrides are still read when pair is null.
        if (pair == null && (!pairField.present || !eastField.present || pairField.value != null || eastField.value != null))
        {
            diagnostics.Add("railroad_direction_unrecognized");
        }

        var overrides = ImmutableArray.CreateBuilder<SubdivisionRailroadDirection>();
        var overridesNode = RuntimeDefinitionJson.Field(member, "subdivisionOverrides");
        if (overridesNode.ValueKind == JsonValueKind.Array)
        {
            // seen makes the first record for a subdivision id win. Each dropped record adds its
            // own diagnostic.
            var seen = new HashSet<Guid>();
            foreach (var element in overridesNode.EnumerateArray())
            {
                // At most 512 overrides: a record over the limit, with a duplicate subdivision id, or
                // unparsable is dropped with the diagnostic below rather than aborting the layout load.
                SubdivisionRailroadDirection? accepted;
                // The cap counts accepted records and is checked first, so records past it are not
                // parsed at all.
                if (overrides.Count >= 512 || (accepted = ReadSubdivisionOverride(element)) == null || !seen.Add(accepted.SubdivisionId))
                {
                    diagnostics.Add("railroad_direction_subdivision_override_unrecognized");
                    continue;
                }

                overrides.Add(accepted);
            }
        }
        else if (overridesNode.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            diagnostics.Add("railroad_direction_subdivision_override_unrecognized");
        }

        return new LayoutRailroadDirection(pair, overrides.ToImmutable());
    }

    /// <summary>
    /// The null case passes; only present inputs over 16,777,216 bytes are refused.
    /// </summary>
    private static void RequireAutomationInputBound(ReadOnlyMemory<byte>? source, string refusal)
    {
        if (source is { Length: > 16_777_216 })
        {
            throw new InvalidDataException(refusal);
        }
    }

    /// <summary>
    /// Only an explicit JSON null short-circuits to 0. Every other kind goes to Measure, and a
    /// negative result throws.
    /// </summary>
    private static double NullableGraphNumber(JsonElement row, string field) =>
        RuntimeDefinitionJson.Field(row, field).ValueKind is not JsonValueKind.Null
            ? Nonnegative(RuntimeDefinitionJson.Measure(row, field))
            : 0;

    private static double EdgeLengthMm(JsonElement row, Guid edgeId)
    {
        // A JSON null is an edge without a measured length, so it stays 0; a stated zero is refused.
        var value = NullableGraphNumber(row, "lengthMm");
        // Because null and a stated 0 both come back as 0, the value kind tells them apart: only a
        // Number kind is refused.
        if (value == 0 && RuntimeDefinitionJson.Field(row, "lengthMm").ValueKind == JsonValueKind.Number)
        {
            throw new InvalidDataException(
                $"Runtime graph edge {edgeId} states a length of 0; an edge with no measured length is written as null.");
        }

        return value;
    }

    private static int? FraTrackClass(JsonElement row)
    {
        // Missing or null gives null. Any other value must be a whole number from 1 to 5
        // inclusive, so 0 or 6 throws.
        if (RuntimeDefinitionJson.Field(row, "FraTrackClass").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        var number = RuntimeDefinitionJson.Number(row, "FraTrackClass");
        if (number < 1 || number > 5)
        {
            throw new InvalidDataException("Runtime field FraTrackClass must be from 1 through 5.");
        }
        return number;
    }

    /// <summary>
    /// Zero is allowed; only values below zero throw.
    /// </summary>
    private static int Nonnegative(int value)
    {
        if (value < 0)
        {
            throw new InvalidDataException("Runtime size, speed or numeric address is negative.");
        }
        return value;
    }

    private static double Nonnegative(double value)
    {
        // Written as a negated comparison so that NaN, which fails every comparison, is refused as
        // well.
        if (!(value >= 0))
        {
            throw new InvalidDataException("Runtime size or speed is negative.");
        }
        return value;
    }

    /// <summary>
    /// Any stops at the first value the set has already seen. Default equality is used, so tuple
    /// keys compare member by member.
    /// </summary>
    private static void RequireDistinct<T>(IEnumerable<T> values, string kind)
    {
        var seen = new HashSet<T>();
        if (values.Any(value => !seen.Add(value)))
        {
            throw new InvalidDataException("Runtime definition has a duplicate " + kind + ".");
        }
    }

    /// <summary>
    /// The token is matched either as a number or as a name, trimmed in both cases.
    /// </summary>
    private static T? EnumToken<T>(string token) where T : struct, Enum
    {
        var trimmed = token.Trim();
        // NumberStyles.None accepts no sign, so "-1" is not parsed as a number and falls through
        // to name matching, where it returns null. A parsed number must be a defined value of T.
        if (int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return Enum.IsDefined(typeof(T), value) ? (T)Enum.ToObject(typeof(T), value) : null;
        }
        // Names match without regard to case, so "junction" finds Junction.
        foreach (var name in Enum.GetValues<T>())
        {
            if (name.ToString().Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        return null;
    }
    /// <summary>
    /// Order matters, because numeric tokens index into this array: "0" is Main and "9" is
    /// Maintenance.
    /// </summary>
    private static readonly string[] TrackClasses =
        ["Main", "Branch", "Siding", "Yard", "Lead", "Industry", "Staging",
            "Interchange", "Runaround", "Maintenance"];
    /// <summary>
    /// "Mainline" and "Industrial" exist only here; TrackClass renames them to Main and Industry.
    /// </summary>
    private static readonly string[] LegacyClasses =
        ["Mainline", "Branch", "Siding", "Yard", "Industrial"];
    private static string? TrackClass(string token, bool legacy)
    {
        var value = token.Trim();
        var values = legacy ? LegacyClasses : TrackClasses;
        // An index outside the chosen array becomes "", which matches no class and yields null.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
        {
            value = index >= 0 && index < values.Length ? values[index] : "";
        }

        // A legacy token must be one of the legacy names. For example, "Lead" read as an edgeType
        // yields null.
        if (legacy && !LegacyClasses.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // The renames also apply to current tokens, so a trackClass of "Mainline" still reads as
        // Main.
        if (value.Equals("Mainline", StringComparison.OrdinalIgnoreCase))
        {
            value = "Main";
        }
        if (value.Equals("Industrial", StringComparison.OrdinalIgnoreCase))
        {
            value = "Industry";
        }

        // The match returns the canonical casing from TrackClasses, so "branch" comes back as
        // "Branch".
        return TrackClasses.FirstOrDefault(name => name.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    private static bool NamedUnclassified(string token) =>
        token.Trim().Equals("Unclassified", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kinds not listed, such as Junction or Signal, return null and never become occupancy blocks.
    /// </summary>
    private static BlockNodeKind? BlockKind(RuntimeGraphNodeKind kind) => kind switch
    {
        RuntimeGraphNodeKind.Block => BlockNodeKind.Block,
        RuntimeGraphNodeKind.Staging => BlockNodeKind.Staging,
        RuntimeGraphNodeKind.Station => BlockNodeKind.Station,
        RuntimeGraphNodeKind.EngineHouse => BlockNodeKind.EngineHouse,
        RuntimeGraphNodeKind.Industry => BlockNodeKind.Industry,
        RuntimeGraphNodeKind.Turntable => BlockNodeKind.Turntable,
        RuntimeGraphNodeKind.TransferTable => BlockNodeKind.TransferTable,
        _ => null
    };

    /// <summary>Reads one subdivision railroad-direction override record, or null when it is unusable.</summary>
    internal static SubdivisionRailroadDirection? ReadSubdivisionOverride(JsonElement row)
    {
        // A non-object row is rejected here, before TryGetStringField enumerates its members.
        if (row.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var subdivisionField = TryGetStringField(row, "subdivisionId");
        var divisionField = TryGetStringField(row, "divisionId");
        var nameField = TryGetStringField(row, "name");
        var pairField = TryGetStringField(row, "pair");
        var eastField = TryGetStringField(row, "eastScreenDirection");
        // The subdivision id must parse and be non-empty, while the division id only has to parse.
        // The name may be missing or null, which becomes an empty string, but a non-string name is
        // rejected, and a name longer than 240 characters is refused. Pair and eastScreenDirection
        // must both be strings.
        if (!Guid.TryParse(subdivisionField.value, out var subdivisionId) || subdivisionId == Guid.Empty
            || !Guid.TryParse(divisionField.value, out var divisionId)
            || !nameField.present || (nameField.value?.Length ?? 0) > 240
            || pairField.value == null || eastField.value == null)
        {
            return null;
        }

        var direction = new RailroadDirection(pairField.value, eastField.value);
        return direction.IsValid
            ? new SubdivisionRailroadDirection(subdivisionId, divisionId, nameField.value ?? string.Empty, direction)
            : null;
    }

    /// <summary>
    /// Finds a member by a case-insensitive name. An absent or null member reads as present without a
    /// value; a member that is neither a string nor null reads as not present.
    /// </summary>
    internal static (bool present, string? value) TryGetStringField(JsonElement row, string name)
    {
        JsonElement value = default;
        foreach (var property in row.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                break;
            }
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            return (true, value.GetString());
        }

        return value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? (true, null)
            : (false, null);
    }
}
