using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

#nullable enable

/// <summary>
/// The one reading of a Block config blob's keys and lengths that the editors, the commit path
/// and the glyphs share. Keys match whatever casing is stored (an exact match wins); a length is
/// a finite positive number of millimetres, read from <c>lengthMm</c>, else from the legacy
/// <c>lengthCm</c>, else from the legacy <c>totalLength</c> in its <c>lengthUnit</c>.
/// </summary>
public static class BlockConfigurationProjection
{
    /// <summary>The stored key matching the canonical key: the exact key when present, else the first case variant, else null.</summary>
    public static string? ResolveKey(JsonObject? node, string canonicalKey)
    {
        if (node is null)
            return null;
        if (node.ContainsKey(canonicalKey))
            return canonicalKey;
        foreach (var pair in node)
        {
            if (string.Equals(pair.Key, canonicalKey, StringComparison.OrdinalIgnoreCase))
                return pair.Key;
        }

        return null;
    }

    /// <summary>The block's length in millimetres, or null when none is stated.</summary>
    public static double? LengthMmOf(JsonObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        return Positive(Number(root, BlockEnteredLength.LengthMmKey))
               ?? Positive(Number(root, BlockEnteredLength.LegacyLengthCmKey) * 10)
               ?? Positive(Number(root, BlockEnteredLength.LegacyTotalLengthKey) * MillimetresPer(Text(root, BlockEnteredLength.LegacyLengthUnitKey)));
    }

    /// <summary>The block's length in millimetres from a raw JSON root, or null when none is stated.</summary>
    public static double? LengthMmOf(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && JsonNode.Parse(root.GetRawText()) is JsonObject parsed
            ? LengthMmOf(parsed)
            : null;

    /// <summary>The unavailable (foul) length at one end in millimetres, or null when none is stated.</summary>
    public static double? FoulLengthMmOf(JsonObject root, BlockEnd end)
    {
        ArgumentNullException.ThrowIfNull(root);
        return Positive(Number(root, BlockEndStoredKeys.FoulLengthMm(end)))
               ?? Positive(Number(root, BlockEndStoredKeys.FoulLength(end)) * MillimetresPer(Text(root, BlockEnteredLength.LegacyLengthUnitKey)));
    }

    /// <summary>
    /// Whether a marker is in the governed form (placed by <c>distanceMm</c> from an end), as
    /// opposed to an authored marker placed by a <c>position</c> fraction.
    /// </summary>
    public static bool IsGovernedMarker(JsonElement marker)
    {
        if (marker.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var property in marker.EnumerateObject())
        {
            if (string.Equals(property.Name, "distanceMm", StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.Number;
        }

        return false;
    }

    /// <summary>
    /// The committed length and operating speeds of a Block config blob; all null for a missing or
    /// unreadable blob. Every surface reads the same values.
    /// </summary>
    public static BlockConfigurationReading Read(string? configJson, BlockNeedsReviewSurface surface)
    {
        if (Parse(configJson) is not { } root)
            return new BlockConfigurationReading(null, null, null);
        return new BlockConfigurationReading(
            LengthMmOf(root),
            Number(root, "maxSpeedMph"),
            Number(root, "restrictedSpeedMph"));
    }

    /// <summary>The governed parts of a Block config blob (its measured length), or null for a missing or unreadable blob.</summary>
    public static BlockGovernedConfig? ReadGovernedConfig(string? configJson)
    {
        if (Parse(configJson) is not { } root)
            return null;
        var key = ResolveKey(root, BlockMeasuredLength.ConfigKey);
        if (key is null || root[key] is not JsonObject measured)
            return new BlockGovernedConfig(null);
        try
        {
            return new BlockGovernedConfig(measured.Deserialize<BlockMeasuredLength>(new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }
        catch (JsonException)
        {
            return new BlockGovernedConfig(null);
        }
    }

    private static JsonObject? Parse(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return null;
        try
        {
            return JsonNode.Parse(configJson) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static double? Number(JsonObject node, string key)
    {
        var resolved = ResolveKey(node, key);
        if (resolved is null || node[resolved] is not JsonValue value || value.GetValueKind() != JsonValueKind.Number)
            return null;
        return double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? number
            : null;
    }

    private static string? Text(JsonObject node, string key)
    {
        var resolved = ResolveKey(node, key);
        return resolved is not null && node[resolved] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    private static double? Positive(double? value) => value is { } real && double.IsFinite(real) && real > 0 ? real : null;

    /// <summary>
    /// Millimetres per stored legacy unit: inches 25.4, centimetres (and model centimetres) 10,
    /// millimetres (and model millimetres) 1, feet 304.8, metres 1000; an unknown or missing unit
    /// counts as inches.
    /// </summary>
    private static double MillimetresPer(string? unit) => unit?.Trim().ToLowerInvariant() switch
    {
        "centimeters" or "centimetres" or "cm" or "modelcm" => 10,
        "millimeters" or "millimetres" or "mm" or "modelmm" => 1,
        "feet" or "ft" => 304.8,
        "meters" or "metres" or "m" => 1000,
        _ => 25.4,
    };
}

/// <summary>A Block config blob's committed length (mm) and operating speeds (mph).</summary>
public sealed record BlockConfigurationReading(double? LengthMm, double? MaxSpeedMph, double? RestrictedSpeedMph);

/// <summary>The governed parts of a Block config blob.</summary>
public sealed record BlockGovernedConfig(BlockMeasuredLength? MeasuredLength);
