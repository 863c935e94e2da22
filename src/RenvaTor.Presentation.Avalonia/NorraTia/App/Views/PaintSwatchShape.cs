namespace NorraTia.App.Views;

/// <summary>The kinds of compact swatch a <see cref="PaintBrushSwatch"/> draws.</summary>
public enum PaintSwatchShape
{
    Line,
    DashedOutline,
    Fill,
}
