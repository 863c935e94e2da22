/*
 * Extracts an operating style from a layout JSON object by finding its top-level
 * "supportsOperations" boolean and passing it to
 * LayoutOperatingStyleProtocol.FromSupportsOperations. One overload streams over raw UTF-8 bytes
 * and the other walks an already parsed JsonElement, and both apply the same rules. Null covers
 * every rejection: a non-object root, a missing key, a non-boolean value, or the key appearing
 * twice. The byte overload also returns null for empty or malformed input.
 */
using System;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class LayoutOperatingStyleReader
{
    private static readonly JsonReaderOptions Options = new()
    {
        MaxDepth = 512,
        CommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false
    };

    internal static string? Read(ReadOnlySpan<byte> layoutJson)
    {
        if (layoutJson.IsEmpty)
        {
            return null;
        }
        try
        {
            var reader = new Utf8JsonReader(layoutJson, Options);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }
            string? style = null;
            var found = false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return style;
                }
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return null;
                }
                // The name has to be compared here, before Read moves the reader off the property
                // name and onto its value.
                var supports = reader.ValueTextEquals("supportsOperations");
                if (!reader.Read())
                {
                    return null;
                }
                if (!supports)
                {
                    // Skip jumps over a whole nested object or array, so the next Read lands on
                    // the following top-level property instead of inside this value; for a scalar
                    // it leaves the reader where it is.
                    reader.Skip();
                    continue;
                }
                // A second "supportsOperations" key makes the layout ambiguous, so it is rejected
                // instead of letting the last occurrence win.
                if (found)
                {
                    return null;
                }
                // found is set even when the value is not a boolean, so
                // {"supportsOperations":1,"supportsOperations":true} still returns null at the
                // duplicate check.
                found = true;
                style = reader.TokenType switch
                {
                    JsonTokenType.True => LayoutOperatingStyleProtocol.FromSupportsOperations(true),
                    JsonTokenType.False => LayoutOperatingStyleProtocol.FromSupportsOperations(false),
                    _ => null
                };
                reader.Skip();
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    internal static string? Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string? style = null;
        var found = false;
        foreach (var property in root.EnumerateObject())
        {
            if (!property.NameEquals("supportsOperations"))
            {
                continue;
            }
            if (found)
            {
                return null;
            }
            found = true;
            style = property.Value.ValueKind switch
            {
                JsonValueKind.True => LayoutOperatingStyleProtocol.FromSupportsOperations(true),
                JsonValueKind.False => LayoutOperatingStyleProtocol.FromSupportsOperations(false),
                _ => null
            };
        }
        return style;
    }
}
