/*
 * Lists Z21 reply kinds, implicitly numbered 0 through 14 in declaration order.
 */
namespace RenvaTor.Runtime.Core;

public enum Z21ReplyKind
{
    /// <summary>
    /// Value 0, so the default.
    /// </summary>
    FeedbackData,
    FirmwareVersion,
    HardwareInfo,
    LocomotiveInfo,
    ProgrammingMode,
    RailCom,
    SerialNumber,
    ShortCircuit,
    StatusChanged,
    Stopped,
    SystemState,
    TrackPower,
    TurnoutInfo,
    Unexpected,
    UnknownCommand,
}
