/*
 * The two traversal kinds of a movable device: Internal and Through.
 */
namespace RenvaTor.Runtime.Core;

public enum MovableTraversalKind
{
    Internal,
    Through,
}
