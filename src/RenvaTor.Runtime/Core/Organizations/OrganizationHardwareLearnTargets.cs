/*
 * Builds hardware learn targets by joining connection settings, definition graph nodes, panel
 * cells and hardware-map bindings. Connections keyed by parsed GUID supply driver type, slot and
 * display name, node names supply labels, and panel cells mark which targets are placed. Each
 * binding with a known target type, a target id, a matching connection and a non-negative integer
 * address yields one target with its canonical address. A missing or unparseable artifact yields
 * no rows instead of an exception.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Parses learn targets from design artifacts.
/// <para>labels come from the definition's node names, address strings from canonical format.
/// placed flag comes from panels.json cells referencing graph nodes.</para>
/// </summary>
internal static class OrganizationHardwareLearnTargets
{
    internal static ImmutableArray<OrganizationHardwareLearnTarget> Read(
        OrganizationLayoutDesign design,
        ImmutableArray<RenvaTor.Runtime.Contracts.HardwareConnectionSettings> connections)
    {
        ArgumentNullException.ThrowIfNull(design);
        // An empty definition means no labels or nodes to bind, so nothing else is read.
        if (design.Definition.IsDefaultOrEmpty) return ImmutableArray<OrganizationHardwareLearnTarget>.Empty;

        // A later connection with the same id overwrites an earlier one, and a missing slot number
        // becomes 0.
        Dictionary<Guid, (string DriverType, int SlotNumber, string DisplayName)> byConnectionId = new();
        foreach (RenvaTor.Runtime.Contracts.HardwareConnectionSettings connection in connections.IsDefault
            ? ImmutableArray<RenvaTor.Runtime.Contracts.HardwareConnectionSettings>.Empty
            : connections)
        {
            if (Guid.TryParse(connection.ConnectionId, out Guid id) && id != Guid.Empty)
            {
                byConnectionId[id] = (connection.DriverType, connection.SlotNumber.GetValueOrDefault(), connection.DisplayName);
            }
        }
        // Without a usable connection no binding can resolve, so the artifacts are not parsed.
        if (byConnectionId.Count == 0) return ImmutableArray<OrganizationHardwareLearnTarget>.Empty;

        Dictionary<Guid, string> nodeNames = new();
        // Nodes without a valid id are skipped; a non-string name is stored as "" so the label
        // later falls back to the GUID text.
        foreach (JsonElement node in RowsOf(design.Definition.AsMemory(), "nodes"))
        {
            if (Identity(node, "id") is not { } nodeId) continue;
            nodeNames[nodeId] = RuntimeDefinitionJson.Field(node, "name") is { ValueKind: JsonValueKind.String } name
                ? name.GetString() ?? ""
                : "";
        }
        HashSet<Guid> placed = PlacedNodes(design);
        ImmutableArray<OrganizationHardwareLearnTarget>.Builder builder = ImmutableArray.CreateBuilder<OrganizationHardwareLearnTarget>();
        // The first binding for each (kind, target) pair wins.
        HashSet<(HardwareLearnCandidateKind Kind, Guid Target)> dedupe = new();
        foreach (JsonElement binding in RowsOf(Artifact(design, "layout/hardware-map.json"),
                     "hardwareBindings", "items", "bindings"))
        {
            if (Kind(RuntimeDefinitionJson.Token(binding, "targetType")) is not { } kind) continue;
            if (Identity(binding, "targetElementId") is not { } target) continue;
            // The pair is recorded before the connection and address checks, so a later binding
            // for the same pair is skipped even when this one is dropped below.
            if (!dedupe.Add((kind, target))) continue;
            if (Identity(binding, "connectionId") is not { } connectionId) continue;
            if (!byConnectionId.TryGetValue(connectionId, out var connection)) continue;
            JsonElement addressElement = RuntimeDefinitionJson.Field(binding, "protocolAddress");
            // Only a JSON number that fits in Int32 and is at least 0 passes: 12 is kept, while
            // 12.5, -3 or the string "12" are skipped; 0 is allowed here.
            if (addressElement.ValueKind != JsonValueKind.Number || !addressElement.TryGetInt32(out int address) || address < 0) continue;
            string canonical = HardwareLearnAddress.Canonical(connection.DriverType, connection.SlotNumber, kind, address.ToString(CultureInfo.InvariantCulture));
            // An empty canonical string means the driver, slot, kind and address did not form an
            // address, so no target is produced.
            if (canonical.Length == 0) continue;
            // For example, a node named "North yard" gives that label, while an unnamed node gives
            // its GUID in hyphenated "D" form.
            string label = nodeNames.TryGetValue(target, out string? name) && name.Length > 0 ? name : target.ToString("D");
            builder.Add(new OrganizationHardwareLearnTarget(kind, target, label, canonical, placed.Contains(target))
            {
                ProtocolAddress = address,
                ProtocolId = connection.DriverType,
                ConnectionId = connectionId,
                ConnectionName = connection.DisplayName,
            });
        }
        return builder.ToImmutable();
    }

    /// <summary>Graph nodes referenced by panel cells.</summary>
    private static HashSet<Guid> PlacedNodes(OrganizationLayoutDesign design)
    {
        HashSet<Guid> placed = new();
        foreach (JsonElement panel in RowsOf(Artifact(design, "config/panels.json"), "panels", "items"))
        {
            if (RuntimeDefinitionJson.Field(panel, "cells") is not { ValueKind: JsonValueKind.Array } cells) continue;
            foreach (JsonElement cell in cells.EnumerateArray())
            {
                if (cell.ValueKind != JsonValueKind.Object) continue;
                if (Identity(cell, "graphNodeId") is { } nodeId) placed.Add(nodeId);
            }
        }
        return placed;
    }

    /// <summary>
    /// A missing path or an empty byte array gives null, which RowsOf turns into no rows.
    /// </summary>
    private static ReadOnlyMemory<byte>? Artifact(OrganizationLayoutDesign design, string path) =>
        design.Artifacts.TryGetValue(path, out ImmutableArray<byte> value) && !value.IsDefaultOrEmpty
            ? value.AsMemory()
            : (ReadOnlyMemory<byte>?)null;

    /// <summary>
    /// A root array is used directly; otherwise the first named property holding an array wins, in
    /// the order given. For example, a non-array "hardwareBindings" with an array "items" uses
    /// "items". Non-object rows are dropped.
    /// </summary>
    private static JsonElement[] RowsOf(ReadOnlyMemory<byte>? bytes, params string[] names)
    {
        if (bytes is null) return [];
        JsonElement document;
        try { document = RuntimeDefinitionJson.Parse(bytes.Value, 16777216); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return []; }
        JsonElement container = document.ValueKind == JsonValueKind.Array
            ? document
            : names.Select(name => RuntimeDefinitionJson.Field(document, name))
                .FirstOrDefault(value => value.ValueKind == JsonValueKind.Array);
        return container.ValueKind == JsonValueKind.Array
            ? container.EnumerateArray().Where(row => row.ValueKind == JsonValueKind.Object).ToArray()
            : [];
    }

    /// <summary>
    /// Guid.Empty counts as absent, like a missing or non-string field.
    /// </summary>
    private static Guid? Identity(JsonElement row, string name) =>
        RuntimeDefinitionJson.Field(row, name) is { ValueKind: JsonValueKind.String } value
            && Guid.TryParse(value.GetString(), out Guid parsed) && parsed != Guid.Empty ? parsed : null;

    /// <summary>Layout binding type tokens are RuntimeHardwareTarget enum names. Only
    /// turnouts, blocks and sensors map to a kind.</summary>
    private static HardwareLearnCandidateKind? Kind(string targetType) =>
        Enum.TryParse(targetType.Trim(), true, out RuntimeHardwareTarget target)
        && Enum.IsDefined(target)
        ? target switch
        {
            RuntimeHardwareTarget.Turnout => HardwareLearnCandidateKind.Turnout,
            RuntimeHardwareTarget.Block or RuntimeHardwareTarget.Sensor => HardwareLearnCandidateKind.Sensor,
            _ => null,
        }
        : null;
}
