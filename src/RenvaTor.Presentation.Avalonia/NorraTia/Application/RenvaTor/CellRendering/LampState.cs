namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>
/// A panel lamp as the live control observation reports it: lit or dark, its colour when an
/// aspect gives one, and whether it flashes.
/// </summary>
public readonly record struct LampState(bool Lit, string? Colour, bool Flash);
