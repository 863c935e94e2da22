using System;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// Per-link diagnostic row. Carries the peer's identity, trust outcome,
/// when the link was established, and round-trip measurements.
/// </summary>
public sealed record MeshPeerLinkStatus(
    Guid NodeId,
    string NodeName,
    string CertificateFingerprint,
    string Trust,
    bool Dialled,
    string RemoteAddress,
    string? TlsProtocol,
    DateTimeOffset LinkedAtUtc,
    DateTimeOffset PeerCertificateNotAfterUtc,
    double? RoundTripMs,
    double? SmoothedRoundTripMs,
    long PongsReceived);
