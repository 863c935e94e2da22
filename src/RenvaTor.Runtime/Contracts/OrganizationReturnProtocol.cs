/*
 * Holds the contract for handing a layout operated offline back to the website as an upload file.
 * It sets the export endpoint path, a response size cap, a timeout, the error tokens and the
 * operator-facing guidance text. Words turns an error token into a sentence, and Saved builds the
 * success sentence from the counts. The request record names the mount, the layout and the target
 * path, and the result record carries the outcome and the counts that Saved reports.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public static class OrganizationReturnProtocol
{
    public const string ExportPath = "/api/v1/organization-files/export-for-upload";

    /// <summary>
    /// 64 * 1024 gives a cap of 65,536 bytes.
    /// </summary>
    public const int MaximumResponseBytes = 64 * 1024;

    public const string SessionActive = "organization_return_session_active";

    public const string SourceMissing = "organization_return_source_missing";

    public const string SourceUnsupported = "organization_return_source_unsupported";

    public const string TargetInvalid = "organization_return_target_invalid";

    public const string TargetUnavailable = "organization_return_target_unavailable";

    public const string Failed = "organization_return_failed";


    public const string UploadGuidance = """Upload this file once, when you are done operating offline. To keep operating offline after that, download a fresh layout file.""";

    public const string CrewStaysLocal = """Crew assignments made on this computer stay on this computer. Record them on the website if they are needed there.""";

    public static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Unlike the package-door Words, an unmatched token does not fall through to the layout words
    /// here. It returns null, so the caller keeps the raw token.
    /// </summary>
    public static string? Words(string token)
    {
        return token switch
        {
            SessionActive => "A session is running. End the session first, then export the file for upload.",
            SourceMissing => "This layout was not opened from a downloaded file on this computer, so there is no file to hand back. Download the layout again, then operate it.",
            SourceUnsupported => "This layout file is too old to hand back to the website. Download the layout again, then operate it.",
            TargetInvalid => "Choose where to save the file, with a name ending in .rspkg.",
            TargetUnavailable => "The file could not be saved there. Check that the drive is connected and has room, then try again.",
            Failed => "The file for upload could not be made. Send the diagnostics to support so the cause can be found.",
            _ => null,
        };
    }

    /// <summary>
    /// Saved(1) gives "Saved 1 finished session in the file.", and Saved(3, 2) gives "Saved 3
    /// finished sessions and 2 driver usage records in the file."
    /// </summary>
    public static string Saved(int sessions, int usageRecords = 0)
    {
        // Only exactly 1 takes the singular, so 0 or a negative count reads as plural, for example
        // "0 finished sessions".
        string sessionWords = sessions == 1 ? "1 finished session" : $"{sessions} finished sessions";
        return usageRecords switch
        {
            0 => $"Saved {sessionWords} in the file.",
            1 => $"Saved {sessionWords} and 1 driver usage record in the file.",
            _ => $"Saved {sessionWords} and {usageRecords} driver usage records in the file.",
        };
    }
}

public sealed record ExportForUploadRequest(
    Guid MountId,
    Guid LayoutId,
    string TargetPath);

/// <summary>
/// UsageRecords defaults to 0, and Saved drops the usage clause for 0.
/// </summary>
public sealed record ExportForUploadResult(
    bool Success,
    UserAccountSnapshot Account,
    int Sessions,
    string? ErrorMessage = null,
    int UsageRecords = 0);
