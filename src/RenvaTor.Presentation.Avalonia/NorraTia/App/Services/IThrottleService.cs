/*
 * Reads the throttle assignment board, assigns a throttle from a request, and releases one by its
 * integer virtual address, all asynchronously.
 */
namespace NorraTia.App.Services;

public interface IThrottleService
{
    Task<ThrottleAssignmentBoardView> GetBoardAsync(CancellationToken cancellationToken = default);
    Task<AssignThrottleResultView> AssignAsync(AssignThrottleRequest request, CancellationToken cancellationToken = default);
    Task<ReleaseThrottleResultView> ReleaseAsync(int virtualAddress, CancellationToken cancellationToken = default);
}
