using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorraTia.Domain.RenvaTor.ConfigJson;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// The shared codec for a Behavior's JSON-blob configuration.
///
/// Each Behavior's configuration lives under its own key on the blob's root object.
/// Readers are tolerant and hand back null when there is nothing parseable, so an
/// editor keeps its default rather than inventing one. Writers replace only their own
/// key and carry every other key through untouched, so an editor's round trip never
/// overwrites configuration it cannot represent.
///
/// Every codec here parses and writes through one shared options instance: camelCase
/// names on write, case-insensitive on read.
/// </summary>
public static class BehavioralConfig
{
    public const string TurnoutKey = "turnoutBehavior";
    public const string BlockKey = "blockBehavior";
    public const string SignalKey = "signalBehavior";
    public const string SensorKey = "sensorBehavior";
    public const string CounterKey = "counterBehavior";
    public const string VirtualContactKey = "virtualContactBehavior";
    public const string TurntableKey = "turntableBehavior";
    public const string CrossingKey = "crossingBehavior";
    public const string StagingKey = "stagingBehavior";
    public const string LampKey = "lampBehavior";
    public const string PanelDisplayKey = "panelDisplay";
    public const string CtcGenerationKey = "ctcGeneration";
    public const string CtcMachineKey = "ctcMachine";

    /// <summary>
    /// Reads the turnout configuration held under the turnout key (matched
    /// case-insensitively) and carries the blob's frog number and operating class
    /// markers onto it. Returns null when the blob is empty or holds no parseable
    /// turnout object, so the editor keeps its default rather than inventing one.
    /// </summary>
    public static TurnoutConfig? ReadTurnout(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return null;

        // A malformed or non-object blob reads as null here, as in the shared Read.
        using var document = TryParseDocument(configJson);
        if (document == null || document.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        // The markers are read only once the blob parses as an object, since their readers throw on
        // a malformed blob; they come from their own readers, not from the turnout object.
        var displayValue = TurnoutFrogNumber.Read(configJson);
        var operatingClassValue = TurnoutOperatingClass.Read(configJson);
        // SingleOrDefault throws when two keys differ only in case, such as "turnoutBehavior" and
        // "TurnoutBehavior".
        var property = document.RootElement.EnumerateObject()
            .SingleOrDefault(p => p.Name.Equals(TurnoutKey, StringComparison.OrdinalIgnoreCase));

        TurnoutConfig? config;
        try
        {
            // With no matching key the default JsonProperty is used, and its ValueKind is not
            // Object, so a missing key reads as null.
            config = property.Value.ValueKind == JsonValueKind.Object
                ? JsonSerializer.Deserialize<TurnoutConfig>(property.Value, Options)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }

        // Carry the blob's markers onto the parsed config so a round trip through the
        // commit path keeps them.
        if (config != null && displayValue.IsPresent)
            config.FrogNumber = displayValue.Number;
        // The markers are applied only to a parsed config; a blob holding markers but no turnout
        // object still reads as null.
        if (config != null && operatingClassValue.IsPresent)
            config.OperatingClass = operatingClassValue.Key;

        return config;
    }

    /// <summary>
    /// Writes a turnout configuration back into a JSON blob, leaving every other key
    /// untouched. The editor flow owns the blob, so unlike <see cref="Upsert"/> this
    /// requires the turnoutBehavior key to hold an object before overwriting it. Nested
    /// keys the config type does not map are carried over from the existing block — the
    /// commit must never erase what it cannot represent. A null value removes the key
    /// (no configuration).
    /// </summary>
    public static string? UpsertTurnout(string? existing, TurnoutConfig? value)
    {
        // The markers are captured from the old blob before any rewrite, because each exit path
        // below re-applies them through their own writers.
        var displayValue = TurnoutFrogNumber.Read(existing);
        var operatingClassValue = TurnoutOperatingClass.Read(existing);

        if (value == null)
        {
            // The caller (an editor) chose not to express turnout configuration at all,
            // but the blob may still hold the scalar markers a flat editor must not
            // erase — strip the turnout block, keep the markers, and serialize whatever
            // remains. An absent marker stays absent and an absent blob stays absent;
            // only a present marker forces a (marker-only) write.
            var node = string.IsNullOrWhiteSpace(existing)
                ? new JsonObject()
                : JsonNode.Parse(existing)!.AsObject();
            // Every case variant of the key is removed, not just the first, so no stale copy
            // survives under another casing.
            foreach (var key in node.Select(p => p.Key)
                .Where(k => k.Equals(TurnoutKey, StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                node.Remove(key);
            }

            // An empty object becomes null, matching the Upsert rule that no configuration
            // round-trips as null instead of "{}".
            var json = node.Count == 0 ? null : node.ToJsonString(Options);
            if (displayValue.IsPresent)
                json = TurnoutFrogNumber.Write(json, displayValue.Number);
            if (!operatingClassValue.IsPresent)
                return json;

            return TurnoutOperatingClass.Write(json, operatingClassValue.Key);
        }

        var root = string.IsNullOrWhiteSpace(existing)
            ? new JsonObject()
            : JsonNode.Parse(existing)!.AsObject();

        // The existing casing is found so that key can be removed; the block is written back under
        // the camelCase constant.
        var existingKey = root.Select(p => p.Key)
            .SingleOrDefault(k => k.Equals(TurnoutKey, StringComparison.OrdinalIgnoreCase));
        // The cast throws when the key holds a non-object value, which is the object precondition
        // stated in the summary.
        JsonObject carried = existingKey != null
            ? (JsonObject)root[existingKey]!.DeepClone()
            : new JsonObject();

        if (existingKey != null) root.Remove(existingKey);
        var edited = JsonSerializer.SerializeToNode(value, Options)!.AsObject();

        // Every property the config type maps, matched case-insensitively, is dropped from the old
        // block so a cleared member stays cleared. Only unmapped keys survive. For example, old
        // {"a":1,"x":2} with "a" mapped and a new value omitting "a" gives {"x":2}.
        var editableKeys = new HashSet<string>(
            Options.GetTypeInfo(typeof(TurnoutConfig)).Properties
                .Where(property => !property.IsExtensionData)
                .Select(property => property.Name),
            StringComparer.OrdinalIgnoreCase);
        foreach (var key in carried.Select(p => p.Key).Where(editableKeys.Contains).ToArray())
        {
            carried.Remove(key);
        }

        // Edited values are cloned because a JsonNode can have only one parent.
        foreach (var pair in edited)
        {
            carried[pair.Key] = pair.Value?.DeepClone();
        }

        root[TurnoutKey] = carried;

        var result = root.ToJsonString(Options);
        // An explicit frog number on the value wins; otherwise the marker already in the blob is
        // kept; if neither exists, none is written.
        result = value.HasFrogNumber
            ? TurnoutFrogNumber.Write(result, value.FrogNumber)
            : displayValue.IsPresent
                ? TurnoutFrogNumber.Write(result, displayValue.Number)
                : result;
        // The operating class follows the same precedence: the value's own marker first, then the
        // existing one.
        if (!value.HasOperatingClass)
        {
            return operatingClassValue.IsPresent
                ? TurnoutOperatingClass.Write(result, operatingClassValue.Key)
                : result;
        }

        return TurnoutOperatingClass.Write(result, value.OperatingClass);
    }
    public static BlockConfig? ReadBlock(string? configJson)
        => Read<BlockConfig>(configJson, BlockKey);

    public static string? UpsertBlock(string? existing, BlockConfig? value)
        => Upsert(existing, BlockKey, value);

    public static SignalConfig? ReadSignal(string? configJson)
        => Read<SignalConfig>(configJson, SignalKey);

    public static string? UpsertSignal(string? existing, SignalConfig? value)
        => Upsert(existing, SignalKey, value);

    public static FeedbackSensorConfig? ReadSensor(string? configJson)
        => Read<FeedbackSensorConfig>(configJson, SensorKey);

    public static string? UpsertSensor(string? existing, FeedbackSensorConfig? value)
        => Upsert(existing, SensorKey, value);

    public static CounterConfig? ReadCounter(string? configJson)
        => Read<CounterConfig>(configJson, CounterKey);

    public static string? UpsertCounter(string? existing, CounterConfig? value)
        => Upsert(existing, CounterKey, value);

    public static VirtualContactConfig? ReadVirtualContact(string? configJson)
        => Read<VirtualContactConfig>(configJson, VirtualContactKey);

    public static string? UpsertVirtualContact(string? existing, VirtualContactConfig? value)
        => Upsert(existing, VirtualContactKey, value);

    public static TurntableConfig? ReadTurntable(string? configJson)
        => Read<TurntableConfig>(configJson, TurntableKey);

    public static string? UpsertTurntable(string? existing, TurntableConfig? value)
        => Upsert(existing, TurntableKey, value);

    public static CrossingConfig? ReadCrossing(string? configJson)
        => Read<CrossingConfig>(configJson, CrossingKey);

    public static string? UpsertCrossing(string? existing, CrossingConfig? value)
        => Upsert(existing, CrossingKey, value);

    public static StagingConfig? ReadStaging(string? configJson)
        => Read<StagingConfig>(configJson, StagingKey);

    public static string? UpsertStaging(string? existing, StagingConfig? value)
        => Upsert(existing, StagingKey, value);

    public static LampConfig? ReadLamp(string? configJson)
        => Read<LampConfig>(configJson, LampKey);

    public static PanelDisplayConfig? ReadPanelDisplay(string? configJson)
        => Read<PanelDisplayConfig>(configJson, PanelDisplayKey);

    public static string? UpsertPanelDisplay(string? existing, PanelDisplayConfig? value)
        => Upsert(existing, PanelDisplayKey, value);

    /// <summary>
    /// CTC generation options. Same codec family as the fields above: a save carries
    /// everything else in the blob through untouched.
    /// </summary>
    public static CtcGenerationConfig? ReadCtcGeneration(string? configJson)
        => Read<CtcGenerationConfig>(configJson, CtcGenerationKey);

    public static string? UpsertCtcGeneration(string? existing, CtcGenerationConfig? value)
        => Upsert(existing, CtcGenerationKey, value);

    /// <summary>
    /// Per-machine CTC options beyond the global CTC-generation options. An absent key
    /// reads as null.
    /// </summary>
    public static CtcMachineConfig? ReadCtcMachine(string? configJson)
        => Read<CtcMachineConfig>(configJson, CtcMachineKey);

    public static string? UpsertCtcMachine(string? existing, CtcMachineConfig? value)
        => Upsert(existing, CtcMachineKey, value);

    public static string? UpsertLamp(string? existing, LampConfig? value)
        => Upsert(existing, LampKey, value);

    private static JsonDocument? TryParseDocument(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one Behavior's configuration from a (possibly null/empty) JSON blob,
    /// returning null when the blob or key is absent or not a parseable object. Never
    /// throws on malformed JSON — a malformed blob reads as "no configuration".
    /// </summary>
    private static T? Read<T>(string? configJson, string key) where T : class
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return null;

        try
        {
            // The parse is inside the try so that malformed text reads as null instead of
            // throwing.
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // TryGetProperty is case-sensitive, so this key match is exact, unlike the turnout
            // reader.
            if (!document.RootElement.TryGetProperty(key, out var property) ||
                property.ValueKind != JsonValueKind.Object)
                return null;

            return JsonSerializer.Deserialize<T>(property, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes one Behavior's configuration back into a (possibly null/empty) JSON blob,
    /// preserving every other key. A null value removes the key; a null or non-object
    /// blob is treated as empty. When nothing remains, returns null — there is no
    /// configuration at all, which must round-trip as null rather than "{}".
    /// </summary>
    private static string? Upsert<T>(string? existingConfigJson, string key, T? value) where T : class
    {
        // With no blob and nothing to write, the input is returned as given, so whitespace stays
        // whitespace and is not turned into null.
        if (string.IsNullOrWhiteSpace(existingConfigJson) && value == null)
            return existingConfigJson;

        JsonObject root;
        if (string.IsNullOrWhiteSpace(existingConfigJson))
        {
            root = new JsonObject();
        }
        else
        {
            try
            {
                // A root that is not an object, such as an array, is dropped and replaced with an
                // empty object, so its content is lost on write.
                root = JsonNode.Parse(existingConfigJson) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                root = new JsonObject();
            }
        }

        // Remove here is also case-sensitive, so a PascalCase copy of the key stays in the blob.
        if (value == null)
            root.Remove(key);
        else
            root[key] = JsonNode.Parse(JsonSerializer.Serialize(value, Options));

        // For example, removing the only key leaves a count of zero, so the method returns null.
        return root.Count == 0 ? null : root.ToJsonString(Options);
    }

    /// <summary>
    /// Shared by every config codec. Writes camelCase names; reads case-insensitively so
    /// a PascalCase blob parses as well. Null members are left out on write.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
