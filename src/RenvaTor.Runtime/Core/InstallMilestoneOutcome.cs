/*
 * Six plain outcome values that recording an install milestone can report.
 */
namespace RenvaTor.Runtime.Core;

public enum InstallMilestoneOutcome
{
    AccountChanged,
    AlreadyRecorded,
    Recorded,
    Refused,
    Unregistered,
    Waiting,
}
