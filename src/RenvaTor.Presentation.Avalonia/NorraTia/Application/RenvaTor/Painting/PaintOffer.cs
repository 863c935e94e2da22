namespace NorraTia.Application.RenvaTor.Painting;

/// <summary>
/// One thing the brush can paint on the cell that was just clicked — what the floating swatch
/// offers.
/// </summary>
public sealed record PaintOffer(string Id, string Label);
