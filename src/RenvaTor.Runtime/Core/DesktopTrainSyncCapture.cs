using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record DesktopTrainSyncMember(
    Guid RollingStockId,
    bool FacingForward);

/// <summary>
/// FromMm and ToMm are millimetre offsets along the edge.
/// </summary>
internal sealed record DesktopTrainSyncSpan(
    Guid EdgeId, double FromMm, double ToMm);

internal sealed record DesktopTrainSyncPlacement(
    ImmutableArray<Guid> BlockIds,
    ImmutableArray<DesktopTrainSyncSpan> Footprint);

/// <summary>
/// One capture of a layout's trains for desktop train sync: the trains as they stand now, and the
/// trains that were retired or removed, each with the train it was absorbed into, if any.
/// </summary>
internal sealed record DesktopTrainSyncCapture(
    ImmutableArray<DesktopTrainSyncState> Trains,
    ImmutableArray<(Guid TrainId, Guid? AbsorbedInto)> Removed);
