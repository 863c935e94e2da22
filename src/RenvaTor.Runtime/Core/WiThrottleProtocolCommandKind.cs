/*
 * Kinds of parsed WiThrottle client line; None, the zero value, is what an unrecognised line
 * carries.
 */
namespace RenvaTor.Runtime.Core;

internal enum WiThrottleProtocolCommandKind
{
    None,
    DeviceName,
    DeviceId,
    Quit,
    Heartbeat,
    HeartbeatEnable,
    HeartbeatDisable,
    MultiThrottleAdd,
    MultiThrottleRemove,
    MultiThrottleSteal,
    MultiThrottleAction,
    TrackPower,
    TurnoutAction,
    RouteAction,
}
