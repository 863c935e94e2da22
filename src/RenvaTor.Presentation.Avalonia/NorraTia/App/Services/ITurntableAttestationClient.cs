namespace NorraTia.App.Services;

/// <summary>
/// Turntable bridge attestation against the layout host's
/// <c>POST /api/v1/platform/manual-ops/attestations/turntable-bridge-position</c>
/// and the queue poll. Kept separate from <see cref="ISwitchAttestationClient"/>.
/// </summary>
public interface ITurntableAttestationClient
{
    /// <summary>
    /// Position is an index, not a name. requestId may be null, and roleCode declares who is
    /// standing at the bridge, as on the switch client.
    /// </summary>
    Task<TurntableAttestResult> AttestAsync(
        string nodeGuid,
        int positionIndex,
        Guid? requestId,
        string roleCode,
        CancellationToken ct = default);

    Task<IReadOnlyList<TurntableAlignRequestItem>> GetAlignRequestsAsync(CancellationToken ct = default);
}
