/*
 * Reads optional rule flags and hex display colors from a cell's JSON config and copies them onto
 * an EditorCell. It also defines immutable scene, panel and document records for the track editor.
 * Apply first decides whether the cell is a block occupancy marker, and reads block flags and
 * colors only for those cells. Each reader checks the raw text for a key fragment before parsing,
 * and parses the JSON again on every call. Malformed JSON yields false or null rather than an
 * exception.
 */
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using NorraTia.RenvaTor.Abstractions.Presentation;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.TrackEditor.Model;

// presentation-parity: editor-render
// Pure derived shortcuts for block config + editor scene DTOs.

/// <summary>
/// Last block-config snapshot and cheap restyle: the grid cell already rotates <see cref="EditorCell.SwitchOrientation"/>;
/// this refreshes <c>BlockExits</c> / End1, dark-territory and out-of-service flags, display colors and virtual-signal state.
/// </summary>
public static class BlockRenderProjection
{
    /// <summary>
    /// Returns true only when the Rules object holds IsDarkTerritory (or isDarkTerritory) set to
    /// JSON true.
    /// </summary>
    public static bool ReadDarkTerritory(string configJson)
    {
        return ReadBlockRuleFlag(configJson, "DarkTerritory");
    }

    public static bool ReadOutOfService(string configJson)
        => ReadBlockRuleFlag(configJson, "OutOfService");

    /// <summary>Custom OOS stroke color (<c>#RRGGBB</c>), or null when unset.</summary>
    public static string? ReadOutOfServiceColor(string configJson)
        => ReadDisplayColor(configJson, "OutOfServiceColor");

    public static string? ReadDisplayColor(string configJson, string pascalKey)
    {
        // The search drops the key's first character, so "OutOfServiceColor" looks for
        // "utOfServiceColor", which matches both the PascalCase and camelCase spellings. When the
        // fragment is absent, the method skips parsing.
        if (string.IsNullOrWhiteSpace(configJson)
            || !configJson.AsSpan().Contains(pascalKey.AsSpan(1), StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(configJson);
            // Because && binds tighter than ||, this returns null when the root is not an object,
            // or when neither "Display" nor "display" exists.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("Display", out var display)
                && !doc.RootElement.TryGetProperty("display", out display))
            {
                return null;
            }

            // Builds the camelCase fallback, for example "OccupiedColor" becomes "occupiedColor".
            // The PascalCase spelling is tried first.
            var camel = char.ToLowerInvariant(pascalKey[0]) + pascalKey.AsSpan(1).ToString();
            if (display.ValueKind != JsonValueKind.Object
                || !(display.TryGetProperty(pascalKey, out var flag) || display.TryGetProperty(camel, out flag))
                || flag.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var hex = flag.GetString();
            // Whitespace-only values become null. Any other string is returned as-is, without
            // checking that it has the #RRGGBB form.
            return string.IsNullOrWhiteSpace(hex) ? null : hex;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Enrich a domain cell (options rail, scene) with derived block-glyph state.</summary>
    public static EditorCell Apply(in EditorCell cell)
    {
        // Non-block cells get Facts.None, false flags and null colors, so stale block state from
        // an earlier config does not carry over.
        var isBlock = DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment);
        var c = cell.ConfigJson;
        var facts = isBlock ? BlockGlyphConfig.Read(c) : BlockGlyphConfig.Facts.None;
        // An existing SignalFacingAngleDeg is kept. A compass-derived angle is filled in only when
        // that value is null and the cell is a virtual signal in the Signal band.
        var result = cell with
        {
            BlockExits = facts.Exits,
            BlockEnd1First = facts.Frame.End1First,
            IsDarkBlock = isBlock && ReadDarkTerritory(c),
            IsOutOfServiceBlock = isBlock && ReadOutOfService(c),
            OutOfServiceColorHex = isBlock ? ReadDisplayColor(c, "OutOfServiceColor") : null,
            OccupiedColorHex = isBlock ? ReadDisplayColor(c, "OccupiedColor") : null,
            ReservedColorHex = isBlock ? ReadDisplayColor(c, "ReservedColor") : null,
            UnoccupiedColorHex = isBlock ? ReadDisplayColor(c, "UnoccupiedColor") : null,
            IsVirtualSignal = cell.Band == SwitchboardBand.Signal
                && VirtualSignalCellConfig.IsVirtual(c),
            SignalFacingAngleDeg =
                cell.SignalFacingAngleDeg
                ?? (cell.Band == SwitchboardBand.Signal
                    && VirtualSignalCellConfig.IsVirtual(c)
                    ? VirtualSignalCellConfig.CompassFacingAngleDeg(c)
                    : null)
        };
        return result;
    }

    private static bool ReadBlockRuleFlag(string configJson, string flagName)
    {
        // Prefixing "s" makes "sDarkTerritory" match both "IsDarkTerritory" and "isDarkTerritory"
        // in the raw text, so the method skips parsing when neither spelling can be present.
        if (string.IsNullOrWhiteSpace(configJson) || !configJson.Contains("s" + flagName, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!doc.RootElement.TryGetProperty("Rules", out var rules) && !doc.RootElement.TryGetProperty("rules", out rules))
            {
                return false;
            }

            if (rules.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var flagPascal = "Is" + flagName;
            // For example, "IsOutOfService" becomes "isOutOfService". The PascalCase property is
            // checked first.
            var flagCamel = char.ToLowerInvariant(flagPascal[0]) + flagPascal[1..];
            // Only a JSON true literal counts; a string "true" or the number 1 yields false.
            if ((!rules.TryGetProperty(flagPascal, out var flag) && !rules.TryGetProperty(flagCamel, out flag))
                || flag.ValueKind != JsonValueKind.True)
            {
                return false;
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>
/// Grid size is given as rows by columns with a square CellSize. Signal glyphs default to compact,
/// while flagmen edit mode and text label plates default to off.
/// </summary>
public sealed record EditorSceneModel(
    int Rows,
    int Cols,
    int CellSize,
    IReadOnlyList<EditorCellModel> Cells,
    bool CompactSignalGlyphs = true,
    bool FlagmenEditModeOnly = false,
    bool TextLabelPlates = false);

public sealed record EditorPanelModel(
    Guid? PanelId,
    string Name,
    int Index,
    int Rows,
    int Cols,
    int CellSize,
    IReadOnlyList<EditorCellModel> Cells,
    bool CompactSignalGlyphs = true,
    IReadOnlyList<PresentationReviewEntry>? NeedsReview = null,
    bool FlagmenEditModeOnly = false,
    bool TextLabelPlates = false)
{
    /// <summary>
    /// Drops PanelId, Name, Index and review entries, and keeps only what rendering needs.
    /// </summary>
    public EditorSceneModel ToScene() => new(Rows, Cols, CellSize, Cells, CompactSignalGlyphs, FlagmenEditModeOnly, TextLabelPlates);

    /// <summary>Structured review entries for this panel; never derived from Name.</summary>
    public IReadOnlyList<PresentationReviewEntry> Review =>
        NeedsReview ?? PresentationReviewEntry.None;

    /// <summary>True when the panel carries any unresolved review entry.</summary>
    public bool NeedsAttention => Review.Count > 0;

    /// <summary>True when at least one entry blocks train operation.</summary>
    public bool BlocksOperation => Review.Any(static entry => entry.BlocksOperation);

    /// <summary>
    /// Operator-ready aggregate line built by shared presentation copy.
    /// </summary>
    public string ReviewSummary => PresentationReviewCopy.Summarize(NeedsReview);
}

/// <summary>
/// Groups a layout's panels under its LayoutId, in list order.
/// </summary>
public sealed record EditorDocumentModel(Guid LayoutId, IReadOnlyList<EditorPanelModel> Panels);
