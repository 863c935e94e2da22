/*
 * Immutable record of a stretch of one edge between two offsets.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationPassengerTrackSpan(
    Guid EdgeId,
    double FromMm,
    double ToMm);
