namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// A move of one existing cell for the layout editor's writer: the column before the row, with the
/// ids of every cell moving with it.
/// </summary>
public sealed record MoveCellRequest(Guid CellId, int Col, int Row, IReadOnlyList<Guid> MovingCellIds)
{
    public Guid PanelId { get; init; }
}
