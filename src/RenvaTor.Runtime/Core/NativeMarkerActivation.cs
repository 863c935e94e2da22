/*
 * Two marker activation kinds; Flips is zero, so an unset value reads as Flips.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeMarkerActivation
{
    Flips,
    TurnsOn,
}
