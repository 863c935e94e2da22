/*
 * Five switch routes; Unknown is zero, so an unset value reads Unknown.
 */
namespace RenvaTor.Runtime.Core;

public enum SwitchRoute
{
    Unknown,
    Diverging,
    Left,
    Normal,
    Right,
}
