/*
 * Five outcomes for recording a node capability, including waiting and rejection.
 */
namespace RenvaTor.Runtime.Core;

public enum NodeCapabilityOutcome
{
    AlreadyRecorded,
    DeviceNotRegistered,
    Recorded,
    Rejected,
    Waiting,
}
