using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// The words the control panel uses for a signal control's click. Cab and
/// turnout throws speak with their command ("Throw" and "Close"); a signal
/// control asks for an aspect, or for <c>Calculated</c>, which gives the
/// signal back to the signal rules.
/// </summary>
public static class SignalAspectText
{
    /// <summary>The selection that gives the signal back to the signal rules.</summary>
    public const string Calculated = "Calculated";

    /// <summary>
    /// The status notice a click reports the moment it is accepted: the
    /// session command has been sent but nothing on the layout has changed
    /// yet, so the notice names the request, not a finished change.
    /// </summary>
    public static string RequestedText(string label, string aspect) =>
        aspect == Calculated
            ? $"Giving {label} back to the signal rules."
            : $"Setting {label} to {aspect}.";

    /// <summary>
    /// The status notice a click reports once the session confirms the
    /// hand change.
    /// </summary>
    public static string AcceptedText(string label, string aspect) =>
        aspect == Calculated
            ? $"The signal rules set {label} again."
            : $"You set {label} to {aspect} by hand.";

    /// <summary>
    /// The status notice a click reports when the session refuses it,
    /// naming the reason in writing and closing it on the machine reason.
    /// </summary>
    public static string Refused(string label, string reason)
    {
        // Blank input gets the signal's own fixed code, unlike the control's, so a reader of the
        // notice can tell which panel refused.
        var code = string.IsNullOrWhiteSpace(reason) ? "signal_aspect_refused_without_reason" : reason.Trim();
        // Lookup ignores case. An unknown code keeps a general sentence and is still shown in
        // parentheses.
        var sentence = Sentences.TryGetValue(code, out var known)
            ? known
            : "The runtime did not set the signal, so nothing changed";
        return $"{label}: {sentence} ({code}).";
    }

    /// <summary>
    /// The note a signal control's face carries: what the signal shows and
    /// why a click does not change it, when a rule or a route owns the
    /// aspect.
    /// </summary>
    public static string Controlled(
        string label,
        string aspect,
        string control,
        string? controller) =>
        control switch
        {
            "rule" when !string.IsNullOrEmpty(controller) =>
                $"{label} shows {aspect}. The rule {controller} sets it, so a click does not change it.",
            "rule" =>
                $"{label} shows {aspect}. A rule sets it, so a click does not change it.",
            "route" =>
                $"{label} shows {aspect}. A route is set through it, so a click does not change it.",
            _ =>
                $"{label} shows {aspect}. It is held at Stop, so a click does not change it."
        };

    /// <summary>
    /// As in PanelControlText, sentences have no closing stop because Refused appends " (code).".
    /// The simulation and physical codes for the same cause map to the same words, so the
    /// dispatcher sees one sentence whichever kind of run refused.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["signal_manual_rule_controlled"] =
                "A rule sets this signal, so a click does not change it",
            ["signal_manual_route_controlled"] =
                "A route is set through this signal, so a click does not change it",
            ["signal_manual_held"] =
                "The signal is held at Stop, so a click does not change it. Release the hold first",
            ["signal_aspect_unknown"] =
                "The signal has no such aspect, so nothing changed",
            ["signal_aspect_invalid"] =
                "The click did not name an aspect, so nothing changed",
            ["signal_aspect_system_unbound"] =
                "The signal has no signalling system, so it can only show Stop. Choose its system on the web",
            ["signal_aspect_signal_unknown"] =
                "The running layout has no such signal, so nothing changed. Save the layout on the web and refresh it here",
            ["simulation_signal_unresolved"] =
                "The running layout has no such signal, so nothing changed. Save the layout on the web and refresh it here",
            ["native_physical_signal_unknown"] =
                "The railroad has no such signal, so nothing changed. Save the layout on the web and refresh it here",
            ["signal_aspect_input_capacity"] =
                "Too many signals are set by hand or by rules, so this one was not taken",
            ["simulation_dispatch_changed"] =
                "The board changed while you clicked, so nothing changed. Click the signal again to set it",
            ["physical_dispatch_revision_changed"] =
                "The board changed while you clicked, so nothing changed. Click the signal again to set it",
            ["native_physical_control_inactive"] =
                "RenvaTor is not running the railroad, so nothing changed. Begin control on the Run page",
            ["signal_aspect_actuation_unavailable"] =
                "There is no running simulation or railroad to take the click, so nothing changed. Start a session or begin control first",
        };
}
