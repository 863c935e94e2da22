/*
 * Turns machine reason codes into plain sentences for the operator. Describe trims the reason,
 * takes its first space-separated word as the code and the rest as detail, then looks the code up
 * in the case-insensitive Sentences table. If the table has no entry, it tries a prefix family
 * (http_, transport_, package load refusals, projection faults); failing that, it passes the text
 * through only if IsQuotableCode accepts it whole. Detail is appended only when it reads as prose,
 * so text holding a slash or made only of code-like words is dropped. Compose wraps Describe's
 * result, or a fallback, after a lead and ends it with one period via TrimTerminalPunctuation.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// The operator-facing form of the reason codes visible on the
/// connected-cache surface. A known code is translated into a short
/// plain-language sentence followed by the code in parentheses; the
/// transport/HTTP prefixes and a few prefix families get a generic sentence.
/// Any other reason passes through unchanged only when it reads as a bare
/// machine code; otherwise <see cref="Describe"/> yields nothing and the
/// caller's fallback is used.
/// </summary>
public static class CacheFailureText
{
    /// <summary>
    /// Wire failure-marker token written into the local transfer intent when
    /// the engine's source-install identity receipt cannot be loaded or
    /// validated.
    /// </summary>
    public const string SourceInstallIdentityUnavailable = "source_install_identity_unavailable";

    /// <summary>
    /// Words for the engine package-action projection's finite refusal token
    /// set. Every entry must represent that exact engine-emitted wire value.
    /// </summary>
    public static readonly IReadOnlyList<string> EngineProjectionRefusalTokens =
    [
        "invalid_request",
        "package_path_out_of_scope",
        "package_not_found",
        "package_load_refused",
        "package_not_identity_bound",
        "package_tenant_mismatch",
        "package_layout_inconsistent",
        "engine_scope_unavailable",
        "no_package_mounted",
        "mounted_package_unreadable",
    ];

    /// <summary>
    /// Words for the projection-validation failures the head authors itself
    /// rather than relaying from the engine. These sit beside
    /// <see cref="EngineProjectionRefusalTokens"/> rather than inside it so
    /// the engine inventory can be stated exactly.
    /// </summary>
    public static readonly IReadOnlyList<string> HeadAuthoredProjectionRefusalTokens =
    [
        "package_inspect_refused",
        "package_inspect_not_supported",
        "inspected_package_projection_missing",
        "package_admission_projection_missing",
        "staged_activation_projection_missing",
        "local_package_not_engine_projected",
    ];

    /// <summary>
    /// Turns a reason into an operator sentence, or returns null when the
    /// reason is empty or cannot be shown as it stands.
    /// </summary>
    public static string? Describe(string? reason)
    {
        // Null, empty and whitespace-only reasons all stop here as null, so a caller using Compose
        // gets its fallback.
        var normalized = Normalize(reason);
        if (normalized is null)
        {
            return null;
        }

        // Only the first space splits, and the code itself may hold colons, so
        // "package_load_refused:signature_invalid extra words" yields that whole colon chain as
        // the code and "extra words" as the detail.
        var space = normalized.IndexOf(' ');
        var code = space < 0 ? normalized : normalized.Substring(0, space);
        // The trim removes spaces left over when several spaces follow the code, so a detail made
        // only of spaces becomes empty and is never appended.
        var detail = space < 0 ? string.Empty : normalized.Substring(space + 1).Trim();

        string sentence;
        // The exact table is tried before any prefix family, so a table entry always wins. No key
        // in the table begins with any of the prefixes tested below, so those branches only ever
        // see codes the table lacks.
        if (Sentences.TryGetValue(code, out var known))
        {
            // The lookup ignores case, but the parenthesised code keeps the caller's casing, so
            // "Package_Not_Found" shows as "(Package_Not_Found)".
            sentence = known + " (" + code + ")";
        }
        else if (code.StartsWith("http_", StringComparison.OrdinalIgnoreCase))
        {
            // Every HTTP-style code shares one sentence, and the full code is kept in parentheses;
            // for example "http_503" gives "RenvaTor rejected the request (http_503)".
            sentence = "RenvaTor rejected the request (" + code + ")";
        }
        else if (code.StartsWith("transport_", StringComparison.OrdinalIgnoreCase))
        {
            sentence = "RenvaTor could not be reached on this computer (" + code + ")";
        }
        else if (code.StartsWith("package_load_refused", StringComparison.OrdinalIgnoreCase))
        {
            // Lowering the code lets the exact arms match regardless of case, in line with the
            // case-insensitive prefix test above. Arms match whole codes only, so
            // "package_load_refused:signature_invalid:other" and the bare "package_load_refused"
            // both take the last arm, while the code in parentheses keeps its original form.
            sentence = code.ToLowerInvariant() switch
            {
                "package_load_refused:signature_invalid:temporal_claims_invalid" =>
                    "RenvaTor refused the package because its licence carries malformed validity dates (" + code + ")",
                "package_load_refused:signature_invalid:license_issued_outside_window" =>
                    "RenvaTor refused the package because its licence was issued after its own validity window (" + code + ")",
                "package_load_refused:signature_invalid" =>
                    "RenvaTor refused the package because its licence could not be verified (" + code + ")",
                _ => "RenvaTor refused to load the package (" + code + ")",
            };
        }
        else if (code.StartsWith("inspected_package_projection_invalid", StringComparison.OrdinalIgnoreCase))
        {
            // This is a prefix match, so any suffix after the family name, such as a
            // colon-separated sub-reason, shares this sentence.
            sentence = "RenvaTor described the package in a form this build cannot read (" + code + ")";
        }
        else if (code.StartsWith("package_admission_projection_mismatch", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("staged_activation_projection_mismatch", StringComparison.OrdinalIgnoreCase))
        {
            // Admission and staged-activation mismatches read the same to the operator; only the
            // code in parentheses tells them apart.
            sentence = "RenvaTor described a different package than the one that was inspected (" + code + ")";
        }
        else if (code.StartsWith("package_inspect_unreachable", StringComparison.OrdinalIgnoreCase))
        {
            sentence = "RenvaTor could not be reached to inspect the package (" + code + ")";
        }
        else
        {
            // Unknown codes get no sentence and no detail. The whole normalized text is tested,
            // detail included, so "custom_code" passes through unchanged, but "custom_code extra"
            // holds a space and yields null.
            return IsQuotableCode(normalized) ? normalized : null;
        }

        // Trace: "http_503 Service busy" keeps its detail because "Service" has no underscore,
        // giving "RenvaTor rejected the request (http_503). Service busy". "transport_refused
        // /tmp/x" drops its detail for the slash. "package_not_found stage_pull_not_found," drops
        // its detail as code-only.
        if (detail.Length != 0 && !ContainsPathLikeText(detail) && !IsBareCodeSequence(detail))
        {
            return sentence + ". " + detail;
        }

        // Without usable detail the sentence ends at the closing parenthesis; no period is added
        // here, because Compose adds the final one.
        return sentence;
    }

    /// <summary>
    /// Accepts 1 to 80 characters drawn from ASCII letters, digits and _ : - . with at least one
    /// underscore. "retry_after:30" passes, while "404" fails for lacking an underscore, and any
    /// space or non-ASCII letter fails.
    /// </summary>
    internal static bool IsQuotableCode(string value)
    {
        if (value.Length is 0 or > 80 || !value.Contains('_'))
        {
            return false;
        }

        foreach (var ch in value)
        {
            // Pattern ranges are explicit ASCII bounds, so accented letters and other Unicode
            // letters or digits are rejected even where char.IsLetterOrDigit would accept them.
            var allowed = ch is (>= 'a' and <= 'z')
                or (>= 'A' and <= 'Z')
                or (>= '0' and <= '9')
                or '_' or ':' or '-' or '.';
            if (!allowed)
            {
                return false;
            }
        }

        return true;
    }

    internal static bool IsBareCodeSequence(string detail)
    {
        // A null separator array splits on any whitespace, and removing empty entries keeps runs
        // of spaces or tabs from producing empty words.
        var words = detail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // Empty or whitespace-only detail is not treated as a code sequence; Describe has
            // already filtered out empty detail before calling.
            return false;
        }

        foreach (var word in words)
        {
            // Trailing . , ; : are trimmed from each word before the check, so
            // "stage_pull_not_found," counts as a code. A single non-code word makes the whole
            // detail count as prose.
            if (!IsQuotableCode(word.TrimEnd('.', ',', ';', ':')))
            {
                return false;
            }
        }

        // Reached only when every word passed, meaning the detail merely repeats codes and would
        // add nothing readable after the sentence.
        return true;
    }

    /// <summary>
    /// Either slash direction counts, so Windows paths, POSIX paths and URLs are all kept out of
    /// the operator sentence.
    /// </summary>
    internal static bool ContainsPathLikeText(string value) =>
        value.Contains('\\') || value.Contains('/');

    /// <summary>
    /// When Describe returns null, for empty or non-quotable reasons, the fallback replaces it
    /// before any punctuation trimming.
    /// </summary>
    public static string Compose(string lead, string? reason, string fallback)
    {
        // For example, Compose("Transfer failed", "package_not_found", "unknown") gives "Transfer
        // failed: RenvaTor found no package at that path (package_not_found)."
        var text = Describe(reason) ?? fallback;
        // Trimming the text's own ending before adding "." leaves exactly one period; "Try again!"
        // as text gives "lead: Try again.".
        return lead + ": " + TrimTerminalPunctuation(text) + ".";
    }

    public static string TrimTerminalPunctuation(string? text)
    {
        // Null or whitespace returns an empty string rather than null, so string concatenation in
        // callers needs no null check.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Whitespace is trimmed both before and after the punctuation pass, so "Done. " loses both
        // its space and its period. Only one unbroken run of the listed marks is removed: "Done.
        // !" loses "!", stops at the inner space, and returns "Done.".
        return text.TrimEnd().TrimEnd('.', '!', '?', ';', ':', ',').TrimEnd();
    }

    /// <summary>
    /// Only outer whitespace is trimmed here; case and inner spacing are left for Describe to
    /// interpret.
    /// </summary>
    private static string? Normalize(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }

        return reason.Trim();
    }

    /// <summary>
    /// Plain-language sentences keyed by reason token.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["engine_offline_or_unpaired"] =
                "RenvaTor is not running, or this desktop is not paired with it",
            ["malformed_or_mismatched_ack"] =
                "RenvaTor's reply did not match the request that was sent",
            ["stage_pull_ack_token_mismatch"] =
                "RenvaTor acknowledged a different transfer than the one requested",
            ["terminal_recovery_scope_mismatch"] =
                "the retained transfer belongs to a different layout or organization",
            ["stage_pull_not_found"] =
                "RenvaTor has no record of this transfer",
            ["package_not_found"] =
                "RenvaTor found no package at that path",
            ["package_path_out_of_scope"] =
                "RenvaTor will not read a package from that location",
            ["engine_scope_unavailable"] =
                "RenvaTor has no active organization to validate the package against",
            ["package_not_identity_bound"] =
                "RenvaTor refused the package because it carries no signed identity",
            ["package_tenant_mismatch"] =
                "the package belongs to a different organization",
            ["package_layout_inconsistent"] =
                "the package's signed layout does not match its contents",
            ["package_inspect_refused"] =
                "RenvaTor refused to inspect the package",
            ["package_inspect_not_supported"] =
                "this RenvaTor build cannot inspect packages",
            ["inspected_package_projection_missing"] =
                "RenvaTor validated the package but returned no description of it",
            ["package_admission_projection_missing"] =
                "RenvaTor admitted the package but returned no description of it",
            ["staged_activation_projection_missing"] =
                "RenvaTor activated the package but returned no description of it",
            ["local_package_not_engine_projected"] =
                "the package was not described by RenvaTor and cannot be staged",
            ["no_package_mounted"] =
                "RenvaTor has no package mounted",
            ["mounted_package_unreadable"] =
                "RenvaTor could not read back the mounted package",
            ["invalid_request"] =
                "RenvaTor rejected the request to release this transfer as malformed",
            ["stage_scope_mismatch"] =
                "the retained transfer belongs to a different layout or organization than RenvaTor's record of it",
            ["stage_already_admitted"] =
                "RenvaTor has already taken this transfer's package, so there was nothing left to cancel",
            ["transferred_stage_cleanup_failed"] =
                "RenvaTor could not clean up the finished transfer's files; it will try again on the next attempt",
            ["stage_receipt_unreadable"] =
                "RenvaTor's record of this transfer could not be read",
            ["request_id_conflict"] =
                "RenvaTor has a different transfer under the same request identity",
            ["stage_pull_cancel_digest_unrecorded"] =
                "RenvaTor found a leftover file where this transfer was being written and cannot prove the file is its own, so it left it alone",
            ["stage_pull_cancel_cleanup_failed"] =
                "RenvaTor could not remove this transfer's partly written file",
            ["stage_admission_still_in_flight"] =
                "RenvaTor is still finishing an earlier transfer of this layout; wait a moment, then use Refresh connected cache",
            ["stage_admission_settlement_unobservable"] =
                "this computer could not read RenvaTor's record of an earlier transfer of this layout, so it cannot tell whether that transfer finished; restart RenvaTor, then try again",
            ["connected_cache_newer_package_not_downloaded"] =
                "RenvaTor has a newer package for this layout but it could not be downloaded, so this computer is still using the package it already had; check the connection, then use Refresh connected cache",
            ["connected_cache_newer_package_no_fallback"] =
                "RenvaTor has a newer package for this layout but it could not be downloaded, and this computer has no earlier copy to fall back on, so the layout cannot be opened until the download succeeds; check the connection, then use Refresh connected cache",
            ["cached_package_failed_validation"] =
                "this computer's copy of the layout package could not be opened, so it is still using the package it already had; use Refresh connected cache to download a fresh copy",
            ["cached_package_failed_validation_no_fallback"] =
                "this computer's copy of the layout package could not be opened and there is no earlier copy to fall back on, so the layout cannot be opened until a fresh copy downloads; use Refresh connected cache",
            ["stage_pull_source_unclaimed"] =
                "RenvaTor has no record of an earlier transfer of this layout but left a partly written file behind, so this computer is keeping track of it; try again",
            ["stage_admission_awaits_activation_recovery"] =
                "an earlier transfer of this layout is waiting on RenvaTor's package recovery step; finish that recovery, then try again",
            ["stage_admission_wait_cancelled"] =
                "waiting for an earlier transfer of this layout to finish was stopped, so nothing was changed; use Refresh connected cache when you are ready",
            ["stage_pull_intent_delete_failed"] =
                "RenvaTor confirmed the transfer is finished, but this computer could not delete its own record of it; check that the RenvaTor folder is writable",
            ["local_package_mount_changed"] =
                "the mounted layout package changed while the transfer was in progress",
            ["mesh_scope_unavailable"] =
                "RenvaTor has no organization and layout selected, so it cannot admit this layout's package — select the layout again",
            ["cloud_uplink_quorum_unavailable"] =
                "RenvaTor cannot yet confirm which computer owns the cloud connection; this usually clears on its own",
            ["cloud_uplink_witness_unreachable"] =
                "RenvaTor could not reach the cloud service that decides which computer owns the cloud connection, so no other computer was asked; check this computer's internet connection and try again",
            ["cloud_uplink_witness_refused"] =
                "the cloud service that decides which computer owns the cloud connection answered and declined, so no other computer was asked; this usually clears on its own within a minute",
            ["cloud_uplink_owner_is_local_and_unfenced"] =
                "this computer is the elected owner of the cloud connection but has not been confirmed yet; this usually clears on its own within a minute",
            ["cloud_uplink_owner_not_discovered"] =
                "the computer that owns the cloud connection has not been seen on this network yet; check that it is powered on and on the same network, then try again",
            ["cloud_uplink_owner_not_trusted"] =
                "the computer that owns the cloud connection has not been paired with this one yet; pair the two computers, then try again",
            ["cloud_uplink_owner_tls_identity_unavailable"] =
                "the computer that owns the cloud connection is not carrying a usable security certificate, so it cannot be dialled; restart RenvaTor on that computer",
            ["cloud_uplink_owner_tls_unbound"] =
                "the computer that owns the cloud connection is not listening for secure connections yet; this usually clears once it finishes starting",
            ["cloud_uplink_fence_changed"] =
                "another computer took over the cloud connection while this transfer was running, so it needs to run again",
            ["mesh_scope_mismatch"] =
                "RenvaTor is working in a different organization or layout than this transfer expects; select this layout again",
            ["uplink_session_unavailable"] =
                "RenvaTor's cloud session is not available right now; this usually clears on its own",
            ["cloud_transport_timeout"] =
                "the package download timed out before RenvaTor received a reply; the server may still have been preparing the package. Use Refresh connected cache to try again",
            ["cloud_first_byte_timeout"] =
                "the server did not start sending the package in time; it may still have been preparing it. Use Refresh connected cache to try again",
            ["cloud_transport_stalled"] =
                "the package download stalled mid-transfer; the connection may have dropped. Check the network, then use Refresh connected cache to try again",
            ["stage_pull_stale_intent_cleared"] =
                "a leftover transfer from a previous run was cleared; no action is needed",
            ["stage_pull_stale_intent_cleared_other_layout"] =
                "a leftover transfer from a previous run, for a different layout, was cleared; no action is needed",
            ["stage_pull_stale_intent_unconfirmed"] =
                "a leftover transfer from a previous run could not be confirmed as fully cleared; try again",
            ["stage_pull_stale_intent_unconfirmed_other_layout"] =
                "a leftover transfer from a previous run, for a different layout, could not be confirmed as fully cleared; try again",
            ["stage_pull_cancelled"] =
                "the package transfer was called off before it finished; use Refresh connected cache to run it again",
            [SourceInstallIdentityUnavailable] =
                "RenvaTor is still identifying this installation",
            ["awaiting_layout_scope"] =
                "RenvaTor has not selected the layout yet",
            ["awaiting_engine_readiness"] =
                "RenvaTor is still starting",
            ["awaiting_cloud_uplink"] =
                "RenvaTor is still connecting to the cloud",
        };
}
