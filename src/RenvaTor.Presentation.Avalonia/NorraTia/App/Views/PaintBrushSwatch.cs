using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using NorraTia.App.TrackEditor.Rendering;
using NorraTia.Application.RenvaTor.Painting;
using MediaPen = Avalonia.Media.Pen;
using AppPoint = Avalonia.Point;
using AppRect = Avalonia.Rect;

namespace NorraTia.App.Views;

/// <summary>
/// What a brush's compact swatch looks like, as a <see cref="DrawingContext"/>-free value — computed
/// from the brush alone.
/// </summary>
/// <param name="Shape">The kind of swatch.</param>
/// <param name="Ink">A <c>#rrggbb</c> colour.</param>
/// <param name="StrokeWidth">The line/outline width, in device-independent pixels.</param>
public sealed record PaintSwatchSpec(PaintSwatchShape Shape, string Ink, double StrokeWidth);

/// <summary>
/// A compact swatch drawn from a <see cref="PaintBrush"/> — a line, a dashed outline, or a solid fill,
/// per its <see cref="PaintSwatchShape"/>.
/// </summary>
public sealed class PaintBrushSwatch : Control
{
    private readonly SchematicPalette _palette = new();

    /// <summary>The brush the swatch depicts.</summary>
    public static readonly StyledProperty<PaintBrush?> BrushProperty =
        AvaloniaProperty.Register<PaintBrushSwatch, PaintBrush?>(nameof(Brush));

    /// <summary>The brush the swatch depicts.</summary>
    public PaintBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    static PaintBrushSwatch()
    {
        // Redraws whenever Brush changes.
        AffectsRender<PaintBrushSwatch>(BrushProperty);
    }

    /// <summary>Decides what the swatch looks like for <paramref name="brush"/> — pure, so testable without a graphical context.</summary>
    public static PaintSwatchSpec Resolve(PaintBrush brush)
    {
        // A positive stroke width takes precedence over the dashed flag; zero or negative widths
        // fall through to the outline or fill shapes.
        if (brush.SwatchStrokeWidth > 0)
            return new(PaintSwatchShape.Line, brush.SwatchColor, brush.SwatchStrokeWidth);
        return brush.SwatchDashed
            ? new PaintSwatchSpec(PaintSwatchShape.DashedOutline, brush.SwatchColor, 1.5)
            : new PaintSwatchSpec(PaintSwatchShape.Fill, brush.SwatchColor, 1.0);
    }

    public override void Render(DrawingContext context)
    {
        var brush = Brush;
        if (brush is null)
            return;
        var spec = Resolve(brush);
        var w = Bounds.Width;
        var h = Bounds.Height;
        // Skips drawing before layout, when the inset sizes below would go negative.
        if (w <= 0 || h <= 0)
            return;

        switch (spec.Shape)
        {
            case PaintSwatchShape.Line:
                context.DrawLine(_palette.Pen(spec.Ink, spec.StrokeWidth, PenLineCap.Round),
                    new AppPoint(1, h / 2), new AppPoint(w - 1, h / 2));
                break;
            case PaintSwatchShape.DashedOutline:
                var pen = _palette.DashedPen(spec.Ink, spec.StrokeWidth, "6,4", 255);
                // The 1.5 outline is centred on the rectangle edge, so insetting by half its width
                // (0.75) keeps the stroke inside the bounds: a 20×10 control gives an 18.5×8.5
                // rectangle.
                context.DrawRectangle(null, pen, new AppRect(0.75, 0.75, w - 1.5, h - 1.5), 2, 2);
                break;
            default:
                // A 1.0 pen inset by 0.5 keeps the edge inside the bounds, so the rectangle is w-1
                // by h-1.
                context.DrawRectangle(_palette.Brush(spec.Ink), _palette.Pen(spec.Ink, spec.StrokeWidth, PenLineCap.Flat),
                    new AppRect(0.5, 0.5, w - 1, h - 1), 2, 2);
                break;
        }
    }
}
