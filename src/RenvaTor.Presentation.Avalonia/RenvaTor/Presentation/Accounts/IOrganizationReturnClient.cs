namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native client for returning durable file state through the desktop Ops route.
/// </summary>
public interface IOrganizationReturnClient
{
    /// <summary>
    /// Returns durable file state through the desktop Ops route.
    /// </summary>
    Task<ExportForUploadResult> ExportForUploadAsync(
        ExportForUploadRequest request,
        CancellationToken cancellationToken = default);
}
