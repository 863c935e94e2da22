/*
 * Marker reset parameter kinds; None is zero, so an unset value reads as None.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeMarkerResetParameter
{
    None,
    DurationMs,
    IndicatorId,
    TimerMs,
}
