/*
 * Marker input-off behaviours; Unestablished is zero, so an unset value reads as Unestablished.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeMarkerInputOff
{
    Unestablished,
    Clears,
    ClearsWithoutIndicator,
    Holds,
    RestartsTimer,
}
