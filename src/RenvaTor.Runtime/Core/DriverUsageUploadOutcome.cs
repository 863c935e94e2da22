/*
 * Five results of a driver usage upload; Accepted is the zero value.
 */
namespace RenvaTor.Runtime.Core;

internal enum DriverUsageUploadOutcome
{
    Accepted = 0,
    NotRegistered = 1,
    Refused = 2,
    Waiting = 3,
    AccountChanged = 4,
}
