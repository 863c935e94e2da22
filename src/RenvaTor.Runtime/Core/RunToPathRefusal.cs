/*
 * Refusal reasons, numbered from zero in alphabetical order, so an unset value reads as None.
 */
namespace RenvaTor.Runtime.Core;

public enum RunToPathRefusal
{
    None,
    AlreadyThere,
    BlockLengthRequired,
    BlockLengthUnusable,
    Blocked,
    DarkBoundary,
    NoPath,
    NoPlaceToReverse,
    NotPlaced,
    ReachesUnmeasuredBlock,
    ReverseRequired,
    TrailingPointOnly,
    TrainLengthUnknown,
    UnusableBlockLength,
}
