using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// A cell as a scene or panel model carries it: position, band, element code and octant
/// orientation, detached from the live <see cref="EditorCell"/> of the grid.
/// </summary>
public sealed record EditorCellModel(
    Guid CellId,
    int Row,
    int Col,
    SwitchboardBand Band,
    string Code,
    byte Orientation = 0)
{
    /// <summary>The layout graph node the cell stands for, when it is tied to one.</summary>
    public Guid? GraphNodeId { get; init; }

    /// <summary>The name the editor gave the cell (a block's, a signal's), which the board's words use.</summary>
    public string? Name { get; init; }
}
