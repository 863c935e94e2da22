namespace RenvaTor.Runtime.Core;

public enum NodeCapabilityOutcome
{
    AlreadyRecorded,
    DeviceNotRegistered,
    Duplicate,
    NotRegistered,
    Recorded,
    Refused,
    Rejected,
    Stored,
    Waiting,
}
