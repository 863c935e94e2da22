/*
 * Six results a desktop train sync upload can report; Accepted is zero.
 */
namespace RenvaTor.Runtime.Core;

internal enum DesktopTrainSyncUploadOutcome
{
    Accepted = 0,
    Dropped = 1,
    RefreshRequired = 2,
    NotPermitted = 3,
    Waiting = 4,
    AccountChanged = 5,
}
