/*
 * Marker reset triggers; None is the zero default, and Unestablished is a separate member.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeMarkerResetTrigger
{
    None,
    IndicatorActivation,
    IndicatorDeactivationOrPoll,
    Request,
    Timer,
    Unestablished,
}
