using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// One element a draw stroke places: where, what and which way it faces, the id of the new cell,
/// and the id of the cell it replaces at that position, if any.
/// </summary>
public sealed record EditorPlacement(
    int Col,
    int Row,
    string Code,
    SwitchboardBand Band,
    byte Orientation,
    Guid CellId,
    Guid? ReplacesCellId);
