namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// A block's drawn box in screen units, and whether it is laid out vertically.
/// </summary>
public readonly record struct BlockBox(float X, float Y, float Width, float Height, bool Vertical);
