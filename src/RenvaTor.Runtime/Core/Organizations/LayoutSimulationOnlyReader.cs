/*
 * Reports whether a layout JSON object is marked simulation-only by its top-level "simulationOnly"
 * property, with one overload streaming over UTF-8 bytes and one over a parsed JsonElement. The
 * answer is true only when the root is an object holding exactly one such key whose value is the
 * literal true. A missing key, the string "true", a duplicate key, an empty buffer or malformed
 * JSON all give false.
 */
using System;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class LayoutSimulationOnlyReader
{
    private static readonly JsonReaderOptions Options = new()
    {
        MaxDepth = 512,
        CommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false
    };

    internal static bool Read(ReadOnlySpan<byte> layoutJson)
    {
        if (layoutJson.IsEmpty)
        {
            return false;
        }
        try
        {
            var reader = new Utf8JsonReader(layoutJson, Options);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }
            var simulationOnly = false;
            var found = false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return simulationOnly;
                }
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return false;
                }
                var selected = reader.ValueTextEquals("simulationOnly");
                if (!reader.Read())
                {
                    return false;
                }
                if (!selected)
                {
                    // Skip steps over nested objects and arrays whole, so a "simulationOnly" key
                    // nested inside another value is never matched.
                    reader.Skip();
                    continue;
                }
                if (found)
                {
                    return false;
                }
                // found is marked before the value is tested, so
                // {"simulationOnly":false,"simulationOnly":true} returns false at the duplicate
                // check.
                found = true;
                simulationOnly = reader.TokenType == JsonTokenType.True;
                reader.Skip();
            }
            return false;
        }
        catch (JsonException)
        {
            // Parse errors, including the comments and trailing commas the options disallow, fall
            // back to the non-simulation answer.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    internal static bool Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var simulationOnly = false;
        var found = false;
        foreach (var property in root.EnumerateObject())
        {
            if (!property.NameEquals("simulationOnly"))
            {
                continue;
            }
            if (found)
            {
                return false;
            }
            found = true;
            simulationOnly = property.Value.ValueKind == JsonValueKind.True;
        }
        return simulationOnly;
    }
}
