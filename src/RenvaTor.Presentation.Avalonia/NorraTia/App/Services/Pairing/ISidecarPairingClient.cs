using Microsoft.Extensions.Logging.Abstractions;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// LAN pairing request against a layout host's sidecar.
/// </summary>
public interface ISidecarPairingClient
{
    /// <summary>
    /// Pairs against a host endpoint directly — the manual-code path (type a
    /// 6-character code, optionally pre-filled from a QR code's matching fields).
    /// </summary>
    /// <param name="host">Host LAN address (IP or hostname), as typed or from a pairing QR.</param>
    /// <param name="port">Sidecar port.</param>
    /// <param name="pairingCode">The six-character pairing code.</param>
    /// <param name="originatorDisplay">Display name of this device, shown to the host.</param>
    Task<SidecarPairingResult> PairAsync(
        string host,
        int port,
        string pairingCode,
        string originatorDisplay,
        string? certSha256 = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pairs from a raw LAN-share QR payload — the path the QR scan actually calls.
    /// Equivalent to calling <see cref="PairAsync"/> with the payload's own fields.
    /// </summary>
    Task<SidecarPairingResult> PairFromQrAsync(string qrPayload, string originatorDisplay, CancellationToken cancellationToken = default);
}
