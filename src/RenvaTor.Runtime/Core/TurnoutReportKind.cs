/*
 * Six turnout report kinds, numbered zero to five, with AddressLocked first.
 */
namespace RenvaTor.Runtime.Core;

public enum TurnoutReportKind
{
    AddressLocked,
    AnotherDevicesCommand,
    OutputEcho,
    Points,
    PositionFeedback,
    State,
}
