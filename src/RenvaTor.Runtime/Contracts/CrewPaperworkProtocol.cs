/*
 * Validates crew paperwork export requests and bounds the documents and rendered PDFs they
 * produce. ValidRequest checks the endpoint path, the required ids and the output path, then
 * branches on mode: virtual requests must carry no startup, while physical ones need a startup
 * whose mount and layout match the request and whose expected session is set, and that startup is
 * then checked against the physical startup read path. ExceedsDocumentBounds uses RowCount to cap
 * a document before rendering, and ExceedsRenderedBounds caps pages and bytes after it.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public static class CrewPaperworkProtocol
{
    public const string ExportPath = "/api/v1/crew-paperwork/export";
    public const string VirtualMode = "virtual";
    public const string PhysicalMode = "physical";
    public const int Version = 1;
    public const int MaximumRequestBytes = 65_536;
    public const int MaximumOutputBytes = 16_777_216;
    public const int MaximumPages = 128;
    public const int MaximumRows = 5_000;
    public const int MaximumOutputPathLength = 4_096;
    public const int MaximumReasonLength = 80;

    public static bool ValidRequest(CrewPaperworkExportRequest? request, string path)
    {
        if (request is null || path != ExportPath
            || request.OrganizationId == Guid.Empty || request.MountId == Guid.Empty
            || request.LayoutId == Guid.Empty || request.SessionId == Guid.Empty
            || request.EngineerJobId == Guid.Empty || !ValidOutputPath(request.OutputPath))
        {
            return false;
        }

        // A virtual export needs no physical startup, so supplying one makes the request invalid.
        if (request.Mode == VirtualMode)
        {
            return request.Startup is null;
        }
        // Any mode other than the two constants fails here, as does a startup for a different
        // mount or layout.
        if (request.Mode != PhysicalMode || request.Startup is not { } startup
            || startup.MountId != request.MountId || startup.LayoutId != request.LayoutId
            || startup.ExpectedSessionId is not { } session || session == Guid.Empty)
        {
            return false;
        }
        return PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read");
    }

    /// <summary>
    /// Only fully qualified paths pass. GetFullPath resolves segments such as ".." before the
    /// extension and file name checks, so those checks see the final target.
    /// </summary>
    public static bool ValidOutputPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaximumOutputPathLength
            || path.Contains('\0') || !Path.IsPathFullyQualified(path))
        {
            return false;
        }
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        if (!Path.IsPathFullyQualified(fullPath) || fullPath.Contains('\0')
            || !fullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string fileName = Path.GetFileName(fullPath);
        // A file name of just ".pdf" is refused, and the directory part must be present.
        return !string.IsNullOrWhiteSpace(fileName) && !fileName.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !string.IsNullOrWhiteSpace(Path.GetDirectoryName(fullPath));
    }

    /// <summary>
    /// Maps "ended", "ending" and "faulted" to "historical-ended" and "recovery" to
    /// "historical-recovery". Any other status passes through unchanged.
    /// </summary>
    public static string HistoricalStatus(string status) =>
        status is "ended" or "ending" or "faulted" ? "historical-ended"
        : status == "recovery" ? "historical-recovery" : status;

    public static bool ExceedsDocumentBounds(CrewPaperworkDocument? document)
    {
        // A version mismatch or a default, uninitialized top-level equipment array counts as out
        // of bounds.
        if (document is null || document.Version != Version
            || document.ActualEquipment.IsDefault || document.CatalogEquipment.IsDefault)
        {
            return true;
        }
        return RowCount(document) > MaximumRows;
    }

    /// <summary>
    /// Both values must be at least one. For example, 0 pages or 129 pages is out of bounds.
    /// </summary>
    public static bool ExceedsRenderedBounds(int pageCount, int byteLength) =>
        pageCount is < 1 or > MaximumPages || byteLength is < 1 or > MaximumOutputBytes;

    public static bool IsReason(string? reason)
    {
        if (reason is null)
        {
            return false;
        }
        // For example, "paperwork_too_large" passes, while "Paperwork_x" fails the prefix check
        // and "paperwork_2" fails on the digit.
        return reason.Length is > 0 and <= MaximumReasonLength
            && reason.StartsWith("paperwork_", StringComparison.Ordinal)
            && reason.All(static character => character is >= 'a' and <= 'z' or '_');
    }

    /// <summary>
    /// Sums every list that becomes a table row, counting default arrays as zero.
    /// </summary>
    public static int RowCount(CrewPaperworkDocument document)
    {
        int rows = Count(document.ActualEquipment) + Count(document.CatalogEquipment)
            + (document.Engineer.Stops.IsDefault ? 0 : document.Engineer.Stops.Length);
        if (document.Conductor is { } conductor)
        {
            rows += Count(conductor.Equipment);
            if (conductor.Freight is { Orders: { IsDefault: false } orders })
            {
                // Each freight order counts once plus once per car id, so two orders with 3 and 4
                // cars give 9 rows.
                rows += orders.Length + orders.Sum(static row =>
                    row.Order.CarIds.IsDefault ? 0 : row.Order.CarIds.Length);
            }
            if (conductor.GroundWork is { Orders: { IsDefault: false } ground })
            {
                rows += ground.Length;
            }
        }
        if (document.Yardmaster is { } yardmaster)
        {
            rows += Count(yardmaster.TargetEquipment) + Count(yardmaster.ActualEquipment)
                + (yardmaster.Plan.CarIds.IsDefault ? 0 : yardmaster.Plan.CarIds.Length);
            if (yardmaster.Plan.Build is { Blocks: { IsDefault: false } blocks })
            {
                rows += blocks.Sum(static block => block.CarIds.IsDefault ? 0 : block.CarIds.Length);
            }
        }
        return rows;
    }

    private static int Count(ImmutableArray<SimulationConductorEquipment> value) =>
        value.IsDefault ? 0 : value.Length;
}

public sealed record CrewPaperworkReceipt(
    Guid DocumentId,
    string Mode,
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    Guid SessionId,
    Guid EngineerJobId,
    string OutputPath,
    long Revision,
    long CompletedTick,
    long Length,
    string Sha256,
    int PageCount);
