/*
 * Derives and checks HMAC-SHA256 values keyed by a six-ASCII-digit pairing PIN. Session tokens
 * cover a fixed domain string, the session id and the node id, joined by newlines. Bootstrap
 * proofs use a different domain and cover both certificate fingerprints and the other exchange
 * fields, joined by '|'. Invalid input yields an empty string instead of an exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal static class MicroNodeCredential
{
    private const string SessionTokenDomain = "renvator-micro-node-auth-v1";
    private const string ScopedBootstrapDomain = "beltaria-mesh-bootstrap-v2";

    internal static bool IsValidPairingPin(string? pairingPin)
    {
        if (pairingPin is not { Length: 6 }) return false;
        foreach (char value in pairingPin) if (!char.IsAsciiDigit(value)) return false;
        return true;
    }

    internal static string DeriveSessionToken(string pairingPin, Guid sessionId, string nodeId)
    {
        // An empty result here makes VerifySessionToken fail, so invalid inputs never verify.
        if (!IsValidPairingPin(pairingPin) || sessionId == Guid.Empty || !MicroNodeIdentity.IsValidSegment(nodeId)) return "";
        string message = SessionTokenDomain + "\n" + sessionId.ToString("D") + "\n" + nodeId;
        return HmacHex(pairingPin, message);
    }

    internal static bool VerifySessionToken(string? candidateToken, string pairingPin, Guid sessionId, string nodeId)
    {
        string expected = DeriveSessionToken(pairingPin, sessionId, nodeId);
        // Expected is 64 lowercase hex characters. A null candidate or one of the wrong length is
        // rejected before the comparison.
        if (expected.Length != 64 || candidateToken?.Length != expected.Length) return false;
        byte[] candidate = Encoding.UTF8.GetBytes(candidateToken);
        byte[] computed = Encoding.UTF8.GetBytes(expected);
        // Fixed-time comparison keeps the time taken from depending on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(candidate.AsSpan(0, computed.Length), computed);
    }

    internal static string BuildScopedBootstrapProof(
        string pin, string initiatorFingerprint, string responderFingerprint, string nodeId,
        string purpose, string sessionId, string nonce, long expiresUnixSeconds, string direction)
    {
        // Both fingerprints must be 64 characters, the length Fingerprint produces.
        if (pin is not { Length: 6 } || initiatorFingerprint is not { Length: 64 } || responderFingerprint is not { Length: 64 } ||
            string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(purpose) || string.IsNullOrEmpty(sessionId) ||
            string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(direction)) return "";
        foreach (char value in pin) if (!char.IsAsciiDigit(value)) return "";
        // The fingerprints and session id are lowercased, so differences in hex or GUID case do
        // not change the proof. Other fields are used exactly as given, and the expiry is written
        // in invariant digits.
        string message = string.Join(
            '|',
            ScopedBootstrapDomain,
            MicroNodeText.ToLower(initiatorFingerprint),
            MicroNodeText.ToLower(responderFingerprint),
            nodeId,
            purpose,
            MicroNodeText.ToLower(sessionId),
            nonce,
            expiresUnixSeconds.ToString(CultureInfo.InvariantCulture),
            direction);
        return HmacHex(pin, message);
    }

    private static string HmacHex(string key, string data)
    {
        byte[] bytes = HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data));
        return Convert.ToHexStringLower(bytes);
    }
}
