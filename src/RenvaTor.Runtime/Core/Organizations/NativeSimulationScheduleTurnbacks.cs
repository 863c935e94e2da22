/*
 * Immutable records for a train turnback attempt: a candidate with its path plan, traversal states
 * before and after, and prior footprint, plus a success-and-reason result.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleTurnbackCandidate(
    Guid RunId,
    Guid TrainId,
    NativeSimulationSchedulePathPlan Plan,
    NativeSimulationScheduleTraversalState Before,
    NativeSimulationScheduleTraversalState After,
    ImmutableArray<NativeSimulationTrackSpan> BeforeFootprint);

internal sealed record NativeSimulationScheduleTurnbackResult(
    bool Success,
    string Reason,
    NativeSimulationScheduleTurnbackCandidate Candidate);
