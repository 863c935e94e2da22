/*
 * Defines the JSON message records that travel over a mesh link: the four pairing steps (begin,
 * challenge, proof, confirm), link ping and pong, certificate rotation and trust revocation. Each
 * record has a static Kind string. Each also has an IsWellFormed check, kept out of serialization
 * by JsonIgnore, that bounds sizes and shapes before the payload is used.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>First message from the initiator.</summary>
/// <param name="Source"><c>package</c> or <c>session_pin</c>.</param>
public sealed record MeshPairBegin(
    string Source,
    Guid? OrganizationId,
    Guid? LayoutId) : IMeshMessage
{
    public static string Kind => "pair_begin";

    /// <summary>
    /// With the package source, both ids must be present and non-empty. With session_pin, both must
    /// be absent. Any other source fails, including a different case. For example, session_pin sent
    /// with an OrganizationId is rejected.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Source switch
    {
        MeshTrustSources.Package => OrganizationId is { } o && o != Guid.Empty
                                 && LayoutId is { } l && l != Guid.Empty,
        MeshTrustSources.SessionPin => OrganizationId is null && LayoutId is null,
        _ => false,
    };
}

public sealed record MeshPairChallenge(
    string Salt,
    string ServerPublic) : IMeshMessage
{
    public static string Kind => "pair_challenge";

    [JsonIgnore]
    public bool IsWellFormed =>
        MeshTransportMessageBounds.Base64(Salt, 512) &&
        MeshTransportMessageBounds.Base64(ServerPublic, 512);
}

public sealed record MeshPairProof(
    string ClientPublic,
    string Proof) : IMeshMessage
{
    public static string Kind => "pair_proof";

    [JsonIgnore]
    public bool IsWellFormed =>
        MeshTransportMessageBounds.Base64(ClientPublic, 512) &&
        MeshTransportMessageBounds.Base64(Proof, 512);
}

public sealed record MeshPairConfirm(string Proof) : IMeshMessage
{
    public static string Kind => "pair_confirm";

    [JsonIgnore]
    public bool IsWellFormed => MeshTransportMessageBounds.Base64(Proof, 512);
}

public sealed record MeshPing(long Sequence, long SentTimestamp) : IMeshMessage
{
    public static string Kind => "link_ping";

    /// <summary>
    /// Sequence numbers start at 1, so 0 or a negative value fails. SentTimestamp is not checked.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Sequence >= 1;
}

public sealed record MeshPong(long Sequence, long SentTimestamp) : IMeshMessage
{
    public static string Kind => "link_pong";

    /// <summary>
    /// A pong is checked the same way as a ping; only Sequence must be at least 1.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Sequence >= 1;
}

public sealed record MeshCertificateRotated(string Certificate) : IMeshMessage
{
    public static string Kind => "link_certificate";

    /// <summary>
    /// A certificate gets a bound of 8192, much larger than the 512 allowed for the pairing fields.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => MeshTransportMessageBounds.Base64(Certificate, 8192);
}

/// <summary>Tells a peer to distrust one certificate.</summary>
public sealed record MeshTrustRevoked(
    Guid NodeId,
    string CertificateFingerprint) : IMeshMessage
{
    public static string Kind => "trust_revoked";

    /// <summary>
    /// The node id must be non-empty, and the fingerprint must be exactly 64 lowercase hex
    /// characters, which is the length of a hex-encoded 32-byte digest. Any uppercase 'A'–'F' or
    /// other character fails.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        NodeId != Guid.Empty &&
        CertificateFingerprint is { Length: 64 } &&
        CertificateFingerprint.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
