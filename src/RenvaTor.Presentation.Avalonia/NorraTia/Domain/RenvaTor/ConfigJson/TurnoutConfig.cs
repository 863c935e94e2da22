/*
 * Reads and writes an optional decimal frog number stored at turnoutBehavior.frogNumber inside a
 * turnout's configuration JSON, and both property names match case-insensitively. Read returns
 * default when the text is blank or when either property is absent. It returns (true, null) for an
 * explicit JSON null and (true, number) for a valid number. Malformed, non-object, duplicated or
 * out-of-range input ends as InvalidDataException. Write validates the new value and runs Read on
 * the existing text first, so it will not rewrite input that Read rejects, and every other
 * property is kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// IsPresent tells an absent field (false, from default) apart from one set to JSON null (true with
/// a null Number).
/// </summary>
public readonly record struct TurnoutFrogValue(bool IsPresent, decimal? Number);

public static class TurnoutFrogNumber
{
    private const string BehaviorKey = "turnoutBehavior";

    public static void Validate(decimal? value)
    {
        // Scaling by ten and truncating enforces one decimal place: 12.5 gives 125, which
        // truncation leaves unchanged, but 12.55 gives 125.5, which truncates to 125 and fails.
        // Null always passes.
        if (value is { } number && (number < 0.1m || number > 999.9m || decimal.Truncate(number * 10m) != number * 10m))
            throw new ArgumentException("Frog number must be from 0.1 through 999.9 with at most one decimal place.", nameof(value));
    }

    public static TurnoutFrogValue Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return default;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            // Case-insensitive matching can find both turnoutBehavior and TurnoutBehavior, and
            // more than one match is then rejected as ambiguous.
            var outer = document.RootElement.EnumerateObject().Where(p => p.Name.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (outer.Length == 0) return default;
            if (outer.Length != 1 || outer[0].Value.ValueKind != JsonValueKind.Object) throw Invalid();
            var fields = outer[0].Value.EnumerateObject().Where(p => p.Name.Equals("frogNumber", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (fields.Length == 0) return default;
            if (fields.Length != 1) throw Invalid();
            var value = fields[0].Value;
            if (value.ValueKind == JsonValueKind.Null) return new(true, null);
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out decimal number)) throw Invalid();
            Validate(number);
            return new(true, number);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw Invalid(ex); }
    }

    public static string Write(string? configJson, decimal? value)
    {
        Validate(value); Read(configJson);
        var root = string.IsNullOrWhiteSpace(configJson) ? new JsonObject() : JsonNode.Parse(configJson)!.AsObject();
        // SingleOrDefault never sees two matches, because Read has already rejected that case.
        string? outerName = root.Select(p => p.Key).SingleOrDefault(k => k.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase));
        // The clone detaches the object from root, so it can be re-added under the exact spelling
        // turnoutBehavior, which renames a key such as TurnoutBehavior.
        var outer = outerName is null ? new JsonObject() : (JsonObject)root[outerName]!.DeepClone();
        if (outerName is not null) root.Remove(outerName);
        // ToArray copies the keys first, because the object cannot be modified while it is being
        // enumerated.
        foreach (string name in outer.Select(p => p.Key).Where(k => k.Equals("frogNumber", StringComparison.OrdinalIgnoreCase)).ToArray()) outer.Remove(name);
        outer["frogNumber"] = value is { } number ? JsonValue.Create(number) : null;
        root[BehaviorKey] = outer;
        return root.ToJsonString();
    }
    private static InvalidDataException Invalid(Exception? inner = null) => new("The turnout frog-number configuration is invalid or ambiguous.", inner);
}
