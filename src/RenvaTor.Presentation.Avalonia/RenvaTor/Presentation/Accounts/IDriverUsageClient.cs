/*
 * Reads driver usage status and exports driver usage from a request object. Both calls are
 * asynchronous and cancellable, and neither signature takes the other's result.
 */
using RenvaTor.Presentation.FirstRun;

namespace RenvaTor.Presentation.Accounts;

public interface IDriverUsageClient
{
    Task<RenvaTor.Runtime.Contracts.DriverUsageStatus> ReadDriverUsageStatusAsync(
        CancellationToken cancellationToken = default);

    Task<RenvaTor.Runtime.Contracts.DriverUsageExportResult> ExportDriverUsageAsync(
        RenvaTor.Runtime.Contracts.DriverUsageExportRequest request,
        CancellationToken cancellationToken = default);
}
