/*
 * Immutable result of palette resolution: fill, opacity, stroke, dash, text ink, source.
 */
namespace NorraTia.RenvaTor.Rendering;

public sealed record BlockPaint(
    string FillHex,
    float FillOpacity,
    string StrokeHex,
    string? StrokeDash,
    string InkHex,
    BlockFillSource Source);
