using System;
using System.Text.Json;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Reads the optional fields a Sim workspace writes for virtual cells (<c>virtual</c>,
/// <c>blockEndSlot</c>). Standard signal cells ignore them.
/// </summary>
public static class VirtualSignalCellConfig
{
    public const string VirtualKey = "virtual";
    public const string BlockEndSlotKey = "blockEndSlot";
    public const string FacingKey = "facingPortId";

    /// <summary>Eight-point compass tokens in the same order as track path directions.</summary>
    private static readonly string[] CompassTokens =
    {
        "E", "SE", "S", "SW", "W", "NW", "N", "NE",
    };

    public static bool IsVirtual(string? configJson)
    {
        // This cheap text check skips JSON parsing for configs that never mention the key. Only a
        // literal JSON true counts as virtual.
        if (string.IsNullOrWhiteSpace(configJson) || !configJson.Contains("\"virtual\"", StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryReadRoot(configJson, VirtualKey, out var value))
        {
            return false;
        }

        return value.ValueKind == JsonValueKind.True;
    }

    /// <summary>Optional Sim marker replacing the port-letter half on the displayed block label.</summary>
    public static string? ReadBlockEndSlot(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson) ||
            !configJson.Contains("\"blockEndSlot\"", StringComparison.Ordinal))
        {
            return null;
        }

        if (!TryReadRoot(configJson, BlockEndSlotKey, out var value))
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = value.GetString();
        // An empty marker reads as absent. Any other text is returned trimmed, so a marker made of
        // only spaces comes back as an empty string.
        return string.IsNullOrEmpty(text) ? null : text.Trim();
    }

    /// <summary>
    /// Turn baked into the authored glyph so it reads the way the track points in any bay
    /// orientation — the map's read rule (map-conventions §6.3). Only the Sim tool authors a facing; nothing else
    /// rotates a signal.
    /// </summary>
    public static float? CompassFacingAngleDeg(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson) ||
            !configJson.Contains("\"facingPortId\"", StringComparison.Ordinal))
        {
            return null;
        }

        if (!TryReadRoot(configJson, FacingKey, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var token = value.GetString();
        if (token is null)
        {
            return null;
        }

        var index = Array.FindIndex(CompassTokens, t => string.Equals(t, token.Trim(), StringComparison.OrdinalIgnoreCase));
        // The compass index is turned into degrees in 45-degree steps, so "S" maps to 90 and "NE"
        // maps to 315. The token match ignores case and surrounding spaces.
        return index < 0 ? null : index * 45f;
    }

    private static bool TryReadRoot(string configJson, string key, out JsonElement value)
    {
        value = default;
        try
        {
            using var doc = JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!doc.RootElement.TryGetProperty(key, out var item))
            {
                return false;
            }

            // The element is cloned because it would otherwise point into the document that gets
            // disposed at the end of this block.
            value = item.Clone();
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON reads as an absent key instead of throwing.
            return false;
        }
    }
}
