/*
 * Carries the train, consist and formation generation that identify a physical train.
 */
namespace RenvaTor.Runtime.Core;

internal readonly record struct PhysicalTrainFacts(Guid TrainId, Guid ConsistId, long FormationGeneration);
