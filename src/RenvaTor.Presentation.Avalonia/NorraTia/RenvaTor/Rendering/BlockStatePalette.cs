/*
 * Maps a cell's render context to the colours used to paint a block, and picks a text ink that
 * stays readable on each fill. Resolve first drops occupancy for dark territory. It then branches
 * on edit versus operate mode. In operate mode it prefers authored or train colours over the
 * built-in constants. Every colour returned goes through Paint, except the dashed Unknown style,
 * so stroke and ink always follow the fill's brightness.
 */
using System.Globalization;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.RenvaTor.Rendering;

public static class BlockStatePalette
{
    public const string DarkTerritoryNeutral = "#334155";
    public const byte DarkTerritoryDesktopAlpha = 217;

    public const string OutOfServiceDefault = "#6b7280";
    public const byte OutOfServiceDesktopAlpha = 217;

    public const string UnclassifiedOutline = "#f59e0b";
    public const string UnclassifiedDashPattern = "6,4";
    public const byte UnclassifiedDesktopAlpha = 235;

    public const string UnknownOccupancy = "#4488cc";
    public const float UnknownOccupancyFillOpacity = 0.25f;
    public const string UnknownOccupancyDashPattern = "6,4";
    public const string StandardFree = "#FFFFDC";
    public const string StandardOccupied = "#FFC0C0";
    public const string StandardReserved = "#fbbf24";
    public const string EditFill = "#3b82f6";

    public const float OperateFillOpacity = 0.85f;
    public const float EditFillOpacity = 0.22f;

    public const string LightFillInk = "#3A3A7C";
    public const string DarkFillInk = "#ffffff";

    public const float BoxStrokeWidth = 2.5f;
    public const float BoxThickness = 0.58f;
    public const float BoxInset = 0.06f;
    public const float BoxCorner = 0.16f;

    /// <summary>
    /// Scales 0–1 opacity to a byte, rounding halves up and clamping out-of-range input, e.g. 0.85
    /// → 216.75 → 217, 0.22 → 56.1 → 56.
    /// </summary>
    public static byte ToAlpha(float opacity) =>
        (byte)Math.Clamp(Math.Round(opacity * 255, MidpointRounding.AwayFromZero), 0, 255);

    /// <summary>
    /// Reports whether a fill is bright enough to need the darker ink; anything unparsable counts
    /// as dark, so callers fall back to DarkFillInk.
    /// </summary>
    public static bool IsLightFill(string hex)
    {
        // Needs '#' plus at least six hex digits; extra trailing characters are ignored because
        // only positions 1–6 are read.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length < 7)
        {
            return false;
        }

        if (!int.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)) return false;
        if (!int.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)) return false;
        if (!int.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) return false;

        // Weighted brightness in 0–1, strictly above 0.6 counts as light; e.g. "#808080" gives
        // 128/255 ≈ 0.502, so it is not light.
        var luma = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return luma > 0.6;
    }

    /// <summary>
    /// Edit mode uses low edit opacity and ignores DisplayState. Operate mode switches on
    /// DisplayState, so dark territory only overrides the default branch there.
    /// </summary>
    public static BlockPaint Resolve(CellRenderContext ctx)
    {
        // Cleared on a copy so dark-territory blocks never carry occupancy or a train name into
        // later rendering.
        if (ctx.IsDarkTerritory && ctx.BlockOccupancy is not null)
        {
            ctx = ctx with { BlockOccupancy = null, OccupyingTrainName = null };
        }

        // Out-of-service wins over dark territory here; an authored colour beats the default
        // token.
        if (!ctx.IsOperateMode)
        {
            if (ctx.IsOutOfService)
            {
                return ctx.OutOfServiceColor is { } authored
                    ? Paint(authored, EditFillOpacity, BlockFillSource.AuthoredOutOfService)
                    : Paint(OutOfServiceDefault, EditFillOpacity, BlockFillSource.OutOfServiceToken);
            }

            return ctx.IsDarkTerritory
                ? Paint(DarkTerritoryNeutral, EditFillOpacity, BlockFillSource.DarkTerritoryToken)
                : Paint(EditFill, EditFillOpacity, BlockFillSource.EditChrome);
        }

        // Reserved tries train colour, then authored, then the standard token. Unknown is the only
        // case with a dashed stroke matching its faint fill. Free and any other state fall to the
        // default branch.
        return ctx.DisplayState switch
        {
            BlockDisplayState.OutOfService => ctx.OutOfServiceColor is { } oos
                ? Paint(oos, OperateFillOpacity, BlockFillSource.AuthoredOutOfService)
                : Paint(OutOfServiceDefault, OperateFillOpacity, BlockFillSource.OutOfServiceToken),
            BlockDisplayState.GhostOccupied or BlockDisplayState.Confirmed => ctx.OccupiedColor is { } oc
                ? Paint(oc, OperateFillOpacity, BlockFillSource.AuthoredOccupied)
                : Paint(StandardOccupied, OperateFillOpacity, BlockFillSource.StandardOccupied),
            BlockDisplayState.Reserved => ctx.ReservedTrainColor is { } trainHex
                ? Paint(trainHex, OperateFillOpacity, BlockFillSource.ReservedTrainColour)
                : ctx.ReservedColor is { } rc
                    ? Paint(rc, OperateFillOpacity, BlockFillSource.AuthoredReserved)
                    : Paint(StandardReserved, OperateFillOpacity, BlockFillSource.StandardReserved),
            BlockDisplayState.Unknown => new BlockPaint(
                UnknownOccupancy,
                UnknownOccupancyFillOpacity,
                UnknownOccupancy,
                UnknownOccupancyDashPattern,
                DarkFillInk,
                BlockFillSource.UnknownOccupancy),
            _ => ctx.IsDarkTerritory
                ? Paint(DarkTerritoryNeutral, OperateFillOpacity, BlockFillSource.DarkTerritoryToken)
                : ctx.FreeColor is { } freeHex
                    ? Paint(freeHex, OperateFillOpacity, BlockFillSource.AuthoredFree)
                    : Paint(StandardFree, OperateFillOpacity, BlockFillSource.StandardClear),
        };
    }

    /// <summary>
    /// Stroke and ink share one colour chosen from the fill's brightness; no dash is set.
    /// </summary>
    private static BlockPaint Paint(string fill, float opacity, BlockFillSource source)
    {
        var ink = IsLightFill(fill) ? LightFillInk : DarkFillInk;
        return new BlockPaint(fill, opacity, ink, null, ink, source);
    }
}
