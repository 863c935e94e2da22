/*
 * Immutable saved record of one movable device's position and status flags.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record SavedMovableDeviceState(
    string NodeId,
    int PositionIndex,
    bool Moving,
    bool Confirmed);
