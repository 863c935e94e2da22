using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Resolves approved turnout authority without changing panel geometry or mutation semantics.
/// </summary>
internal static class TurnoutControlProjection
{
    /// <summary>
    /// Returns the published catalog for designed panels, or a canonical catalog from topology panels.
    /// </summary>
    internal static TurnoutControlCatalog Resolve(LayoutRuntimeDefinition layout)
    {
        // Bare and empty designs rebuild the catalog from topology panels. Every other source
        // returns the stored catalog unchanged.
        if (layout.PanelDocument.Source is PanelDocumentSource.BareDesign or
            PanelDocumentSource.EmptyDesign)
        {
            return FromPanels(SelectTurnoutPanels(layout), layout.Nodes.Select(n => n.Id),
                ServedClasses(layout));
        }

        return layout.TurnoutControls;
    }

    /// <summary>
    /// Returns a lookup of the track-class vocabulary each turnout's connected blocks carry.
    /// </summary>
    /// <param name="layout">Runtime shell providing the blocks designation.</param>
    internal static Func<Guid, IReadOnlyList<string>> ServedClasses(
        LayoutRuntimeDefinition layout)
    {
        BlockDesignations designations = BlockDesignations.For(layout);
        // The null-forgiving operator filters nothing. A null class reaches DeriveOwnership, which
        // counts it as unknown.
        return node => designations.BlocksServedBy(node)
            .Select(block => designations.Class(block).Value!)
            .ToArray();
    }

    /// <summary>
    /// Removes band-one cells of movable junctions that are not turnout cells.
    /// </summary>
    /// <param name="layout">Runtime shell providing the panel and the current topology.</param>
    internal static RuntimePanelDocument SelectTurnoutPanels(LayoutRuntimeDefinition layout)
    {
        FrozenSet<Guid> movables = layout.Nodes
            .Where(node => node.Kind is RuntimeGraphNodeKind.JunctionTwoWay or
                RuntimeGraphNodeKind.JunctionThreeWay)
            .Select(node => node.Id)
            .ToFrozenSet();
        return layout.PanelDocument with
        {
            Panels = layout.PanelDocument.TopologyPanels.Select(panel => panel with
            {
                Cells = panel.Cells
                    .Where(cell => cell.Band != 1
                        || cell.GraphNodeId is not { } id || !movables.Contains(id)
                        || cell.ElementTypeCode.StartsWith(
                            "turnout", StringComparison.OrdinalIgnoreCase))
                    .ToImmutableArray()
            }).ToImmutableArray()
        };
    }

    /// <summary>
    /// Derives one canonical catalog from panel turnout cells and assigned authored behavior.
    /// </summary>
    /// <param name="document">Panel document whose band-one turnout cells are controls.</param>
    /// <param name="graphNodes">Current graph nodes, including printed no-topology turnouts.</param>
    /// <param name="servedClasses">Track classes carried by a turnout's connected blocks.</param>
    internal static TurnoutControlCatalog FromPanels(
        RuntimePanelDocument document,
        IEnumerable<Guid> graphNodes,
        Func<Guid, IReadOnlyList<string>>? servedClasses = null)
    {
        // With no lookup, every turnout serves no classes, and DeriveOwnership then returns
        // dispatcher with no review flag.
        servedClasses ??= _ => Array.Empty<string>();
        JsonArray array = new();
        foreach (RuntimePanel panel in document.Panels)
        {
            // Ordering by node id makes the row order within a panel independent of cell order.
            // Across panels, rows follow panel order.
            foreach (RuntimePanelCell cell in panel.Cells
                .Where(current => current.Band == 1 && current.GraphNodeId.HasValue)
                .OrderBy(current => current.GraphNodeId))
            {
                // This is checked before adding, so 10000 rows across all panels are accepted and
                // the next one throws rather than being truncated.
                if (array.Count >= 10000)
                {
                    throw new InvalidDataException(
                        "Current turnout controls exceed the row bound.");
                }

                if (!cell.ElementTypeCode.StartsWith("turnout", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Turnout cell type is unresolved.");
                }

                // The default element has kind Undefined and stands for "no authored behavior".
                // The helpers below then return their defaults.
                JsonElement behavior = default;
                if (!string.IsNullOrWhiteSpace(cell.ConfigJson))
                {
                    behavior = RuntimeDefinitionJson.Field(
                        RuntimeDefinitionJson.Parse(
                            Encoding.UTF8.GetBytes(cell.ConfigJson), 16777216),
                        "turnoutBehavior");
                }

                // A missing turnoutBehavior is accepted. Null, arrays, strings and numbers are
                // rejected.
                if (behavior.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
                {
                    throw new InvalidDataException(
                        "Authored turnout behavior must be an object.");
                }

                string controlType = ConfigText(behavior, "controlType", "powered");
                if (string.IsNullOrWhiteSpace(controlType)) controlType = "powered";
                string? ownership = ConfigText(behavior, "ownership", string.Empty);
                bool ownershipAssumed = false;
                // A blank ownership is derived from served classes. An assumed result marks the
                // row with ownershipNeedsReview.
                if (string.IsNullOrWhiteSpace(ownership))
                {
                    (ownership, ownershipAssumed) = DeriveOwnership(
                        servedClasses(cell.GraphNodeId!.Value));
                }
                bool manual = controlType.Equals(
                    "manual", StringComparison.OrdinalIgnoreCase);
                int? address = ConfigAddress(behavior, "dccAddress");
                int? address2 = ConfigAddress(behavior, "dccAddress2");
                string? wiring = ConfigText(behavior, "threeWayWiring", string.Empty);
                // Both checks are case-insensitive. The type must equal "turnout-three-way"
                // exactly, and wiring must be "single".
                bool singleDecoder = cell.ElementTypeCode.Equals(
                    "turnout-three-way", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(wiring, "single", StringComparison.OrdinalIgnoreCase);
                // For a manual turnout both addresses are null. Otherwise a positive cell address
                // wins over the authored one: cell 12 with authored 40 gives 12, and cell 0 with
                // authored 40 gives 40.
                JsonObject actor = new()
                {
                    ["nodeGuid"] = cell.GraphNodeId!.Value,
                    ["controlType"] = controlType.ToLowerInvariant(),
                    ["ownership"] = ownership!.ToLowerInvariant(),
                    ["dccAddress"] = manual ? null
                        : (cell.DccAddress > 0 ? cell.DccAddress : address),
                    ["dccAddress2"] = manual || singleDecoder ? null : address2,
                    ["pulseMode"] = IsPulse(behavior),
                    ["switchTimeMs"] = SwitchTime(behavior),
                    ["elementType"] = cell.ElementTypeCode
                };
                if (!string.IsNullOrWhiteSpace(wiring))
                {
                    actor["threeWayWiring"] = wiring;
                }
                // sendSwitchOff is written only when authored as a JSON boolean. Any other kind
                // leaves the field absent.
                if (behavior.ValueKind == JsonValueKind.Object &&
                    RuntimeDefinitionJson.Field(behavior, "sendSwitchOff") is
                        { ValueKind: JsonValueKind.True or JsonValueKind.False } sendSwitchOff)
                {
                    actor["sendSwitchOff"] = sendSwitchOff.ValueKind == JsonValueKind.True;
                }
                if (singleDecoder && behavior.ValueKind == JsonValueKind.Object &&
                    RuntimeDefinitionJson.Field(behavior, "singleDecoder") is { ValueKind: not JsonValueKind.Undefined } decoder)
                {
                    // The JsonElement is re-parsed from raw text so the node does not depend on
                    // the parsed document.
                    actor["singleDecoder"] = JsonNode.Parse(decoder.GetRawText());
                }
                if (ownershipAssumed)
                {
                    actor["ownershipNeedsReview"] = true;
                }
                // Restrictions are read from the whole cell ConfigJson, not from turnoutBehavior,
                // and are validated against the element type before conversion.
                JsonObject? restrictions = NorraTia.Domain.RenvaTor
                    .ConfigJson.TurnoutRestrictions.ToWire(
                        TurnoutControlCatalog.Validated(
                            NorraTia.Domain.RenvaTor.ConfigJson.TurnoutRestrictions
                                .Read(cell.ConfigJson), cell.ElementTypeCode));
                if (restrictions is not null)
                {
                    actor["restrictions"] = restrictions;
                }
                if (behavior.ValueKind == JsonValueKind.Object &&
                    RuntimeDefinitionJson.Field(behavior, "stateOutputs") is
                        { ValueKind: JsonValueKind.Object } outputs)
                {
                    actor["stateOutputs"] = JsonNode.Parse(outputs.GetRawText());
                }
                array.Add(actor);
            }
        }
        // The rows are serialized and read back through the catalog reader. A panel-derived
        // catalog therefore passes the same checks as a stored one, including the graph node list.
        return TurnoutControlCatalog.Read(
            JsonSerializer.SerializeToUtf8Bytes(array), graphNodes);
    }

    /// <summary>
    /// The dispatcher claims shared, unknown, and mainline turnouts; the local
    /// station is the exclusive owner of every purely non-mainline turnout.
    /// </summary>
    /// <param name="served">Track classes carried by the turnout's connected blocks.</param>
    internal static (string Ownership, bool Assumed) DeriveOwnership(
        IReadOnlyList<string?> served)
    {
        bool mainline = served.Any(IsMain);
        bool nonMain = served.Any(value => value is not null && !IsMain(value));
        bool unknown = served.Any(value => value is null);
        if (mainline)
        {
            return ("dispatcher", nonMain);
        }
        if (nonMain)
        {
            return unknown ? ("dispatcher", true) : ("local", false);
        }
        return ("dispatcher", false);
    }

    /// <summary>
    /// Matches the classifier's case-insensitive "Main" spelling.
    /// </summary>
    /// <param name="trackClass">One connected block's track class.</param>
    private static bool IsMain(string? trackClass) =>
        string.Equals(trackClass, "Main", StringComparison.OrdinalIgnoreCase);

    private static bool IsPulse(JsonElement block)
    {
        return block.ValueKind == JsonValueKind.Object &&
            RuntimeDefinitionJson.Field(block, "pulseMode").ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Missing, zero, negative, fractional or out-of-range values all give 0.
    /// </summary>
    private static int SwitchTime(JsonElement block)
    {
        if (block.ValueKind == JsonValueKind.Object &&
            RuntimeDefinitionJson.Field(block, "switchTimeMs") is { ValueKind: JsonValueKind.Number } time &&
            time.TryGetInt32(out int value) && value > 0)
        {
            return value;
        }
        return 0;
    }

    private static string? ConfigText(JsonElement config, string key, string absent)
    {
        return config.ValueKind == JsonValueKind.Undefined
            ? absent
            : RuntimeDefinitionJson.Text(config, key, absent, true);
    }

    /// <summary>
    /// Absent, null and zero give null. A negative value throws.
    /// </summary>
    private static int? ConfigAddress(JsonElement config, string key)
    {
        if (config.ValueKind == JsonValueKind.Undefined ||
            RuntimeDefinitionJson.Field(config, key) is
                { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null })
        {
            return null;
        }

        int value = RuntimeDefinitionJson.Number(config, key, 0);
        if (value < 0)
        {
            throw new InvalidDataException("Authored turnout address is negative.");
        }
        return value == 0 ? null : value;
    }
}

/// <summary>
/// A turnout feedback address carrying the input key plus either a native
/// numeric address or a symbolic address.
/// </summary>
/// <param name="Input">The validated input key.</param>
/// <param name="NumericAddress">The native address, or <see langword="null"/> for symbolic keys.</param>
/// <param name="SymbolicAddress">The symbolic value, or <see langword="null"/> for native addresses.</param>
internal sealed record TurnoutFeedbackAddress(
    SensorInputKey Input, int? NumericAddress, string? SymbolicAddress = null)
{
    /// <summary>Gets the point index: 1 names the first point, 2 the second.</summary>
    internal int Points { get; init; } = 1;

    /// <summary>
    /// Builds a native points address.
    /// </summary>
    /// <param name="connection">Connection identity.</param>
    /// <param name="address">Native point address.</param>
    internal static TurnoutFeedbackAddress Native(Guid connection, int address) =>
        new(new SensorInputKey(connection), address);

    /// <summary>
    /// Validates the point index, invariant value kind, and address domain.
    /// </summary>
    internal void Validate()
    {
        ArgumentNullException.ThrowIfNull(Input);
        // Point 2 exists only on native addresses, so a symbolic key with Points 2 is rejected.
        if (Points is not 1 and not 2 || (Points == 2 && Input.Protocol is not null))
        {
            throw new InvalidDataException(
                "Turnout points must be the first or second of a native address.");
        }

        // A native key needs a positive numeric address and no symbolic one. A protocol key needs
        // no numeric address and a valid symbolic segment.
        if (Input.Protocol is null)
        {
            if (NumericAddress is not > 0 || SymbolicAddress is not null)
            {
                throw new InvalidDataException(
                    "Turnout native address is invalid.");
            }
        }
        else
        {
            if (NumericAddress is not null)
            {
                throw new InvalidDataException(
                    "Turnout address has mixed protocols.");
            }
            MicroNodeVocabulary.RequireSegment(SymbolicAddress);
        }
    }
}

/// <summary>
/// Signals that a sampled powered turnout reading differs from the promised one.
/// </summary>
/// <param name="expected">Readings promised by the awaiting record.</param>
internal sealed class TurnoutFeedbackChangedException(
    SensorFeedbackStore source,
    System.Collections.Generic.IReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> expected,
    TurnoutFeedbackAddress address,
    TurnoutFeedbackReading prior,
    TurnoutFeedbackReading current)
    : System.Exception("Powered turnout feedback is stale.")
{
    /// <summary>Gets the feedback store that was sampled.</summary>
    internal SensorFeedbackStore FeedbackSource { get; } =
        source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>Gets the readings this plan promised.</summary>
    internal System.Collections.Generic.IReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> Expected { get; } =
        expected ?? throw new ArgumentNullException(nameof(expected));

    /// <summary>Gets the single key the current sample attributes the failure to.</summary>
    internal TurnoutFeedbackAddress Address { get; } = address;

    /// <summary>Gets the prior reading of that key.</summary>
    internal TurnoutFeedbackReading Prior { get; } = prior;

    /// <summary>Gets the changed reading.</summary>
    internal TurnoutFeedbackReading Current { get; } = current;
}

/// <summary>
/// One immutable point reading. <see cref="Position"/> may be straight, thrown,
/// or indeterminate while the confirmed marker still states whether positive
/// evidence names the current input epoch.
/// </summary>
/// <param name="Position">The observed declared turnout position.</param>
/// <param name="Confirmed">Whether <paramref name="Position"/> carries positive current-epoch evidence.</param>
/// <param name="InputEpoch">The input epoch value the feedback listener installed.</param>
/// <param name="Version">The strictly ordered feedback-source version.</param>
/// <param name="Reason">The advisory diagnostic explaining indeterminacy.</param>
internal sealed record TurnoutFeedbackReading(
    TurnoutPosition Position,
    bool Confirmed,
    Guid? InputEpoch,
    long Version,
    string? Reason = null)
{
    /// <summary>Gets the wall-clock stamp of the command this reading's selection answers.</summary>
    internal DateTimeOffset? CommandedAtUtc { get; init; }

    /// <summary>Gets whether the DCC answer is a reported state rather than echo or rejection.</summary>
    internal bool ReportsPosition { get; init; }

    /// <summary>Gets whether a pre-epoch command-state answer is accepted as evidence.</summary>
    internal bool AwaitingAcceptance { get; init; }

    /// <summary>Gets when the accepting select or switch command was issued.</summary>
    internal DateTimeOffset? AwaitingSinceUtc { get; init; }

    /// <summary>Gets whether the confirming answer came from another device's select or switch command.</summary>
    internal bool CommandedByAnotherDevice { get; init; }
}
