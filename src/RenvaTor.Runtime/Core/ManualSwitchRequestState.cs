/*
 * Names six states of a manual switch request; a default-initialised value reads as Pending.
 */
namespace RenvaTor.Runtime.Core;

public enum ManualSwitchRequestState
{
    Pending,
    Issued,
    Operating,
    Attested,
    Cancelled,
    TimedOut,
}
