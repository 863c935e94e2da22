namespace NorraTia.App.Services;

// The desktop's window into this computer's own date and time: the engine's
// ratification state, this boot's attestation, the permission bits it grants,
// and the recording budget it reports.
public sealed record LocalClockAttestationResult(
    bool Accepted,
    string Reason,
    bool Available,
    string State,
    bool OperatorAttestedThisBoot,
    bool CanStartOpsSession,
    bool CanWriteTelemetry,
    string RequiredConfirmation,
    bool AttestationNagged = false,
    double RecordingBudgetRemainingSeconds = 0,
    double RecordingBudgetSeconds = 0)
{
    /// <summary>
    /// Available is false, so ClockReadinessPresentation.Describe returns Silent for this result.
    /// Both permissions are denied, and the recording budget stays at zero.
    /// </summary>
    public static LocalClockAttestationResult Unavailable(string reason) =>
        new(
            Accepted: false,
            Reason: reason,
            Available: false,
            State: "Unavailable",
            OperatorAttestedThisBoot: false,
            CanStartOpsSession: false,
            CanWriteTelemetry: false,
            RequiredConfirmation: string.Empty);
}
