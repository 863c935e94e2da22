/*
 * Three track speed sources; None is zero, so an unset value reads None.
 */
namespace RenvaTor.Runtime.Core;

public enum TrackSpeedSource
{
    None,
    Block,
    RuleSet,
}
