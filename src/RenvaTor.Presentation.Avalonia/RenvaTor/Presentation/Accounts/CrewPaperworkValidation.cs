/*
 * Checks requests to export crew paperwork as PDF, and whether a returned result belongs to its
 * request. ValidRequest needs non-empty ids and an output path already in normalized form. The
 * mode must be "virtual" with no startup, or "physical" with a startup that matches the same mount
 * and layout. Matches re-runs ValidRequest, then compares a receipt field by field against the
 * request or, on failure, checks the error reason.
 */
using System;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Strict validation for fixed crew calculation PDFs.</summary>
public static class CrewPaperworkValidation
{
    public static bool ValidRequest(CrewPaperworkExportRequest? request)
    {
        if (request is null || request.OrganizationId == Guid.Empty || request.MountId == Guid.Empty ||
            request.LayoutId == Guid.Empty || request.SessionId == Guid.Empty ||
            request.EngineerJobId == Guid.Empty || !ValidOutputPath(request.OutputPath))
            return false;
        // Virtual mode must carry no startup, and any mode other than virtual or physical falls
        // through to false below.
        if (request.Mode == "virtual")
            return request.Startup is null;
        return request.Mode == "physical" && request.Startup is { } startup &&
            startup.ExpectedSessionId is { } session && session != Guid.Empty &&
            startup.MountId == request.MountId && startup.LayoutId == request.LayoutId &&
            PhysicalStartupProtocol.ValidRequest(startup,
                "/api/v1/organization-files/physical-startup/read");
    }

    public static string? NormalizeOutputPath(string? path)
    {
        // Relative paths are rejected before GetFullPath, so the result never depends on the
        // current directory.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 4096 ||
            path.Contains('\0', StringComparison.Ordinal) ||
            !Path.IsPathFullyQualified(path))
            return null;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException) { return null; }
        // Checked again on the resolved path, which can differ from the input.
        if (full.Length > 4096 ||
            !Path.IsPathFullyQualified(full) ||
            full.Contains('\0', StringComparison.Ordinal) ||
            !full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            return null;
        var name = Path.GetFileName(full);
        // Rejects a file name that is only the extension, such as ".pdf" alone.
        if (string.IsNullOrWhiteSpace(name) ||
            name.Equals(".pdf",
                StringComparison.OrdinalIgnoreCase) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        return string.IsNullOrWhiteSpace(Path.GetDirectoryName(full)) ? null : full;
    }

    /// <summary>
    /// True only when normalizing leaves the path unchanged, so "/home/x/../crew.pdf" resolves to
    /// "/home/crew.pdf" and fails.
    /// </summary>
    public static bool ValidOutputPath(string? path) =>
        path is not null && NormalizeOutputPath(path) == path;

    public static bool Matches(CrewPaperworkExportResult? result, CrewPaperworkExportRequest request)
    {
        if (!ValidRequest(request) || result is null)
            return false;
        return result.Success
            ? result.ErrorMessage is null && result.Receipt is { } receipt &&
                MatchesReceipt(receipt, request)
            : result.Receipt is null && PhysicalStartupValidation.ValidReason(result.ErrorMessage);
    }

    /// <summary>
    /// Every identifying field must equal the request's. Length is capped at 16777216 and pages at
    /// 128, and Revision and CompletedTick must stay below long.MaxValue.
    /// </summary>
    public static bool MatchesReceipt(CrewPaperworkReceipt? receipt,
        CrewPaperworkExportRequest request) =>
        receipt is not null && receipt.DocumentId != Guid.Empty &&
        receipt.Mode == request.Mode && receipt.OrganizationId == request.OrganizationId &&
        receipt.MountId == request.MountId && receipt.LayoutId == request.LayoutId &&
        receipt.SessionId == request.SessionId && receipt.EngineerJobId == request.EngineerJobId &&
        receipt.OutputPath == request.OutputPath && receipt.Revision is > 0 and < long.MaxValue &&
        receipt.CompletedTick is >= 0 and < long.MaxValue && receipt.Length is > 0 and
            <= 16777216 && receipt.PageCount is > 0 and
            <= 128 && ValidSha256(receipt.Sha256);

    /// <summary>
    /// Requires 64 hex characters that decode to 32 bytes, with at least one non-zero byte.
    /// </summary>
    public static bool ValidSha256(string? value) =>
        value is not null && value.Length == 64 && value.All(Uri.IsHexDigit) &&
        TryHexBytes(value) is { Length: 32 } bytes && bytes.Any(static octet => octet != 0);

    private static byte[]? TryHexBytes(string value)
    {
        // Convert.FromHexString throws on malformed input, which is turned into null here.
        try { return Convert.FromHexString(value); }
        catch (FormatException) { return null; }
    }
}
