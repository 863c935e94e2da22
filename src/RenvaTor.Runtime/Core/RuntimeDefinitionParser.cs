/*
 * Reads runtime definition JSON into detached elements and pulls typed values out of object rows,
 * reporting malformed input as InvalidDataException. Parse bounds size and nesting depth, rejects
 * objects whose property names collide when case is ignored, then clones the root so it outlives
 * the disposed document. Field lookups also ignore case, so after Parse each name matches at most
 * one property. Wrapped accepts either a bare array or an object holding exactly one of the given
 * wrapper names.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record RuntimeDecoderFunctionLabel(int Number, string Label, bool Momentary);

internal sealed record RuntimeDecoderFunctionMacro(
    string Role, string Label, string MacroKey, Guid? OnModuleId, Guid? OffModuleId, bool Momentary)
{
    internal Guid? OnBodyId { get; init; } internal Guid? OffBodyId { get; init; } internal string HeldReason { get; init; }
}

internal static class RuntimeDefinitionJson
{
    /// <summary>
    /// 16 MiB, that is 16,777,216 bytes, used as Parse's default limit.
    /// </summary>
    internal const int MaximumBytes = 16 * 1024 * 1024;
    internal static JsonElement Parse(ReadOnlyMemory<byte> bytes, int maximumBytes = MaximumBytes)
    {
        // A limit of zero or less rejects every input, and empty input never reaches the parser.
        if (maximumBytes <= 0 || bytes.Length == 0 || bytes.Length > maximumBytes) throw new InvalidDataException("Runtime definition exceeds the artifact bound.");
        // With MaxDepth set to 64, deeper nesting fails inside JsonDocument.Parse, which also
        // keeps the recursion in Unique bounded.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        Unique(document.RootElement);
        // Clone is needed because the document is disposed on return, and elements still tied to
        // it would become unusable.
        return document.RootElement.Clone();
    }
    private static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ignoring case makes "Id" and "id" count as duplicates, which matches how Field looks
            // names up.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("Runtime definition has ambiguous duplicate fields."); Unique(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var value in element.EnumerateArray()) Unique(value);
    }
    internal static JsonElement Field(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Runtime definition row must be an object.");
        foreach (var property in obj.EnumerateObject()) if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        // The default element has ValueKind Undefined, which the typed readers treat as an absent
        // field.
        return default;
    }
    internal static string Text(JsonElement obj, string name, string absent = "", bool allowNull = true)
    {
        var value = Field(obj, name);
        // When allowNull is false, a null value goes on to the type check and throws.
        if (value.ValueKind is JsonValueKind.Undefined || (allowNull && value.ValueKind == JsonValueKind.Null)) return absent;
        if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException("Runtime field " + name + " must be text.");
        return value.GetString();
    }
    /// <summary>
    /// An optional text field: absent or null reads as empty text, as in the form above.
    /// </summary>
    internal static string Text(JsonElement obj, string name, bool optional) => Text(obj, name);
    internal static string Token(JsonElement obj, string name)
    {
        var value = Field(obj, name);
        // An integer ordinal such as 7 becomes "7" in the invariant culture, while 7.5 or
        // 3000000000 fails TryGetInt32 and throws.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number when value.TryGetInt32(out var number) => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonValueKind.Undefined or JsonValueKind.Null => "",
            _ => throw new InvalidDataException("Runtime field " + name + " must be a token or integer ordinal.")
        };
    }
    internal static Guid Id(JsonElement obj, string name)
    {
        // An absent field reads as empty text, which fails TryParse, so a missing identity throws
        // here as well.
        if (!Guid.TryParse(Text(obj, name), out var value) || value == Guid.Empty) throw new InvalidDataException("Runtime field " + name + " requires an identity.");
        return value;
    }
    internal static int Number(JsonElement obj, string name, int absent = 0)
    {
        var value = Field(obj, name);
        // Only a missing field takes the default, so an explicit null fails the Number check below
        // and throws.
        if (value.ValueKind == JsonValueKind.Undefined) return absent;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result)) throw new InvalidDataException("Runtime field " + name + " requires an integer.");
        return result;
    }
    internal static double Measure(JsonElement obj, string name, double absent = 0)
    {
        var value = Field(obj, name);
        if (value.ValueKind == JsonValueKind.Undefined) return absent;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result)) throw new InvalidDataException("Runtime field " + name + " requires a number.");
        return result;
    }
    /// <summary>
    /// Formatting with "R" and then parsing gives the shortest decimal text, so 0.1 becomes 0.1m
    /// rather than its binary expansion. Float style accepts exponent forms such as "1E-05".
    /// </summary>
    internal static decimal ExactDecimal(double value) => decimal.Parse(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    internal static double Coordinate(JsonElement obj, string name)
    {
        var value = Field(obj, name);
        // A missing coordinate reads as 0, like Measure with its default, but the error message
        // names a coordinate.
        if (value.ValueKind == JsonValueKind.Undefined) return 0;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var result) || !double.IsFinite(result)) throw new InvalidDataException("Runtime coordinate " + name + " is invalid.");
        return result;
    }
    internal static bool Flag(JsonElement obj, string name, bool absent = false)
    {
        var value = Field(obj, name);
        // Only JSON true or false are accepted, so the string "true" throws.
        return value.ValueKind switch { JsonValueKind.Undefined => absent, JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new InvalidDataException("Runtime field " + name + " requires a boolean.") };
    }
    internal static JsonElement[] Rows(JsonElement array)
    {
        if (array.ValueKind == JsonValueKind.Undefined) return [];
        if (array.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Runtime collection must be an array.");
        var rows = array.EnumerateArray().ToArray();
        // One non-object row rejects the whole collection.
        if (rows.Any(row => row.ValueKind != JsonValueKind.Object)) throw new InvalidDataException("Runtime collection contains a non-object row.");
        return rows;
    }
    internal static JsonElement[] Wrapped(ReadOnlyMemory<byte>? bytes, params string[] names)
    {
        // A null buffer means no collection, but a present, empty buffer is rejected by Parse.
        if (!bytes.HasValue) return [];
        var data = Parse(bytes.Value);
        if (data.ValueKind == JsonValueKind.Array) return Rows(data);
        // Any field that is present counts, null included. Given names "items" and "rows", an
        // object that has both of them, or neither, throws.
        var candidates = names.Select(name => Field(data, name)).Where(value => value.ValueKind != default).ToArray();
        if (candidates.Length != 1) throw new InvalidDataException("Runtime collection wrapper is missing or ambiguous.");
        return Rows(candidates[0]);
    }
}
