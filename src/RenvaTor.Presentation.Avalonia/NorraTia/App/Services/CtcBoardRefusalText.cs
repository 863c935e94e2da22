/*
 * Turns refusal strings from the engine and sidecar into operator sentences for five operations.
 * Each public entry point hands the shared Render pipeline its own set of inputs: a sentence
 * table, a transport surface, a call kind, a family fallback, a prose fallback and a blank-reason
 * sentence. Render trims and splits the reason, then tries four wordings in order: the table, the
 * transport wording for the surface and call kind, a prose test, then the family wording. Route
 * consults BlockTrainsProtocol and a train_no_engine check before Render. The four-argument
 * PlacementMutation consults TrainPlacementWords guards first. Names and TableFor expose only the
 * tables. No method writes to the static fields.
 */
using System;
using System.Collections.Generic;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Operator words for the refusals the CTC board panel surfaces on the train
/// route request, the switch attestation, the placement board that lists,
/// places and moves trains, and the live-state read.
///
/// A refusal name is looked up in the operation's own sentence table first;
/// a transport code is worded per call surface; a prose reason is quoted in
/// a sentence saying it was refused; any other code reads as what could not
/// be confirmed, with the code in parentheses. No refusal string is acted on
/// here; the panel only says the engine refused.
/// </summary>
public static class CtcBoardRefusalText
{
    /// <summary>
    /// Operation keys accepted by Names. TableFor trims the operation and then compares it
    /// ordinally and case-sensitively against these values, so "Route" or "live-state" map to no
    /// table and Names returns false.
    /// </summary>
    public const string RouteOperation = "route";
    public const string AttestOperation = "attest";
    public const string PlacementOperation = "placement";
    public const string PlacementMutationOperation = "placement_mutation";
    public const string LiveStateOperation = "live_state";

    /// <summary>The sidecar's parked native-CTC answer: a quiet live-state
    /// degradation worded without its code.</summary>
    public const string NoLiveRuntime = "native_ctc_no_live_runtime";

    /// <summary>Physical control is prepared but its dispatch has not been
    /// begun: a quiet live-state degradation worded without its code.</summary>
    public const string PhysicalDispatchNotBegun = "native_physical_dispatch_not_begun";

    /// <summary>The route request's refusal, worded for the operator.</summary>
    public static string Route(string reason)
    {
        // BlockTrainsProtocol's wording takes precedence over everything in this file, including
        // the route table and the transport wording. A non-null answer is returned exactly as
        // given, without a code in parentheses. It is passed the untrimmed reason.
        var known = BlockTrainsProtocol.Words(reason);
        // Only a null answer falls through. A non-null answer, even an empty one, is returned as
        // the operator text.
        if (known != null) return known;
        // This is an exact, case-sensitive comparison against the untrimmed reason.
        // "Train_no_engine", " train_no_engine" or "train_no_engine: x" skip it and reach Render.
        // RouteSentences has no entry for that code, so those variants get another wording, such
        // as the family wording with the code in parentheses.
        if (reason == "train_no_engine")
            return "This train has no engine. Add a locomotive to it to drive it.";
        // The Committing call kind and the route surface let the transport wording say whether a
        // route might have been set. The last argument is returned unchanged when the reason is
        // null, empty or whitespace.
        return Render(reason, RouteSentences, RouteSurface, SidecarCallKind.Committing,
            RouteByFamily, RouteByProse,
            "The engine refused this route and gave no reason. "
            + "Read the board, then request it again, and send us the log if it repeats");
    }

    /// <summary>The switch attestation's refusal, worded for the operator.</summary>
    public static string Attest(string reason)
    {
        // Unlike Route, attestation has no protocol pre-check or special code. Every reason goes
        // straight through Render with the attestation table and surface.
        return Render(reason, AttestSentences, AttestSurface, SidecarCallKind.Committing,
            AttestByFamily, AttestByProse,
            "The engine refused this attestation and gave no reason. "
            + "Read the turnout on the railroad, then attest again, and send us the log if it repeats");
    }

    /// <summary>How a read failure of the placement board's train list
    /// presents. Reads are idempotent.</summary>
    public static string Placement(string reason) =>
        Render(reason, PlacementSentences, PlacementSurface, SidecarCallKind.IdempotentRead,
            PlacementByFamily, PlacementByProse,
            "The engine refused this placement and gave no reason. "
            + "Read the board, then open the block again, and send us the log if it repeats");

    /// <summary>The place/move mutation's refusal: the placement owner's own
    /// guard words when they apply, with the reason in parentheses, else the
    /// mutation table's words.</summary>
    public static string PlacementMutation(string reason, string train, string action,
        string subject)
    {
        // Guard matching in TrainPlacementWords.Refusal is an exact, case-sensitive switch on the
        // raw reason. A reason that carries a detail, differs in case or is null yields null here
        // and falls to the table path.
        var worded = TrainPlacementWords.Refusal(reason, train, action, subject);
        // A guard sentence already ends with a period, so the raw reason is appended in
        // parentheses after it, untrimmed and unsplit. Example: reason
        // "train_placement_train_moving" with train "Freight 12" gives "Freight 12 is moving. Stop
        // it first. (train_placement_train_moving)". Without a guard match, the one-argument
        // overload words it instead.
        return worded == null ? PlacementMutation(reason) : worded + " (" + reason + ")";
    }

    /// <summary>
    /// Mutation wording without train names. The named overload calls it when no placement-owner
    /// guard applies. Committing is passed because, unlike the list read, a place or move may have
    /// taken effect.
    /// </summary>
    public static string PlacementMutation(string reason) =>
        Render(reason, PlacementMutationSentences, PlacementMutationSurface,
            SidecarCallKind.Committing, PlacementMutationByFamily, PlacementMutationByProse,
            "The railroad refused this placement and gave no reason. "
            + "Read the board, then place the train again, and send us the log if it repeats");

    /// <summary>How a read failure of the live state presents. Every code
    /// leaves the panel with no live indication. Reads are idempotent.</summary>
    public static string LiveState(string reason) =>
        Render(reason, LiveStateSentences, LiveStateSurface, SidecarCallKind.IdempotentRead,
            LiveStateByFamily, LiveStateByProse,
            "The live state could not be read and the engine gave no reason, so the panel shows "
            + "no live indication. Check the engine connection; the panel recovers on the next read");

    /// <summary>The route request threw; worded as the client's own
    /// <c>unexpected_error</c> with the exception's type name.</summary>
    public static string RouteRequestFailed(Exception ex)
    {
        // A null exception throws ArgumentNullException rather than producing wording.
        ArgumentNullException.ThrowIfNull(ex);
        // Only the type's short Name is used, never its message or stack. Example: a
        // TimeoutException becomes "unexpected_error:TimeoutException". Its head
        // "unexpected_error" passes IsProse's character test and contains an underscore, so it is
        // not treated as prose. If neither a table nor the transport wording claims it,
        // RouteByFamily sees the prefix and says the route could not be confirmed.
        return Route("unexpected_error:" + ex.GetType().Name);
    }

    /// <summary>The attestation request threw; worded as the client's own
    /// <c>unexpected_error</c> with the exception's type name.</summary>
    public static string AttestFailed(Exception ex)
    {
        // As in RouteRequestFailed, a null exception throws instead of being worded.
        ArgumentNullException.ThrowIfNull(ex);
        // The same "unexpected_error:" plus type name shape is used. If AttestByFamily words it,
        // the prefix selects the could-not-be-confirmed sentence rather than a plain refusal.
        return Attest("unexpected_error:" + ex.GetType().Name);
    }

    /// <summary>Whether this panel's tables word a token the sidecar returned
    /// for an operation, the token either bare or followed by ": detail".</summary>
    public static bool Names(string operation, string token)
    {
        // A blank operation or token answers false before any table is chosen.
        if (string.IsNullOrWhiteSpace(operation) || string.IsNullOrWhiteSpace(token)) return false;
        // TableFor yields null for any operation other than the five constants, and that also
        // answers false.
        var sealed_ = TableFor(operation);
        if (sealed_ == null) return false;
        // Only the code part matters here; the detail is discarded. The token is not trimmed
        // first, unlike in Render.
        SidecarTransportFailureText.Split(token, out var code, out _);
        // The answer reflects only the sentence table, not BlockTrainsProtocol, the
        // train_no_engine check, the transport wording or the guards. For example, Names("route",
        // "train_no_engine") is false even though Route words that code. The lookup is
        // case-insensitive. A key can appear in several tables, such as placement_state_conflict
        // in both placement tables.
        return code.Length > 0 && sealed_.ContainsKey(code);
    }

    /// <summary>The sentence table for an operation whose answers this panel
    /// words locally; null for any other operation.</summary>
    private static IReadOnlyDictionary<string, string>? TableFor(string operation) =>
        operation.Trim() switch
        {
            RouteOperation => RouteSentences,
            AttestOperation => AttestSentences,
            PlacementOperation => PlacementSentences,
            PlacementMutationOperation => PlacementMutationSentences,
            LiveStateOperation => LiveStateSentences,
            _ => null,
        };

    /// <summary>
    /// Render is the shared wording pipeline. The first matching step wins, and the remaining steps
    /// are not tried. The table and surface decide the wording. The call kind tells the transport
    /// wording whether the call was an idempotent read or a committing request.
    /// </summary>
    private static string Render(string? reason,
        IReadOnlyDictionary<string, string> sentences, SidecarTransportSurface surface,
        SidecarCallKind call, Func<string, string> byFamily, Func<string, string> byProse,
        string missingReason)
    {
        // Null, empty and whitespace-only reasons all count as missing. Any other reason is
        // trimmed before it is split, so surrounding spaces never reach the lookups or the
        // parentheses.
        var trimmed = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // The missing-reason sentence is returned without a code or detail.
        if (trimmed == null) return missingReason;
        // Split yields the code used for every lookup and a detail. A non-empty detail becomes a
        // trailing sentence in WithDetail.
        SidecarTransportFailureText.Split(trimmed, out var code, out var detail);
        // The tables use OrdinalIgnoreCase, so "LOCAL_CTC_REFUSED" finds the same sentence.
        // However, the parenthetical shows the code as it was sent.
        if (sentences.TryGetValue(code, out var worded))
            // The quiet degradation states carry no trailing parenthetical.
            return WithDetail(QuietStates.Contains(code)
                ? worded
                : worded + " (" + code + ")", detail);
        // Code-named transport failures are worded per call surface.
        if (SidecarTransportFailureText.Sentence(code, surface, call, worded => sentences.TryGetValue(worded, out var refusal) ? refusal : null) is { } worded_)
            return WithDetail(worded_ + " (" + code + ")", detail);
        // This receives the whole trimmed reason, not just the code, so any detail is already
        // inside it and is not appended again. TrimEnd removes every trailing period, so "Track
        // blocked." becomes "The route was refused: Track blocked. Nothing was set; ..." with no
        // doubled period.
        if (IsProse(code, detail)) return byProse(trimmed.TrimEnd('.'));
        // This is the last resort for an unknown code-shaped reason. Example: "odd_code" with
        // detail "x" on the route gives "The engine refused this route (odd_code). Nothing was
        // set; ... repeats. x".
        return WithDetail(byFamily(code), detail);
    }

    /// <summary>
    /// The table and family sentences carry no final period, so ". " both ends the sentence and
    /// starts the detail. An empty detail leaves the text unchanged.
    /// </summary>
    private static string WithDetail(string rendered, string detail) =>
        detail.Length == 0 ? rendered : rendered + ". " + detail;

    /// <summary>Whether a reason reads as prose rather than a code: its head
    /// (before any colon) is empty or holds anything but lower-case ASCII
    /// letters, digits and underscores, or it is a single word with a detail.</summary>
    private static bool IsProse(string code, string detail)
    {
        // The head is cut at the first colon still left inside the code, as in
        // "unexpected_error:TimeoutException". Without a colon, the whole code is the head.
        var colon = code.IndexOf(':');
        var head = colon < 0 ? code : code.Substring(0, colon);
        // An empty head means the reason is prose. That covers an empty code, and a code that
        // starts with a colon.
        if (head.Length == 0) return true;
        // Any space, capital letter, hyphen or punctuation in the head marks the reason as prose.
        // "Route blocked" and "Route-Blocked" are both prose, while "route_blocked_2" passes this
        // loop.
        foreach (var ch in head)
            if (!char.IsAsciiLetterLower(ch) && !char.IsAsciiDigit(ch) && ch != '_') return true;
        // A code-shaped head with no underscore is still prose when a detail follows it. For
        // example, head "blocked" with a detail reads as prose, while "block_busy" with a detail
        // stays a code for the family wording.
        return detail.Length > 0 && !head.Contains('_');
    }

    /// <summary>
    /// The prose arrives with its trailing periods removed, so this adds exactly one period before
    /// stating that nothing was set.
    /// </summary>
    private static string RouteByProse(string prose) =>
        "The route was refused: " + prose + ". Nothing was set; read the board, then request it again";

    /// <summary>
    /// This quotes the sidecar's prose for a refused attestation and states that it was not
    /// recorded. Like the other prose sentences, it ends without a period.
    /// </summary>
    private static string AttestByProse(string prose) =>
        "The attestation was refused: " + prose
        + ". It was not recorded; read the turnout on the railroad, then attest again";

    /// <summary>
    /// The placement list is an idempotent read, so the prose wording talks about what cannot be
    /// listed rather than about anything being changed.
    /// </summary>
    private static string PlacementByProse(string prose) =>
        "The placement board could not be read: " + prose
        + ". No trains can be listed; read the board, then open the block again";

    /// <summary>
    /// The prose wording for the place or move mutation states that nothing was placed.
    /// </summary>
    private static string PlacementMutationByProse(string prose) =>
        "The placement was refused: " + prose
        + ". Nothing was placed; read the board, then place the train again";

    /// <summary>
    /// The live-state prose wording always tells the operator the panel shows no live indication
    /// and recovers on the next read.
    /// </summary>
    private static string LiveStateByProse(string prose) =>
        "The live state could not be read: " + prose
        + ". The panel shows no live indication; check the engine connection, and it recovers on the next read";

    /// <summary>
    /// The route's family fallback splits on IsUnexpectedError. A thrown or transport failure gets
    /// wording that admits the route may or may not have been set, and tells the operator to read
    /// the board first. Any other code is a definite refusal with nothing set.
    /// </summary>
    private static string RouteByFamily(string code) =>
        IsUnexpectedError(code)
            ? "The route could not be confirmed with the engine (" + code + "), so this panel cannot "
              + "tell whether the route was set. Read the board before you request it again"
            : "The engine refused this route (" + code + "). Nothing was set; read the board, then "
              + "request it again, and send us the log if it repeats";

    /// <summary>
    /// The same split is applied to attestation. An unconfirmed outcome asks the operator to read
    /// the turnout before attesting again. A definite refusal states that the attestation was not
    /// recorded.
    /// </summary>
    private static string AttestByFamily(string code) =>
        IsUnexpectedError(code)
            ? "The attestation could not be confirmed with the engine (" + code + "), so this panel "
              + "cannot tell whether the attestation was recorded. Read the turnout on the railroad "
              + "before you attest again"
            : "The engine refused this attestation (" + code + "). The attestation was not recorded; "
              + "read the turnout on the railroad, then attest again, and send us the log if it repeats";

    /// <summary>
    /// For the list read, an unexpected or transport error points at the engine connection. Any
    /// other code is treated as a refusal by the engine, and both branches say no trains can be
    /// listed.
    /// </summary>
    private static string PlacementByFamily(string code) =>
        IsUnexpectedError(code)
            ? "The placement board could not be read (" + code + "), so no trains can be listed. "
              + "Check the engine connection, then open the block again"
            : "The engine refused this placement (" + code + "). No trains can be listed; read the "
              + "board, then open the block again, and send us the log if it repeats";

    /// <summary>
    /// For the mutation, an unconfirmed outcome warns that the train may or may not have been
    /// placed. A definite refusal states that nothing was placed. This wording names the railroad
    /// rather than the engine.
    /// </summary>
    private static string PlacementMutationByFamily(string code) =>
        IsUnexpectedError(code)
            ? "The placement could not be confirmed with the railroad (" + code + "), so this panel "
              + "cannot tell whether the train was placed. Read the board before you place it again"
            : "The railroad refused this placement (" + code + "). Nothing was placed; read the board, "
              + "then place the train again, and send us the log if it repeats";

    /// <summary>
    /// The live-state family wording has no IsUnexpectedError branch. Every unknown code gives the
    /// same sentence, because any failed read leaves the panel without a live indication.
    /// </summary>
    private static string LiveStateByFamily(string code) =>
        "The live state could not be read (" + code + "), so the panel shows no live indication. "
        + "Check the engine connection; the panel recovers on the next read";

    /// <summary>
    /// Both prefixes include the colon and are compared case-insensitively. A bare
    /// "unexpected_error" or "transport_exception" does not match and gets the definite-refusal
    /// wording.
    /// </summary>
    private static bool IsUnexpectedError(string code) =>
        code.StartsWith("unexpected_error:", StringComparison.OrdinalIgnoreCase)
        || code.StartsWith("transport_exception:", StringComparison.OrdinalIgnoreCase);

    /// <summary>The degradation states worded without their code.</summary>
    private static readonly HashSet<string> QuietStates =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            NoLiveRuntime,
            PhysicalDispatchNotBegun,
        };

    /// <summary>The live-state read's refusals; every one leaves the panel
    /// with no live indication.</summary>
    private static readonly IReadOnlyDictionary<string, string> LiveStateSentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [NoLiveRuntime] =
                "This station is not operating a session yet, so there is no live railroad to show "
                + "and the panel shows no indication. Start or join an operating session, or prepare "
                + "physical control, and the board comes up with it",
            [PhysicalDispatchNotBegun] =
                "Physical control is prepared on this computer but its dispatch has not been begun, "
                + "so there is no live railroad to show and the panel shows no indication. Begin "
                + "dispatch, and the board comes up with it",
            ["live_state_read_timed_out"] =
                "The live state read timed out, so the panel is degraded and shows no live "
                + "indication. Check the engine connection; the panel recovers on the next read",
            ["live_state_read_failed"] =
                "The live state could not be read, so the panel is degraded and shows no live "
                + "indication. Check the engine connection; the panel recovers on the next read",
            ["local_ctc_snapshot_invalid"] =
                "The live snapshot is not usable, so the panel is degraded and shows no live "
                + "indication. Reconnect the engine; the panel recovers on the next read",
            ["local_ctc_snapshot_identity_invalid"] =
                "The live snapshot does not match this panel, so the panel is degraded and shows no "
                + "live indication. Remount the layout; the panel recovers on the next read",
            ["local_ctc_snapshot_value_invalid"] =
                "The live snapshot values are not usable, so the panel is degraded and shows no live "
                + "indication. Reconnect the engine; the panel recovers on the next read",
            ["local_ctc_route_projection_invalid"] =
                "The live route projection is not usable, so the panel is degraded and shows no live "
                + "indication. Reconnect the engine; the panel recovers on the next read",
            ["local_ctc_malformed_response"] =
                "The engine's live-state answer could not be read, so the panel is degraded and shows "
                + "no live indication. Reconnect the engine; the panel recovers on the next read",
            ["local_ctc_transport_failure"] =
                "The live state could not be reached, so the panel is degraded and shows no live "
                + "indication. Check the engine connection; the panel recovers on the next read",
            ["local_ctc_scope_mismatch"] =
                "The live state is for a different scope than this panel, so the panel is degraded "
                + "and shows no live indication. Reopen the panel for the mounted layout; it recovers "
                + "on the next read",
            ["local_package_coherence_hold"] =
                "The mounted package is on a coherence hold, so the panel is degraded and shows no "
                + "live indication. Wait for the hold to clear; the panel recovers on the next read",
            ["local_ctc_refused"] =
                "The engine refused the live-state read, so the panel is degraded and shows no live "
                + "indication. Check the engine connection; the panel recovers on the next read",
            ["local_package_identity_mismatch"] =
                "This panel is not showing the layout the engine has mounted, so the panel is "
                + "degraded and shows no live indication. Remount the layout or reopen the "
                + "panel; it recovers on the next read",
            ["bearer_target_mismatch"] =
                "This station is paired to a different engine, so the panel is degraded and shows no "
                + "live indication. Re-pair the station; the panel recovers on the next read",
        };

    /// <summary>The route request's refusals.</summary>
    private static readonly IReadOnlyDictionary<string, string> RouteSentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["session_authority_required_or_stale"] =
                "This station's operating session has ended or is stale, so the engine refused the "
                + "route and nothing was set. Start or resume the operating session, then request the "
                + "route again",
            ["mounted_package_route_not_found"] =
                "This pair of signals has no route in the mounted package, so nothing was set. "
                + "Choose a different exit signal, or open a package that carries this route",
            ["mounted_package_route_not_executable"] =
                "The route exists in the package but its execution data is incomplete, so nothing was "
                + "set. Fix the route in the layout editor; this is an authoring fix, not an operating one",
            ["mounted_package_route_ambiguous"] =
                "More than one route in the package matches this pair of signals, so nothing was set. "
                + "Choose a different exit signal, or remove the duplicate route in the layout editor",
            ["route_definition_ambiguous"] =
                "More than one route in the package matches this pair of signals, so nothing was set. "
                + "Choose a different exit signal, or remove the duplicate route in the layout editor",
            ["route_definition_unavailable"] =
                "The route definition is not available to the engine, so nothing was set. "
                + "Mount a layout that carries this route, then request it again",
            ["mounted_package_route_id_invalid"] =
                "The mounted package's route identifier is not usable, so nothing was set. "
                + "Open a package that carries this route, or choose a different exit signal",
            ["route_id_required"] =
                "The route request did not name a route, so nothing was set. "
                + "Choose an exit signal so a route is named, then request it again",
            ["local_ctc_signal_identity_invalid"] =
                "The engine did not recognise the signal this request points at, so nothing was set. "
                + "Save the layout so the panel is rebuilt against the operational graph, "
                + "then request the route again",
            ["local_ctc_route_rolled_back"] =
                "The engine set the route and then rolled it back, so nothing is set now. "
                + "Read the board, then request it again",
            ["local_ctc_route_ack_invalid"] =
                "The engine answered about a different route than the one requested, so this panel "
                + "will not claim the route was set. Read the board before you request it again",
            ["local_ctc_route_ack_identity_mismatch"] =
                "The engine answered about a different route than the one requested, so this panel "
                + "will not claim the route was set. Read the board before you request it again",
            ["local_ctc_runtime_unavailable"] =
                "The CTC runtime is not available, so nothing was set. "
                + "Start the engine, then request the route again",
            ["local_package_store_unavailable"] =
                "The mounted package store is not available, so nothing was set. "
                + "Mount the layout, then request the route again",
            ["engine_not_running"] =
                "The engine is not running, so nothing was set. Start the engine, then request the "
                + "route again",
            ["layout_not_loaded"] =
                "No layout is loaded, so nothing was set. Mount the layout, then request the route again",
            ["invalid_request"] =
                "The engine could not read the route request, so nothing was set. Send us the log",
            // A turnout on the route sits on a connection that was not online
            // during the last device reset, so its points are not trusted.
            ["turnout_not_reset_since_connection_came_online"] =
                "A turnout on this route was on a connection that was not online during the last "
                + "device reset, so RenvaTor does not trust where its points stand and nothing was "
                + "set. Select Reset devices once that connection is online, then request the route again",
        };

    /// <summary>The switch attestation's refusals.</summary>
    private static readonly IReadOnlyDictionary<string, string> AttestSentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["invalid_node_guid"] =
                "The engine did not recognise the turnout this attestation points at, so the "
                + "attestation was not recorded. Save the layout so the panel is rebuilt against the "
                + "operational graph, then attest again",
            ["turnout_actuation_unavailable"] =
                "This panel has no way to operate a turnout on the current connection, so the "
                + "attestation was not recorded. Operate the railroad from a station running the engine",
            ["switch_attestation_unavailable"] =
                "This panel has no switch attestation client on the current connection, so the "
                + "attestation was not recorded. Operate the railroad from a station running the engine",
            ["turnout_position_not_commandable"] =
                "Only Normal and Reverse can be attested, and this was neither, so the attestation "
                + "was not recorded. Choose Normal or Reverse, then attest again",
            ["active_host_session_required"] =
                "This station is not operating a session yet, so the engine will not accept an "
                + "attestation from here. Start or resume the operating session, then attest again",
            ["no_operating_session"] =
                "This station is not operating a session yet, so the engine will not accept an "
                + "attestation from here. Start or resume the operating session, then attest again",
            ["no_acknowledgement"] =
                "The engine did not acknowledge the attestation, so this panel will not claim the "
                + "throw was recorded. Read the turnout on the railroad, then attest again",
            ["crew_authority_unreconciled"] =
                "The crew authority this attestation needs is not current, so the attestation was not "
                + "recorded. Re-establish the crew assignment in Crew Call, then attest again",
            ["crew_authority_replaced"] =
                "The crew authority this attestation needs is not current, so the attestation was not "
                + "recorded. Re-establish the crew assignment in Crew Call, then attest again",
            ["crew_authority_fence_mismatch"] =
                "The crew authority this attestation needs is not current, so the attestation was not "
                + "recorded. Re-establish the crew assignment in Crew Call, then attest again",
            ["crew_authority_stale"] =
                "The crew authority this attestation needs is not current, so the attestation was not "
                + "recorded. Re-establish the crew assignment in Crew Call, then attest again",
            ["attestation_reason_required"] =
                "An attestation reason is required, so the attestation was not recorded. Enter a "
                + "reason of the allowed length, then attest again",
            ["attestation_reason_too_long"] =
                "The attestation reason is too long, so the attestation was not recorded. Enter a "
                + "reason of the allowed length, then attest again",
        };

    /// <summary>The placement board's list read refusals.</summary>
    private static readonly IReadOnlyDictionary<string, string> PlacementSentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["block_node_id_required"] =
                "No block was named for this placement, so no trains can be listed. Choose a block, "
                + "then open it again",
            ["active_host_session_required"] =
                "This station is not operating a session yet, so no trains can be listed. Start or "
                + "resume the operating session, then open the block again",
            ["ue5_offline_or_unpaired"] =
                "The engine is not reachable or this station is not paired, so no trains can be "
                + "listed. Pair the station or start the engine, then open the block again",
            ["placement_runtime_unavailable"] =
                "The placement runtime is not available, so no trains can be listed. "
                + "Start the engine, then open the block again",
            ["placement_state_invalid"] =
                "The engine's placement record is not usable, so no trains can be listed. "
                + "Read the board, and send us the log",
            ["placement_state_conflict"] =
                "The engine's record of where trains stand disagrees with itself, so placement is refused "
                + "until it is reconciled. Read the board, and send us the log",
            ["train_placement_unavailable"] =
                "This head is not connected to a railroad that can place trains, so no trains can be "
                + "listed. Open the layout and start a session or prepare physical control, "
                + "then open the block again",
            ["native_train_placement_no_layout"] =
                "No layout is open, so there is no railroad to place a train on. Open a layout, then "
                + "open the block again",
            ["block_not_found"] =
                "That block is not in the mounted layout, so no trains can be listed. Save the layout and "
                + "reopen the board, then open the block again",
            ["node_is_not_block"] =
                "That symbol is not a detection block, so no trains can be listed. Right-click "
                + "the block itself",
            ["layout_data_mismatch"] =
                "The running railroad is a different layout from the one on this board, so no trains can "
                + "be listed. Reopen the board for the layout that is running",
            ["simulation_session_ended"] =
                "The simulation session has ended, so no trains can be listed. Start a session, "
                + "then open the block again",
            ["train_placement_request_invalid"] =
                "The engine would not read this placement request, so no trains can be listed. "
                + "Reopen the board, and send us the log if it repeats",
        };

    /// <summary>The place/move mutation's refusals.</summary>
    private static readonly IReadOnlyDictionary<string, string> PlacementMutationSentences =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["train_must_be_stopped"] = "That train is not stopped, so it was not placed. "
                + "Bring it to a stand, then place it",
            ["train_motion_unconfirmed"] = "The engine cannot confirm that train is standing still, so it "
                + "was not placed. Stop it and wait for the stop to be confirmed, then place it",
            ["block_occupied_by_other_train"] = "Another train is standing in that block, so nothing was "
                + "placed. Choose an empty block, or move the other train first",
            ["block_occupied_unknown"] = "That block reads occupied and the engine cannot say by what, so "
                + "nothing was placed. Clear the block or check the detector, then place the train",
            ["train_not_in_block"] = "That train is not standing in this block, so nothing changed. Open "
                + "the block it is actually in",
            ["placement_state_conflict"] = "The engine's record of where trains stand disagrees with "
                + "itself, so nothing was placed. Read the board, and send us the log",
            ["block_not_found"] = "That block is not in the mounted layout, so nothing was placed. "
                + "Save the layout and reopen the board",
            ["node_is_not_block"] = "That symbol is not a detection block, so nothing was placed. "
                + "Right-click the block itself",
            ["placement_facing_edge_not_incident"] =
                "The direction you chose is not an end of this block in the mounted layout, so nothing "
                + "was placed. Reopen the block and choose again",
            ["placement_facing_edge_ambiguous"] =
                "The railroad cannot tell the direction you chose apart from another end of this block, so nothing "
                + "was placed",
            // The engine re-resolved the facing itself and disagreed with the
            // value this panel sent.
            ["placement_facing_edge_mismatch"] =
                "The direction you chose does not match the facing this panel sent, so nothing was placed. "
                + "Reopen the block and choose again",
            ["placement_facing_edge_not_head_block"] =
                "That train's front is in another block, so a direction in this block cannot be its facing. "
                + "Open the block the front of the train is in",
            ["native_physical_control_active"] = "Physical control is running, so the railroad will "
                + "not take a new placement. End control first; placements are reported while the "
                + "track is off",
            ["native_physical_power_off_required"] = "The track is still powered, so the railroad "
                + "will not take a new placement. Switch the track power off, then place the train",
            ["device_reset_in_progress"] = "A device reset is still running, so nothing was placed. Wait "
                + "for it to finish, then place the train",
            ["native_physical_placement_block_owned"] = "Another train already holds that block, so "
                + "nothing was placed. Choose an empty block, or remove the other train's placement first",
            ["native_physical_placement_block_missing"] = "The railroad has no detection block there, so "
                + "nothing was placed. Choose a block the layout actually carries",
            ["native_physical_placement_invalid"] = "The railroad would not take that placement, so "
                + "nothing was placed. Reopen the block, and send us the log if it repeats",
            ["native_physical_train_missing"] = "That train is not adopted on this railroad, so nothing was "
                + "placed. Adopt it in Physical Operations first",
            ["native_physical_saved_state_recovery_required"] = "The railroad's saved state has to be "
                + "recovered before anything is placed, so nothing was placed. Finish the recovery in "
                + "Physical Operations, then place the train",
            ["simulation_placement_remove_unsupported"] = "A simulated train cannot be taken off the railroad, so nothing changed. "
                + "Place it somewhere else, or end the session",
            ["simulation_placement_facing_unavailable"] = "No track reaches that block from the side "
                + "the train would face, so nothing was placed. Turn the train the other way, or "
                + "choose a different block",
            ["simulation_train_does_not_fit"] = "The train is longer than the track behind that block, "
                + "so nothing was placed. Choose a longer block, or turn the train the other way",
            ["simulation_block_location_required"] = "The engine could not say which block the train "
                + "would be standing in, so nothing was placed. Choose a different block",
            ["simulation_block_obstructed"] = "That block is marked obstructed, so nothing was placed. "
                + "Clear the obstruction, then place the train",
            ["simulation_turnout_position_required"] = "A turnout on the track behind that block has "
                + "no known position, so nothing was placed. Set the turnout, then place the train",
            ["simulation_turnout_alignment_required"] = "A turnout on the track behind that block is "
                + "lined the other way, so nothing was placed. Line the route, then place the train",
            ["simulation_path_alignment_required"] = "The track behind that block runs through something "
                + "the engine cannot line by itself, so nothing was placed. Choose a different block",
            ["simulation_train_unknown"] = "The running session does not carry that train, so nothing was placed. "
                + "Reopen the block",
            ["simulation_placement_invalid"] = "The engine would not take that placement, so nothing was "
                + "placed. Choose a different block, and send us the log if it repeats",
            ["simulation_busy"] = "The session was busy with another command, so nothing was placed. "
                + "Try again in a moment",
            ["simulation_session_ended"] = "The simulation session has ended, so nothing was placed. "
                + "Start a session, then place the train",
            ["layout_data_mismatch"] = "The running railroad is a different layout from the one on this "
                + "board, so nothing was placed. Reopen the board for the layout that is running",
            ["placement_runtime_unavailable"] = "No railroad is running, so nothing was placed. Start a "
                + "session or prepare physical control, then place the train",
            ["train_placement_unavailable"] = "This head is not connected to a railroad that can place "
                + "trains, so nothing was placed. Open the layout and start a session or prepare "
                + "physical control, then place the train",
            ["native_train_placement_no_layout"] = "No layout is open, so there is no railroad to place a "
                + "train on. Open a layout, then place the train",
            ["train_placement_request_invalid"] = "The engine would not read this placement request, so "
                + "nothing was placed. Reopen the block, and send us the log if it repeats",
        };

    /// <summary>
    /// These are route-specific phrases handed, with the call kind, to
    /// SidecarTransportFailureText.Sentence in Render. All seven are fragments without final
    /// periods. The fifth and seventh are capitalised and the others are not.
    /// </summary>
    private static readonly SidecarTransportSurface RouteSurface = new SidecarTransportSurface(
        "no route was requested",
        "this panel will not claim the route was set",
        "this panel cannot tell whether the route was set",
        "no route was set",
        "Read the board before you request the route again",
        "request it again",
        "Request it again");

    /// <summary>
    /// These are the attestation's phrases in the same order and form as the route surface. Render
    /// passes them when a code-named transport failure is worded for an attestation.
    /// </summary>
    private static readonly SidecarTransportSurface AttestSurface = new SidecarTransportSurface(
        "no attestation was sent",
        "this panel will not claim the throw was recorded",
        "this panel cannot tell whether the attestation was recorded",
        "the attestation was not recorded",
        "Read the turnout on the railroad before you attest again",
        "attest again",
        "Attest again");

    /// <summary>
    /// These are the list read's phrases. Its first and fourth phrases are identical, as the list
    /// read has one outcome whether or not anything was attempted.
    /// </summary>
    private static readonly SidecarTransportSurface PlacementSurface = new SidecarTransportSurface(
        "no trains can be listed",
        "this panel will not claim a placement list",
        "this panel cannot tell whether trains can be listed",
        "no trains can be listed",
        "Read the board before you open the block again",
        "open the block again",
        "Open the block again");

    /// <summary>
    /// These are the mutation's phrases. Its first and fourth phrases are both "nothing was
    /// placed".
    /// </summary>
    private static readonly SidecarTransportSurface PlacementMutationSurface = new SidecarTransportSurface(
        "nothing was placed",
        "this panel will not claim the train was placed",
        "this panel cannot tell whether the train was placed",
        "nothing was placed",
        "Read the board before you place the train again",
        "place the train again",
        "Place the train again");

    /// <summary>
    /// These are the live-state read's phrases. Its capitalised fifth phrase ends with the same
    /// recovery note used by the live-state table and fallbacks.
    /// </summary>
    private static readonly SidecarTransportSurface LiveStateSurface = new SidecarTransportSurface(
        "the panel is degraded and shows no live indication",
        "this panel will not claim a live indication",
        "this panel cannot tell whether the live state is current",
        "the panel is degraded and shows no live indication",
        "Check the engine connection; the panel recovers on the next read",
        "check the engine connection",
        "Check the engine connection");
}
