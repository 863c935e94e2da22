/*
 * Produces the text shown when saving crew paperwork as a PDF: a suggested file name built from
 * the layout and schedule names, selection and save notices, a historical label, and plain
 * explanations for failure reason codes. It also compares two export requests field by field,
 * including their optional startup request, so a caller can tell whether two requests describe the
 * same export. Sanitize is the shared step that turns free-text names into file-name pieces.
 */
using System;
using System.IO;
using System.Linq;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

internal static class CrewPaperworkPresentation
{
    public static string SuggestedFileName(string? layoutName, string? scheduleName)
    {
        string layout = Sanitize(layoutName);
        string schedule = Sanitize(scheduleName);
        // Empty pieces drop out along with their dash: layout "Yard A" and schedule "Night" give
        // "Crew-Yard A-Night", layout alone gives "Crew-Yard A", and with neither the name falls
        // back to "Crew-paperwork".
        string baseName = layout.Length == 0
            ? "Crew-" + (schedule.Length == 0 ? "paperwork" : schedule)
            : schedule.Length == 0 ? "Crew-" + layout : "Crew-" + layout + "-" + schedule;
        // The stem is capped at 120 characters before ".pdf" is added, so the whole name is at
        // most 124 characters. Trimming after the cut keeps a trailing dot, space or dash from
        // sitting just before the extension.
        if (baseName.Length > 120)
        {
            baseName = baseName[..120].TrimEnd('.', ' ', '-');
        }
        return baseName + ".pdf";
    }

    public static string SelectionNotice(string? scheduleName)
    {
        return string.IsNullOrWhiteSpace(scheduleName)
            ? "Save a PDF of this Engineer trip's manifest and switchlist."
            : "Save a PDF of " + scheduleName.Trim() + ". The packet is an observation and grants no movement authority.";
    }

    public static string Saved(string path) =>
        "Saved crew paperwork to " + path + ".";

    /// <summary>
    /// Only the statuses "ended" and "recovery" get a label. Any other value, including null,
    /// yields an empty string.
    /// </summary>
    public static string HistoricalLabel(string? status) =>
        status is "ended" or "recovery"
            ? "Historical observation. This packet records the retained session and does not resume authority."
            : string.Empty;

    public static string Explain(string? reason)
    {
        // Null and empty reasons map to an empty string, so the fallback arm only ever sees
        // non-empty codes. An unknown code with the "paperwork_" prefix is echoed with its
        // underscores turned into spaces, so "paperwork_disk_full" becomes "Crew paperwork could
        // not be saved: paperwork disk full.". Any other unknown code gets the generic message.
        return reason switch
        {
            "paperwork_font_unsupported" => "The bundled fonts cannot print every character in this trip. Change the operational text that uses unsupported glyphs, then save again.",
            "paperwork_busy" => "Another crew packet is already being written. Wait for it to finish, then save again.",
            "paperwork_request_invalid" => "The save request was not accepted. Choose an absolute local PDF path for the selected Engineer trip.",
            "paperwork_session_missing" or "paperwork_session_unknown" => "That operating session is no longer mounted. Refresh crew work, then choose the trip again.",
            "paperwork_job_missing" or "paperwork_job_unknown" => "The selected Engineer trip is not on this session. Choose a current trip and save again.",
            "paperwork_path_invalid" or "crew_paperwork_output_path_invalid" => "Choose an absolute local PDF file. The backend writes the packet; this screen does not.",
            "paperwork_file_exists" or "paperwork_overwrite_required" => "That PDF already exists. Confirm overwrite in the save dialog, or choose a new file name.",
            "paperwork_capacity" or "paperwork_too_large" => "This trip is larger than the printable packet limit. Reduce retained work history or split the session.",
            "paperwork_unavailable" => "Crew paperwork could not be written. Refresh the trip, then try Save PDF again.",
            "crew_paperwork_picker_unavailable" => "The desktop save dialog is unavailable. Save PDF needs a native window.",
            "auth_account_changed" or "organization_layout_selection_changed" or "simulation_layout_selection_required" => "The account, layout or session changed before the PDF was saved. Choose the trip again.",
            "auth_required" => "Sign in before saving crew paperwork. Stop and End remain available.",
            "account_unpaired" => "The desktop connection to the backend has not been authorized.",
            "account_disconnected" or "account_cleanup_failed" or "account_outcome_uncertain" => "The save result is unconfirmed. Check whether the PDF exists before saving again.",
            "account_payload_invalid" => "The save acknowledgement did not match this trip and destination. The PDF was not accepted as saved.",
            "account_busy" => "Another account action is still completing. Wait, then save the PDF again.",
            null or "" => string.Empty,
            _ => reason.StartsWith("paperwork_", StringComparison.Ordinal)
                ? "Crew paperwork could not be saved: " + reason.Replace('_', ' ') + "."
                : "Crew paperwork could not be saved. Check the selected trip, destination and sign-in, then try again.",
        };
    }
    /// <summary>
    /// Every field must match, including the output path, which is compared with ordinal string
    /// equality, and the overwrite flag. The startup requests are compared through SameStartup.
    /// </summary>
    public static bool SameExport(
        CrewPaperworkExportRequest left,
        CrewPaperworkExportRequest right) =>
        left.Mode == right.Mode &&
        left.OrganizationId == right.OrganizationId &&
        left.MountId == right.MountId &&
        left.LayoutId == right.LayoutId &&
        left.SessionId == right.SessionId &&
        left.EngineerJobId == right.EngineerJobId &&
        left.OutputPath == right.OutputPath &&
        left.Overwrite == right.Overwrite &&
        SameStartup(left.Startup, right.Startup);

    /// <summary>
    /// Two nulls count as the same, and a null against a non-null does not. When both are present,
    /// the result comes from PhysicalFormationValidation.SameScope.
    /// </summary>
    public static bool SameStartup(
        PhysicalStartupRequest? left,
        PhysicalStartupRequest? right) =>
        left is null
            ? right is null
            : right is not null && PhysicalFormationValidation.SameScope(left, right);

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        var invalid = Path.GetInvalidFileNameChars();
        // Control characters below space, and any character the platform rejects in file names,
        // become '-'.
        string safe = new(value.Trim().Select(character =>
            character < ' ' || invalid.Contains(character) ? '-' : character).ToArray());
        // The replace runs in a loop because a single pass over "---" still leaves "--".
        while (safe.Contains("--", StringComparison.Ordinal))
        {
            safe = safe.Replace("--", "-", StringComparison.Ordinal);
        }
        // A value made up only of invalid characters trims down to empty, and SuggestedFileName
        // then treats it as missing.
        return safe.Trim('-', '.', ' ');
    }
}
