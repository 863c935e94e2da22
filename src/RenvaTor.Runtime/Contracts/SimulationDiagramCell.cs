using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A diagram cell as seen by the simulation-mode response. Trackside
/// train-drive cells retain their stable cell IDs and rendered paths;
/// operational switch-state badges are intentionally suppressed.
/// </summary>
public sealed record SimulationDiagramCell(
    Guid CellId,
    int Col,
    int Row,
    int Band,
    int Elevation,
    int ZIndex,
    int ElementTypeId,
    string ElementTypeCode,
    int Orientation,
    int SpanWidth,
    int SpanHeight,
    string Name,
    int DccAddress,
    bool IsBlockSegment,
    Guid? GraphNodeId,
    Guid? GraphEdgeId,
    string TrackClass,
    string ConfigJson,
    bool IsLocked,
    ImmutableArray<string> TurnoutIds,
    ImmutableArray<Guid> BlockIds,
    Guid? SignalNodeId);
