/*
 * Reads and writes two optional fields, frogNumber and operatingClass, inside a "turnoutBehavior"
 * object of a JSON configuration string, matching both key names without regard to case. Each Read
 * returns default when the config, the behavior object or the field is absent, present-with-null
 * for a JSON null, and otherwise a validated value. Malformed JSON, duplicate case variants of a
 * key or values of the wrong kind raise InvalidDataException. Each Write validates the new value,
 * runs Read as a gate on the existing string, then rebuilds the behavior object with the field set
 * and keeps all other keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>Focused codec for additive turnout frog data without guessing its source unit.</summary>
public static class TurnoutFrogNumber
{
    private const string BehaviorKey = "turnoutBehavior";

    /// <summary>Validates a positive frog number with at most one decimal place.</summary>
    public static void Validate(decimal? value)
    {
        // Null passes. The scaled check enforces one decimal place: 12.5 becomes 125, which equals
        // its truncation and is accepted, while 12.55 becomes 125.5, truncates to 125 and is
        // rejected.
        if (value is { } present && (present < 0.1m || present > 999.9m || decimal.Truncate(present * 10) != present * 10))
            throw new ArgumentException("Frog number must be from 0.1 through 999.9 with at most one decimal place.", nameof(value));
    }

    /// <summary>Reads the behavior-scoped frog number or exact presence without mutating raw JSON.</summary>
    public static TurnoutFrogValue Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return default;

        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw Invalid();

            // Because matching ignores case, "TurnoutBehavior" and "turnoutBehavior" in one root
            // give two matches, and that is rejected as ambiguous.
            var behaviors = document.RootElement.EnumerateObject().Where(p => p.Name.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (behaviors.Length == 0)
                return default;
            // An array, string or null in place of the behavior object is invalid rather than
            // treated as absent.
            if (behaviors.Length != 1 || behaviors[0].Value.ValueKind != JsonValueKind.Object)
                throw Invalid();

            var fields = behaviors[0].Value.EnumerateObject().Where(p => p.Name.Equals("frogNumber", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (fields.Length == 0)
                return default;
            if (fields.Length != 1)
                throw Invalid();

            var value = fields[0].Value;
            // An explicit null gives IsPresent true with no Number, unlike a missing key, which
            // gives default with IsPresent false.
            if (value.ValueKind == JsonValueKind.Null)
                return new(true, null);
            // TryGetDecimal fails for numbers beyond decimal range, such as 1e300, so those are
            // rejected too.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var number))
                throw Invalid();
            Validate(number);
            return new(true, number);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            // This wraps parse errors and Validate's ArgumentException. InvalidDataException
            // thrown inside the try does not match the filter and passes through unwrapped.
            throw Invalid(ex);
        }
    }

    /// <summary>Writes only the behavior-scoped frog field while preserving every unknown key and null value.</summary>
    public static string Write(string? configJson, decimal? value)
    {
        Validate(value);
        // The result is discarded. The call makes a bad existing config throw before anything is
        // built, and it ensures SingleOrDefault below sees at most one match and that the cast to
        // JsonObject holds.
        Read(configJson);
        var root = string.IsNullOrWhiteSpace(configJson) ? new JsonObject() : JsonNode.Parse(configJson)!.AsObject();
        var behaviorKey = root.Select(p => p.Key).SingleOrDefault(k => k.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase));
        // The clone is a detached copy, so it can be assigned back into root below.
        var behavior = behaviorKey is null ? new JsonObject() : (JsonObject)root[behaviorKey]!.DeepClone();
        // The old key is removed and the object is re-added under the canonical "turnoutBehavior"
        // name. A differently cased key is therefore renamed and moves to the end of the root.
        if (behaviorKey is not null) root.Remove(behaviorKey);
        // Removes any case variant of the field so the output holds only the canonical spelling.
        foreach (var key in behavior.Select(p => p.Key).Where(k => k.Equals("frogNumber", StringComparison.OrdinalIgnoreCase)).ToArray()) behavior.Remove(key);
        // A null value writes an explicit JSON null, not a removal. Read then reports it as
        // present with a null Number.
        behavior["frogNumber"] = value is { } present ? JsonValue.Create(present) : null;
        root[BehaviorKey] = behavior;
        return root.ToJsonString();
    }

    private static InvalidDataException Invalid(Exception? inner = null) => new("The turnout frog-number configuration is invalid or ambiguous.", inner);
}

/// <summary>Immutable result of a nullable data-only turnout frog-number read.</summary>
public readonly record struct TurnoutFrogValue(bool IsPresent, decimal? Number);

/// <summary>Focused codec for the smallest stable data-only turnout operating-class vocabulary.</summary>
public static class TurnoutOperatingClass
{
    private const string BehaviorKey = "turnoutBehavior";
    /// <summary>Longest turnout operating-class key accepted by writes and reads.</summary>
    public const int MaximumKeyLength = 128;

    /// <summary>Validates an exact, trimmed, non-control key without truncating its accepted maximum length.</summary>
    public static void Validate(string? value)
    {
        // Null passes. "", " yard", a key containing a tab and a 129-character key all fail.
        if (value is not null && (value.Length is > MaximumKeyLength or 0 || value != value.Trim() || value.Any(char.IsControl)))
            throw new ArgumentException($"Turnout operating class must be an exact key of 1 through {MaximumKeyLength} characters without surrounding whitespace or control characters.", nameof(value));
    }

    /// <summary>Reads the present key or exact absence without mutating raw JSON.</summary>
    public static TurnoutOperatingClassValue Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return default;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw Invalid();
            var behaviors = document.RootElement.EnumerateObject().Where(p => p.Name.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (behaviors.Length == 0) return default;
            if (behaviors.Length != 1 || behaviors[0].Value.ValueKind != JsonValueKind.Object) throw Invalid();
            var fields = behaviors[0].Value.EnumerateObject().Where(p => p.Name.Equals("operatingClass", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (fields.Length == 0) return default;
            if (fields.Length != 1) throw Invalid();
            var value = fields[0].Value;
            if (value.ValueKind == JsonValueKind.Null) return new(true, null);
            // Only strings are accepted. A number or boolean in this field is invalid.
            if (value.ValueKind != JsonValueKind.String) throw Invalid();
            var key = value.GetString();
            // A stored "" or a padded key throws here and is wrapped as invalid data by the catch
            // below.
            Validate(key);
            return new(true, key);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw Invalid(ex); }
    }

    /// <summary>Writes only the behavior-scoped field while preserving every unknown key and null value.</summary>
    public static string Write(string? configJson, string? value)
    {
        Validate(value);
        // Gates the write exactly as in the frog-number codec, rejecting bad or ambiguous input
        // before the config is rebuilt.
        Read(configJson);
        var root = string.IsNullOrWhiteSpace(configJson) ? new JsonObject() : JsonNode.Parse(configJson)!.AsObject();
        var behaviorKey = root.Select(p => p.Key).SingleOrDefault(k => k.Equals(BehaviorKey, StringComparison.OrdinalIgnoreCase));
        var behavior = behaviorKey is null ? new JsonObject() : (JsonObject)root[behaviorKey]!.DeepClone();
        if (behaviorKey is not null) root.Remove(behaviorKey);
        foreach (var key in behavior.Select(p => p.Key).Where(k => k.Equals("operatingClass", StringComparison.OrdinalIgnoreCase)).ToArray()) behavior.Remove(key);
        // Null is written as an explicit JSON null, which Read reports as present with no Key.
        behavior["operatingClass"] = value is null ? null : JsonValue.Create(value);
        root[BehaviorKey] = behavior;
        return root.ToJsonString();
    }

    private static InvalidDataException Invalid(Exception? inner = null) => new("The turnout operating-class configuration is invalid or ambiguous.", inner);
}

/// <summary>Immutable result of a nullable data-only turnout operating-class read.</summary>
public readonly record struct TurnoutOperatingClassValue(bool IsPresent, string? Key);
