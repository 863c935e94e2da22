using Avalonia;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.Controls.Diagram;

/// <summary>
/// Where a signal cell's lit lens is drawn, in the cell's frame, so a literal lamp colour can be
/// laid over it. Mirrors the signal glyphs of the cell renderer.
/// </summary>
public static class ImportedSignalLamp
{
    /// <summary>
    /// The centre and radius of the cell's single lamp; null for a glyph with no single lens
    /// (an aspect column or a generic signal) or a hidden virtual signal.
    /// </summary>
    public static (Point, double)? Lens(EditorCell cell, CellRenderContext ctx)
    {
        double s = ctx.CellSize, mid = s / 2;
        if (ctx.IsVirtualSignal)
        {
            // The virtual signal's lamp disc: 0.7 of its 0.35·s ring, at the span's centre.
            return ctx.HideVirtualSignals
                ? null
                : (new Point(System.Math.Max(1, ctx.SpanWidth) * s / 2, System.Math.Max(1, ctx.SpanHeight) * s / 2), s * 0.35 * 0.7);
        }
        if (ctx.CompactSignalGlyphs)
        {
            return CellGeometryProducer.StackedHeadLamp(ctx) is { } compactLamp
                ? (new Point(compactLamp.cx, compactLamp.cy), s * 0.17)
                : (new Point(mid, mid), s * 0.17);
        }
        if (cell.Code == "signal-head-extension" || cell.SignalHeadOrdinal.HasValue || cell.SignalSingleHeadOnly)
        {
            return CellGeometryProducer.StackedHeadLamp(ctx) is { } lamp
                ? (new Point(lamp.cx, lamp.cy), s * 0.20 * 0.72)
                : (new Point(mid, mid), s * 0.20 * 0.72);
        }
        return null;
    }
}
