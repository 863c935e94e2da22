namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Visual grammar for a single table cell, expressed as Hex strings
/// and geometry primitives — pure data with no Avalonia dependency.
/// </summary>
public sealed record CellStyle(
    string  Hex,
    float   StrokeWidth,
    bool    Dashed      = false,
    string? RingHex     = null,
    string? DashArray   = null,
    string? FillHex     = null,
    float   CornerRadius = 0f,
    float   Opacity     = 1f,
    bool    RoundCap    = false,
    bool    Bold        = false
)
{
    /// <summary>
    /// The style table's form (<see cref="CellStylePalette"/>): Stroke is the line colour, Fill the
    /// fill colour, HairlineStroke the ring drawn round a lens, IsTextElement a bold text glyph.
    /// ZIndex (drawn on top) and EdgeLineThickness have no field in this record and are not kept.
    /// </summary>
    public CellStyle(
        string Stroke,
        float StrokeThickness = 1f,
        string? Fill = null,
        string? HairlineStroke = null,
        bool IsDashed = false,
        string? StrokeDashArray = null,
        float Opacity = 1f,
        bool IsTextElement = false,
        bool ZIndex = false,
        float EdgeLineThickness = 0f)
        : this(Stroke, StrokeThickness, IsDashed, HairlineStroke, StrokeDashArray, Fill, 0f, Opacity, false, IsTextElement)
    {
    }
}
