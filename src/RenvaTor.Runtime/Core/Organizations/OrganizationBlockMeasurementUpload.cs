/*
 * Immutable record holding one measurement upload for a block cell: an optional millimetre length,
 * stop markers, timestamp, operator, device and an optional last reason.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockMeasurementUpload(
    Guid Id,
    Guid OrganizationId,
    Guid LayoutId,
    Guid BlockId,
    Guid BlockCellId,
    string Kind,
    double? LengthMm,
    ImmutableArray<OrganizationBlockStopMarkerUpload> StopMarkers,
    DateTimeOffset MeasuredAtUtc,
    Guid OperatorId,
    string Device,
    string? LastReason = null)
{
    /// <summary>
    /// The two Kind values the record defines; the Kind parameter itself accepts any string.
    /// </summary>
    internal const string LengthKind = "length";
    internal const string StopMarkersKind = "stop-markers";
}
