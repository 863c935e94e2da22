/*
 * Sends one dispatch plane report and returns a CloudDispatchPlaneReportResult. The call can be
 * cancelled.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeDispatchPlaneClient
{
    Task<CloudDispatchPlaneReportResult> ReportDispatchPlaneAsync(
        CloudDispatchPlaneReport report,
        CancellationToken cancellationToken = default);
}
