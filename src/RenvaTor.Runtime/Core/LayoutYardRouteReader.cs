/*
 * Checks an optional JSON yard-route registry against the active layout and returns an immutable
 * route list or an error code, never a non-empty list together with an error. Read treats absent
 * bytes as no routes, hands the bytes to Parse, and turns JSON, format and validation exceptions
 * into a "yard_routes_invalid:" code. Parse checks the schema version and layout identity first,
 * then each row's identity, name, endpoints and uniqueness in that order. The first bad row
 * rejects the whole file. Id is the shared helper that every GUID property goes through.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Text.Json;

/// <summary>A named yard route whose two ends are validated blocks or signals.</summary>
internal sealed record LayoutYardRouteDefinition(Guid Id, string Name, Guid OriginId, Guid DestinationId);

/// <summary>Reads an optional yard-route registry whose lifetime is tied to the active layout package.</summary>
internal static class LayoutYardRouteReader
{
    internal const string ArtifactPath = "layout/yard-routes.json";
    internal const int MaximumRoutes = 200;
    internal const int MaximumNameLength = 100;

    internal static (ImmutableArray<LayoutYardRouteDefinition> Routes, string? Error) Read(
        ReadOnlyMemory<byte>? bytes,
        LayoutRuntimeDefinition definition)
    {
        // A null value means the artifact is absent, which counts as an empty registry and not as
        // an error.
        if (bytes is not { } file)
        {
            return ([], null);
        }

        try
        {
            return (Parse(file, definition), null);
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or FormatException)
        {
            // Only validation messages reach the code, e.g. "yard_routes_invalid:name". Parser and
            // format failures all become "malformed".
            return ([], "yard_routes_invalid:" + (error is InvalidDataException ? error.Message : "malformed"));
        }
    }

    private static ImmutableArray<LayoutYardRouteDefinition> Parse(
        ReadOnlyMemory<byte> json,
        LayoutRuntimeDefinition definition)
    {
        // Nesting deeper than 8 throws JsonException, which Read reports as malformed.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // schemaVersion must be a JSON number that fits an int and equals 1. A string "1" is
        // refused.
        if (root.ValueKind is not JsonValueKind.Object ||
            !root.TryGetProperty("schemaVersion", out var version) ||
            version.ValueKind is not JsonValueKind.Number ||
            !version.TryGetInt32(out var schema) ||
            schema != 1)
        {
            throw new InvalidDataException("schema");
        }

        // A registry written for another layout is refused before any row is read.
        if (Id(root, "layoutId") != definition.LayoutId)
        {
            throw new InvalidDataException("layout");
        }

        // The row count is checked before enumeration, so 201 rows fail at once with "routes".
        if (!root.TryGetProperty("yardRoutes", out var rows) ||
            rows.ValueKind is not JsonValueKind.Array ||
            rows.GetArrayLength() > MaximumRoutes)
        {
            throw new InvalidDataException("routes");
        }

        // Valid route ends are every block ID plus the IDs of signal nodes only. Ends of any other
        // node kind fail with "end".
        var endpoints = definition.Blocks.Select(block => block.BlockId)
            .Concat(definition.Nodes.Where(node => node.Kind == RuntimeGraphNodeKind.Signal)
                .Select(node => node.Id))
            .ToHashSet();
        var identities = new HashSet<Guid>();
        // Names collide regardless of case, so "Yard A" after "yard a" is a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var routes = ImmutableArray.CreateBuilder<LayoutYardRouteDefinition>();
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind is not JsonValueKind.Object)
            {
                throw new InvalidDataException("route");
            }

            var identity = Id(row, "id");
            // A missing or non-string name becomes empty, which the next check rejects.
            var name = row.TryGetProperty("name", out var nameValue) &&
                       nameValue.ValueKind is JsonValueKind.String
                ? nameValue.GetString()!
                : "";
            // Rejects empty names, names with leading or trailing whitespace, names over 100
            // characters, and names containing any control character.
            if (name.Length == 0 ||
                name != name.Trim() ||
                name.Length > MaximumNameLength ||
                name.Any(char.IsControl))
            {
                throw new InvalidDataException("name");
            }

            var origin = Id(row, "originId");
            var destination = Id(row, "destinationId");
            // A route cannot start and end at the same element, and both ends must exist in this
            // layout.
            if (origin == destination || !endpoints.Contains(origin) || !endpoints.Contains(destination))
            {
                throw new InvalidDataException("end");
            }

            // Uniqueness is recorded only for rows that passed the earlier checks. The id and name
            // sets are added in that order.
            if (!identities.Add(identity) || !names.Add(name))
            {
                throw new InvalidDataException("duplicate");
            }

            routes.Add(new LayoutYardRouteDefinition(identity, name, origin, destination));
        }

        return routes.ToImmutable();
    }

    /// <summary>
    /// Throws with the property name as the message, so a missing "originId" surfaces as
    /// "yard_routes_invalid:originId". Guid.Empty is refused like an unparsable value.
    /// </summary>
    private static Guid Id(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value) ||
            value.ValueKind is not JsonValueKind.String ||
            !Guid.TryParse(value.GetString(), out var identity) ||
            identity == Guid.Empty)
        {
            throw new InvalidDataException(name);
        }

        return identity;
    }
}
