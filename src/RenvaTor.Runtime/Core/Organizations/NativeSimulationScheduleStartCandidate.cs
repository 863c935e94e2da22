/*
 * Immutable record pairing a train id and block id with an unavailability text.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleStartCandidate(Guid TrainId, Guid BlockId, string Unavailable);
