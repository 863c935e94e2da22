/*
 * Nine coarse aspects; Unknown is zero, so an unset value reads as Unknown.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalCoarseAspect
{
    Unknown,
    Stop,
    Restricting,
    Approach,
    ApproachLimited,
    ApproachMedium,
    AdvanceApproach,
    LimitedClear,
    Clear,
}
