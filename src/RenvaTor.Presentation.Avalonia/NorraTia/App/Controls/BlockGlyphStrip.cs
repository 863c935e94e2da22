using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using NorraTia.App.TrackEditor.Rendering;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.RenvaTor.Rendering;
using AppIrRenderer = NorraTia.App.TrackEditor.Rendering.IrCellPainter;

namespace NorraTia.App.Controls;

// Bench visual for a logical block. It draws the block bar with the rule set's
// paint and the block name, then paints the end-exit overlay through
// AppIrRenderer.
public sealed class BlockGlyphStrip : Control
{
    public static readonly StyledProperty<NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts> GlyphProperty =
        AvaloniaProperty.Register<BlockGlyphStrip, NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts>(nameof(Glyph));

    // Drawn centred on the bar.
    public static readonly StyledProperty<string?> BlockNameProperty =
        AvaloniaProperty.Register<BlockGlyphStrip, string?>(nameof(BlockName));

    // The strip's height in cells; it bounds the cell size together with the width.
    private const double CellsHigh = 1.3;

    private static readonly Typeface LabelFace = new(FontFamily.Default, weight: FontWeight.Bold);

    private readonly NorraTia.App.TrackEditor.Rendering.SchematicPalette palette = new();
    private readonly AppIrRenderer painter;

    public BlockGlyphStrip()
    {
        painter = new AppIrRenderer(palette);
        MinHeight = 48;
    }

    public NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string? BlockName
    {
        get => GetValue(BlockNameProperty);
        set => SetValue(BlockNameProperty, value);
    }

    // The bar box, centred vertically and inset horizontally, and the cell size for
    // the given strip size.
    public static (BlockBox Box, float CellPx) Layout(Size size)
    {
        // The cell is bounded by both height and width, never below 8 px. For a 300x52 strip:
        // min(52/1.3, 300/3) = 40.
        float cell = (float)Math.Max(8, Math.Min(size.Height / CellsHigh, size.Width / 3));
        float height = cell * 0.58f;
        float inset = cell * 0.4f;
        var box = new BlockBox(inset, (float)(size.Height / 2) - height / 2,
            Math.Max(cell, (float)size.Width - inset * 2), height, Vertical: false);
        return (box, cell);
    }

    public static CellGeometry Overlay(NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts glyph, Size size, bool onLightFill)
    {
        // A null glyph falls back to Facts.None, so no exit ends are capped.
        var facts = glyph ?? NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts.None;
        BlockEndIndication? Cap(BlockExitEnds end) =>
            facts.Exits != BlockExitEnds.Both && facts.Exits != end ? null : BlockEndIndication.Uncontrolled;
        var (box, cell) = Layout(size);
        (BlockEndIndication? left, BlockEndIndication? right) = facts.Frame.InScreenOrder(
            Cap(BlockExitEnds.End1), Cap(BlockExitEnds.End2));
        return CellGeometryProducer.BlockOverlay(box, cell, left, right, onLightFill, facts.Markers);
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        (BlockBox box, float cell) = Layout(size);
        // The body colour is the rule set's, as for every infrastructure tile — never a
        // colour picked for the glyph's own sake.
        BlockPaint paint = CellRenderer.ResolveBlockPaint(CellRenderContext.EditDefault((int)Math.Round(cell)));
        // The ink colour doubles as the signal that the fill is light; the overlay is drawn for
        // that case only when the resolved ink matches this value exactly, ignoring case.
        bool onLightFill = string.Equals(paint.InkHex, "#3A3A7C", StringComparison.OrdinalIgnoreCase);

        double radius = cell * 0.16f;
        context.DrawRectangle(
            palette.Translucent(paint.FillHex, BlockStatePalette.ToAlpha(paint.FillOpacity)),
            palette.Pen(paint.StrokeHex, 2.5),
            new Rect(box.X, box.Y, box.Width, box.Height),
            radius, radius);

        string? name = BlockName;
        if (!string.IsNullOrEmpty(name))
        {
            // Inset to clear the end badges; otherwise a long name draws under its own badges.
            double endInset = cell * 0.24000001f * 2f + cell * 0.24;
            // Kept at 1 or more so the shrink ratio below never divides by zero or goes negative.
            double maxWidth = Math.Max(1, box.Width - endInset);

            // Shrink first, down to a minimum size, then ellipsise what still does not fit.
            double fontSize = cell * 0.22;
            FormattedText drawn = Label(name, fontSize, paint.InkHex);
            if (drawn.Width > maxWidth)
            {
                // The font is scaled in proportion to the overflow but kept at half the starting
                // size or more, so a very long name still needs ellipsising.
                fontSize = Math.Max(cell * 0.11,
                    fontSize * maxWidth / drawn.Width);
                drawn = Label(name, fontSize, paint.InkHex);
            }

            string shown = name;
            if (drawn.Width > maxWidth)
            {
                shown = CellRenderer.EllipsizeToFit(name, maxWidth,
                    candidate => Label(candidate, fontSize, paint.InkHex).Width);
                drawn = Label(shown, fontSize, paint.InkHex);
            }

            // Ellipsising can leave nothing, in which case no text is drawn.
            if (shown.Length > 0)
            {
                context.DrawText(drawn, new Point(
                    box.X + box.Width / 2 - drawn.Width / 2,
                    box.Y + box.Height / 2 - drawn.Height / 2));
            }
        }

        // Rebuilt when the size or the glyph changes; the glyph change handler also clears the
        // cache, so a replaced glyph never reuses the old overlay.
        if (overlay is null || overlayKey != (size, Glyph))
        {
            overlay = Overlay(Glyph, size, onLightFill);
            overlayKey = (size, Glyph);
        }
        painter.Draw(context, overlay);
    }

    private FormattedText Label(string text, double size, string inkHex)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace,
            size, palette.Brush(inkHex));

    // The overlay is cached against its inputs instead of being rebuilt every frame.
    private CellGeometry? overlay;
    private (Size Size, NorraTia.RenvaTor.Rendering.BlockGlyphConfig.Facts Glyph) overlayKey;

    static BlockGlyphStrip()
    {
        // A change to either property invalidates the visual; Render handles drawing the overlay
        // again.
        AffectsRender<BlockGlyphStrip>(GlyphProperty, BlockNameProperty);
        GlyphProperty.Changed.AddClassHandler<BlockGlyphStrip>((strip, _) =>
        {
            strip.overlay = null;
            // The tooltip is built from a fixed 320x64 layout on a light fill, independent of the
            // control's real size.
            ToolTip.SetTip(strip, Overlay(strip.Glyph, new Size(320, 64), true).HoverText);
        });
    }
}
