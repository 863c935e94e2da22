using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Application.RenvaTor.Painting;

/// <summary>
/// A paint brush: what it is called, what a click does, and how its swatch is drawn.
/// </summary>
/// <param name="Id">Stable identity of the brush.</param>
/// <param name="Label">Short name rendered in the toolbar.</param>
/// <param name="Description">One line for the tooltip / accessibility label.</param>
/// <param name="Kind">What a click does.</param>
/// <param name="SwatchColor">Explicit palette colour for the swatch.</param>
/// <param name="SwatchStrokeWidth">Stroke width of the swatch glyph, in track units.</param>
/// <param name="SwatchDashed">Whether the swatch strokes render dashed.</param>
public sealed record PaintBrush(
    string Id,
    string Label,
    string Description,
    PaintBrushKind Kind,
    string SwatchColor,
    double SwatchStrokeWidth = 0d,
    bool SwatchDashed = false);
