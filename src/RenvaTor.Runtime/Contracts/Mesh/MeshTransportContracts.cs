using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// An enrolled peer, optionally scoped to an organization and a layout, and possibly revoked.
/// </summary>
public sealed record MeshTrustedPeer(
    Guid NodeId,
    string NodeName,
    string CertificateFingerprint,
    string Source,
    DateTimeOffset EnrolledAtUtc,
    Guid? OrganizationId,
    Guid? LayoutId,
    bool Revoked,
    DateTimeOffset? RevokedAtUtc);

/// <summary>Bounded, diagnostic-grade snapshot of the active transport's peer sessions.</summary>
/// <param name="LeafNotAfterUtc">The installed certificate's own expiry.</param>
public sealed record MeshTransportStatus(
    bool Running,
    string Reason,
    MeshNodeIdentity? Local,
    int? ListenPort,
    string KeyCustody,
    string? KeyCustodyReason,
    DateTimeOffset? LeafNotAfterUtc,
    long Rotations,
    string PairingSecretState,
    ImmutableArray<MeshPeerLinkStatus> Peers,
    ImmutableArray<MeshEndpointStatus> Endpoints,
    ImmutableArray<MeshTrustedPeer> Trusted,
    long InboundDropped = 0,
    MeshWitnessStatus? Witness = null)
{
    /// <summary>
    /// The PairingSecretState value that means a pairing secret is present; the field is a plain
    /// string, so other states compare against their own text.
    /// </summary>
    public const string PairingSecretAvailable = "available";
}

/// <summary>
/// A session pairing pin, offered until <paramref name="OfferedUntilUtc"/>.
/// </summary>
/// <param name="OfferedUntilUtc">Absolute expiry.</param>
public sealed record MeshSessionPin(string Pin, int FailuresBeforeReplacement, DateTimeOffset OfferedUntilUtc);

/// <summary>
/// A request to reach a peer endpoint, where the pin is optional.
/// </summary>
public sealed record MeshEndpointRequest(string Host, int Port, string? Pin)
{
    /// <summary>
    /// Excluded from JSON so only Host, Port and Pin travel; the flag is recomputed from them on
    /// each read. A null Pin still counts as well formed, but a non-null one must pass the session
    /// pin check.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsWellFormed =>
        MeshTransportProtocol.IsEndpointHost(Host)
        && MeshTransportProtocol.IsEndpointPort(Port)
        && (Pin is null || MeshTransportProtocol.IsSessionPin(Pin));
}
