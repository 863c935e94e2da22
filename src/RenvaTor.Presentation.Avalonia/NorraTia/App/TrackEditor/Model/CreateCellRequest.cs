using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.Topology;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// A new cell for the layout editor's writer: where it goes and what it is, with the optional
/// content a re-created cell carries over.
/// </summary>
public sealed record CreateCellRequest(
    Guid PanelId,
    int Col,
    int Row,
    SwitchboardBand Band,
    int ElementTypeId,
    byte Orientation = 0)
{
    /// <summary>The id to create the cell with (an undo re-creates it under its old id); null takes a new one.</summary>
    public Guid? CellId { get; init; }
    public short Elevation { get; init; }
    public short ZIndex { get; init; }
    public int SpanWidth { get; init; } = 1;
    public int SpanHeight { get; init; } = 1;
    public bool IsBlockSegment { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }
    public OperationalTrackClass? TrackClass { get; init; }
    public Guid? GraphNodeId { get; init; }
    public string? ConfigJson { get; init; }

    /// <summary>For a block: the track cells under it are flagged as block segments as it is created.</summary>
    public bool FlagUnderlyingAsBlockSegment { get; init; }

    /// <summary>The band as the stored rack value, as structural cell keys use it.</summary>
    public int RackBandValue => (int)Band;
}
