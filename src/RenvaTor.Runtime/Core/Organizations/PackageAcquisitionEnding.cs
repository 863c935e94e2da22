/*
 * Names the four ways a package acquisition can end.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal enum PackageAcquisitionEnding
{
    Mounted,
    AlreadyCurrent,
    LocalStale,
    Refused,
}
