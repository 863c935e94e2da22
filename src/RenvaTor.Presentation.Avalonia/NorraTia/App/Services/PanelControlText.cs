using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// The words the control panel uses for a switch control's click. Cab and
/// turnout throws speak with their command ("Throw" and "Close"); a switch
/// control's two states say nothing of that kind, so the panel says what the
/// click does instead.
/// </summary>
public static class PanelControlText
{
    /// <summary>
    /// These three strings are both what Requested returns and the keys RequestedText and
    /// AcceptedText switch on, so renaming one changes the words every click reports.
    /// </summary>
    public const string Press = "Press";
    public const string On = "On";
    public const string Off = "Off";

    /// <summary>
    /// What a click asks for. A push button has one click, so it is Press;
    /// the two-state kinds ask for the state they do not show now: a control
    /// that is on asks for Off, one that is off asks for On.
    /// </summary>
    public static string Requested(bool pushButton, bool isOn) =>
        pushButton ? Press : isOn ? Off : On;

    /// <summary>
    /// The status notice a click reports the moment it is accepted: the
    /// session command has been sent but nothing on the layout has changed
    /// yet, so the notice names the request, not a finished change.
    /// </summary>
    public static string RequestedText(string label, string position) =>
        position switch
        {
            Press => $"Pressing {label}.",
            On => $"Turning {label} on.",
            _ => $"Turning {label} off."
        };

    /// <summary>
    /// The status notice a click reports once the session confirms the
    /// change, naming what now holds.
    /// </summary>
    public static string AcceptedText(string label, string position) =>
        position switch
        {
            Press => $"{label} was pressed.",
            On => $"{label} is on.",
            _ => $"{label} is off.",
        };

    /// <summary>
    /// The status notice a click reports when the session refuses it,
    /// naming the reason in writing: the machine name of a reason is not a
    /// sentence a dispatcher can act on, so it follows the words.
    /// </summary>
    public static string Refused(string label, string reason)
    {
        // A null, empty or blank reason becomes a fixed code, so the notice always ends on a code
        // in parentheses; a real reason is trimmed so stray spaces still find its sentence.
        var code = string.IsNullOrWhiteSpace(reason) ? "control_refused_without_reason" : reason.Trim();
        // Lookup ignores case, so "Automation_Control_Unknown" gets the same sentence. A code not
        // in the table still shows, after a general sentence, so a new runtime reason is never
        // lost.
        var sentence = Sentences.TryGetValue(code, out var known)
            ? known
            : $"The runtime refused the change, so nothing changed";
        return $"{label}: {sentence} ({code}).";
    }

    /// <summary>
    /// The words for a switch whose output was not written to the railroad,
    /// naming the reason in writing like <see cref="Refused"/> does and
    /// closing it on the machine reason that follows the words.
    /// </summary>
    public static string OutputIssue(string label, string reason)
    {
        // Unlike Refused, the reason is neither trimmed nor replaced when blank. A null reason
        // makes TryGetValue throw, and a blank or padded one only gets the general sentence.
        var sentence = Sentences.TryGetValue(reason, out var known)
            ? known
            : "The switch's output was not written to the railroad";
        return $"{label}: {sentence} ({reason}).";
    }

    /// <summary>
    /// Each sentence leaves off its closing full stop because Refused and OutputIssue add "
    /// (code)." after it. A sentence ending in a stop would read "…changed. (code).". Two codes may
    /// share a sentence: the code in parentheses still tells them apart.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["automation_control_unknown"] =
                "The running layout has no such panel control, so nothing changed. Save the layout on the web and refresh it here",
            ["automation_control_is_push_button"] =
                "This control is a push button, so it can only be pressed. Press it instead",
            ["automation_control_not_push_button"] =
                "This control is a switch, so it is turned on or off rather than pressed",
            ["automation_control_change_invalid"] =
                "The click did not name On, Off or a press, so nothing changed",
            ["automation_control_queue_full"] =
                "Too many switch changes are waiting for the rules, so this one was not taken. Wait a moment and click it again",
            ["automation_owner_unavailable"] =
                "The rules engine is not running for this layout, so nothing changed",
            ["physical_automation_unavailable"] =
                "The rules engine is not running on the railroad, so nothing changed",
            ["physical_automation_retired"] =
                "The railroad's rules engine has stopped, so nothing changed",
            ["native_physical_control_inactive"] =
                "RenvaTor is not running the railroad, so nothing changed. Begin control on the Run page",
            ["control_position_not_commandable"] =
                "The click did not name On, Off or a press, so nothing changed",
            ["control_actuation_unavailable"] =
                "There is no running simulation or railroad to take the click, so nothing changed. Start a session or begin control first",
            ["control_output_connection_unresolved"] =
                "The switch has a DCC address but no connection is named, and more than one connection (or none) can control accessories. Name the connection for this control on the web",
            ["control_output_binding_ambiguous"] =
                "More than one hardware address is bound to this control, so its output is not written. Keep one binding on the web",
            ["control_output_address_invalid"] =
                "The control's DCC address is outside 1 to 2048, so its output is not written. Correct it on the web",
            ["control_output_target_invalid"] =
                "The control's output address is not usable, so nothing was sent",
            ["control_output_waiting_for_control"] =
                "The switch's output waits until RenvaTor runs the railroad, and goes out when control begins",
            ["control_output_queue_full"] =
                "Too many switch outputs are waiting for the command station, so this one was not sent",
            ["control_output_refused"] =
                "The command station did not take the switch's output",
            ["lamp_output_turnout_owned"] =
                "This lamp shares its address with a turnout, so nothing is sent to it: sending it would move the turnout",
            ["control_output_turnout_ambiguous"] =
                "Two turnouts share this control's address, so it throws neither",
            ["control_output_turnout_position_unwired"] =
                "The turnout on this control's address has no position for this output, so nothing was sent",
            ["native_physical_turnout_route_claimed"] =
                "A route holds the turnout on this control's address, so it was not thrown",
            ["native_physical_turnout_occupied"] =
                "A train stands at the turnout on this control's address, so it was not thrown",
            ["native_physical_turnout_unconfirmed_under_train"] =
                "A train you control may stand on the turnout on this control's address and its points are not confirmed, so it was not thrown. End physical control, begin physical dispatch, throw it and wait until it reads set, then take control of the train again",
            ["turnout_output_incomplete"] =
                "The last command to the turnout on this control's address did not finish: its points may not have moved, or its coil may still be powered. Check the turnout, then confirm it",
            ["turnout_not_reset_since_connection_came_online"] =
                "The turnout on this control's address was on a connection that was not online during the last device reset, so RenvaTor does not trust where its points stand and it was not thrown. Select Reset devices once its connection is online",
            ["loconet_turnout_address_reserved"] =
                "Addresses 1017 to 1020 ask LocoNet's stationary decoders to report, so nothing was sent there. Give the control another address",
            ["hardware_authority_stale"] =
                "RenvaTor no longer holds the railroad's output authority, so the switch's output was not sent",
            ["hardware_turnout_connection_or_authority_unavailable"] =
                "The connection for the switch's output is not open or cannot control accessories, so nothing was sent",
            ["hardware_command_cancelled"] =
                "The switch's output was cancelled before it was sent",
            ["automation_control_is_indicator"] =
                "This is an indicator lamp. Rules turn it on, off or flashing; it is not clicked",
            ["control_lamp_output_refused"] =
                "The command station did not take the lamp's output",
            ["control_lamp_state_unmapped"] =
                "The lamp's signal head output has no aspect for the state the lamp shows, so nothing was sent. Choose which aspect lights the lamp in its settings on the web",
            ["control_lamp_output_address_invalid"] =
                "The lamp's output address is outside 1 to 2048, so it is not written. Correct it on the web",
            ["control_lamp_output_kind_invalid"] =
                "The lamp's output is neither an accessory nor a signal head output, so it is not written. Set it on the web",
            ["control_lamp_output_aspects_missing"] =
                "The lamp's signal head output lists no aspects, so it is not written. Turn the signal into an indicator again on the web, or give the lamp an accessory output",
            ["control_lamp_output_aspect_invalid"] =
                "An aspect of the lamp's signal head output is incomplete, so the output is not written. Correct it on the web",
            ["control_input_address_invalid"] =
                "The button's input address is outside 1 to 65535, so pressing the real button does nothing. Correct it on the web",
            ["control_input_connection_unresolved"] =
                "The button's input names no input device, and more than one connection (or none) reports sensors. Name the input device on the web",
            ["hardware_signal_connection_or_authority_unavailable"] =
                "The connection for the lamp's output is not open or cannot drive signals, so nothing was sent",
            ["native_manual_track_power_not_on"] =
                "The command station takes outputs only with track power on, so nothing was sent. Turn track power on",
        };
}
