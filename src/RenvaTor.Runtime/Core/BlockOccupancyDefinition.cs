namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

/// <summary>One configured occupancy definition: either a positional sensor-block (any number of detectors)
/// or a logical flagman-composed block.</summary>
internal sealed record BlockOccupancyDefinition(Guid BlockId, BlockNodeKind Kind)
{
    /// <summary>Creates a positional definition with its first detector when no detector list is allocated yet.</summary>
    internal BlockOccupancyDefinition(Guid blockId, BlockNodeKind kind, SensorAddress? sensor)
        : this(blockId, kind)
    {
        // A null sensor gives an empty, non-default array, so HasDetectors is false.
        Detectors = sensor is null ? [] : ImmutableArray.Create(sensor);
    }

    /// <summary>Positional detectors. The derived layer has no detector ceiling, for ordinary track blocks or a bridge span.</summary>
    internal ImmutableArray<SensorAddress> Detectors { get; init; } = [];
    /// <summary>
    /// IsDefaultOrEmpty also covers a default (uninitialised) array, so this returns false instead
    /// of throwing when Detectors was never assigned.
    /// </summary>
    internal bool HasDetectors => !Detectors.IsDefaultOrEmpty;

    /// <summary>Whether occupancy could likewise be <em>read</em> rather than inferred: a block carrying at least one detector or a flagman trigger. A block without either keeps its departure-time inference.</summary>
    internal bool IsSensed => HasDetectors || Logical is { UnresolvedReason: null };

    /// <summary>The flagman-composed carrier definition; <c>null</c> for a purely positional or bridge block.</summary>
    internal LogicalBlockOccupancyDefinition? Logical { get; init; }

    /// <summary>The armable indicator closures attributed to the logical carrier; empty for a
    /// purely positional block.</summary>
    internal ImmutableArray<Guid> IndicatorContacts =>
        Logical?.IndicatorContacts ?? ImmutableArray<Guid>.Empty;

    /// <summary>The flagman composition ids used only by the enabling indicator baseline.</summary>
    internal ImmutableArray<Guid> CompositionFlagmanIds => Logical?.FlagmanIds ?? ImmutableArray<Guid>.Empty;

    /// <summary>Whether this definition carries a flagman composition (detectors or missing trigger).
    /// Such a block enables indicator latching; a merely indicator-fed or purely positional block does
    /// not.</summary>
    internal bool IsComposed => Logical is not null;
    /// <summary>Bridge-scoped sensor identities owned by a switchbox block. These are considered
    /// geometrically because switch geometry must observe the sensor active state while rails set
    /// identity authority uses the composite overlay.</summary>
    internal ImmutableArray<Guid> OwnedSensorIds { get; init; } = [];
    /// <summary>
    /// A switchbox counts as a bridge here. It is therefore never TrainTripped and always
    /// NeedsFreshEvidence.
    /// </summary>
    internal bool IsBridge => Kind is BlockNodeKind.Bridge or BlockNodeKind.Switchbox;

    /// <summary>Optional outer clear-entry or swept-route overlay for a bridge or switchbox.</summary>
    internal BridgeBlockOverlay? BridgeOverlay { get; init; }

    /// <summary>Whether this block is explicitly configured as a dark-territory approach block.</summary>
    internal bool IsDarkTerritory { get; init; }
    /// <summary>
    /// Sensing takes precedence, so a dark-territory block that has a detector or a resolved
    /// trigger reports Sensed, not Dark.
    /// </summary>
    internal BlockDetection Detection =>
        IsSensed ? BlockDetection.Sensed : IsDarkTerritory ? BlockDetection.Dark : BlockDetection.Undetected;

    /// <summary>Whether occupancy of this block can drive the train-operation interlocking: the focused
    /// guard against an unknown edge. This intentionally excludes the arrival-edge designation below.</summary>
    internal bool TrainTripped =>
        !IsDarkTerritory && !IsBridge && (HasDetectors || (Logical is { UnresolvedReason: null } && !IndicatorContacts.IsDefaultOrEmpty));

    /// <summary>
    /// Whether positive or negative occupancy of this block is decisive simulation evidence. This is
    /// deliberately distinct from physical cleanliness, so a route open up to its protecting signal may
    /// already confirm arrival into that signal's own block.
    /// </summary>
    internal bool PositionalEvidence => HasDetectors;

    /// <summary>Whether this block's occupancy is unknown at session start: a date-only simulation reset or
    /// resumption has no prior occupancy observation. This holds for every block needing fresh evidence
    /// and for sidings and stations.</summary>
    internal bool StartsUnknown => NeedsFreshEvidence || Kind is BlockNodeKind.Siding or BlockNodeKind.Station;

    /// <summary>
    /// Whether a newly inferred or started train needs fresh evidence before it can stand in this block. A bridge span
    /// is deliberately included: arrival onto it is modelled by an upstream approach, and a spawned train on a
    /// sensorless or logical bridge would fail its all-cleared start invariant before moving.
    /// </summary>
    internal bool NeedsFreshEvidence =>
        HasDetectors || Logical is not null || IsBridge || IsDarkTerritory;

    /// <summary>Upper bound on how long a resolved occupied/cleared fact remains side-effect-eligible, if the operator's deeper evidence has gone silent. Zero uses the conservative composed-block authority default.</summary>
    internal TimeSpan OccupancyHold { get; init; }

    /// <summary>Whether this block is explicitly configured as a dark-territory approach block. Its
    /// single occupancy bit is authoritative for that whole block and may be used to catch a tail-end derailment.</summary>
    internal static bool ReadDarkTerritory(string? nodeConfigJson)
    {
        // Null, empty or whitespace config means not dark, without parsing.
        if (string.IsNullOrWhiteSpace(nodeConfigJson)) return false;
        try
        {
            // Nesting deeper than 64 raises JsonException, which is caught below and reads as not
            // dark. Other exception types are not caught.
            using var document = System.Text.Json.JsonDocument.Parse(nodeConfigJson, new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
            // Only a JSON literal true counts. A string "true" or the number 1 leaves the block
            // not dark.
            return BlockGovernedConfiguration.Root(document.RootElement) is { } configuration
                && Member(configuration, "rules") is { } rules
                && Member(rules, "isDarkTerritory") is { ValueKind: System.Text.Json.JsonValueKind.True };
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// Only a logical carrier is rebuilt. A positional or bridge definition is returned as the same
    /// instance.
    /// </summary>
    internal BlockOccupancyDefinition WithTriggerInputs(
        NativeAutomationRuleCatalog rules,
        System.Collections.Generic.IReadOnlyDictionary<Guid, AutomationDefinitions.Flagman> flagmen,
        System.Linq.ILookup<Guid, RuntimeHardwareBinding> detectors) =>
        Logical is { } logical
            ? this with { Logical = logical.WithTriggerInputs(rules, flagmen, detectors) }
            : this;

    /// <summary>Parses a switchbox block's owned sensor identities. Each element may be a direct
    /// sensor or a bridge-scoped flagman; both identify the active sensor while rails blocks retain
    /// all six switch-block sensors as CTC route/display state.</summary>
    internal static ImmutableArray<Guid> ReadOwnedSensorIds(string? nodeConfigJson)
    {
        // Null, empty or whitespace config means no owned sensors.
        if (string.IsNullOrWhiteSpace(nodeConfigJson)) return [];
        try
        {
            // Same depth limit as ReadDarkTerritory. Malformed or too-deep JSON falls to the catch
            // and yields an empty list.
            using var document = System.Text.Json.JsonDocument.Parse(nodeConfigJson, new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
            if (BlockGovernedConfiguration.Root(document.RootElement) is not { } root
                || Member(root, "ownedSensors") is not { ValueKind: System.Text.Json.JsonValueKind.Array } owned)
                return [];
            // Per element, sensorId wins over flagmanId. Elements with neither valid id are
            // dropped, and a repeated id is kept once at its first position.
            return [.. owned.EnumerateArray()
                .Select(sensor => Identity(Member(sensor, "sensorId")) ?? Identity(Member(sensor, "flagmanId")))
                .OfType<Guid>().Distinct()];
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// A non-string value, an unparsable string or Guid.Empty all yield null and are then filtered
    /// out.
    /// </summary>
    private static Guid? Identity(System.Text.Json.JsonElement? id) =>
        id is { ValueKind: System.Text.Json.JsonValueKind.String } idValue &&
        idValue.TryGetGuid(out var guid) && guid != Guid.Empty ? guid : null;

    /// <summary>
    /// Names match case-insensitively, so "Rules" and "rules" are the same member.
    /// </summary>
    private static System.Text.Json.JsonElement? Member(System.Text.Json.JsonElement element, string name)
    {
        // A non-object (array, string, null) yields null rather than letting EnumerateObject
        // throw, so a wrongly shaped config reads as absent.
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // When several properties match, the first one in document order is used.
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value;
        return null;
    }
}
