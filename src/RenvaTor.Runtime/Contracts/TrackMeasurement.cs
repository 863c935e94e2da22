/*
 * Immutable record pairing a block's current length with its authored and pending lengths, plus
 * when, by whom and on which device it was measured.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record TrackMeasurement(
    Guid BlockId,
    Guid BlockCellId,
    string BlockName,
    double LengthMm,
    string Origin,
    double AuthoredLengthMm,
    DateTimeOffset? MeasuredAtUtc,
    string MeasuredBy,
    string MeasuredDevice,
    double PendingLengthMm,
    string PendingReason);
