/*
 * Bundles a saved operational state with a movement checkpoint in one record.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationStateCapture(
    SavedOperationalState OperationalState,
    NativeSimulationMovementCheckpoint Movement);
