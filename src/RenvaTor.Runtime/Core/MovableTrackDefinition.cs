/*
 * Immutable record of a movable track's number, position indexes and active flag.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record MovableTrackDefinition(
    int Number,
    int HeadPositionIndex,
    int OppositePositionIndex,
    bool IsActive);
