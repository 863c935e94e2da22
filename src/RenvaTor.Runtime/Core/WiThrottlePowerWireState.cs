/*
 * Power states on the WiThrottle wire; a default value reads as Unknown.
 */
namespace RenvaTor.Runtime.Core;

internal enum WiThrottlePowerWireState
{
    Unknown,
    Off,
    On,
}
