
namespace NorraTia.App.Services;

/// <summary>
/// Pure escalation policy for the app shell's clock-attestation notice: turns a
/// <see cref="LocalClockAttestationResult"/> into the passive indicator's state. Never owns a timer (ADR 0015 B1): the verdict
/// snapshot is refreshed on the shell's existing policy refresh, and escalation here is a pure function of that snapshot.
/// </summary>
public sealed record ClockAttestationNotice(ClockAttestationNoticeSeverity Severity, string Message)
{
    /// <summary>
    /// The "mid-budget" escalation point: a "never confirmed" machine whose budget is still more than this share full is below
    /// the escalated tier; once the budget drops to/below this fraction (or is spent / a budget-void condition is live), the
    /// notice escalates. <c>0.25</c> = "75 % of the budget used". First-run and box-up-first-shift paths stay well above this
    /// for a normal shift, so they read <see cref="ClockAttestationNoticeSeverity.None"/> end to end.
    /// </summary>
    public const double EscalationRemainingFraction = 0.25;

    /// <summary>Nothing to show (attested, or first-run before any record).</summary>
    public static readonly ClockAttestationNotice Silent = new(ClockAttestationNoticeSeverity.None, string.Empty);

    /// <summary>
    /// Whether this notice occupies the status-bar slot at all (i.e. the caller should show the indicator). Named
    /// <c>IsVisible</c> (not <c>Shows</c>) to avoid colliding with the record's positional <see cref="Severity"/> init
    /// member and the <see cref="ClockAttestationNoticeSeverity.None"/> enum literal.
    /// </summary>
    public bool IsVisible => Severity != ClockAttestationNoticeSeverity.None;

    /// <summary>
    /// The fraction of the recording window left (<c>0..1</c>) for a budgeted machine, or <see langword="null"/> when no
    /// budget applies (attested, or unavailable). Exposed for the ribbon badge's "·NN%" readout; <see cref="Describe"/> uses
    /// the same fraction for its escalation point so the badge and the notice agree on "how quiet can this still be".
    /// </summary>
    public static double? RemainingFraction(LocalClockAttestationResult status)
    {
        // A zero or negative budget means no budget applies; returning null here also keeps the
        // division below from running on a zero divisor.
        if (!(status.RecordingBudgetSeconds > 0))
            return null;
        // Overspent time reads 0 and surplus reads 1; for example, 900 s left of a 3600 s budget
        // gives 0.25.
        return Math.Clamp(status.RecordingBudgetRemainingSeconds / status.RecordingBudgetSeconds, 0.0, 1.0);
    }

    public static ClockAttestationNotice Describe(LocalClockAttestationResult status)
    {
        // Unavailable, attested this boot, or never nagged stays silent before any budget is read.
        if (!status.Available || status.OperatorAttestedThisBoot || !status.AttestationNagged)
            return Silent;

        var remaining = RemainingFraction(status);
        if (remaining is null)
            return Silent;
        // Checked before the quarter tier because a spent budget also passes that test and must
        // alarm, not merely ask for attention.
        if (remaining <= 0)
            return new ClockAttestationNotice(
                ClockAttestationNoticeSeverity.Alarm,
                "Recording has paused until this computer's date and time are confirmed. Confirm them in Settings to start recording again.");

        // The bound is inclusive: exactly a quarter left (75 % used) already escalates.
        if (remaining <= EscalationRemainingFraction)
            return new ClockAttestationNotice(
                ClockAttestationNoticeSeverity.Attention,
                "Recording has run a long time without a date and time check — confirm them in Settings when convenient.");

        // More than a quarter of the budget left stays quiet.
        return Silent;
    }
}
