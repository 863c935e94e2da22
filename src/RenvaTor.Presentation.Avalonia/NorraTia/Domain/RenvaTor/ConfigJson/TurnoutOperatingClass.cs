/*
 * Reads and writes an optional string key stored at turnoutBehavior.operatingClass in a turnout's
 * configuration JSON. Both property names match case-insensitively, and more than one match counts
 * as ambiguous. Read returns default when the text is blank or either property is missing. It
 * returns (true, null) for an explicit JSON null and (true, key) for a valid string. Any other
 * shape becomes InvalidDataException, with the original JSON or argument error attached as the
 * inner exception. Write checks the new key and the existing text before it changes anything. It
 * then replaces only this field, normalises the outer property name and keeps all other
 * properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

public static class TurnoutOperatingClass
{
    private const string BehaviorKey = "turnoutBehavior";
    public const int MaximumKeyLength = 128;

    public static void Validate(string? value)
    {
        // Length 0 or above 128 fails, comparing with Trim rejects " A" and "A ", and a control
        // character such as a tab also fails. Null passes, meaning the field is cleared.
        if (value is not null && (value.Length is > MaximumKeyLength or 0 || value != value.Trim() || value.Any(char.IsControl)))
            throw new ArgumentException("Turnout operating class must be an exact key of 1 through 128 characters without surrounding whitespace or control characters.", nameof(value));
    }

    public static TurnoutOperatingClassValue Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return default;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            var outer = document.RootElement.EnumerateObject().Where(p => p.Name.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (outer.Length == 0) return default;
            if (outer.Length != 1 || outer[0].Value.ValueKind != JsonValueKind.Object) throw Invalid();
            var fields = outer[0].Value.EnumerateObject().Where(p => p.Name.Equals("operatingClass", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (fields.Length == 0) return default;
            if (fields.Length != 1) throw Invalid();
            var value = fields[0].Value;
            if (value.ValueKind == JsonValueKind.Null) return new(true, null);
            // Numbers and booleans are rejected instead of being converted, so 5 is not read as
            // the key "5".
            if (value.ValueKind != JsonValueKind.String) throw Invalid();
            string? key = value.GetString();
            // An ArgumentException thrown here is caught below and wrapped as
            // InvalidDataException.
            Validate(key);
            return new(true, key);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw Invalid(ex); }
    }

    public static string Write(string? configJson, string? value)
    {
        // Read runs only for its checks, and its result is discarded.
        Validate(value); Read(configJson);
        var root = string.IsNullOrWhiteSpace(configJson) ? new JsonObject() : JsonNode.Parse(configJson)!.AsObject();
        string? outerName = root.Select(p => p.Key).SingleOrDefault(k => k.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase));
        var outer = outerName is null ? new JsonObject() : (JsonObject)root[outerName]!.DeepClone();
        if (outerName is not null) root.Remove(outerName);
        foreach (string name in outer.Select(p => p.Key).Where(k => k.Equals("operatingClass", StringComparison.OrdinalIgnoreCase)).ToArray()) outer.Remove(name);
        // A null value writes an explicit JSON null, which Read later reports as present with no
        // key.
        outer["operatingClass"] = value is null ? null : JsonValue.Create(value);
        root[BehaviorKey] = outer;
        return root.ToJsonString();
    }
    private static InvalidDataException Invalid(Exception? inner = null) => new("The turnout operating-class configuration is invalid or ambiguous.", inner);
}
