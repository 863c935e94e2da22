using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>Bookkeeping guards shared by the two unauthenticated link frames.</summary>
internal static class MeshTransportMessageBounds
{
    /// <summary>Base64 ceiling for one certificate, well above a 4096-bit key.</summary>
    internal const int MaximumCertificateBase64 = 8 * 1024;

    /// <summary>Base64 ceiling for an RSA modulus or exponent.</summary>
    internal const int MaximumNumberBase64 = 512;

    /// <summary>The exact base64 alphabet with mandatory padding and no empties.</summary>
    internal static bool Base64(string value, int maximum)
    {
        // Length must be a non-zero multiple of four, so unpadded base64 fails; with "Zm9v" (4
        // chars) it passes, "Zm9" (3) does not. Null or empty input is rejected before the
        // character scan runs.
        return value is { Length: > 0 and var length }
            && length <= maximum
            && length % 4 == 0
            && value.All(
                character => char.IsAsciiLetterOrDigit(character)
                    || character is '+' or '/' or '=');
    }
}

/// <summary>
/// First frame on a link-channel connection: what this peer offers. Only a
/// self-contained certificate travels before anyone is trusted, so mass,
/// speed, traction, and controller traffic have no path through this type.
/// </summary>
public sealed record MeshLinkHello(
    int TransportVersion,
    string NodeCertificate) : IMeshMessage
{
    /// <summary>Stable frame kind.</summary>
    public static string Kind => "link_hello";

    /// <summary>Bookkeeping check: a supported version and a base64 certificate.</summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        TransportVersion >= 1
        && MeshTransportMessageBounds.Base64(
            NodeCertificate,
            MeshTransportMessageBounds.MaximumCertificateBase64);
}

/// <summary>
/// Verdict on the peer's link hello. While untrusted no other bytes are read:
/// refusal needs no payload, and there is nothing for an unauthenticated peer
/// to send "against" it.
/// </summary>
public sealed record MeshLinkTrust(bool Trusted) : IMeshMessage
{
    /// <summary>Stable frame kind.</summary>
    public static string Kind => "link_trust";

    /// <summary>Always well formed: the flag has one decoding.</summary>
    [JsonIgnore]
    public bool IsWellFormed => true;
}

/// <summary>The trust decision at the gate. Closed vocabulary, no free text.</summary>
public sealed record MeshLinkRefused(string Reason) : IMeshMessage
{
    /// <summary>Stable frame kind.</summary>
    public static string Kind => "link_refused";

    /// <summary>True when the refusal is a known token.</summary>
    [JsonIgnore]
    public bool IsWellFormed => MeshProtocol.IsToken(Reason);
}
