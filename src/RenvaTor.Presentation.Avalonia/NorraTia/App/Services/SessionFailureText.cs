/*
 * Turns the reason string from a failed attempt to start an operating session into one sentence
 * for the starting screen, and says whether that failure leaves the start itself in doubt.
 * Describe trims the reason and checks it for rollback failure markers. It then splits the reason
 * into a code and a detail, and Sentence looks the code up in three places in turn: the authored
 * table, the shared transport wording (given this screen's StartSurface), and the family stems.
 * Describe adds the code in parentheses, an optional sentence naming the session that holds the
 * engine, and any detail. OutcomeIsUnknown uses the shared transport rules and then, for
 * committing calls only, this screen's own list of unusable-answer tokens. All state is static
 * read-only tables, so any method can be called in any order and from any caller.
 */
using System.Globalization;
using System.Text.Json;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Plain words for why starting an operating session did not happen, written for the one job of the starting
/// screen: to set an operating session going.
/// </summary>
public static class SessionFailureText
{
    /// <summary>The reason under which the sentence may name the operating session that is holding the
    /// engine.</summary>
    private const string TrackingHeldToken = "session_tracking_held_by_active_session";

    /// <summary>Every reason token this screen has its own sentence for.</summary>
    internal static IEnumerable<string> AuthoredTokens => Sentences.Keys;

    /// <summary>The family stems this screen answers with a generic family sentence.</summary>
    internal static IEnumerable<string> OwnedFamilies => Families;

    /// <summary>
    /// The words this screen gives the shared transport sentences: the session was not started, or this computer
    /// cannot tell whether it was.
    /// </summary>
    static readonly SidecarTransportSurface StartSurface = new(
        "the session was not started",
        "this computer could not tell whether the session started and opened nothing",
        "this computer cannot tell whether the session started",
        "the session was not started",
        "Open Resume Session to see whether it is already running, and do not start a second one",
        "start the session again",
        "Start the session again");

    /// <summary>
    /// Whether the reason leaves it unknown if the session was started, either by the shared transport rules or,
    /// for a committing call, because the answer that came back could not be used.
    /// </summary>
    public static bool OutcomeIsUnknown(string? reason, SidecarCallKind call)
    {
        // The shared transport rules go first, so a reason they already mark as unknown returns
        // true for any call kind, committing or not.
        if (SidecarTransportFailureText.OutcomeIsUnknown(reason, call))
        {
            return true;
        }

        // Only a committing call can have left a session half-started. For any other call kind, an
        // unusable answer still means nothing was started, so the local list is not consulted.
        if (call != SidecarCallKind.Committing)
        {
            return false;
        }

        // Only the token matters here, so the detail part that Split returns is discarded. The
        // reason is handed to Split as given, without the trimming that Describe applies.
        SidecarTransportFailureText.Split(reason, out string token, out _);
        // A linear scan is enough for the four entries of AnswerCameBackUnusable. The comparison
        // ignores case, to match how the Sentences table looks up the same tokens.
        foreach (string candidate in AnswerCameBackUnusable)
        {
            if (string.Equals(token, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A committing call whose token is neither a transport unknown nor one of the listed
        // unusable answers leaves a known outcome.
        return false;
    }

    /// <summary>The tokens <see cref="OutcomeIsUnknown"/> treats as an unusable answer.</summary>
    internal static IEnumerable<string> UnknownOutcomeTokens => AnswerCameBackUnusable;

    /// <summary>
    /// Maps a refusal reason to a sentence for this screen's job, or <c>null</c> when the reason does not say.
    /// </summary>
    public static string? Describe(string? reason, SidecarCallKind call) =>
        Describe(reason, call, holder: null);

    /// <summary>
    /// The same as <see cref="Describe(string?, SidecarCallKind)"/>, naming the operating session that is holding
    /// the engine when the reason says one is and that session's id is known.
    /// </summary>
    public static string? Describe(string? reason, SidecarCallKind call, OperateSessionTrackingHolder? holder)
    {
        // A null, empty or whitespace-only reason gives null rather than a sentence, so the caller
        // can fall back to its own wording. A reason with padding, such as "  invalid_body  ", is
        // trimmed before any matching.
        string? trimmed = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (trimmed is null)
        {
            return null;
        }

        // The rollback markers are checked on the whole trimmed reason, before Split. A reason
        // that carries one therefore gets the unproven-coherence sentence whatever its leading
        // code would otherwise map to.
        if (IsLatchedRollbackHold(trimmed))
        {
            // In this branch the parentheses hold the entire trimmed reason rather than just the
            // code. No holder sentence or detail is added, because the reason is never split.
            return Sentences["local_package_coherence_unproven"] + " (" + trimmed + ")";
        }

        // Split separates the reason into the code that selects the sentence and a detail that is
        // passed through to the end of the text unchanged.
        SidecarTransportFailureText.Split(trimmed, out string code, out string detail);
        string? sentence = Sentence(code, call);
        // A code that has no authored sentence, no transport sentence and no family stem makes
        // Describe return null. The caller is then not handed a sentence it did not write for this
        // screen.
        if (sentence is null)
        {
            return null;
        }

        // The code is kept in parentheses after the sentence so the operator can quote the exact
        // reason. For example, the code local_ops_session_completed gives "This operating session
        // has already been finished, so it cannot be started again. Start a new session from the
        // menu (local_ops_session_completed)".
        string op = sentence + " (" + code + ")";

        // The holder sentence comes after the code and before the detail. It appears only for the
        // tracking-held code, when a holder with a non-empty id was supplied.
        string? holderSentence = DescribeHolder(code, holder);
        if (holderSentence is not null)
        {
            op = op + ". " + holderSentence;
        }

        // With an empty detail the text ends at the code or the holder sentence. Otherwise the
        // detail follows after ". ", so code X with detail D gives "sentence (X). D".
        return detail.Length == 0 ? op : op + ". " + detail;
    }

    /// <summary>
    /// Resolves a code to a sentence with no parentheses and no detail. The first source that
    /// answers wins: authored sentences, then shared transport wording, then a family fallback.
    /// </summary>
    static string? Sentence(string code, SidecarCallKind call)
    {
        // An empty code, for example a reason that Split leaves no code for, gets no sentence.
        // This also stops the empty string from reaching the prefix checks in FamilyOf.
        if (code.Length == 0)
        {
            return null;
        }

        // The authored table ignores case, so LOCAL_OPS_SESSION_COMPLETED finds the same sentence
        // as the lower-case token.
        if (Sentences.TryGetValue(code, out string? authored))
        {
            return authored;
        }

        // The shared transport wording is filled in with this screen's StartSurface phrases. It is
        // also given a callback that resolves a reason through this same method, so any reason the
        // shared code needs worded is worded from this screen's tables and for the same call kind.
        string? transport = SidecarTransportFailureText.Sentence(code, StartSurface, call, reason => Sentence(reason, call));
        if (transport is not null)
        {
            return transport;
        }

        // Only codes that reach this point, with no authored or transport sentence, are matched
        // against the family stems. An authored token such as local_session_write_failed therefore
        // keeps its specific sentence rather than the local_session_ family fallback.
        string? family = FamilyOf(code);
        if (family is null)
        {
            return null;
        }

        // FamilyOf returns the stem exactly as written in Families, so the Ordinal lookup in
        // FamilyFallbacks succeeds even when the code arrived in a different case. For example,
        // local_session_unknown_thing gives "The session records on this computer refused this
        // operation. Restart the app and try again, and send us the log if it repeats".
        return FamilyFallbacks[family] + ". " + Restart;
    }

    /// <summary>
    /// Whether the reason carries one of the rollback failure markers.
    /// </summary>
    static bool IsLatchedRollbackHold(string trimmed)
    {
        // Each marker is searched for anywhere in the reason, ignoring case, and the first hit is
        // enough. Which marker matched does not change the sentence.
        foreach (string marker in RollbackFailureMarkers)
        {
            // Every marker starts with a semicolon, so it matches only where it follows a
            // semicolon inside the reason. A reason that is just local_session_rollback_failed is
            // not caught here, and it falls through to the local_session_ family sentence instead.
            if (trimmed.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the extra sentence that names the session holding the engine. It returns null, and so
    /// adds nothing, unless all three conditions on the next lines hold.
    /// </summary>
    static string? DescribeHolder(string code, OperateSessionTrackingHolder? holder)
    {
        // The code has to be the tracking-held token, compared without regard to case. A holder
        // has to be supplied, and its id must not be Guid.Empty, because an empty id names no
        // session and is not worth showing.
        if (!string.Equals(code, TrackingHeldToken, StringComparison.OrdinalIgnoreCase)
            || holder is null
            || holder.SessionId == Guid.Empty)
        {
            return null;
        }

        // A start time that is missing or cannot be read does not drop the sentence. It only
        // shortens the sentence to the id alone.
        string? when = FormatInstant(holder.StartedAtUtc);
        // The "D" format writes the id as 32 hex digits in five hyphenated groups, 36 characters
        // in all, which is a form an operator can read out to support.
        return when is null
            ? $"Its id is {holder.SessionId:D} if support asks"
            : $"That session started at {when}; its id is {holder.SessionId:D} if support asks";
    }

    /// <summary>Minute precision in UTC. Null where nothing was filed or the value cannot be parsed as an instant
    /// in a year after the first, because the session is still worth naming when its start time is not.</summary>
    static string? FormatInstant(string? isoUtc)
    {
        // An instant written without an offset is read as UTC because of AssumeUniversal. Parsing
        // uses the invariant culture, so the operator's regional settings cannot change how the
        // filed text is read.
        if (string.IsNullOrWhiteSpace(isoUtc)
            || !DateTimeOffset.TryParse(
                isoUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind,
                out DateTimeOffset parsed))
        {
            // Blank or unparseable text gives null. DescribeHolder then falls back to naming only
            // the id.
            return null;
        }

        // An instant filed with an offset is converted to UTC before formatting. For example, a
        // time written as 14:30 at +02:00 is shown as 12:30 UTC.
        DateTimeOffset utc = parsed.ToUniversalTime();
        // A parsed value in year 1 is treated as nothing filed, the same as blank text. This
        // covers a default or minimum instant that would otherwise print as if it were a real
        // start time.
        if (utc.Year <= 1)
        {
            return null;
        }

        // Seconds and fractions are dropped, and the invariant culture keeps the digits and
        // separators fixed, so the shown time always has the shape yyyy-MM-dd HH:mm followed by "
        // UTC".
        return utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
    }

    /// <summary>
    /// Returns the first stem in Families that the code starts with, ignoring case, or null when
    /// none does. No stem in the list is a prefix of another, so the order of the array does not
    /// change which stem a code gets.
    /// </summary>
    static string? FamilyOf(string code)
    {
        foreach (string stem in Families)
        {
            // This is a plain prefix test, so for example local_ops_session_anything maps to
            // local_ops_session_, and host_ops_x maps to host_ops_.
            if (code.StartsWith(stem, StringComparison.OrdinalIgnoreCase))
            {
                return stem;
            }
        }

        // Null here means Sentence has no family fallback either, so the whole reason goes without
        // a sentence.
        return null;
    }

    /// <summary>Appended to a generic family sentence so the operator is pointed at a next step.</summary>
    const string Restart =
        "Restart the app and try again, and send us the log if it repeats";

    /// <summary>
    /// These markers send a reason to the unproven-coherence sentence from anywhere in its text,
    /// ahead of any code lookup, because IsLatchedRollbackHold runs on the whole trimmed reason
    /// before Split.
    /// </summary>
    static readonly string[] RollbackFailureMarkers =
    {
        ";local_session_rollback_failed",
        ";local_session_rollback_reseal_failed",
        ";local_ops_runtime_rollback_failed"
    };

    /// <summary>Family stems, tried in order.</summary>
    static readonly string[] Families =
    {
        "local_ops_participant_",
        "local_ops_session_",
        "session_tracking_",
        "local_package_",
        "local_session_",
        "host_session_",
        "host_ops_"
    };

    /// <summary>One sentence per family, naming what that family says.</summary>
    static readonly IReadOnlyDictionary<string, string> FamilyFallbacks =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["local_session_"] =
                "The session records on this computer refused this operation",
            ["local_ops_session_"] =
                "The engine refused this step of starting the operating session",
            ["local_ops_participant_"] =
                "The engine would not put you on this operating session",
            ["local_package_"] =
                "This step of starting the session did not get past the package mounted on this computer",
            ["session_tracking_"] =
                "The engine would not take this operating session",
            ["host_session_"] =
                "This computer could not complete this step of starting the session, so it asked the engine for nothing further",
            ["host_ops_"] =
                "This computer could not complete this step of starting the operating session, so it asked the engine for nothing further"
        };

    /// <summary>
    /// One sentence per reason token, organised by what the operator can do about it.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // ===================================================================
            // Store writes on THIS computer
            // ===================================================================
            ["local_session_write_failed"] =
                "Could not save the session on this computer. The session record store refused the write; restart the app and try again, and send us the log if it repeats",

            ["local_session_transaction_begin_failed"] =
                "Could not start saving the session on this computer. The session record store would not open a write transaction; restart the app and try again, and send us the log if it repeats",

            ["local_session_transaction_commit_failed"] =
                "The session could not be finished saving on this computer, so nothing was changed. Try again, and send us the log if it repeats",

            // ===================================================================
            // Refused by the database on THIS computer
            // ===================================================================
            ["local_session_gameplay_identity_conflict"] =
                "This session clashed with one already stored on this computer. Try starting the session again; a fresh attempt uses a fresh identity",

            // ===================================================================
            // Stored session states that resuming does not continue
            // ===================================================================
            ["local_session_created_use_ops_start"] =
                "This session was created and never started, so resuming it is not the step it needs. Opening it from Resume Session is what runs the engine's start step, and this computer could not get that far, so start a new session from the menu and send us the log",

            ["local_session_paused_use_ops_resume"] =
                "This session is paused, and only the engine's resume step continues it. Pick it on Resume Session: RenvaTor takes the host authority first, then runs that step",

            ["local_session_completed"] =
                "This session has already been finished, so it cannot be opened again. Go back and open Resume Session again to re-read the list, and start a new session from the menu",

            // ===================================================================
            // The engine's own refusals
            // ===================================================================
            ["local_ops_session_start_requires_activation"] =
                "A session cannot be started at the moment it is created: the engine starts it only once it is holding it. This computer no longer asks for that, so the app that did is out of date. Update RenvaTor on this computer, then start the session again",

            ["local_ops_session_participant_required"] =
                "The engine will not start a session nobody has joined, and it did not see this computer join this one. This computer already ran that join, so start a new session from the menu and send us the log",

            ["local_ops_session_runtime_tenure_mismatch"] =
                "The engine is holding a different operating session than the one this computer asked it to start, so nothing was started. Open Resume Session, end the session shown as Active, then start this one again",

            ["local_ops_session_runtime_unavailable"] =
                "The engine cannot answer for operating sessions right now, so nothing was changed. Check that the engine is running, then try again",

            ["local_ops_session_completed"] =
                "This operating session has already been finished, so it cannot be started again. Start a new session from the menu",

            ["local_ops_session_not_found"] =
                "The engine has no record of this operating session on the open package. Go back and open Resume Session again to re-read the list, and start a new session if this one is no longer there",

            ["local_ops_participant_identity_invalid"] =
                "The engine would not accept who this computer says you are, so it did not put you on the session. Sign out and sign back in on this computer, then start the session again",

            ["session_tracking_identity_refused"] =
                "The engine is not running an operating session it can attach this one to, so it did not take it. Check that the engine is running, then start again",

            ["session_tracking_held_by_active_session"] =
                "Another operating session is already using this engine, and the engine keeps its running figures for one session at a time. Open Resume Session, pick the session shown as Active, and end it there before starting a new one",

            // ===================================================================
            // A reason this computer itself reported, not the engine
            // ===================================================================
            ["host_session_identity_invalid"] =
                "This computer had no session to act on, so it asked the engine for nothing. Go back and open Resume Session again, then pick the session",

            ["host_session_ack_identity_mismatch"] =
                "The engine answered about a different session than the one this computer asked about, so this computer cannot tell what the engine created. Open Resume Session to see what is there before starting another, and send us the log",

            ["host_session_resume_row_ambiguous"] =
                "This computer found more than one stored session with that identity and will not guess which one you meant. Start a new session from the menu, and send us the log so we can repair the stored sessions",

            ["host_session_resume_row_missing"] =
                "This computer could not find that session in the open package any more, so there is nothing to open. Go back and open Resume Session again to re-read the list, and start a new session if this one is no longer there",

            ["host_ops_session_identity_invalid"] =
                "This computer could not name the operating session to the engine, so it asked for nothing. Go back to the menu and start the session again",

            ["host_ops_session_ack_identity_mismatch"] =
                "The engine answered about a different operating session than the one this computer asked about, so this computer cannot tell whether you were joined to it. Open Resume Session to see what is there before starting another, and send us the log",

            ["host_ops_session_lifecycle_ack_mismatch"] =
                "The engine's answer did not match the operating session this computer asked it to start, so this computer cannot tell whether the session started. Open Resume Session to see whether it is already running, and do not start a second one",

            ["host_ops_session_join_failed"] =
                "This computer could not join you to the session it just created, and the engine will not start a session nobody is on. Start the session again, and send us the log if it repeats",

            ["host_session_create_outcome_unknown"] =
                "This computer is already trying to create a session with different details, and will not start a second one until that attempt is resolved. Wait for it to finish, or restart the app, then try again",

            // ===================================================================
            // The open package, checked from THIS computer before asking further
            // ===================================================================
            ["local_package_not_mounted"] =
                "No operating package is open on this computer, so there is nothing to run a session against. Open the layout's package from the menu, then start the session",

            ["local_package_identity_mismatch"] =
                "The package open on this computer is not the layout this session belongs to. Open the matching layout's package, then start the session",

            ["local_package_scope_unavailable"] =
                "This computer could not tell which package and layout the session belongs to, so it asked the engine for nothing. Open the layout's package again, then start the session",

            ["local_package_coherence_hold"] =
                "The open package and the engine could not be proven to agree, so nothing was changed. Use the briefcase banner at the top of the screen to Recover package before starting a session",

            // Also the sentence for a reason that carries a rollback failure marker.
            ["local_package_coherence_unproven"] =
                "The open package and the engine could not be proven to agree, and nothing recorded why. Use the briefcase banner at the top of the screen to Recover package before starting a session, and send us the log so we can find the exact cause",

            // ===================================================================
            // The engine read this computer's request and still refused it
            // ===================================================================
            ["local_package_request_refused"] =
                "The engine refused the request and gave no reason this computer could read. Check that the engine is running, then try again, and send us the log if it repeats",

            ["local_package_store_unavailable"] =
                "The engine could not reach its own package store to answer this request, so nothing was changed. Check that the engine is running, then try again, and send us the log if it repeats",

            ["local_package_not_ready"] =
                "The engine was not ready to start an operating session on this layout and did not say why. Try again, and send us the log so we can find the exact cause",

            ["local_package_layout_projection_missing"] =
                "The engine does not have this layout's package loaded, so it could not check the session against it. Open the matching layout's package, then start the session again",

            ["invalid_request"] =
                "This computer sent the engine a request it could not read, so nothing was attempted. Try again, and send us the log if it repeats",

            // ===================================================================
            // What this computer asked for against what the engine is holding
            // ===================================================================
            ["layout_identity_mismatch"] =
                "The engine has a different layout's package open than the session you picked belongs to, so it acted on nothing. Open the matching layout's package from the menu, then start the session again",

            ["layout_identity_invalid"] =
                "This computer did not name a layout the engine could recognize, so the engine acted on nothing. Open the layout's package from the menu, then start the session again",

            ["mounted_role_mismatch"] =
                "The engine has this layout's package open as a different kind of briefcase than the one this computer is working from, so it refused the request. Close the package and open it again from the menu, then start the session",

            ["package_path_mismatch"] =
                "The engine has a package open from a different location than the one this computer is working from, so it refused the request. Close the package and open it again from the menu, then start the session",

            ["local_package_mount_changed"] =
                "The package open on this computer changed while the session was being started, and this computer cannot tell how much of it the engine had already taken. Open the layout's package again from the menu, then open Resume Session to see what is there before starting another",

            // ===================================================================
            // The package's own state, answered with what to do about it
            // ===================================================================
            ["package_activation_pending"] =
                "A package activation on this computer is unfinished, and the engine will not start a session until it is settled. Use the briefcase banner at the top of the screen to Recover package, then start the session again",

            ["package_activation_recovery_required"] =
                "A package activation on this computer was interrupted part way through, and the engine will not start a session until it is recovered. Use the briefcase banner at the top of the screen to Recover package, then start the session again",

            ["package_stage_awaiting_admission"] =
                "A package downloaded for this layout has not been taken into the briefcase yet, and the engine will not start a session while that is outstanding. Run Refresh connected cache from the menu to finish taking it, then start the session again",

            ["package_stage_awaiting_finalization"] =
                "A package activated on this computer has not been finished or rolled back, and the engine will not start a session while that is outstanding. Use the briefcase banner at the top of the screen to Recover package, then start the session again",

            ["local_crew_terminal_package_closed"] =
                "This operating package was closed out at the end of its last session, so no new session can run on it. Take a fresh copy of the layout's package from the menu, with Refresh connected cache or by opening a newly exported package, then start the session",

            ["local_crew_terminal_marker_read_failed"] =
                "The engine could not read whether this package was closed out, so it would not risk starting a session on it. Restart the app and try again, and send us the log if it repeats",

            ["local_crew_terminal_marker_invalid"] =
                "The record of whether this package was closed out does not make sense, so the engine would not start a session on it. Take a fresh copy of the layout's package from the menu, with Refresh connected cache or by opening a newly exported package, and send us the log so we can repair the stored record",

            // ===================================================================
            // The engine's read-back of the signed package it has open
            // ===================================================================
            ["mounted_package_admission_identity_unavailable"] =
                "The engine could not identify the signed package it has open, so it would not hand this computer the operating session. Open the layout's package again from the menu, then start the session, and send us the log if it repeats",

            ["exact_mounted_briefcase_required"] =
                "The engine is not holding the exact briefcase this computer is working from, so it would not hand over the operating session. Open the layout's package again from the menu, then start the session",

            ["signed_package_identity_unavailable"] =
                "The signature on the package the engine has open could not be read back, so the engine would not start an operating session on it. Take a fresh copy of the layout's package from the menu, with Refresh connected cache or by opening a newly exported package, then start the session",

            ["encrypted_payload_digest_unavailable"] =
                "The engine could not read back the fingerprint of the package contents, so it would not start an operating session on it. Take a fresh copy of the layout's package from the menu, with Refresh connected cache or by opening a newly exported package, then start the session, and send us the log if it repeats",

            // ===================================================================
            // Session context and admission receipt
            // ===================================================================
            ["new_ops_session_admission_refused"] =
                "The engine would not admit a new operating session on this package and did not say why. Start the session again, and send us the log if it repeats",

            ["session_context_unavailable"] =
                "The engine cannot hold an operating session right now, so this computer was given nothing to operate. Check that the engine is running, then start the session again",

            ["invalid_body"] =
                "The engine could not read the request this computer sent to take the operating session, so nothing was taken. Restart the app and start the session again, and send us the log so we can fix the request this computer built",

            ["invalid_session_id"] =
                "This computer did not name the operating session in a form the engine accepts, so the engine took nothing. Go back to the menu and start the session again, and send us the log if it repeats",

            ["invalid_layout_id"] =
                "This computer did not name the layout in a form the engine accepts, so the engine took nothing. Open the layout's package again from the menu, then start the session",

            ["invalid_activation_request_id"] =
                "This computer did not stamp the request that takes the operating session, so the engine could not tell a retry from a fresh attempt and took nothing. Restart the app and start the session again, and send us the log if it repeats",

            ["invalid_expected_lease_generation"] =
                "This computer told the engine to expect an impossible version of the operating session, so the engine took nothing. Restart the app and start the session again, and send us the log if it repeats",

            ["active_layout_unavailable"] =
                "The engine has no layout loaded to run this session against. Open the layout's package from the menu and wait for it to finish loading, then start the session",

            ["session_layout_mismatch"] =
                "This session belongs to a different layout than the one the engine currently has loaded. Open the matching layout's package from the menu, then start the session",

            ["projected_lease_active"] =
                "This computer is following an operating session another node is running, so it cannot take a session of its own. End the session on the node that is leading it, then start this one",

            ["lease_generation_mismatch"] =
                "Something else took the engine's operating session between this computer asking for it and the engine answering, so nothing was taken. Open Resume Session to see what is running now, then start again",

            ["durable_admission_invalidation_failed"] =
                "The engine could not clear the previous session's stored admission, so it would not hand out a new one. Restart the engine, then start the session again, and send us the log if it repeats",

            ["session_context_changed_during_activation"] =
                "Something else took the engine's operating session in the instant between this computer taking it and the engine confirming, so this computer was given nothing to operate. Open Resume Session to see what is running now, then start again",

            ["package_admission_receipt_refused"] =
                "The engine would not record this session against the package it has open, and did not say why, so it handed the session back. Start the session again, and send us the log if it repeats",

            ["session_context_mismatch"] =
                "The engine is holding a different operating session than the one this computer is acting on, so it changed nothing. Open Resume Session, end the session shown as Active, then start this one again",

            ["invalid_mounted_package_admission_identity"] =
                "The engine could not make sense of the identity of the package it has open, so it would not record this session against it. Take a fresh copy of the layout's package from the menu, with Refresh connected cache or by opening a newly exported package, then start the session",

            ["session_admission_receipt_already_bound"] =
                "This operating session is already recorded against a different copy of the package, so the engine would not bind it twice. Start a new session from the menu; a session cannot move to a package that was resealed under it",

            ["admission_receipt_generation_failed"] =
                "The engine could not mint the record that ties this session to the open package, so it handed the session back. Start the session again, and send us the log if it repeats",

            ["admission_receipt_persistence_failed"] =
                "The engine could not save the record that ties this session to the open package, so it would not start operating on a tie it cannot recover. Check that the disk the engine writes to has free space, then start the session again, and send us the log if it repeats",

            // ===================================================================
            // The engine answered, and the answer could not be trusted
            // ===================================================================
            ["host_session_layout_name_missing"] =
                "The engine accepted the session list for this package but named no layout, so this computer could not show the sessions against a layout. Open the layout's package again from the menu, and send us the log if it repeats",

            ["host_session_projection_invalid"] =
                "The engine's session list held a row this computer could not make sense of, so it showed none of them rather than a list it cannot trust. Open the layout's package again from the menu, and send us the log so we can repair the stored sessions"
        };

    /// <summary>
    /// Reasons this computer reports when the answer to a committing call came back unusable, so whether the
    /// session was started is unknown.
    /// </summary>
    static readonly string[] AnswerCameBackUnusable =
    {
        "host_session_ack_identity_mismatch",
        "host_ops_session_ack_identity_mismatch",
        "host_ops_session_lifecycle_ack_mismatch",
        "local_package_mount_changed"
    };
}
