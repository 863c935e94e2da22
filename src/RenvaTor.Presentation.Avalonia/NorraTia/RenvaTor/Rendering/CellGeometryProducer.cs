using System;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Cell glyph geometry shared by the board renderers. This file holds the virtual-signal hit test
/// and hover words the simulation board uses; the drawing members stand with their renderers.
/// </summary>
public static partial class CellGeometryProducer
{
    /// <summary>Share of the cell size taken by the radius of a virtual signal's lamp disc.</summary>
    private const float VirtualSignalRadiusShare = 0.35f;

    /// <summary>
    /// True when a point, in layout units from the cell's top-left corner, falls on the virtual
    /// signal's lamp disc: a circle at the centre of the cell's span. A hidden signal is never hit.
    /// </summary>
    public static bool VirtualSignalHit(CellRenderContext context, float x, float y)
    {
        if (!context.IsVirtualSignal || context.HideVirtualSignals || context.CellSize <= 0)
        {
            return false;
        }
        var centreX = context.SpanWidth * context.CellSize / 2f;
        var centreY = context.SpanHeight * context.CellSize / 2f;
        var radius = context.CellSize * VirtualSignalRadiusShare;
        var dx = x - centreX;
        var dy = y - centreY;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>
    /// The square (left, top, side) around the lamp disc that <see cref="VirtualSignalHit"/>
    /// tests, in layout units from the cell's top-left corner; null when the signal cannot be hit.
    /// </summary>
    public static (float, float, float)? VirtualSignalHitBox(CellRenderContext context)
    {
        if (!context.IsVirtualSignal || context.HideVirtualSignals || context.CellSize <= 0)
        {
            return null;
        }
        var radius = context.CellSize * VirtualSignalRadiusShare;
        return (context.SpanWidth * context.CellSize / 2f - radius,
            context.SpanHeight * context.CellSize / 2f - radius, radius * 2f);
    }

    /// <summary>
    /// The hover words of a virtual signal: its name, that it is virtual, its current aspect and,
    /// when known, the compass bearing it faces.
    /// </summary>
    public static string VirtualSignalHoverText(CellRenderContext context)
    {
        var name = string.IsNullOrWhiteSpace(context.DisplayValue) ? "Signal" : context.DisplayValue;
        var aspect = context.SignalAspect?.ToString() ?? "aspect unknown";
        var facing = context.SignalFacingAngleDeg is { } angle
            ? $" · faces {Math.Round(((angle % 360) + 360) % 360)}°"
            : "";
        return $"{name} · virtual signal · {aspect}{facing}";
    }
}
