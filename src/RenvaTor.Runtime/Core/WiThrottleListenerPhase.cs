/*
 * Three listener phases; Disconnected is zero, so an unset value reads Disconnected.
 */
namespace RenvaTor.Runtime.Core;

public enum WiThrottleListenerPhase
{
    Disconnected,
    Listening,
    Faulted,
}
