using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing
{
    /// <summary>
    /// The way an operator supplies a one-time pairing code: either a scanned QR payload
    /// presented on the sidecar's Pairing page, or a host, port and code entered by hand.
    /// </summary>
    /// <remarks>
    /// <para>
    /// - <b>QR</b> — the <c>renvator.pairing.v1</c> payload the sidecar renders as a
    ///   QR code, redeemed through the pairing client's QR path.
    /// </para>
    /// <para>
    /// - <b>Manual</b> — the host, port and code the operator types, redeemed through the
    ///   pairing client's manual path together with any certificate fingerprint.
    /// </para>
    /// </remarks>
    public sealed class PairingIntake
    {
        /// <summary>
        /// Only the two factories set this, so the default branch of the switch below is not
        /// reached through them.
        /// </summary>
        private enum Kind
        {
            Qr,
            Manual,
        }

        private readonly Kind _kind;
        private readonly string? _qrPayload;
        private readonly string? _host;
        /// <summary>
        /// Zero on the QR path, where the host and port travel inside the payload.
        /// </summary>
        private readonly int _port;
        private readonly string? _code;

        /// <summary>
        /// The sidecar TLS leaf SHA-256 certificate fingerprint supplied with the intake,
        /// or <see langword="null"/>.
        /// </summary>
        public string? CertSha256 { get; }

        /// <summary>The entered redemption code on the manual path; <see langword="null"/> on QR.</summary>
        public string? ManualPin => _kind == Kind.Manual ? _code : null;

        /// <summary>
        /// Private, so an intake can only come from the QR or manual factory, and its kind and
        /// fields stay consistent.
        /// </summary>
        private PairingIntake(Kind kind, string? qrPayload, string? host, int port,
                              string? code, string? certSha256)
        {
            _kind = kind;
            _qrPayload = qrPayload;
            _host = host;
            _port = port;
            _code = code;
            CertSha256 = certSha256;
        }

        /// <summary>The raw <c>renvator.pairing.v1</c> payload read from the scanned QR code.</summary>
        public static PairingIntake FromQrPayload(string qrPayload, string? certSha256 = null) =>
            new(Kind.Qr, qrPayload, null, 0, null, certSha256);

        /// <summary>The host authority, port, and one-time code entered by hand.</summary>
        public static PairingIntake FromManual(string host, int port, string pin,
                                               string? certSha256 = null) =>
            new(Kind.Manual, null, host, port, pin, certSha256);

        /// <summary>Resolves the intake through the matching pairing client call.</summary>
        public Task<SidecarPairingResult> ResolveAsync(
            ISidecarPairingClient client,
            string originatorDisplay,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(client);
            // The QR path does not send CertSha256 to the client; the coordinator still checks it
            // against the pin. Null fields are passed as empty strings.
            return _kind switch
            {
                Kind.Qr => client.PairFromQrAsync(_qrPayload ?? string.Empty, originatorDisplay,
                                                  cancellationToken),
                Kind.Manual => client.PairAsync(_host ?? string.Empty, _port, _code ?? string.Empty,
                                                originatorDisplay, CertSha256, cancellationToken),
                _ => Task.FromResult(SidecarPairingResult.Failure(
                    PairingErrorReason.RequestError, "Unrecognized pairing intake.")),
            };
        }
    }
}
