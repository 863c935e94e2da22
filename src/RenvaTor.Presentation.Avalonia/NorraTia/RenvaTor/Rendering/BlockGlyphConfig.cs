using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor.ConfigJson;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Direction reading and marker glyph mapping, factored out so they can be tested without a
/// drawing context.
/// </summary>
/// <remarks>
/// A block's <c>direction</c> attribute answers which openings it has. An unreadable value and an
/// absent one are both read as a block open at both ends.
/// </remarks>
public static class BlockGlyphConfig
{
    /// <summary>
    /// The screen frame of a block configuration, read from its raw JSON.
    /// </summary>
    /// <remarks>
    /// Empty, non-object or unparsable JSON gives the ordinary End1-first frame.
    /// </remarks>
    public static BlockScreenFrame ScreenFrame(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return BlockScreenFrame.EndOrder;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(configJson);
            // A JSON array or scalar root carries no end order, so it gets the ordinary frame like
            // empty text.
            return document.RootElement.ValueKind is JsonValueKind.Object
                ? ScreenFrame(document.RootElement)
                : BlockScreenFrame.EndOrder;
        }
        catch (JsonException)
        {
            // An unreadable configuration carries no end order, so the ordinary frame is used.
            return BlockScreenFrame.EndOrder;
        }
    }

    /// <summary>
    /// The screen frame from an already-parsed object, so a reader with one open does not
    /// reparse the same text.
    /// </summary>
    public static BlockScreenFrame ScreenFrame(JsonElement root)
        => new(End1IsFirstOnScreen(root));

    /// <summary>
    /// Everything row drawing needs from a block's configuration JSON, decoded once.
    /// </summary>
    /// <param name="Exits">The block's openings.</param>
    /// <param name="Markers">The decoded markers, already in screen terms.</param>
    /// <param name="Frame">The screen frame the markers were placed in.</param>
    public sealed record Facts(BlockExitEnds Exits, IReadOnlyList<BlockMarkerRenderInfo> Markers, BlockScreenFrame Frame)
    {
        public static Facts None { get; } = new(BlockExitEnds.Both, [], BlockScreenFrame.EndOrder);
    }

    /// <summary>
    /// Reads a block's exits and markers in one pass, so the caller pays one parse.
    /// </summary>
    public static Facts Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return Facts.None;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(configJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return Facts.None;
            }

            JsonElement? direction = Get(root, "direction");
            // A missing direction becomes a default element, whose kind is not String, so it falls
            // through to a block open at both ends.
            JsonElement directionValue = direction ?? default;
            string? directionText = directionValue.ValueKind is JsonValueKind.String
                ? directionValue.GetString()
                : null;

            BlockExitEnds exits = ExitsOf(directionText);
            // The frame is read once and shared, so exits, markers and the returned frame all
            // agree on the screen order.
            BlockScreenFrame frame = ScreenFrame(root);
            return new Facts(exits, ReadMarkers(root, frame), frame);
        }
        catch (JsonException)
        {
            // A parse failure anywhere, including inside markers, drops every fact, not just the
            // broken part.
            return Facts.None;
        }
    }

    /// <summary>
    /// Which block ends a <c>direction</c> value says the block is open at.
    /// </summary>
    /// <remarks>
    /// Matching is case-insensitive and tolerates surrounding whitespace, because the configuration
    /// reaches here as hand-authorable JSON. Anything unrecognised, including an empty string, keeps
    /// the block open at both ends.
    /// </remarks>
    public static BlockExitEnds ExitsOf(string? direction) => direction?.Trim().ToLowerInvariant() switch
    {
        "leftonly" => BlockExitEnds.End1,
        "rightonly" => BlockExitEnds.End2,
        _ => BlockExitEnds.Both,
    };

    /// <summary>
    /// A governed marker's position along the block, in screen order.
    /// </summary>
    /// <remarks>
    /// With a positive <c>lengthMm</c>, <c>distanceMm</c> is normalised against it and measured from
    /// the anchor end. Without one, the markers are spread evenly by their index among the
    /// governed markers.
    /// </remarks>
    public static double GovernedPosition(double distanceMm, BlockEnd? anchorEnd, double? lengthMm, int index, int count, BlockScreenFrame frame)
    {
        if (lengthMm is not > 0)
        {
            // With no usable length the markers are centred in equal slots, so two governed
            // markers sit at 0.25 and 0.75 and a lone one at 0.5; the count guard keeps an empty
            // set from dividing by zero.
            return frame.Place(count > 0 ? (index + 0.5) / count : 0);
        }

        // Clamping keeps a distance longer than the block, or a negative one, on the block's own
        // ends instead of off the box.
        double fromEnd1 = Math.Clamp(distanceMm / lengthMm.Value, 0, 1);
        // Distance is measured from the anchor end, so a marker anchored at End2 with 300 of 1200
        // mm sits at 0.75 from End1 before the frame is applied.
        double fromAnchor = anchorEnd is BlockEnd.End2 ? 1 - fromEnd1 : fromEnd1;

        return frame.Place(fromAnchor);
    }

    /// <summary>
    /// The kind of a marker, normalised for glyph selection.
    /// </summary>
    public static BlockMarkerGlyphKind KindOf(string? markerType) => markerType?.Trim().ToLowerInvariant() switch
    {
        "stop" => BlockMarkerGlyphKind.Stop,
        "brake" => BlockMarkerGlyphKind.Brake,
        "speed" => BlockMarkerGlyphKind.Speed,
        "entry" => BlockMarkerGlyphKind.Entry,
        "exit" => BlockMarkerGlyphKind.Exit,
        "action" => BlockMarkerGlyphKind.Action,
        _ => BlockMarkerGlyphKind.Other,
    };

    /// <summary>
    /// Formats a number tersely for the chip: one decimal place, and no trailing <c>.0</c> on a
    /// whole value.
    ///
    /// Invariant-culture, because a decimal comma would not read back as the same value.
    /// </summary>
    public static string FormatValue(double value)
        => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// A millimetre value expressed in inches, formatted for the chip.
    /// </summary>
    public static string InchesOf(double millimetres)
        => FormatValue(millimetres / 25.4);

    /// <summary>
    /// Which end a governed marker's travel points toward, in screen order.
    /// </summary>
    /// <param name="travelEnd">The block end the marker travels from, or absent for a marker with no
    /// end to read.</param>
    public static BlockMarkerTravel GovernedTravel(BlockEnd? travelEnd, BlockScreenFrame frame)
        => frame.Travel(travelEnd switch
        {
            BlockEnd.End1 => BlockMarkerTravel.TowardEnd2,
            BlockEnd.End2 => BlockMarkerTravel.TowardEnd1,
            _ => BlockMarkerTravel.Unconfirmed,
        });

    private static IReadOnlyList<BlockMarkerRenderInfo> ReadMarkers(JsonElement root, BlockScreenFrame frame)
    {
        if (Get(root, "markers") is not { ValueKind: JsonValueKind.Array } markers)
        {
            return [];
        }

        double? lengthMm = BlockConfigurationProjection.LengthMmOf(root);
        // The governed count is taken before the loop so each governed marker knows its slot among
        // all of them, even ones that come after it.
        int governed = markers.EnumerateArray().Count(BlockConfigurationProjection.IsGovernedMarker);
        int governedIndex = 0;
        List<BlockMarkerRenderInfo> result = [];

        foreach (JsonElement element in markers.EnumerateArray())
        {
            if (element.ValueKind is not JsonValueKind.Object)
            {
                continue;
            }

            // Non-object entries were skipped above, but the count includes every element the
            // governed test accepts; the index only advances for governed markers, so authored
            // markers never shift the even spread.
            result.Add(BlockConfigurationProjection.IsGovernedMarker(element)
                ? Governed(element, lengthMm, governedIndex++, governed, frame)
                : Authored(element, frame));
        }

        return result;
    }

    private static BlockMarkerRenderInfo Governed(JsonElement element, double? lengthMm, int index, int count, BlockScreenFrame frame)
    {
        double distance = Number(element, "distanceMm") ?? 0;
        double ramp = Number(element, "rampMm") ?? 0;

        BlockEnd? anchor = null;
        if (Get(element, "anchor") is { ValueKind: JsonValueKind.Object } placement)
        {
            // Only an anchor of kind blockEnd yields an end; any other kind leaves the marker
            // unanchored, which measures it from End1 and leaves its travel to travelFromEnd.
            if (Get(placement, "kind") is { ValueKind: JsonValueKind.String } kind
                && string.Equals(kind.GetString(), "blockEnd", StringComparison.OrdinalIgnoreCase))
            {
                anchor = BlockMarkerAnchor.ToBlockEnd(Int(placement, "end"));
            }
        }

        string? type = Get(element, "type") is { ValueKind: JsonValueKind.String } typeValue
            ? typeValue.GetString()
            : null;
        BlockMarkerGlyphKind glyphKind = KindOf(type);

        // An end anchor also decides travel; travelFromEnd is only consulted when no blockEnd
        // anchor was read.
        BlockEnd? travelEnd = anchor ?? BlockMarkerAnchor.ToBlockEnd(Int(element, "travelFromEnd"));
        return new BlockMarkerRenderInfo(
            GovernedLabel(glyphKind),
            (float)GovernedPosition(distance, anchor, lengthMm, index, count, frame),
            GovernedTravel(travelEnd, frame),
            glyphKind == BlockMarkerGlyphKind.Brake && ramp > 0 ? InchesOf(ramp) : null);
    }

    /// <summary>
    /// Whether a configuration's two ends read End1-first on the canvas, from its raw JSON root.
    /// </summary>
    /// <remarks>
    /// Read from the cell coordinates under <c>endOrder.end1</c> and <c>endOrder.end2</c>; when any
    /// of them is missing the ordinary End1-first order is assumed.
    /// See <see cref="ScreenFrame(string)"/>.
    /// </remarks>
    public static bool End1IsFirstOnScreen(JsonElement root)
    {
        // Every coordinate must be a whole number that fits in an int; a fractional or oversized
        // value counts as missing and keeps the End1-first order.
        if (Get(root, "endOrder") is not { ValueKind: JsonValueKind.Object } endOrder
            || Get(endOrder, "end1") is not { ValueKind: JsonValueKind.Object } end1
            || Get(endOrder, "end2") is not { ValueKind: JsonValueKind.Object } end2
            || Int(end1, "col") is not { } col1
            || Int(end1, "row") is not { } row1
            || Int(end2, "col") is not { } col2
            || Int(end2, "row") is not { } row2)
        {
            return true;
        }

        return BlockEndScreenOrder.End1IsFirst(col1, row1, col2, row2);
    }

    /// <summary>
    /// The label for a governed marker kind.
    /// </summary>
    /// <remarks>
    /// A kind with no label of its own is labelled <c>Marker</c>.
    /// </remarks>
    public static string GovernedLabel(BlockMarkerGlyphKind kind) => kind switch
    {
        BlockMarkerGlyphKind.Stop => "Stop",
        BlockMarkerGlyphKind.Brake => "Brake",
        BlockMarkerGlyphKind.Speed => "Speed",
        _ => "Marker",
    };

    private static BlockMarkerRenderInfo Authored(JsonElement element, BlockScreenFrame frame)
    {
        string? type = Get(element, "markerType") is { ValueKind: JsonValueKind.String } typeValue
            ? typeValue.GetString()
            : null;
        // The raw markerType text, not its normalised kind, is the label, so an unrecognised type
        // still shows as written; an absent one reads as Stop.
        string label = type ?? "Stop";

        // An absent or non-numeric position puts the marker in the middle of the block.
        double position = 0.5;
        if (Get(element, "position") is { ValueKind: JsonValueKind.Number } positionValue
            && positionValue.TryGetDouble(out double raw))
        {
            position = Math.Clamp(raw, 0, 1);
        }

        // Direction letters are matched exactly, unlike the marker type, so a lower-case a or b
        // reads as travel both ways.
        BlockMarkerTravel travel = frame.Travel((Get(element, "direction") is { ValueKind: JsonValueKind.String } directionValue
            ? directionValue.GetString()
            : null) switch
        {
            "A" => BlockMarkerTravel.TowardEnd2,
            "B" => BlockMarkerTravel.TowardEnd1,
            _ => BlockMarkerTravel.Both,
        });

        // A value is shown only on a brake (its ramp distance) or a speed marker (its target speed).
        BlockMarkerGlyphKind kind = KindOf(type);
        string? value = kind switch
        {
            BlockMarkerGlyphKind.Brake
                when Number(element, "rampDistance") is { } ramp => FormatValue(ramp),
            BlockMarkerGlyphKind.Brake
                // Without a rampDistance, a positive millimetre ramp is shown in inches.
                when Number(element, "rampMm") is { } mm and > 0 => InchesOf(mm),
            BlockMarkerGlyphKind.Speed
                when Number(element, "targetSpeed") is { } speed => FormatValue(speed),
            _ => null,
        };

        return new BlockMarkerRenderInfo(label, (float)frame.Place(position), travel, value);
    }

    private static JsonElement? Get(JsonElement obj, string name)
    {
        // The exact-case lookup is tried first so the common spelling avoids a scan of every
        // property.
        if (obj.TryGetProperty(name, out JsonElement value))
        {
            return value;
        }

        // Fall back to a case-insensitive match, so a caller need not remember which spelling a
        // given field used.
        foreach (JsonProperty property in obj.EnumerateObject())
        {
            // When several properties differ only in case, the first in document order wins.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    private static int? Int(JsonElement obj, string name)
        => Get(obj, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out int number)
            ? number
            : null;

    private static double? Number(JsonElement obj, string name)
        => Get(obj, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetDouble(out double number)
            ? number
            : null;
}
