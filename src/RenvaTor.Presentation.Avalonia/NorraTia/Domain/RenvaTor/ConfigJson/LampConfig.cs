using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

public class LampConfig
{
    /// <summary>
    /// The lamp is read from the "lamp" object nested under "controlBehavior" in a signal head's
    /// configuration.
    /// </summary>
    public const string ControlLampKey = "lamp";
    public const string ControlBehaviorKey = "controlBehavior";

    public string? Color { get; set; }
    public bool FlashWhenLit { get; set; }
    public string? OffColor { get; set; }
    public string? FlashColor { get; set; }
    public string? NormalState { get; set; }
    public LampOutputConfig? Output { get; set; }
    public FormerSignalConfig? FormerSignal { get; set; }

    /// <summary>
    /// The attached control lamp read back from a signal head's own configuration.
    /// Null when the element has no lamp.
    /// </summary>
    public static LampConfig? ReadControlLamp(string? configJson)
    {
        // Blank config text means no lamp rather than a parse error.
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(configJson);
            // Any missing level, or a level that is not an object, gives null rather than an
            // exception.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(ControlBehaviorKey, out var behavior)
                || behavior.ValueKind != JsonValueKind.Object
                || !behavior.TryGetProperty(ControlLampKey, out var lamp)
                || lamp.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Keys are read case-insensitively, so "Color" and "color" both set Color.
            return JsonSerializer.Deserialize<LampConfig>(lamp.GetRawText(), ReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Options shared by every read; camel-case names match the keys as stored.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>The bare lamp state words.</summary>
    public const string StateOn = "on";
    public const string StateOff = "off";
    public const string StateFlash = "flash";
    /// <summary>
    /// The standard lamp colours and the hex values the viewports draw for them.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Colours = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["red"] = "#ef4444",
        ["green"] = "#22c55e",
        ["yellow"] = "#eab308",
        ["white"] = "#f8fafc",
        ["lunar"] = "#e2e8f0",
        ["blue"] = "#3b82f6",
    };

    /// <summary>True when the word names a lamp state rather than just a colour.</summary>
    public static bool IsState(string? word) => NormalizeState(word) is not null;

    // The prefix of the "flashing {colour}" state words.
    public const string FlashingPrefix = "flashing ";

    /// <summary>
    /// The one normaliser for a lamp state: a bare state word
    /// (<c>on</c>/<c>off</c>/<c>flash</c>), a standard colour
    /// or <c>flashing {colour}</c>. Returns the lower-cased canonical form, or null for
    /// anything outside the vocabulary. A stored state is never trusted raw.
    /// </summary>
    public static string? NormalizeState(string? word)
    {
        if (word is null)
        {
            return null;
        }

        // A single canonical form: trimmed, lower case, internal hyphens as spaces. "Flashing -
        // White" and "flashing white" are the same state, enumerated once.
        var canonical = string.Join(' ', word.Trim().ToLowerInvariant().Replace('-', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The bare state words are checked before colours.
        if (canonical is StateOn or StateOff or StateFlash)
        {
            return canonical;
        }

        // A bare "flashing" with no colour is the same state as "flash".
        if (canonical == "flashing")
        {
            return StateFlash;
        }

        if (Colours.ContainsKey(canonical))
        {
            return canonical;
        }

        // Both word orders are accepted: "flashing red" and "red flashing" both give "flashing
        // red".
        var flashing = canonical.StartsWith(FlashingPrefix, StringComparison.Ordinal)
            ? canonical[FlashingPrefix.Length..]
            : canonical.EndsWith(" flashing", StringComparison.Ordinal)
                ? canonical[..^" flashing".Length]
                : null;
        // A flashing word whose colour is not a standard one, such as "flashing pink", gives null.
        return flashing is not null && Colours.ContainsKey(flashing) ? FlashingPrefix + flashing : null;
    }

    /// <summary>The one label for a stored lamp state.</summary>
    public static string DisplayState(string? word) => NormalizeState(word) switch
    {
        StateOn => "On",
        StateOff => "Off",
        StateFlash => "Flashing",
        null => word ?? string.Empty,
        var lit => char.ToUpperInvariant(lit[0]) + lit[1..],
    };

    /// <summary>The named standard colour of a normalized lamp state, if any (a flashing colour counts).</summary>
    public static string? StateColour(string? word) => NormalizeState(word) switch
    {
        null or StateFlash or StateOff or StateOn => null,
        var lit => lit.StartsWith(FlashingPrefix, StringComparison.Ordinal) ? lit[FlashingPrefix.Length..] : lit,
    };

    /// <summary>Whether a normalized state means the lamp flashes.</summary>
    public static bool StateFlashes(string? word)
    {
        // The bare "flash" state counts as flashing even though it names no colour.
        var normalized = NormalizeState(word);
        return normalized is not null && (normalized == StateFlash || normalized.StartsWith(FlashingPrefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Every state word, for the directory and autocompletes: off, on, flash, the colours, then
    /// the flashing colours.
    /// </summary>
    public static IReadOnlyList<string> StateWords { get; } =
    [
        StateOff,
        StateOn,
        StateFlash,
        ..Colours.Keys,
        ..Colours.Keys.Select(colour => FlashingPrefix + colour),
    ];
}
