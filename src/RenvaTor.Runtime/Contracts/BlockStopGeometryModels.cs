/*
 * Immutable records describe a block's stop geometry: a block summary, and a detail record that
 * groups that summary with edge, reference, source and binding lists in immutable arrays, plus
 * direction and on-screen orientation set through init-only properties.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record BlockStopGeometryBlockSummary(
    Guid BlockId,
    string Name,
    string SourceSha256,
    bool HasSourceMarkers,
    int SourceMarkerCount,
    bool SourceConflict,
    string SourceReason,
    int BindingCount);

public sealed record BlockStopGeometryDetail(
    BlockStopGeometryBlockSummary Block,
    ImmutableArray<BlockStopGeometryEdge> Edges,
    ImmutableArray<BlockStopGeometryReference> References,
    ImmutableArray<BlockStopGeometrySource> Sources,
    ImmutableArray<BlockStopGeometryBinding> Bindings)
{
    public RailroadDirection RailroadDirection { get; init; }
    /// <summary>
    /// Defaults to true unless an object initializer sets it.
    /// </summary>
    public bool End1FirstOnScreen { get; init; } = true;
}

public sealed record BlockStopGeometryEdge(
    Guid EdgeId,
    Guid SourceNodeId,
    string SourceName,
    Guid TargetNodeId,
    string TargetName,
    double LengthMm,
    bool AlongEdge,
    bool IsBidirectional,
    string Reason)
{
    /// <summary>
    /// Nullable, so an edge may carry no end value; it stays null unless set during initialization.
    /// </summary>
    public int? End { get; init; }
    public string Direction { get; init; }
}
