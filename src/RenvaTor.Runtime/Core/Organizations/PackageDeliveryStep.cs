/*
 * Names the seven package delivery steps; RequestJob is the default zero value.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal enum PackageDeliveryStep
{
    RequestJob,
    PollStatusAfter,
    Download,
    CompleteVerified,
    DiscardAndRestart,
    OperateLocalStale,
    Refuse,
}
