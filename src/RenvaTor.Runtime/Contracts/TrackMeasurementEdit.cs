/*
 * Immutable record carrying a single new length for the block identified by BlockId.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record TrackMeasurementEdit(Guid BlockId, double LengthMm);
