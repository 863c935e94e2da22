/*
 * Names four managed track power states; a default-initialised value reads as CleanOff.
 */
namespace RenvaTor.Runtime.Core;

public enum ManagedTrackPowerState
{
    CleanOff,
    On,
    Pending,
    Refused,
}
