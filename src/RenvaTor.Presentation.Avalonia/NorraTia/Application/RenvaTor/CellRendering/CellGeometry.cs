using System.Collections.Generic;

namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>
/// The geometry primitives of one cell, with optional hover text.
/// </summary>
public sealed record CellGeometry(IReadOnlyList<GeometryPrimitive> Primitives)
{
    public string? HoverText { get; init; }

    /// <summary>
    /// All callers share this instance; a with expression returns a copy, so setting HoverText
    /// never changes it.
    /// </summary>
    public static readonly CellGeometry Empty = new(System.Array.Empty<GeometryPrimitive>());
}
