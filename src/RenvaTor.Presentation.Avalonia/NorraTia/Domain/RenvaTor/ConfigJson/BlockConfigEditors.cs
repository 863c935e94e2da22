using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Who reported a block: a user name and a system name, either of which identifies it.
/// </summary>
public class BlockReporter
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserName { get; set; }

    /// <summary>Whether the trimmed display name matches the user name or the system name exactly.</summary>
    public bool IsNamed(string? displayName) =>
        !string.IsNullOrWhiteSpace(displayName) &&
        (string.Equals(displayName.Trim(), UserName, StringComparison.Ordinal) ||
         string.Equals(displayName.Trim(), SystemName, StringComparison.Ordinal));

    public string SystemName { get; set; } = string.Empty;
}

/// <summary>
/// Reads and writes configuration values by their canonical key, whatever casing the
/// stored key has.
/// </summary>
public static class GovernedJsonKeys
{
    public static string? Resolve(JsonObject config, string canonicalKey) =>
        BlockConfigurationProjection.ResolveKey(config, canonicalKey);

    public static JsonNode? Value(JsonObject config, string canonicalKey)
    {
        var key = Resolve(config, canonicalKey);
        // A missing key and a stated JSON null both come back as null, so callers cannot tell the
        // two apart.
        if (key is null)
            return null;

        return config[key];
    }

    public static string? String(JsonObject config, string canonicalKey)
    {
        // A value that is not a JSON string, such as a number, yields null here instead of being
        // converted.
        if (Value(config, canonicalKey) is not JsonValue value ||
            !value.TryGetValue<string>(out var text))
        {
            return null;
        }

        return text;
    }

    public static int? Int(JsonObject config, string canonicalKey)
    {
        // TryGetValue<int> fails for fractions and for numbers outside the int range, and both
        // cases return null rather than throwing.
        if (Value(config, canonicalKey) is not JsonValue value ||
            !value.TryGetValue<int>(out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>A finite JSON number, read with the invariant culture.</summary>
    public static double? Double(JsonObject config, string canonicalKey)
    {
        // The raw JSON number text is reparsed, so values stored as strings are rejected. NaN,
        // infinity and values that overflow double all come back as null.
        if (Value(config, canonicalKey) is not JsonValue value ||
            value.GetValueKind() != JsonValueKind.Number ||
            !double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            !double.IsFinite(number))
        {
            return null;
        }

        return number;
    }

    /// <summary>Writes the value under the canonical key, dropping any differently cased duplicate.</summary>
    public static void Set(JsonObject config, string canonicalKey, JsonNode? value)
    {
        // Any exactly matching key is kept and then overwritten, so its position in the object is
        // preserved. Only case variants are dropped.
        DropKeys(config, canonicalKey, keepExactMatch: true);
        config[canonicalKey] = value;
    }

    public static void Remove(JsonObject config, string canonicalKey)
    {
        // Every casing of the key is removed, including the exact one.
        DropKeys(config, canonicalKey, keepExactMatch: false);
    }

    private static void DropKeys(JsonObject config, string canonicalKey, bool keepExactMatch)
    {
        // Keys are collected first because a JsonObject cannot be modified while it is being
        // enumerated.
        List<string>? toRemove = null;
        foreach (var pair in config)
        {
            if (keepExactMatch && string.Equals(pair.Key, canonicalKey, StringComparison.Ordinal))
                continue;

            if (string.Equals(pair.Key, canonicalKey, StringComparison.OrdinalIgnoreCase))
                (toRemove ??= new List<string>()).Add(pair.Key);
        }

        if (toRemove is null)
            return;

        foreach (var key in toRemove)
            config.Remove(key);
    }
}

/// <summary>
/// The stored configuration keys that belong to one end of a calibrated block.
/// </summary>
public static class BlockEndStoredKeys
{
    /// <summary>
    /// End1, and any BlockEnd value other than End2, maps to the A/1 key.
    /// </summary>
    public static string FoulLength(BlockEnd end) => end == BlockEnd.End2 ? "foulLengthEndB" : "foulLengthEndA";
    public static string FoulLengthMm(BlockEnd end) => end == BlockEnd.End2 ? "foulLengthEnd2Mm" : "foulLengthEnd1Mm";
    public static string Elevation(BlockEnd end) => end == BlockEnd.End2 ? "elevationEndB" : "elevationEndA";
    public static string Signal(BlockEnd end) => end == BlockEnd.End2 ? "endB" : "endA";
    public static string Milepost(BlockEnd end) => end == BlockEnd.End2 ? "endB" : "endA";

    /// <summary>
    /// Mirrors the calibration layout about the block middle: per-end values swap ends
    /// (keys travel with their values), sensor positions mirror to 1 − x, and marker
    /// directions and end references follow the flip. Returns whether anything
    /// changed; unknown or empty per-end values are left alone.
    /// </summary>
    public static bool SwapEnds(JsonObject config)
    {
        // The swap edits the given object in place. Running it twice restores known values, apart
        // from sensor-position rounding and keys renamed to their canonical casing.
        ArgumentNullException.ThrowIfNull(config);

        var changed = false;

        // Keys move TOGETHER with their values (stated null included): the pair always
        // describes one end, so a key can never be left over from the other end — a sparse
        // layout never reads an end it didn't state as the opposite end's.
        changed |= SwapPair(config,
            FoulLength(BlockEnd.End1), FoulLength(BlockEnd.End2), keepStatedNull: false);
        changed |= SwapPair(config,
            FoulLengthMm(BlockEnd.End1), FoulLengthMm(BlockEnd.End2), keepStatedNull: true);
        changed |= SwapPair(config,
            Elevation(BlockEnd.End1), Elevation(BlockEnd.End2));

        // Grade direction is geometry (positive toward End 2): the end that swaps swaps
        // its direction too — to its opposite where one direction applies (A/B), else unchanged.
        var gradeDirKey = BlockConfigurationProjection.ResolveKey(config, "gradeDirection");
        if (gradeDirKey != null && config[gradeDirKey] is JsonValue gradeDirValue &&
            gradeDirValue.TryGetValue<string>(out var gradeDirection))
        {
            var swappedGrade = BlockGradeDirections.Swapped(gradeDirection);
            // Swapped returns its input for Level and for unknown words, so those leave the value
            // and the changed flag alone.
            if (swappedGrade != null && !string.Equals(swappedGrade, gradeDirection, System.StringComparison.Ordinal))
            {
                config[gradeDirKey] = swappedGrade;
                changed = true;
            }
        }

        // Signal and milepost ends swap only when their containers are JSON objects. Any other
        // shape is skipped without an error.
        if (GovernedJsonKeys.Value(config, "signals") is JsonObject signals)
            changed |= SwapPair(signals, Signal(BlockEnd.End1), Signal(BlockEnd.End2));

        if (GovernedJsonKeys.Value(config, "mileposts") is JsonObject mileposts)
        {
            // The ends key is resolved case-insensitively inside mileposts, just like the
            // top-level keys.
            var endsKey = BlockConfigurationProjection.ResolveKey(mileposts, "ends");
            if (endsKey != null && mileposts[endsKey] is JsonObject mileEnds)
                changed |= SwapPair(mileEnds, Milepost(BlockEnd.End1), Milepost(BlockEnd.End2));
        }

        // Sensor positions are fractions along the block and mirror to 1 - x.
        if (GovernedJsonKeys.Value(config, "sensors") is JsonArray sensors)
        {
            // Array entries that are not objects are skipped.
            foreach (var sensor in sensors.OfType<JsonObject>())
            {
                var posKey = BlockConfigurationProjection.ResolveKey(sensor, "position");
                if (posKey != null && sensor[posKey] is JsonValue posValue &&
                    posValue.TryGetValue<double>(out var position))
                {
                    // A sensor position mirrors about the middle and is rounded to 6 places, so
                    // 0.25 becomes 0.75. Positions outside 0..1 are not clamped. Any readable
                    // position counts as a change, including 0.5.
                    sensor[posKey] = System.Math.Round(1 - position, 6);
                    changed = true;
                }
            }
        }

        // Markers carry their own end references — block-end anchors and travel-from-end
        // references. Only the end identity changes; no number moves.
        if (GovernedJsonKeys.Value(config, "markers") is JsonArray markers)
        {
            // A marker's direction, anchor end and travel-from-end are each swapped independently;
            // any one of them can be absent.
            foreach (var marker in markers.OfType<JsonObject>())
            {
                // The marker's own direction word follows the blocks: A↔B, so a mirrored
                // block reads the same to the engineer.
                var directionKey = BlockConfigurationProjection.ResolveKey(marker, "direction");
                if (directionKey != null && marker[directionKey] is JsonValue direction &&
                    direction.TryGetValue<string>(out var directionText))
                {
                    // Only the exact words "A" and "B" flip; the comparison is case-sensitive, and
                    // any other direction word is kept.
                    string? swapped = directionText switch
                    {
                        "A" => "B",
                        "B" => "A",
                        _ => null
                    };

                    if (swapped is not null)
                    {
                        marker[directionKey] = swapped;
                        changed = true;
                    }
                }

                changed |= SwapAnchorEnd(marker);
                changed |= SwapTravelFromEnd(marker);
            }
        }

        return changed;
    }

    /// <summary>
    /// A block-end anchor holds its end as the stored 1/2 (see <see cref="BlockMarkerAnchor.ToStored"/>);
    /// after a swap it must name the end it now sits at.
    /// </summary>
    private static bool SwapAnchorEnd(JsonObject marker)
    {
        var anchorKey = BlockConfigurationProjection.ResolveKey(marker, "anchor");
        if (anchorKey is null || marker[anchorKey] is not JsonObject anchor)
            return false;

        var kindKey = BlockConfigurationProjection.ResolveKey(anchor, "kind");
        // The kind is compared ignoring case, so "BlockEnd" also matches. Sensor anchors and
        // unknown kinds are never touched.
        if (kindKey is null || anchor[kindKey] is not JsonValue kindValue ||
            !kindValue.TryGetValue<string>(out var kind) ||
            !string.Equals(kind, BlockMarkerAnchor.KindBlockEnd, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var endKey = BlockConfigurationProjection.ResolveKey(anchor, "end");
        if (endKey is null || anchor[endKey] is not JsonValue value ||
            !value.TryGetValue<int>(out var stored))
        {
            return false;
        }

        // Only the stored values 1 and 2 flip. Any other integer is left as it is and does not
        // count as a change.
        int? swapped = stored == BlockMarkerAnchor.StoredEnd1
            ? BlockMarkerAnchor.StoredEnd2
            : stored == BlockMarkerAnchor.StoredEnd2 ? BlockMarkerAnchor.StoredEnd1 : null;

        if (swapped is null)
            return false;

        anchor[endKey] = swapped.Value;
        return true;
    }

    /// <summary>"From this end" on a travel marker: the end the measured distance
    /// counts from stores as End 1/2 and follows the blocks.</summary>
    private static bool SwapTravelFromEnd(JsonObject marker)
    {
        var fromKey = BlockConfigurationProjection.ResolveKey(marker, "travelFromEnd");
        if (fromKey is null || marker[fromKey] is not JsonValue fromValue ||
            !fromValue.TryGetValue<int>(out var stored))
        {
            return false;
        }

        // This follows the same 1/2 mapping as the anchor end, so an unknown stored value stays
        // put.
        int? swapped = stored == BlockMarkerAnchor.StoredEnd1
            ? BlockMarkerAnchor.StoredEnd2
            : stored == BlockMarkerAnchor.StoredEnd2 ? BlockMarkerAnchor.StoredEnd1 : null;
        if (swapped is null)
            return false;

        marker[fromKey] = swapped.Value;
        return true;
    }

    /// <param name="keepStatedNull">
    /// A stated-null (cleared) value keeps its state across the swap instead of the key
    /// vanishing — for values whose absence means something else (e.g. the second
    /// not-foul measurement: absent end B reads as "same as A", which would promote the
    /// end that swapped INTO the B slot).
    /// </param>
    private static bool SwapPair(JsonObject obj, string first, string second, bool keepStatedNull = false)
    {
        var firstKey = BlockConfigurationProjection.ResolveKey(obj, first);
        var secondKey = BlockConfigurationProjection.ResolveKey(obj, second);
        if (firstKey is null && secondKey is null)
            return false;

        // Both values are cloned before either key is removed, so each node can be re-attached
        // under the other key without still having a parent.
        var firstValue = firstKey is null ? null : obj[firstKey]?.DeepClone();
        var secondValue = secondKey is null ? null : obj[secondKey]?.DeepClone();
        // Both stored keys are removed before writing, so a differently cased original never
        // survives next to the canonical name.
        if (firstKey is not null)
            obj.Remove(firstKey);
        if (secondKey is not null)
            obj.Remove(secondKey);

        // A value moves only if it was present and non-null, unless keepStatedNull is set and its
        // key existed. For example, with foulLengthEnd1Mm = 120 and no End 2 key, the result is
        // foulLengthEnd2Mm = 120 and no End 1 key.
        if (secondValue is not null || (keepStatedNull && secondKey is not null))
            obj[first] = secondValue;

        if (firstValue is not null || (keepStatedNull && firstKey is not null))
            obj[second] = firstValue;

        // This reports a change whenever either key existed, even when the two values were equal.
        return true;
    }
}

/// <summary>
/// Where a device marker is anchored when the block is later re-measured:
/// to a named sensor or to a block end ("at the End 1 end").
/// </summary>
public class BlockMarkerAnchor
{
    public const string KindSensor = "sensor";
    /// <summary>Anchored to a calibrated block end (<see cref="End"/> = 1 or 2).</summary>
    public const string KindBlockEnd = "blockEnd";

    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// The block end a <see cref="KindBlockEnd"/> anchor sits at, in the stored 1/2
    /// convention. It follows a block flip, so the anchor keeps naming the end it
    /// sits at.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? End { get; set; }

    public const int StoredEnd1 = 1;
    public const int StoredEnd2 = 2;

    /// <summary>Stored 1/2 → config end (null = unknown shape).</summary>
    public static BlockEnd? ToBlockEnd(int? storedEnd) => storedEnd switch
    {
        StoredEnd1 => BlockEnd.End1,
        StoredEnd2 => BlockEnd.End2,
        _ => null
    };

    /// <summary>
    /// Anything that is not End2 is stored as 1.
    /// </summary>
    public static int ToStored(BlockEnd end) => end == BlockEnd.End2 ? StoredEnd2 : StoredEnd1;
}

/// <summary>
/// A block's measured length, kept on the block under <see cref="ConfigKey"/>.
/// </summary>
public class BlockMeasuredLength
{
    /// <summary>
    /// The ceiling equals 1 km expressed in millimetres.
    /// </summary>
    public const string ConfigKey = "measuredLength";

    /// <summary>Who measured it — the desktop app or the web.</summary>
    public const string SourceDesktop = "desktop";
    public const string SourceWeb = "web";

    /// <summary>
    /// Sanity ceiling: no rail block approaches 1 km.
    /// </summary>
    public const int MaximumLengthMm = 1_000_000;

    public double LengthMm { get; set; }

    public System.DateTime MeasuredAtUtc { get; set; }

    public string? MeasuredByUserId { get; set; }

    public string? MeasuredByName { get; set; }

    /// <summary>Display name of the device that measured it; display only, like MeasuredByName.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Device { get; set; }

    /// <summary>Which app recorded the length (<see cref="SourceDesktop"/> or
    /// <see cref="SourceWeb"/>).</summary>
    public string Source { get; set; } = SourceDesktop;
}

/// <summary>
/// The grade-direction vocabulary of a block.
/// </summary>
public static class BlockGradeDirections
{
    public const string GradePercentKey = "gradePercent";
    public const string GradeDirectionKey = "gradeDirection";

    public const string Level = "Level";
    public const string AscendingTowardEnd2 = "AscendingAtoB";
    public const string DescendingTowardEnd2 = "DescendingAtoB";

    public const double MaximumPercent = 25;

    /// <summary>A and B trade places: End 2's two directions trade with each other,
    /// anything else stays as it is.</summary>
    public static string? Swapped(string direction) => direction switch
    {
        AscendingTowardEnd2 => DescendingTowardEnd2,
        DescendingTowardEnd2 => AscendingTowardEnd2,
        _ => direction
    };

    public static bool IsKnown(string direction) =>
        direction == Level || direction == AscendingTowardEnd2 || direction == DescendingTowardEnd2;
}

/// <summary>
/// How a sensor (or a grid of sensors) returns to its resting state, so the next
/// pass over it reads cleanly.
/// </summary>
public class ContactReset
{
    public const string ModeAutomatic = "Automatic";
    public const string ModeManual = "Manual";
    public const string ModeTimerOn = "TimerOn";
    public const string ModeIndicatorOn = "IndicatorOn";
    public const string ModeToggle = "Toggle";
    public const string ModeTimerOff = "TimerOff";
    public const string ModeTailOfTrainOn = "TailOfTrainOn";
    public const string ModeTailOfTrainOff = "TailOfTrainOff";
    public const string ModeIndicatorOff = "IndicatorOff";

    /// <summary>Automatic | Manual | TimerOn | IndicatorOn | Toggle | TimerOff | TailOfTrainOn | TailOfTrainOff | IndicatorOff.</summary>
    public string Mode { get; set; } = string.Empty;

    /// <summary>The TimerOn / TimerOff duration in ms.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TimerMs { get; set; }

    /// <summary>The indicator used by IndicatorOn / IndicatorOff.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Guid? IndicatorId { get; set; }

    /// <summary>Whether the reset mode is forced.</summary>
    public bool Forced { get; set; }
}
