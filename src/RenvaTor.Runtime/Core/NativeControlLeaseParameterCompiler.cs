/*
 * Parses a lease rule's JSON into NativeControlLeaseParameters and accepts only an object with
 * exactly lapseMs, handoverMs, onLapse and reason. Each field is removed from a name map as it is
 * read, so any names left over are unknown fields and cause a refusal. Every failure, including a
 * JSON parse error, surfaces as an InvalidDataException carrying the Invalid code.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeControlLeaseParameterCompiler
{
    internal const string Invalid = "safety_lease_rule_parameters_invalid";
    private const int MaximumJson = 1024;

    internal static NativeControlLeaseParameters Read(string json)
    {
        // Empty, whitespace-only or over-1024-character input is refused before any parsing is
        // attempted.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumJson) throw Refused();
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Refused();
            var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Duplicate property names are refused rather than letting one value silently win.
            foreach (var property in root.EnumerateObject()) if (!fields.TryAdd(property.Name, property.Value)) throw Refused();
            var lapse = Milliseconds(Take(fields, "lapseMs"), 1000, 120000);
            var handover = Milliseconds(Take(fields, "handoverMs"), 0, 120000);
            var onLapse = Choice(Take(fields, "onLapse"));
            var reason = Text(Take(fields, "reason"));
            if (fields.Count != 0) throw Refused();
            return new(lapse, handover, onLapse, reason);
        }
        catch (JsonException) { throw Refused(); }
    }

    private static JsonElement Take(Dictionary<string, JsonElement> fields, string name)
    {
        if (!fields.Remove(name, out var value)) throw Refused();
        return value;
    }

    private static int Milliseconds(JsonElement value, int minimum, int maximum)
    {
        // The raw text must equal the invariant integer rendering of the parsed value, so forms
        // such as 5e3 or -0 are refused even when their value is in range.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) ||
            value.GetRawText() != result.ToString(CultureInfo.InvariantCulture) || result < minimum || result > maximum) throw Refused();
        return result;
    }

    private static string Choice(JsonElement value)
    {
        var result = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (result is not ("stop" or "notice")) throw Refused();
        return result;
    }

    private static string Text(JsonElement value)
    {
        var result = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // A reason must be 1 to 200 characters long, have no leading or trailing whitespace and
        // contain no control characters.
        if (result is null || result.Length is < 1 or > 200 || result != result.Trim() || result.Any(char.IsControl))
            throw Refused();
        return result;
    }

    private static InvalidDataException Refused() => new(Invalid);
}
