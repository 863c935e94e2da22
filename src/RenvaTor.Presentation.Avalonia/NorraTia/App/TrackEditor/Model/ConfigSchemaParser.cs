/*
 * Turns a JSON Schema string into a form description, or null when the schema gives nothing
 * usable. Parse checks the root object, reads the optional governed key and the required names,
 * then hands each property to ParseField. ParseField builds a field from an enum list if one is
 * present, otherwise from a scalar type. Properties that fit neither case are dropped. When a
 * property has no title, Humanize makes its label from the key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Derives a structured form from the layout config's JSON Schema — the common subset the config
/// documents actually use (an object of properties, each scalar / string-enum with optional numeric
/// bounds). Anything outside that subset (nested objects, arrays, …) yields no field, so the caller
/// can fall back to the raw editor instead of guessing.
/// </summary>
public static class ConfigSchemaParser
{
    /// <param name="schemaJson">The layout's JSON Schema document, or <c>null</c>/empty.</param>
    /// <returns>The recognised fields, or <c>null</c> when nothing usable could be derived.</returns>
    public static ConfigSchemaSpec? Parse(string? schemaJson)
    {
        // Blank input and malformed JSON both return null instead of throwing, so callers only
        // ever need to check for null.
        if (string.IsNullOrWhiteSpace(schemaJson)) return null;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(schemaJson); }
        catch (JsonException) { return null; }

        // JsonElement values are valid only while the document is alive, so every string is copied
        // out inside this block before it is disposed.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("properties", out var properties)
                || properties.ValueKind != JsonValueKind.Object)
                return null;

            // The key is kept only when it is a non-blank string; a number or an empty string
            // gives null.
            string? governedKey = root.TryGetProperty("x-governed-key", out var gk)
                                  && gk.ValueKind == JsonValueKind.String
                                  && !string.IsNullOrWhiteSpace(gk.GetString())
                ? gk.GetString() : null;

            // Names are matched ordinally, so "Name" and "name" are different. Non-string entries
            // are ignored, and duplicate entries collapse into one.
            var required = new HashSet<string>(StringComparer.Ordinal);
            if (root.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array)
                foreach (var item in req.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String) required.Add(item.GetString()!);

            var fields = new List<ConfigFieldSpec>();
            foreach (var property in properties.EnumerateObject())
            {
                var field = ParseField(property.Name, property.Value, required.Contains(property.Name));
                if (field is not null) fields.Add(field);
            }
            // Fields keep the order of the schema's properties. An empty list becomes null so the
            // caller uses the raw editor.
            return fields.Count == 0 ? null : new ConfigSchemaSpec(fields, governedKey);
        }
    }

    private static ConfigFieldSpec? ParseField(string key, JsonElement schema, bool required)
    {
        // A property schema that is not an object, such as `true`, produces no field.
        if (schema.ValueKind != JsonValueKind.Object) return null;
        string? type = schema.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
            ? typeEl.GetString() : null;
        string label = schema.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == JsonValueKind.String
            ? titleEl.GetString()! : Humanize(key);
        string? description = schema.TryGetProperty("description", out var descEl) && descEl.ValueKind == JsonValueKind.String
            ? descEl.GetString() : null;
        // Bounds are read only when they are numbers, and they are passed to enum fields as well.
        double? min = schema.TryGetProperty("minimum", out var minEl) && minEl.ValueKind == JsonValueKind.Number
            ? minEl.GetDouble() : null;
        double? max = schema.TryGetProperty("maximum", out var maxEl) && maxEl.ValueKind == JsonValueKind.Number
            ? maxEl.GetDouble() : null;

        // An `enum` wins over the base type — it is the closed set the layout allows.
        if (schema.TryGetProperty("enum", out var enumEl) && enumEl.ValueKind == JsonValueKind.Array)
        {
            var options = new List<ConfigEnumOption>();
            foreach (var option in enumEl.EnumerateArray())
            {
                if (option.ValueKind == JsonValueKind.String)
                {
                    string raw = option.GetString()!;
                    options.Add(new ConfigEnumOption(raw, Humanize(raw)));
                }
                else if (option.ValueKind == JsonValueKind.Number)
                {
                    // Numeric options keep their raw JSON text as both value and label, so 1.50
                    // stays "1.50" rather than becoming 1.5.
                    string raw = option.GetRawText();
                    options.Add(new ConfigEnumOption(raw, raw));
                }
            }
            // An enum with no string or number entries does not stop here and falls through to the
            // base type.
            if (options.Count > 0)
                return new ConfigFieldSpec(key, label, ConfigFieldKind.Enum, required, min, max, options, description);
        }

        ConfigFieldKind? kind = type switch
        {
            "integer" => ConfigFieldKind.Integer,
            "number" => ConfigFieldKind.Number,
            "boolean" => ConfigFieldKind.Bool,
            "string" => ConfigFieldKind.Text,
            _ => null,
        };
        // A missing type, or types such as "object" or "array", drop the field.
        if (kind is null) return null;
        return new ConfigFieldSpec(key, label, kind.Value, required, min, max, null, description);
    }

    /// <summary>
    /// <c>descriptor_id</c> → <c>Descriptor Id</c>; <c>unitNumber</c> → <c>Unit Number</c>;
    /// <c>readinessMarginInches</c> → <c>Readiness Margin Inches</c>.
    /// </summary>
    private static string Humanize(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        var sb = new StringBuilder(key.Length + 4);
        // last holds the previous character, with ' ' standing for a separator, so separators that
        // follow one another yield a single space.
        char last = '\0';
        foreach (var ch in key)
        {
            if (ch is '-' or '.' or '_')
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                last = ' ';
                continue;
            }
            // A space goes before a capital only when the previous character was not a capital. So
            // "unitNumber" becomes "unit Number", while "URLPath" stays "URLPath".
            if (char.IsUpper(ch) && sb.Length > 0 && last != ' ' && !char.IsUpper(last))
                sb.Append(' ');
            sb.Append(ch);
            last = ch;
        }
        // Empty pieces are discarded, then the first letter of each word is capitalised. For
        // example, "descriptor_id" becomes "descriptor id" and then "Descriptor Id".
        var words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
            words[i] = char.ToUpperInvariant(words[i][0]) + (words[i].Length > 1 ? words[i][1..] : string.Empty);
        return string.Join(' ', words);
    }
}
