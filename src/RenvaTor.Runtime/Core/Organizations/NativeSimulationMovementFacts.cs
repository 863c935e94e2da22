/*
 * Immutable record bundling an optional head block id, a look-ahead flag and a movement probe.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationMovementFacts(Guid? HeadBlockId, bool LookAheadAvailable, TrainMovementProbe Probe);
