/*
 * Immutable value holding a block id and an optional entry-edge id.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal readonly record struct NativeSimulationLapPosition(Guid BlockId, Guid? EntryEdgeId);
