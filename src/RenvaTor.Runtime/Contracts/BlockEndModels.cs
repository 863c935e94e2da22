/*
 * Immutable records for block ends: a drawing gives one panel's cell ids and end rows, and a
 * geometry panel lists its cells, each placed by column and row with a span.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>The configured block ends one panel of the selected scene renders.</summary>
public sealed record BlockEndDrawing(
    Guid PanelId,
    ImmutableArray<Guid> CellIds,
    ImmutableArray<BlockEndRow> Ends);

public sealed record BlockEndGeometryPanel(
    Guid PanelId,
    int Index,
    IReadOnlyList<BlockEndGeometryCell> Cells);

public sealed record BlockEndGeometryCell(
    Guid CellId,
    int Col,
    int Row,
    int SpanWidth,
    int SpanHeight,
    Guid? NodeId,
    Guid? EdgeId,
    bool IsBlockMarker)
{
    /// <summary>
    /// This is init-only and outside the positional parameters, so it is set with an object
    /// initializer after construction.
    /// </summary>
    public bool IsEndBumper { get; init; }
    public string? ConfigJson { get; init; }
}
