namespace NorraTia.App.Services;

/// <summary>One-time trusted-clock attestation against the layout host loopback platform root.</summary>
public interface ILocalClockAttestationClient
{
    /// <summary>
    /// Reads the current status without attesting. AttestAsync sends the reason together with the
    /// typed confirmation.
    /// </summary>
    Task<LocalClockAttestationResult> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<LocalClockAttestationResult> AttestAsync(
        string reason,
        string typedConfirmation,
        CancellationToken cancellationToken = default);
}
