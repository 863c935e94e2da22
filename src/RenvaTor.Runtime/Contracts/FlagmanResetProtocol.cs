namespace RenvaTor.Runtime.Contracts;

/// <summary>The protocol half of a manual flagman reset. Simulation and HIL run the same owner decision, so every
/// refusal and every accepted outcome has exactly one set of words everywhere it can appear.</summary>
public static class FlagmanResetProtocol
{
    /// <summary>WritingElementFile dispatch action physical clients render and answer ("give"/"gave" is the
    /// pattern this extends, e.g. switch-engines). Also defined in Features/OrganizationFiles and
    /// clients; a protocol contract test pins every copy.</summary>
    public const string ReceiptAction = "flagman-reset";

    /// <summary>WritingElementFile dispatch path (same pattern as switch-engines). Defined in
    /// Features/OrganizationFiles and clients too; a protocol contract test pins every copy.</summary>
    public const string PhysicalPath = "/api/v1/organization-files/physical-dispatch/flagman-reset";

    /// <summary>Action name the simulation owner answers for a manual flagman reset.</summary>
    public const string SimulationAction = "flagman-reset";

    /// <summary>Refusal token for an indicator with no flagman linked.</summary>
    public const string Unknown = "automation_flagman_unknown";

    /// <summary>Refusal token for a flagman whose memory resets itself by design.</summary>
    public const string NotManual = "flagman_reset_not_manual";

    /// <summary>Refusal token for a flagman that is not currently on.</summary>
    public const string NotOn = "flagman_reset_not_on";

    /// <summary>Refusal token for a flagman whose memory waits on itself (it can only exit disarmed).</summary>
    public const string Disarmed = "automation_flagman_disarmed";

    /// <summary>Refusal token for a flagman with no current evidence yet.</summary>
    public const string EvidenceRequired = "physical_flagman_current_evidence_required";

    /// <summary>Refusal token for a playfield detail whose automation has no linked flagman.</summary>
    public const string NotLinked = "flagman_reset_not_linked";

    /// <summary>Refusal token when no session or physical control is available to act on.</summary>
    public const string Unavailable = "flagman_reset_unavailable";

    /// <summary>Words for a refusal token against the editor-visible flagman name; null when the token carries
    /// its own sentence (the wave acceptance path does).</summary>
    public static string? Words(string token, string flagman)
    {
        // The constant patterns match by exact, case-sensitive string equality, so
        // "FLAGMAN_RESET_NOT_ON" falls through to null. Any token without an arm also gets null,
        // including the "flagman-reset" action names. Callers read null as a token that carries
        // its own sentence, so a new refusal token needs an arm here or its words silently
        // disappear. The flagman name is inserted as given, for example Words(NotOn, "Yard East")
        // gives "Yard East is not on, so there is nothing to reset." Accepted outcomes never pass
        // through this switch. They use Accepted, which keeps one sentence for both the simulation
        // owner and physical dispatch.
        return token switch
        {
            Unknown => $"{flagman} is not a flagman this layout runs. Check the flagman linked to this indicator in the layout editor.",
            NotManual => $"{flagman} resets itself when its trigger ends, so it has no manual reset. Change its memory to Manual in the layout editor to reset it by hand.",
            NotOn => $"{flagman} is not on, so there is nothing to reset.",
            Disarmed => $"{flagman} is disarmed because its memory waits on itself. Fix its memory setting in the layout editor.",
            EvidenceRequired => $"{flagman} has no current reading yet. Wait for its detectors to report, then reset it.",
            NotLinked => $"{flagman} is not linked to a flagman. Link the indicator to its flagman in the layout editor.",
            Unavailable => $"{flagman} cannot be reset right now. Start the session or physical control first.",
            _ => null
        };
    }

    /// <summary>The accepted outcome's words. Simulation owner and HIL physical dispatch produce the same
    /// sentence: the flagman stays on until its trigger ends.</summary>
    public static string Accepted(string flagman) => $"{flagman} will reset as soon as its trigger ends.";
}
