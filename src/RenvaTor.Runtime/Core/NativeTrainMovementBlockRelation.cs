/*
 * Tags each movement fact as the train's current block or another block it occupies.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeTrainMovementBlockRelation
{
    Current,
    Occupied,
}
