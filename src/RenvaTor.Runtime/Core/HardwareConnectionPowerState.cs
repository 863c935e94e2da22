/*
 * Ten power states for a hardware connection, keeping commanded Off and On apart from reported Off
 * and On.
 */
namespace RenvaTor.Runtime.Core;

internal enum HardwareConnectionPowerState
{
    Excluded = 0,
    Simulated = 1,
    Unreported = 2,
    CommandedOff = 3,
    CommandedOn = 4,
    Missing = 5,
    NotConnected = 6,
    AwaitingReport = 7,
    Off = 8,
    On = 9,
}
