namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>How a signal cell is drawn: the compact glyph, a single head, or the full housing.</summary>
public enum SignalGlyphKind
{
    Compact,
    Head,
    Housing,
}
