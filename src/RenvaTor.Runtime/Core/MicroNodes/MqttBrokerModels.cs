namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>A TLS peer identity: the peer's certificate and its fingerprint.</summary>
internal sealed record MqttTlsPeerIdentity(string CertificatePem, string Fingerprint)
{
    /// <summary>
    /// This is a shared instance with empty fields. IsValid is always false for it.
    /// </summary>
    internal static readonly MqttTlsPeerIdentity None = new(string.Empty, string.Empty);

    /// <summary>
    /// Whether this denotes a complete cryptographic peer identity rather than the
    /// explicit absence of one in a placeholder instance.
    /// </summary>
    internal bool IsValid =>
        !string.IsNullOrEmpty(CertificatePem) && Fingerprint is { Length: 64 };
}

/// <summary>
/// Qos is stored as the raw byte it was given, and this record does not check its range.
/// </summary>
internal sealed record MqttBrokerMessage(
    string Topic,
    byte[] Payload,
    byte Qos,
    bool Retain,
    string SourceClientId);

/// <summary>
/// PeerFingerprint is a plain string here, and nothing in this record checks it against
/// MqttTlsPeerIdentity.
/// </summary>
internal sealed record MqttBrokerClientSnapshot(
    string ClientId,
    string RemoteEndpoint,
    bool Loopback,
    bool TlsHandshakeComplete,
    bool Connected,
    string PeerFingerprint);
