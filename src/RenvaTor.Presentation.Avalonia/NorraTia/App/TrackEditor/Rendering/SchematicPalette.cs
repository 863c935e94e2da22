using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Caches Avalonia brushes and pens.
/// </summary>
public sealed class SchematicPalette
{
    // Created-once brushes and pens. String hexes collapse to few distinct
    // values, so these dictionaries stay small for the life of a session.
    // Tuple pen keys compare by value.
    private readonly Dictionary<string, ImmutableSolidColorBrush> _brushes = [];
    /// <summary>
    /// Cap is part of the key because pens that differ only in cap are distinct. Every pen built
    /// here uses a round join.
    /// </summary>
    private readonly Dictionary<(string, double, PenLineCap), ImmutablePen> _pens = [];
    private readonly Dictionary<(string, byte, double), ImmutablePen> _translucentPens = [];
    private readonly Dictionary<(string, byte, double, string), ImmutablePen> _dashedPens = [];

    /// <summary>
    /// Keyed by the hex string exactly as passed, so different spellings of one colour get separate
    /// brushes. Color.Parse throws on text it cannot read.
    /// </summary>
    public ImmutableSolidColorBrush Brush(string hex) =>
        _brushes.TryGetValue(hex, out var b) ? b : _brushes[hex] = new ImmutableSolidColorBrush(Color.Parse(hex));

    public ImmutableSolidColorBrush Brush(Color color)
    {
        // Shares _brushes with the string overload, keyed by the colour's own string form.
        var key = color.ToString();
        return _brushes.TryGetValue(key, out var b) ? b : _brushes[key] = new ImmutableSolidColorBrush(color);
    }

    /// <remarks>
    /// Every cache key embeds the width AFTER the stroke-width floor
    /// (StrokeWidthFloor.Apply). IrCellPainter floors its width first, then
    /// calls here; a changed scale therefore yields a different width → a
    /// different key → a genuine miss, never a pen delivered at a stale scale.
    /// </remarks>
    public ImmutablePen Pen(string hex, double width, PenLineCap cap = PenLineCap.Flat)
    {
        var key = (hex, width, cap);
        return _pens.TryGetValue(key, out var p) ? p : _pens[key] = new ImmutablePen(Brush(hex), width, lineCap: cap, lineJoin: PenLineJoin.Round);
    }

    public ImmutablePen TranslucentPen(string hex, double width, byte alpha)
    {
        var key = (hex, alpha, width);
        return _translucentPens.TryGetValue(key, out var p)
            ? p
            : _translucentPens[key] = new ImmutablePen(Translucent(hex, alpha), width, lineJoin: PenLineJoin.Round);
    }

    public ImmutableSolidColorBrush Translucent(string hex, byte alpha)
    {
        // Any alpha in the hex is discarded and replaced by the given alpha.
        var c = Color.Parse(hex);
        return Brush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    /// <remarks>Width is the caller's pre-quantized value.</remarks>
    public ImmutablePen DashedPen(string hex, double width, string dashPattern, byte alpha = 255)
    {
        // Alpha is part of the key, so the opaque and translucent variants of one dash pattern
        // stay separate.
        var key = (hex, alpha, width, dashPattern);
        if (!_dashedPens.TryGetValue(key, out var pen))
        {
            var parts = dashPattern.Split(',');
            var dash = double.Parse(parts[0], CultureInfo.InvariantCulture);
            var gap = double.Parse(parts[1], CultureInfo.InvariantCulture);
            // Full alpha reuses the plain brush. Dash lengths are divided by width, as in the
            // painter's dashed pen.
            pen = new ImmutablePen(
                alpha == 255 ? Brush(hex) : Translucent(hex, alpha), width,
                new ImmutableDashStyle([dash / width, gap / width], 0),
                lineJoin: PenLineJoin.Round);
            _dashedPens[key] = pen;
        }
        return pen;
    }
}
