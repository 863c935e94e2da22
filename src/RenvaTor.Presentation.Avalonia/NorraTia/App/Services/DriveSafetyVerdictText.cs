using System;

namespace NorraTia.App.Services;

/// <summary>
/// The Drive tab's red "a safety condition stopped what you asked" summary.
///
/// This is DISPLAY text only. It names what the client observed (the operator's request) and what the layout host confirmed
/// (its echo). <see cref="Classify"/> is a substring match against the headlines, with
/// <see cref="EmergencyStopNotConfirmedHeadline"/> checked first.
/// </summary>
public static class DriveSafetyVerdictText
{
    public const string EmergencyStopNotConfirmedHeadline = "E-STOP NOT CONFIRMED";
    public const string ThrottleNotActuatedHeadline = "THROTTLE NOT ACTUATED";
    public const string ThrottleModifiedBySafetyRuleHeadline = "THROTTLE COMMAND CHANGED BY A SAFETY RULE";
    public const string StoppedInsteadClause = "The locomotive is being stopped, not moved as requested.";
    public const string DismissHint =
        "This warning stays until you dismiss it or the layout host confirms the opposite. Dismissing it clears the message, not the condition.";

    /// <summary>
    /// Which safety verdict <paramref name="message"/> carries, or <see cref="DriveSafetyVerdictKind.None"/> when it carries none
    /// this banner shows.
    /// </summary>
    public static DriveSafetyVerdictKind Classify(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return DriveSafetyVerdictKind.None;

        if (message.Contains(EmergencyStopNotConfirmedHeadline, StringComparison.OrdinalIgnoreCase))
            return DriveSafetyVerdictKind.EmergencyStopNotConfirmed;

        // A changed command is a verdict for this banner only when the change stops the locomotive.
        if (message.Contains(ThrottleModifiedBySafetyRuleHeadline, StringComparison.OrdinalIgnoreCase))
        {
            if (!message.Contains(StoppedInsteadClause, StringComparison.OrdinalIgnoreCase))
                return DriveSafetyVerdictKind.None;

            return DriveSafetyVerdictKind.ThrottleModifiedBySafetyRule;
        }

        if (!message.Contains(ThrottleNotActuatedHeadline, StringComparison.OrdinalIgnoreCase))
            return DriveSafetyVerdictKind.None;

        return DriveSafetyVerdictKind.ThrottleNotActuated;
    }

    /// <summary>
    /// The modified-command verdict: what was requested, what the layout host actuated, and the host's
    /// <paramref name="reason"/> verbatim when it gave one.
    /// </summary>
    public static string ModifiedBySafetyRule(
        int requestedSpeedStep,
        bool requestedForward,
        int confirmedSpeedStep,
        bool confirmedForward,
        string? reason)
    {
        var reasonText = string.IsNullOrWhiteSpace(reason)
            ? "The layout host gave no reason for the change."
            : "Layout host reason: " + reason!.Trim();
        var stopped = confirmedSpeedStep == 0 ? " " + StoppedInsteadClause : string.Empty;
        return ThrottleModifiedBySafetyRuleHeadline
            + $": you asked for speed step {requestedSpeedStep} {DirectionWord(requestedForward)}; the layout host actuated speed step {confirmedSpeedStep} {DirectionWord(confirmedForward)}."
            + stopped
            + " "
            + reasonText;
    }

    private static string DirectionWord(bool forward) => forward ? "forward" : "reverse";
}
