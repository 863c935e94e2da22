namespace NorraTia.RenvaTor.Rendering;

/// <summary>The glyph a block marker is drawn with.</summary>
public enum BlockMarkerGlyphKind
{
    Stop,
    Brake,
    Speed,
    Entry,
    Exit,
    Action,
    Other,
}
