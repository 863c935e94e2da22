using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Exports the crew paperwork of one job to a file the person chose.
/// </summary>
public interface ICrewPaperworkClient
{
    Task<CrewPaperworkExportResult> ExportCrewPaperworkAsync(
        CrewPaperworkExportRequest request,
        CancellationToken cancellationToken = default);

    Task DrainCrewPaperworkAsync();
}
