using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Paints <see cref="CellGeometry"/> with semantic role styling and per-cell skins.
/// </summary>
public sealed class IrCellPainter
{
    private static readonly Typeface Regular = Typeface.Default;
    private static readonly Typeface Bold = new Typeface(FontFamily.Default, weight: FontWeight.Bold);

    // Per-painter caches, capped at a generous working budget: above that
    // the cache is cleared instead of forcing an eviction-order policy.
    private const int PathCacheCap = 4096;
    private const int TextCacheCap = 1024;

    private readonly SchematicPalette _palette;

    /// <summary>
    /// The current paint's device scale, read by the stroke-width floor. Set
    /// by the consuming control BEFORE a paint. The floored width is part of
    /// the style-pen and dashed-pen cache keys, so a scale change can never
    /// replay a pen cached at another scale. 1.0 default so a painter
    /// constructed but never fed a scale renders at identity.
    /// </summary>
    public double DeviceScale
    {
        set => _deviceScale = value;
    }

    private double _deviceScale = 1.0;

    private readonly Dictionary<QuadBezierPrimitive, Geometry> _quads = [];

    // Keyed by (hex, alpha, width floor-applied), so one entry per distinct
    // (color, opacity, width) combination.
    private readonly Dictionary<(string Hex, byte Alpha, double Width), ImmutablePen> _translucentPens = [];
    /// <summary>
    /// Reference equality: only the same PathPrimitive instance drawn again hits the cache. An
    /// equal-valued but distinct instance builds a fresh geometry and takes another slot toward
    /// PathCacheCap.
    /// </summary>
    private readonly Dictionary<PathPrimitive, Geometry> _paths = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<(string Hex, double Width, string DashArray), ImmutablePen> _dashedPens = [];
    /// <summary>
    /// Position and rotation are left out of the key because FormattedText carries neither. The
    /// same label drawn at many anchors or angles shares one entry.
    /// </summary>
    private readonly Dictionary<(string Text, float Size, string Hex, bool Bold), FormattedText> _text = [];

    public IrCellPainter(SchematicPalette palette) => _palette = palette;

    // Every IR-driven pen width raised to the >= 1.6 device-px floor. The
    // cache keys embed the already-floored width, so a changed scale can
    // NEVER replay a pen delivered at a stale scale.
    private IPen Pen(string hex, double width) =>
        _palette.Pen(hex, StrokeWidthFloor.Apply(width, _deviceScale));

    /// <summary>
    /// The style's stroke hex with its opacity folded through
    /// <see cref="BlockStatePalette.ToAlpha(float)"/>. Opaque styles take
    /// the hex as-is.
    /// </summary>
    private IPen StylePen(CellStyle style, double width)
    {
        // Opaque strokes go to the palette's shared flat-capped pen cache. Only translucent ones
        // need an alpha-folded brush.
        if (style.Opacity >= 1f)
        {
            return Pen(style.Hex, width);
        }
        // Width is floored here, so two scales that floor differently never share a translucent
        // pen.
        var key = (style.Hex, BlockStatePalette.ToAlpha(style.Opacity), StrokeWidthFloor.Apply(width, _deviceScale));
        if (!_translucentPens.TryGetValue(key, out var pen))
        {
            pen = new ImmutablePen(_palette.Translucent(key.Item1, key.Item2), key.Item3);
            _translucentPens[key] = pen;
        }
        return pen;
    }

    public void Draw(
        DrawingContext dc,
        CellGeometry geometry,
        IReadOnlyDictionary<GeometryRole, string>? colorOverrides = null,
        ICellSkin? skin = null)
    {
        skin ??= CellSkinRegistry.Default;
        var primitives = geometry.Primitives;
        for (var i = 0; i < primitives.Count; i++)
        {
            var prim = primitives[i];
            var style = skin.Resolve(prim.Role, prim.Variant);
            // Role overrides are applied before the ink colour, so an ink colour on the primitive
            // takes priority over both the skin and the overrides.
            if (CellSkinOverrides.Applies(skin, prim.Variant, prim.Role, colorOverrides, out var ovHex))
            {
                style = CellSkinOverrides.Recolor(style, ovHex);
            }
            // An ink colour carried on the primitive wins over the skin,
            // re-validated at this boundary.
            if (prim.InkHex is string inkHex && SvgColorToken.IsValid(inkHex))
            {
                style = CellSkinOverrides.Recolor(style, inkHex);
            }

            // Opacity is folded ONCE here, around the primitive's paint
            // calls, so no case below applies it twice. Opacity 1 ⇒ no group.
            DrawingContext.PushedState? primitiveOpacity = style.Opacity < 1f
                ? dc.PushOpacity(style.Opacity)
                : null;
            try
                {
            switch (prim)
            {
                case LinePrimitive l:
                    dc.DrawLine(
                        StrokePen(style),
                        new Point(l.X1, l.Y1), new Point(l.X2, l.Y2));
                    break;
                case QuadBezierPrimitive q:
                    dc.DrawGeometry(null, StrokePen(style), Quad(q));
                    break;
                case PathPrimitive path:
                    // The fill is drawn only when FillHex is set. A zero or negative stroke width
                    // drops the pen entirely, so a fill-only path is not given a floored outline.
                    dc.DrawGeometry(
                        style.FillHex is null ? null : _palette.Brush(style.FillHex),
                        style.StrokeWidth > 0 ? StrokePen(style) : null,
                        Path(path));
                    break;
                case TextPrimitive t:
                    DrawText(dc, t, style);
                    break;
                case CircleOutlinePrimitive c:
                    {
                        var pen = !style.Dashed
                            ? Pen(style.Hex, style.StrokeWidth)
                            : DashedPen(style.Hex, StrokeWidthFloor.Apply(style.StrokeWidth, _deviceScale), style.DashArray ?? "3,3");
                        dc.DrawEllipse(null, pen,
                            new Point(c.CenterX, c.CenterY), c.Radius, c.Radius);
                        break;
                    }
                case CirclePrimitive c:
                    {
                        // The ring is at least 1 unit wide before the device floor is applied on
                        // top.
                        var ring = style.RingHex is null
                            ? null : Pen(style.RingHex, Math.Max(style.StrokeWidth, 1));
                        dc.DrawEllipse(_palette.Brush(style.Hex), ring,
                            new Point(c.CenterX, c.CenterY), c.Radius, c.Radius);
                        break;
                    }
                case RectPrimitive r:
                    // Only filled rectangles get CornerRadius. Outline-only rectangles are drawn
                    // square-cornered.
                    if (style.FillHex is not null)
                    {
                        dc.DrawRectangle(_palette.Brush(style.FillHex),
                            Pen(style.Hex, Math.Max(style.StrokeWidth, 1)),
                            new Rect(r.X, r.Y, r.Width, r.Height),
                            style.CornerRadius, style.CornerRadius);
                    }
                    else
                    {
                        dc.DrawRectangle(null,
                            style.Dashed
                            ? DashedPen(style.Hex, StrokeWidthFloor.Apply(Math.Max(style.StrokeWidth, 1), _deviceScale), style.DashArray ?? "3,3")
                            : Pen(style.Hex, Math.Max(style.StrokeWidth, 1)),
                            new Rect(r.X, r.Y, r.Width, r.Height));
                    }
                    break;
                // Primitive kinds not listed here draw nothing.
                default:
                    break;
            }
                }
                finally
                {
                    // Disposing the opacity group ends it BEFORE the next
                    // primitive draws.
                    primitiveOpacity?.Dispose();
                }
        }
    }

    /// <summary>
    /// Builds the stroke pen for a resolved <see cref="CellStyle"/> — dashed
    /// and round-capped alike. Round cap is a real <see cref="ImmutablePen"/>
    /// (PenLineCap.Round). Opacity comes from the pushed group, so the pen
    /// always uses the opaque hex.
    /// </summary>
    private IPen StrokePen(CellStyle style)
    {
        var width = StrokeWidthFloor.Apply(style.StrokeWidth, _deviceScale);
        if (style.Dashed)
        {
            return DashedPen(style.Hex, width, style.DashArray ?? "3,3");
        }
        // Translucent strokes use an opaque-hex pen and rely on the pushed opacity
        // group alone.
        return _palette.Pen(style.Hex, width,
                cap: style.RoundCap ? PenLineCap.Round : PenLineCap.Flat);
    }

    private Geometry Path(PathPrimitive path)
    {
        if (_paths.TryGetValue(path, out var geo))
        {
            return geo;
        }
        // At the cap the whole cache is dropped. Paths drawn later are rebuilt on demand.
        if (_paths.Count >= PathCacheCap)
        {
            _paths.Clear();
        }
        var builder = new StreamGeometry();
        using (var ctx = builder.Open())
        {
            // The figure is marked filled so a fill brush covers it. Whether it is closed comes
            // from path.Closed.
            ctx.BeginFigure(new Point(path.Start.X, path.Start.Y), isFilled: true);
            foreach (var seg in path.Segments)
            {
                var end = new Point(seg.End.X, seg.End.Y);
                // A segment with a control point is a quadratic curve. Without one it is a
                // straight line.
                if (seg.Control is { } c)
                {
                    ctx.QuadraticBezierTo(new Point(c.X, c.Y), end);
                }
                else
                {
                    ctx.LineTo(end);
                }
            }
            ctx.EndFigure(path.Closed);
        }
        _paths[path] = builder;
        return builder;
    }

    private void DrawText(DrawingContext dc, TextPrimitive t, CellStyle style)
    {
        // An empty label has nothing to draw.
        if (string.IsNullOrEmpty(t.Text))
        {
            return;
        }
        var key = (t.Text, t.FontSize, style.Hex, style.Bold);
        if (!_text.TryGetValue(key, out var ft))
        {
            if (_text.Count >= TextCacheCap)
            {
                _text.Clear();
            }
            ft = new FormattedText(
                t.Text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                style.Bold ? Bold : Regular,
                Math.Max(0.1, t.FontSize),
                _palette.Brush(style.Hex));
            _text[key] = ft;
        }
        // Centres the text horizontally on X and puts its baseline on Y. Example: width 40,
        // baseline 12, anchor (100, 50) gives origin (80, 38).
        var origin = new Point(t.X - ft.Width / 2, t.Y - ft.Baseline);
        // An exact zero angle skips the transform push.
        if (t.RotationDeg == 0f)
        {
            dc.DrawText(ft, origin);
        }
        else
        {
            // Rotate about the label anchor.
            var angle = t.RotationDeg * Math.PI / 180.0;
            // Avalonia multiplies matrices in application order: move the anchor to the origin,
            // rotate, then move it back.
            var matrix = Matrix.CreateTranslation(-t.X, -t.Y)
                         * Matrix.CreateRotation(angle)
                         * Matrix.CreateTranslation(t.X, t.Y);
            using (dc.PushTransform(matrix))
            {
                dc.DrawText(ft, origin);
            }
        }
    }

    /// <summary>
    /// Quads are keyed by the primitive's own equality, and this cache is never cleared.
    /// </summary>
    private Geometry Quad(QuadBezierPrimitive q)
    {
        if (_quads.TryGetValue(q, out var cached))
        {
            return cached;
        }
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // Unfilled open figure: one curve stroked from start to end.
            ctx.BeginFigure(new Point(q.StartX, q.StartY), isFilled: false);
            ctx.QuadraticBezierTo(new Point(q.ControlX, q.ControlY), new Point(q.EndX, q.EndY));
            ctx.EndFigure(isClosed: false);
        }
        _quads[q] = g;
        return g;
    }

    // The dash pattern is in absolute units, divided by the floored width.
    private ImmutablePen DashedPen(string hex, double width, string dashArray)
    {
        // The width is already floored by the caller, so it is part of the key as given.
        var key = (hex, width, dashArray);
        if (!_dashedPens.TryGetValue(key, out var pen))
        {
            // The pattern is read as "dash,gap". Only the first two values are used, and fewer
            // than two throws.
            var parts = dashArray.Split(',');
            var dash = double.Parse(parts[0], CultureInfo.InvariantCulture);
            var gap = double.Parse(parts[1], CultureInfo.InvariantCulture);
            // Avalonia scales dash lengths by pen thickness, so dividing by width keeps them
            // absolute. Example: "3,3" at width 1.5 becomes [2, 2], which draws 3-unit dashes.
            pen = new ImmutablePen(
                _palette.Brush(hex), width,
                new ImmutableDashStyle(new[] { dash / width, gap / width }, 0));
            _dashedPens[key] = pen;
        }
        return pen;
    }
}
