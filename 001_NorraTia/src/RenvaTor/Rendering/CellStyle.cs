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
);
