namespace NorraTia.App.Services;

/// <summary>The words an operator reads when the host ordered the engine to do something and the engine did not do it.</summary>
public static class ThrottleAssignmentRefusalText
{
    public const string AssignHeadline = "CAB NOT ASSIGNED";

    /// <summary>The receipt said nothing the host could decide on, and never claimed a refusal.</summary>
    public const string AssignUnconfirmedHeadline = "CAB ASSIGNMENT NOT CONFIRMED";

    public const string ReleaseHeadline = "ADDRESS NOT RELEASED";

    /// <summary>The engine never answered the release order at all.</summary>
    /// <remarks>
    /// Distinct from <see cref="ReleaseHeadline"/>, which is a release the engine read and refused.
    /// </remarks>
    public const string ReleaseUnconfirmedHeadline = "RELEASE NOT CONFIRMED";

    /// <summary>
    /// This is added to both unconfirmed messages, because when the outcome is unknown the list is
    /// the only thing to check.
    /// </summary>
    private const string BoardIsTheTruth = "The current assignments list shows what the engine reports.";


    /// <summary>What an operator reads when a cab was not bound to a train: a refusal in the engine's receipt, or an outcome the host could not confirm.</summary>
    public static string Assign(string cabDisplayName, string trainName, int virtualAddress, string? reason, ThrottleOutcomeOrigin origin)
    {
        // Every origin except Engine (a refusal in the engine's receipt) is worded as unconfirmed,
        // so the operator is only told "refused" when the receipt says so.
        if (origin != ThrottleOutcomeOrigin.Engine)
        {
            return $"{AssignUnconfirmedHeadline}: it is not known whether {cabDisplayName} was bound to {trainName} at address {virtualAddress}. {HostCouldNotAsk(reason)} {BoardIsTheTruth}";
        }
        return $"{AssignHeadline}: {cabDisplayName} was not bound to {trainName} at address {virtualAddress}. {EngineRefused(reason)}";
    }

    /// <summary>What an operator reads when an address was not released: refused by the engine, or not confirmed.</summary>
    public static string Release(int virtualAddress, ThrottleReleaseOutcome outcome, string? reason = null)
    {
        // Every outcome except Refused gets the "not known" wording, and only Refused claims the
        // address is still assigned.
        if (outcome != ThrottleReleaseOutcome.Refused)
        {
            return $"{ReleaseUnconfirmedHeadline}: it is not known whether address {virtualAddress} was " +
                   $"released. {HostCouldNotAsk(reason)} {BoardIsTheTruth}";
        }
        return $"{ReleaseHeadline}: address {virtualAddress} is still assigned. {EngineRefused(reason)}";
    }

    /// <summary>Quotes the engine's own answer as it wrote it and adds what to do about a reason this class knows.</summary>
    private static string EngineRefused(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return "The engine refused it and gave no reason. Try again, and send us the log if it repeats.";
        }
        string token = reason.Trim();
        string reading = "The engine's reason, exactly as it answered: “" + token + "”.";
        string gloss = OperatorGloss(token);
        // A reason this class does not recognise is still quoted word for word, but without
        // advice.
        return gloss.Length == 0 ? reading : reading + " " + gloss;
    }

    /// <summary>What to do about a reason the engine names, in the operator's words; empty for one this revision does not know.</summary>
    private static string OperatorGloss(string token)
    {
        // Tokens are matched exactly and with case, after trimming, so a token that differs only
        // in case gets no advice.
        return token switch
        {
            "cab_throttle_bus_not_connected" =>
                "The throttle interface this cab was seen on is not connected. Reconnect it and wait for "
                + "it to come back on the hardware screen, then assign the cab again.",
            "cab_not_observed_at_virtual_address" =>
                "The engine has not seen this cab on that address. Move the cab's knob or press one of its "
                + "buttons so the engine sees it, then assign it again.",
            _ => string.Empty,
        };
    }

    /// <summary>The host's own note, if any, quoted as the host's rather than the engine's.</summary>
    private static string HostCouldNotAsk(string? reason)
    {
        // The reason here is the host's own note, so it is labelled that way to keep it from being
        // taken as the engine's answer.
        return string.IsNullOrWhiteSpace(reason)
            ? "This computer could not get an answer from the engine, and recorded no reason for that."
            : "This computer could not get an answer from the engine. Its own note, not the engine's: "
              + "“" + reason.Trim() + "”.";
    }

}
