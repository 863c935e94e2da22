/*
 * Immutable shuttle state: geometry hash, initial direction, trip count, reversal flag, entry edge
 * position and indices, and occurrence counters.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleShuttleMovement(
    string GeometrySha256,
    bool InitialForward,
    long CurrentTrip,
    bool Reversed,
    Guid EntryEdgeId,
    double EntryOffsetMm,
    bool EntryAlongEdge,
    Guid EntryBlockId,
    int EntryTravelIndex,
    int EntrySpanIndex,
    long HeadOccurrence,
    long ObjectiveOccurrence);
