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
