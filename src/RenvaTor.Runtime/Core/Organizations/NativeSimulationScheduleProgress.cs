/*
 * Immutable snapshot of one run's train, destination block, remaining millimetres and arrival or
 * pause state.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleProgress(
    Guid RunId,
    Guid TrainId,
    Guid? RouteId,
    Guid DestinationBlockId,
    double RemainingDistanceMm,
    bool Arrived,
    bool Paused);
