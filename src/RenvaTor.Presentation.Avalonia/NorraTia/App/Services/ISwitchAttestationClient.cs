namespace NorraTia.App.Services;

/// <summary>
/// Switch-machine servo attestation against the layout host's
/// <c>POST /api/v1/platform/manual-ops/attestations/switch-position</c>.
///
/// Kept separate from <see cref="Pairing.ISidecarPairingClient"/>.
/// </summary>
public interface ISwitchAttestationClient
{
    /// <summary>
    /// Submits one attestation and returns the confirmed position. Throws on transport or
    /// definite refusal — the caller MUST NOT clear the needs-attestation mark on a throw.
    /// </summary>
    /// <param name="position"><c>normal</c> or <c>reverse</c>. <c>moving</c> is rejected.</param>
    /// <param name="requestId">
    /// The server's own request id — preferred over <paramref name="nodeGuid"/> by the host. Null
    /// only when the request could not be paired.
    /// </param>
    /// <param name="roleCode">
    /// The declaration of who is standing at the switch — required. The host owns the roster of
    /// legal codes.
    /// </param>
    /// <param name="secondPair">
    /// Asserts the second servo pair of the switch. Defaulted so existing callers are unaffected.
    /// </param>
    Task<SwitchAttestResult> AttestAsync(
        string nodeGuid,
        string position,
        Guid? requestId,
        string roleCode,
        bool secondPair = false,
        CancellationToken ct = default);

    /// <summary>Pending switch requests.</summary>
    Task<IReadOnlyList<SwitchRequestItem>> GetSwitchRequestsAsync(CancellationToken ct = default);
}
