using NorraTia.Domain.Topology;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// A change to one existing cell for the layout editor's writer. Every field left null is left as
/// stored; ClearTrackClass removes the track class.
/// </summary>
public sealed record UpdateCellRequest(Guid CellId)
{
    public Guid? PanelId { get; init; }
    public int? Row { get; init; }
    public int? Col { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }
    public OperationalTrackClass? TrackClass { get; init; }
    public bool ClearTrackClass { get; init; }
    public string? ConfigJson { get; init; }
    public byte? Orientation { get; init; }
    public int? SpanWidth { get; init; }
    public int? SpanHeight { get; init; }
    public bool? IsBlockSegment { get; init; }
    public short? Elevation { get; init; }
    public short? ZIndex { get; init; }

    /// <summary>For a switch: its new slave count; null leaves it.</summary>
    public int? SlaveCount { get; init; }

    /// <summary>For a switch: the blocks it now lies in; null leaves them.</summary>
    public IReadOnlyList<Guid>? CoveredBlockIds { get; init; }
}
