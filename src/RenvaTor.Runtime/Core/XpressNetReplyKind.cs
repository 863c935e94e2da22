/*
 * Lists XpressNet reply kinds, implicitly numbered 0 through 17 in declaration order.
 */
namespace RenvaTor.Runtime.Core;

public enum XpressNetReplyKind
{
    /// <summary>
    /// At value 0, FeedbackBroadcast is the enum's default, not Unexpected.
    /// </summary>
    FeedbackBroadcast,
    FeedbackEncoder,
    InterfaceError,
    InterfaceOk,
    InterfaceVersion,
    LocomotiveInfo,
    LocomotiveTaken,
    ProgrammingMode,
    ProgrammingResult,
    StationBusy,
    StationRefusal,
    StationStatus,
    StationVersion,
    Stopped,
    TimeslotRestored,
    TrackPower,
    TurnoutInfo,
    Unexpected,
}
