/*
 * Turns signalling definition JSON into validated, read-only lists of signal masts, route
 * interlocking entries and crossing requirements. Masts and Routes take rows from
 * RuntimeDefinitionJson.Wrapped and map each row to a definition. Crossings reads the
 * requiredCrossingRoutes rows of a JSON configuration string. Each reader throws
 * InvalidDataException on duplicates, undeclared anchors, conflicting fields or values of the
 * wrong JSON kind. The arrays are built inside each call, so every check runs before the method
 * returns and one bad row fails the whole read.
 */
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class SignalArtifactReader
{
    internal static IReadOnlyList<SignalMastDefinition> Masts(
        ReadOnlyMemory<byte>? bytes,
        IEnumerable<RuntimeGraphNode> nodes)
    {
        // Masts may anchor only on nodes in this set, and the same set is passed to the attachment
        // reader.
        var nodeIds = nodes.Select(n => n.Id).ToHashSet();
        var seen = new HashSet<Guid>();
        // ToArray runs the whole Select here, so the seen set is filled and every row is checked
        // within this call.
        return Array.AsReadOnly(RuntimeDefinitionJson.Wrapped(bytes, "items", "masts", "routes")
            .Select(row =>
            {
                var mastId = RuntimeDefinitionJson.Id(row, "mastId");
                var nodeId = RuntimeDefinitionJson.Id(row, "nodeId");
                // A repeated mastId, or a nodeId outside the supplied nodes, fails the whole read.
                if (!seen.Add(mastId) || !nodeIds.Contains(nodeId))
                {
                    throw new InvalidDataException("Signal mast is duplicated or its anchor is undeclared.");
                }

                var headCountField = RuntimeDefinitionJson.Field(row, "headCount");
                var numHeadsField = RuntimeDefinitionJson.Field(row, "numHeads");
                // headCount and numHeads are alternative field names; a row with both is refused
                // rather than one being picked.
                if (headCountField.ValueKind != JsonValueKind.Undefined && numHeadsField.ValueKind != JsonValueKind.Undefined)
                {
                    throw new InvalidDataException("Signal mast has ambiguous head-count fields.");
                }

                // Whichever of the two fields is present is read, with 1 passed as the fallback.
                var rawCount = headCountField.ValueKind != JsonValueKind.Undefined
                    ? RuntimeDefinitionJson.Number(row, "headCount", 1)
                    : RuntimeDefinitionJson.Number(row, "numHeads", 1);
                // Clamped to 1..3, so a count of 0 becomes 1 and 5 becomes 3; the clamped value,
                // not the raw one, goes to the mast and to its attachment.
                var heads = Math.Clamp(rawCount, 1, 3);
                var face = RuntimeDefinitionJson.Text(row, "face", optional: true);
                // An empty face becomes null, and a cellId that is absent or JSON null becomes
                // null; any other cellId must read as an id.
                var mast = new SignalMastDefinition(
                    mastId,
                    nodeId,
                    RuntimeDefinitionJson.Text(row, "facingPortId", optional: true),
                    RuntimeDefinitionJson.Text(row, "role", optional: true),
                    RuntimeDefinitionJson.Flag(row, "isAdvance", false),
                    heads,
                    row)
                {
                    Face = face.Length == 0 ? null : face,
                    SignalLogic = SignalAttachmentDefinition.ReadLogic(row),
                    Attachment = SignalAttachmentDefinition.Read(row, nodeIds, heads),
                    IsVirtual = ReadVirtual(row),
                    IsInternal = ReadInternal(row),
                    CellId = RuntimeDefinitionJson.Field(row, "cellId").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                        ? null
                        : RuntimeDefinitionJson.Id(row, "cellId")
                };
                return mast;
            }).ToArray());
    }

    /// <summary>
    /// An absent or null field reads as false and only JSON true gives true; text such as "true",
    /// or a number, throws.
    /// </summary>
    internal static bool ReadInternal(JsonElement row)
    {
        return RuntimeDefinitionJson.Field(row, "internal").ValueKind switch
        {
            JsonValueKind.Undefined => false,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => false,
            _ => throw new InvalidDataException("Signal mast internal flag must be true or false.")
        };
    }

    /// <summary>
    /// Same rules as ReadInternal, applied to the virtual field.
    /// </summary>
    internal static bool ReadVirtual(JsonElement row)
    {
        return RuntimeDefinitionJson.Field(row, "virtual").ValueKind switch
        {
            JsonValueKind.Undefined => false,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => false,
            _ => throw new InvalidDataException("Signal mast virtual flag must be true or false.")
        };
    }

    internal static IReadOnlyList<SignalInterlockingDefinition> Routes(ReadOnlyMemory<byte>? bytes)
    {
        // Route ids are compared ordinally after passing through Require.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return Array.AsReadOnly(RuntimeDefinitionJson.Wrapped(bytes, "items", "masts", "routes")
            .Select(row =>
            {
                var id = SignalTopologyIdentity.Require(RuntimeDefinitionJson.Text(row, "id", optional: true));
                // A repeated route id fails the whole read.
                if (!seen.Add(id))
                {
                    throw new InvalidDataException("Signal interlocking metadata has a duplicate route.");
                }

                var conflicting = RuntimeDefinitionJson.Field(row, "conflictingRouteIds");
                var ids = new List<string>();
                // An absent conflictingRouteIds gives an empty list. A present one must be an
                // array of strings, and each string passes through Require.
                if (conflicting.ValueKind != JsonValueKind.Undefined)
                {
                    if (conflicting.ValueKind is not JsonValueKind.Array)
                    {
                        throw new InvalidDataException("Conflicting routes must be an array.");
                    }

                    foreach (var item in conflicting.EnumerateArray())
                    {
                        if (item.ValueKind is not JsonValueKind.String)
                        {
                            throw new InvalidDataException("Conflicting route identity must be text.");
                        }

                        ids.Add(SignalTopologyIdentity.Require(item.GetString()));
                    }
                }

                // Entrance and exit ids go through Normalize rather than Require.
                return new SignalInterlockingDefinition(
                    id,
                    SignalTopologyIdentity.Normalize(RuntimeDefinitionJson.Text(row, "entranceSignalId", optional: true)),
                    SignalTopologyIdentity.Normalize(RuntimeDefinitionJson.Text(row, "exitSignalId", optional: true)),
                    ids.AsReadOnly(),
                    row)
                {
                    // Null when the row has no controlPoint.
                    ControlPoint = ControlPointOf(row)
                };
            }).ToArray());
    }

    private static RouteControlPoint? ControlPointOf(JsonElement row)
    {
        var control = RuntimeDefinitionJson.Field(row, "controlPoint");
        if (control.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        // A controlPoint that is present must be an object with an id that parses as a non-empty
        // GUID and a name of 1 to 80 characters that is not all whitespace. A JSON null
        // controlPoint, an 81-character name or a name of only spaces all throw.
        if (control.ValueKind == JsonValueKind.Object
            && RuntimeDefinitionJson.Field(control, "id") is { ValueKind: JsonValueKind.String } id
            && Guid.TryParse(id.GetString(), out var identity)
            && identity != Guid.Empty
            && RuntimeDefinitionJson.Field(control, "name") is { ValueKind: JsonValueKind.String } name
            && name.GetString() is { Length: > 0 and <= 80 } text
            && !string.IsNullOrWhiteSpace(text))
        {
            return new RouteControlPoint(identity, text);
        }

        throw new InvalidDataException("route_control_point_invalid");
    }

    internal static IReadOnlyList<SignalCrossingConstraint> Crossings(string config)
    {
        // A null or empty config gives an empty list without parsing; otherwise the UTF-8 bytes
        // are parsed with 16,777,216 (16 MiB) passed as the limit.
        return string.IsNullOrEmpty(config)
            ? Array.Empty<SignalCrossingConstraint>()
            : Array.AsReadOnly(RuntimeDefinitionJson
                .Rows(RuntimeDefinitionJson.Field(RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(config), 16 * 1024 * 1024), "requiredCrossingRoutes"))
                .Select(row => new SignalCrossingConstraint(
                    SignalTopologyIdentity.Require(RuntimeDefinitionJson.Text(row, "crossingCellId", optional: true)),
                    Required(row, "routeName"),
                    Required(row, "fromPort"),
                    Required(row, "toPort"),
                    Required(row, "requiredState")))
                .ToArray());
    }

    /// <summary>
    /// Missing, empty or whitespace-only values all throw, so each crossing carries four non-blank
    /// fields.
    /// </summary>
    private static string Required(JsonElement row, string name)
    {
        var value = RuntimeDefinitionJson.Text(row, name, optional: true);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException("Signal crossing requirement is incomplete.");
        }

        return value;
    }
}
