/*
 * Actions a parsed WiThrottle client command can carry; None is the zero value, so a command
 * without an action reads None.
 */
namespace RenvaTor.Runtime.Core;

internal enum WiThrottleProtocolActionKind
{
    None,
    Velocity,
    Direction,
    Function,
    ForceFunction,
    FunctionMomentary,
    FunctionGroup,
    FunctionGroup1,
    FunctionGroup2,
    Momentary,
    EmergencyStop,
    Idle,
    Release,
    Dispatch,
    Quit,
    ConsistLead,
    SpeedStepMode,
    QuerySpeed,
    QueryDirection,
    QueryMomentary,
    QuerySpeedStepMode,
}
