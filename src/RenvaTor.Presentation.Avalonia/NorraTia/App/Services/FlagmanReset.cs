using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// The outcome of asking a host to put a Flagman reset on the engine's state.
/// Either it happened, or it did not. A refusal is kept with its reason where the
/// operator can find it. It is not thrown.
/// </summary>
public sealed record FlagmanResetResult(bool Accepted, string? Reason)
{
    /// <summary>
    /// Ok leaves Reason null; Refused is the only way to give it one.
    /// </summary>
    public static FlagmanResetResult Ok() => new(true, null);

    public static FlagmanResetResult Refused(string reason) => new(false, reason);
}

/// <summary>
/// The outcome of a dispatcher clearance request: accepted, or refused with a
/// reason.
/// </summary>
public sealed record DispatcherClearanceResult(bool Accepted, string? Reason)
{
    /// <summary>
    /// As with the other results, Reason is null exactly when the request was accepted.
    /// </summary>
    public static DispatcherClearanceResult Ok() => new(true, null);

    public static DispatcherClearanceResult Refused(string reason) => new(false, reason);
}

/// <summary>
/// The outcome of asking a host to throw a turnout. It is accepted or refused,
/// and it always carries one sentence the operator can read.
/// </summary>
public sealed record LiveTurnoutThrowOutcome(bool Accepted, string Sentence);

/// <summary>
/// Throwing a turnout on a panel that holds a live layout, and naming what came
/// back.
/// </summary>
public static class LiveTurnoutThrow
{
    /// <summary>
    /// The way away from a live reading. A turnout in Reverse is sent to Normal.
    /// Any other reading goes to Reverse, and so does a turnout that has reported
    /// no reading yet.
    /// </summary>
    public static TurnoutPosition ToggledAwayFrom(TurnoutPosition? live)
        => live == TurnoutPosition.Reverse ? TurnoutPosition.Normal : TurnoutPosition.Reverse;

    /// <summary>
    /// What a click asks for.
    /// <para>
    /// A three-way turnout is the exception to "ask for the other way". Its next
    /// position comes from <c>ThreeWayTurnoutState.Next</c> over the displayable
    /// reading.
    /// </para>
    /// </summary>
    public static TurnoutPosition NextFor(in NorraTia.App.TrackEditor.Model.EditorCell cell,
                                          TurnoutPosition? live)
    {
        // Any cell whose code is not three-way gets the plain toggle, so every reading except
        // Reverse, including none, asks for Reverse.
        if (!NorraTia.RenvaTor.Rendering.ThreeWayTurnoutState.IsThreeWay(cell.Code))
            return ToggledAwayFrom(live);

        // The live reading goes through Displayable first, so Next works from the same reading the
        // panel draws.
        return NorraTia.RenvaTor.Rendering.ThreeWayTurnoutState.Next(
            NorraTia.RenvaTor.Rendering.ThreeWayTurnoutState.Displayable(live));
    }

    /// <summary>
    /// The name a dispatcher would recognise. It is the turnout's own name when it
    /// has one, and the start of the node's identity when it has not.
    /// </summary>
    public static string Label(in NorraTia.App.TrackEditor.Model.EditorCell cell, Guid nodeId)
        => string.IsNullOrWhiteSpace(cell.Name)
            ? "turnout " + nodeId.ToString("N")[..6]
            : cell.Name!;

    /// <summary>
    /// What the strip says while the host's answer is still on its way.
    /// </summary>
    public static string RequestedText(string label, TurnoutPosition requested)
        => $"Throwing {label} to {requested}. Waiting for the engine's answer.";

    /// <summary>
    /// Asks the catalog to throw the turnout and names what came back. A refusal or
    /// an unexpected failure comes back as a sentence. It is not thrown.
    /// </summary>
    public static async Task<LiveTurnoutThrowOutcome> ExecuteAsync(
        ICtcPanelCatalog catalog,
        Guid layoutId,
        string label,
        Guid nodeId,
        TurnoutPosition requested,
        CancellationToken cancellationToken = default)
    {
        // Every exception, cancellation included, is caught below, so the caller always gets an
        // outcome and never an exception.
        try
        {
            var outcome = await catalog.ThrowTurnoutAsync(layoutId, nodeId, requested, cancellationToken);
            // The refusal reason is passed on raw; Describe turns its token and any detail into
            // the sentence.
            if (!outcome.Accepted)
            {
                return new LiveTurnoutThrowOutcome(
                    false,
                    TurnoutActuationFailureText.Refusal(label, requested, outcome.Reason));
            }

            // Accepted only means the engine took the command. The panel waits for the reported
            // position rather than drawing the requested one.
            return new LiveTurnoutThrowOutcome(
                true,
                $"{label} to {requested}: accepted by the engine. "
                + "The panel will show it once the railroad reports the new position.");
        }
        catch (Exception ex)
        {
            // The reason is built as a token, a space, then the message. Describe splits at that
            // first space, so "unexpected_error:TimeoutException The operation has timed out."
            // gives the token "unexpected_error:TimeoutException" and the detail "The operation
            // has timed out.", and the token matches the unexpected_error family.
            return new LiveTurnoutThrowOutcome(
                false,
                TurnoutActuationFailureText.Refusal(
                    label,
                    requested,
                    "unexpected_error:" + ex.GetType().Name + " " + ex.Message));
        }
    }
}

/// <summary>
/// Turns the engine's refusal of a turnout command into a sentence an operator
/// can read.
/// <para>
/// The engine names a refusal with a short token, and the token may be followed
/// by a space and a detail. A known token is turned into its sentence. An unknown
/// token is described by its family. The token is always kept in brackets so it
/// can still be reported.
/// </para>
/// </summary>
public static class TurnoutActuationFailureText
{
    /// <summary>Leads every sentence a refusal becomes, so it reads as an alert.</summary>
    public const string Headline = "TURNOUT NOT THROWN";

    /// <summary>
    /// The sentence for a refusal reason. It is the known token's sentence, or a
    /// description of the token's family, followed by any detail the reason carried.
    /// </summary>
    public static string Describe(string? reason)
    {
        // Null, empty and whitespace-only reasons all take the no-reason sentence. Anything else
        // is trimmed at both ends before it is split.
        var trimmed = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (trimmed is null)
        {
            return "The turnout did not move and the engine gave no reason. Try it again, and send us the log if it repeats";
        }

        // Only the first space splits. "turnout_refused held by train 12" gives the code
        // "turnout_refused" and the detail "held by train 12", and any later spaces stay in the
        // detail.
        var space = trimmed.IndexOf(' ');
        var code = space < 0 ? trimmed : trimmed[..space];
        var detail = space < 0 ? string.Empty : trimmed[(space + 1)..].Trim();
        // The lookup ignores case, so "HARD_STOP_ACTIVE" finds the same sentence. The code is
        // shown in brackets as the engine sent it.
        var sentence = Sentences.TryGetValue(code, out var known)
            ? known + " (" + code + ")"
            : DescribeByFamily(code);

        // The detail follows after ". ". A reason with no space, or only spaces after the token,
        // adds nothing after the sentence.
        return detail.Length != 0 ? sentence + ". " + detail : sentence;
    }

    private static string DescribeByFamily(string code)
    {
        // Prefix matches ignore case. unexpected_error: is the prefix ExecuteAsync puts on an
        // exception it catches, and both families say the command never reached the engine.
        if (code.StartsWith("transport_exception:", StringComparison.OrdinalIgnoreCase)
            || code.StartsWith("unexpected_error:", StringComparison.OrdinalIgnoreCase))
        {
            return "The turnout could not be sent to the engine (" + code + "). Nothing on the railroad moved; check the engine connection and try again";
        }

        // Any other token starting with http_ means the engine answered but moved nothing.
        if (code.StartsWith("http_", StringComparison.OrdinalIgnoreCase))
        {
            return "The engine answered with an error and moved nothing (" + code + "). Try again, and send us the log if it repeats";
        }

        // Every remaining unknown token lands here. It is still kept in brackets so it can be
        // reported.
        return "The engine refused to move this turnout (" + code + "). Nothing on the railroad moved; try again, and send us the log if it repeats";
    }

    /// <summary>Turns a refusal into one sentence that leads with the headline.</summary>
    public static string Refusal(string turnoutLabel, object position, string? reason)
        => $"{Headline}: {turnoutLabel} did not move to {position}. {Describe(reason)}";

    /// <summary>
    /// Plain sentences for the refusal tokens the engine sends, keyed by token.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sentences
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["active_host_session_required"] = "This station is not operating a session yet, so the railroad will not accept a turnout from here. Start or resume an operating session, then throw it again",
            ["no_operating_session"] = "This station is not operating a session yet, so the railroad will not accept a turnout from here. Start or resume an operating session, then throw it again",
            ["session_context_required"] = "The engine wants the operating session this panel is working under, and none was sent. Start or resume an operating session, then throw it again",
            ["session_context_inactive"] = "The engine is no longer holding this station's operating session, so it refused the turnout. Start or resume the session, then throw it again",
            ["session_context_mismatch"] = "The engine is operating a different session than this panel is bound to, so it refused the turnout. Reopen the panel for the session you are operating",
            ["no_lease_generation"] = "This station has no live operating authority to throw a turnout under. Start or resume an operating session, then throw it again",
            ["lease_generation_required"] = "This station has no live operating authority to throw a turnout under. Start or resume an operating session, then throw it again",
            ["lease_generation_mismatch"] = "Operating authority moved on between this click and the engine, so the turnout was refused rather than thrown under a tenure that has ended. Try it again",
            ["unauthorized"] = "The engine did not accept this station's credentials, so nothing was sent to the railroad. Reconnect to the engine and try again",
            ["ue5_offline_or_unpaired"] = "The engine is not reachable from this computer, so nothing reached the railroad. Check that the engine is running and paired, then try again",
            ["bearer_target_mismatch"] = "The credentials this station holds are for a different engine, so nothing was sent. Pair with the engine you are operating and try again",
            ["sim_engine_unavailable"] = "The engine is not ready to move anything yet, so the turnout was refused. Wait for the engine to finish starting and try again",
            ["transport_failure"] = "The turnout did not reach the engine. Nothing on the railroad moved; check the engine connection and try again",
            ["malformed_ack"] = "The engine's answer could not be read, so this panel will not claim the turnout moved. Try again, and send us the log if it repeats",
            ["turnout_actuation_unavailable"] = "This panel has no way to operate a turnout on the current connection. Operate the railroad from a station running the engine",
            ["local_package_identity_mismatch"] = "This panel is not showing the layout the engine has mounted, so the turnout was not sent. Reopen the panel for the mounted layout and try again",
            ["hard_stop_active"] = "The railroad is under an emergency stop, so no turnout will move. Clear the emergency stop first",
            ["territory_refused"] = "Another dispatcher holds the territory this turnout sits in, so the engine refused the move. Take the territory or ask its holder",
            ["turnout_refused"] = "The engine's interlocking refused this move. The turnout may be locked into a route or held by another train",
            ["turnout_device_authority_stale"] = "A stop, a hold or another change to the railroad's turnouts came in while this command was waiting to go out, so it was not sent. Throw it again once that has cleared",
            ["turnout_output_incomplete"] = "The last command to this turnout did not finish, so it is held: its points may not have moved, or its coil may still be powered. Check the turnout, then confirm it from the physical dispatch panel",
            ["turnout_not_reset_since_connection_came_online"] = "This turnout's connection was not online during the last device reset, so RenvaTor does not trust where its points stand and it was not thrown. Select Reset devices once its connection is online",
            ["loconet_turnout_address_reserved"] = "Addresses 1017 to 1020 ask LocoNet's stationary decoders to report, so no turnout command goes there. Give this turnout another address in the Layout Editor",
            ["physical_turnout_output_disabled"] = "This turnout has no powered output enabled, so it can only be thrown by hand. Raise a switch request for a crew member, or attest one that is already pending",
            ["turnout_connection_unavailable"] = "The command station this turnout is wired to is not connected, so nothing moved. Check the hardware connection and try again",
            ["turnout_binding_malformed"] = "This turnout's hardware address is not usable, so the engine would not move it. Fix its address in Hardware Setup",
            ["turnout_binding_ambiguous"] = "This turnout has more than one hardware address claiming it, so the engine refused to guess which one to move. Fix the duplicate in Hardware Setup",
            ["turnout_shared_address_conflict"] = "Two turnouts on this route share one hardware address but ask for different positions, so nothing moved. One address can only be set one way; fix the route so both ask for the same position",
            ["turnout_state_output_undefined"] = "This position of the switch drives no output, so RenvaTor cannot set it. Give it an output in its output configuration in NorraTia",
            ["turnout_state_outputs_same_output"] = "Both positions of this switch drive the same output, so RenvaTor cannot tell which way it lies. Fix its output configuration in NorraTia",
            ["invalid_node_guid"] = "The engine did not recognise the turnout this cell points at. Save the layout so the panel is rebuilt against the operational graph, then try again",
            ["invalid_turnout_id"] = "The engine did not recognise the turnout this cell points at. Save the layout so the panel is rebuilt against the operational graph, then try again",
            ["invalid_position"] = "Only Normal and Reverse can be commanded, and this was neither, so nothing was sent",
            ["invalid_turnout_position"] = "Only Normal and Reverse can be commanded, and this was neither, so nothing was sent",
            ["turnout_position_not_commandable"] = "Only Normal and Reverse can be commanded, and this was neither, so nothing was sent",
            ["turnout_not_three_way"] = "Left and Right belong to a three-way turnout, and this turnout is not one, so nothing was sent. Set it to Normal or Reverse",
            ["turnout_three_way_leg_required"] = "A three-way turnout is set to Normal, Left or Right; Reverse does not say which leg, so nothing was sent. Choose Left or Right",
            ["turnout_three_way_both_points_reverse"] = "Both sets of points of a three-way turnout cannot be thrown at once, so nothing was sent. Set the turnout to Left or Right instead",
            ["turnout_three_way_manual_points_each"] = "This three-way turnout is thrown by hand, so each set of points is requested on its own. Direct the left points and the right points separately",
        };
}
