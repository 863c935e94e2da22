using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Design-time colours + typographic ratios for cell glyphs.
/// Picked once; never user-tunable.
/// </summary>
public static class BoardObjectPalette
{
    public const string CounterOffInk = "#cbd5e1";
    public const string CounterOnInk = "#fbbf24";
    public const string CounterOnBorder = "#f59e0b";
    public const string CounterOffBorder = "#888888";
    public const string CounterFace = "#1e1e1e";
    /// <summary>
    /// Used only for the unknown-state border; a null dash elsewhere means a solid border.
    /// </summary>
    public const string UnknownDashPattern = "3,3";

    public const string ControlOff = "#64748b";
    public const string ControlOn = "#44cc44";

    public const string PressedFace = "#ffffff";
    public const string PressedRing = "#f59e0b";
    public const float PressedHaloOpacity = 0.4f;

    public const string LabelInk = "#cbd5e1";
    public const float LabelFontSize = 0.30f;

    public const string LabelPlateFill = "#2a2a2a";
    public const string LabelPlateRim = "#888888";
    public const string LabelPlateInk = "#cccccc";

    public const float LampOffOpacity = 0.25f;
    public const string SignalMast = "#9aa3b2";

    /// <summary>
    /// Counter glyph colours for the current mode and control state; a missing or
    /// unrecognised state gets a dashed border.
    /// </summary>
    public static CounterPaint Counter(CellRenderContext ctx)
    {
        // The control state is not read outside operate mode, so edit screens always show the
        // plain off colours.
        if (!ctx.IsOperateMode)
        {
            // Engineering mode never inherits running colours.
            return new CounterPaint(CounterOffInk, CounterOffBorder, null);
        }

        // ProjectedOn draws exactly like On. Any state not listed here, including an unset one,
        // gets off colours with a dashed border.
        return ctx.ControlState switch
        {
            ControlState.On or ControlState.ProjectedOn
                => new CounterPaint(CounterOnInk, CounterOnBorder, null),
            ControlState.Off
                => new CounterPaint(CounterOffInk, CounterOffBorder, null),
            _ => new CounterPaint(CounterOffInk, CounterOffBorder, UnknownDashPattern),
        };
    }

    /// <summary>
    /// BorderDash is null for a solid border and holds a dash pattern string otherwise.
    /// </summary>
    public sealed record CounterPaint(string InkHex, string BorderHex, string? BorderDash);
}
