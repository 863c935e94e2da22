/*
 * Bit flags for driver operations; each is a distinct power of two, so any set of them can be
 * combined.
 */
namespace RenvaTor.Runtime.Core;

[Flags]
internal enum HardwareDriverOperation
{
    None = 0,
    TrackPower = 1,
    Locomotives = 2,
    Turnouts = 4,
    SignalOutput = 8,
    CabInput = 16,
    StatusRequest = 32,
}
