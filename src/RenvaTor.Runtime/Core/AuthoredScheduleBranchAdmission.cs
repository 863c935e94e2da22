/*
 * Three outcomes for admitting an authored schedule branch: taken, blocked or unusable.
 */
namespace RenvaTor.Runtime.Core;

internal enum AuthoredScheduleBranchAdmission
{
    Taken = 0,
    Blocked = 1,
    Unusable = 2,
}
