/*
 * Immutable request records describing edits to cells and panels: updating, moving and deleting a
 * cell, and creating a panel, each addressed by Guid ids.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Every parameter after the two ids defaults to null, so a caller can build a request that names
/// only the fields it sets.
/// </summary>
public sealed record CloudEditorUpdateCellRequest(
    Guid PanelId,
    Guid CellId,
    string? Name = null,
    int? DccAddress = null,
    string? TrackClass = null,
    string? ConfigJson = null,
    Guid? GraphNodeId = null,
    bool? UpdateGraphNodeId = null,
    int? Orientation = null,
    int? SpanWidth = null,
    int? SpanHeight = null,
    bool? IsBlockSegment = null,
    int? Elevation = null,
    int? ZIndex = null);

public sealed record CloudEditorMoveCellRequest(
    Guid PanelId,
    Guid CellId,
    int Col,
    int Row,
    ImmutableArray<Guid> MovingCellIds = default)
{
    /// <summary>
    /// A default ImmutableArray throws when enumerated, so an omitted argument becomes Empty
    /// instead; a request built without moving ids reports Length 0.
    /// </summary>
    public ImmutableArray<Guid> MovingCellIds { get; init; } =
        MovingCellIds.IsDefault ? ImmutableArray<Guid>.Empty : MovingCellIds;
}

public sealed record CloudEditorDeleteCellRequest(
    Guid PanelId,
    Guid CellId);

public sealed record CloudEditorCreatePanelRequest(
    Guid LayoutId,
    string Name,
    int Index,
    int GridWidth,
    int GridHeight,
    int CellSize,
    Guid? PanelId = null);
