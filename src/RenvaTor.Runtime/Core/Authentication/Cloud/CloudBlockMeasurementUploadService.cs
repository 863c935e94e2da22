using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>One-stop indicator payload for the measurement envelope.</summary>
internal sealed record CloudBlockStopMarker(
    string Type,
    Guid? ParentIndicatorId,
    double DistanceMm,
    double RampMm,
    string AnchorKind = "sensor",
    int? End = null)
{
    /// <summary>
    /// True when this stop closes the block, judged by <see cref="AnchorKind"/>.
    /// </summary>
    internal bool IsBlockEnd => AnchorKind == "blockEnd";
}

/// <summary>
/// A cloud-mode command unit's block-measurement upload: the block's logical
/// measurements (total length plus per-indicator stop markers).
/// </summary>
internal sealed record CloudBlockMeasurementRequest(
    Guid LayoutId,
    Guid BlockCellId,
    double? MeasuredLengthMm,
    DateTimeOffset MeasuredAtUtc,
    string Device,
    ImmutableArray<CloudBlockStopMarker> StopMarkers = default);

/// <summary>Outcome of a block-measurement upload; rejections carry <see cref="OperatorMessage"/>.</summary>
internal sealed record CloudBlockMeasurementReceipt(
    bool Recorded,
    int WrittenCells,
    double? MeasuredLengthMm,
    string? Reason = null,
    string? OperatorMessage = null);
