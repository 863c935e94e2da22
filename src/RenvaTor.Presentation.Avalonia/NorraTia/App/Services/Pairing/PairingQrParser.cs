using System.Text.Json;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing
{
    /// <summary>
    /// Camera-free parser for the <c>renvator.pairing.v1</c> QR payload the sidecar's
    /// Pairing page renders.
    /// - A payload that is empty, not valid JSON, or lacks a host, a port in range, or a
    ///   code, or carries an empty redemption id, is rejected.
    /// - A payload whose protocol version is not compatible with its advertised range is
    ///   rejected and reported as <see cref="ParsedPairingQr.VersionIncompatible"/>.
    /// Success carries the host authority, port, code, protocol version, certificate
    /// fingerprint, role, consist context and redemption id.
    /// </summary>
    /// <remarks>
    /// A reader backend decodes a frame and hands the text here; the result maps into
    /// <c>PairingIntake.FromQrPayload(text, parsed.CertSha256)</c>.
    /// </remarks>
    public static class PairingQrParser
    {
        /// <summary>
        /// Parses the on-the-wire <c>renvator.pairing.v1</c> payload. Returns
        /// <see langword="true"/> with <paramref name="parsed"/> when every required field
        /// is present and well-typed and the advertised protocol range is satisfiable;
        /// otherwise <see langword="false"/> with <see cref="ParsedPairingQr.None"/>, or with
        /// a version-incompatible result when only the protocol check failed.
        /// </summary>
        public static bool TryParse(string? qrPayload, out ParsedPairingQr parsed)
        {
            // Set first, so every early false return leaves None; only the version check replaces
            // it.
            parsed = ParsedPairingQr.None;

            if (string.IsNullOrWhiteSpace(qrPayload))
            {
                return false;
            }

            PairingQrPayload? shape;
            try
            {
                // Surrounding whitespace is trimmed before parsing. Only JsonException maps to a
                // false return.
                shape = JsonSerializer.Deserialize<PairingQrPayload>(
                            qrPayload.Trim(), PairingContract.JsonSerializerOptions);
            }
            catch (JsonException)
            {
                return false;
            }

            // A literal JSON null deserializes to null and is rejected here. The port must be 1 to
            // 65535.
            if (shape is null
                || string.IsNullOrWhiteSpace(shape.Host)
                || shape.Port is < 1 or > 65535
                || string.IsNullOrWhiteSpace(shape.Code)
                || shape.RedemptionId == Guid.Empty)
            {
                return false;
            }

            // Checked only after the required fields pass, so a version-incompatible result always
            // comes from an otherwise well-formed payload.
            if (!PairingContract.IsPeerCompatible(
                    shape.ProtocolVersion, shape.MinimumProtocolVersion, shape.MaximumProtocolVersion))
            {
                parsed = ParsedPairingQr.VersionIncompatible(shape.ProtocolVersion);
                return false;
            }

            // Blank optional fields become null. The fingerprint is passed on as written; the
            // coordinator normalizes it later.
            parsed = new ParsedPairingQr(
                shape.Host,
                shape.Port,
                shape.Code,
                shape.ProtocolVersion,
                string.IsNullOrWhiteSpace(shape.Cert) ? null : shape.Cert,
                string.IsNullOrWhiteSpace(shape.Role) ? null : shape.Role,
                string.IsNullOrWhiteSpace(shape.Consist) ? null : shape.Consist,
                shape.RedemptionId,
                IsVersionIncompatible: false);

            return true;
        }
    }
}
