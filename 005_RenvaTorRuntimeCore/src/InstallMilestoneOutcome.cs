namespace RenvaTor.Runtime.Core;

public enum InstallMilestoneOutcome
{
    AccountChanged,
    AlreadyRecorded,
    Duplicate,
    NotRegistered,
    Recorded,
    Refused,
    Unregistered,
    Waiting,
}
