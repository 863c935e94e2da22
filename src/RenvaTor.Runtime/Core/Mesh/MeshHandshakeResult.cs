namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>Outcome of a node-to-node mesh handshake.</summary>
/// <param name="Linked">True when the link is established.</param>
/// <param name="Reason">Failure reason when not linked; null on success.</param>
/// <param name="Terminal">True when retrying would be pointless.</param>
internal sealed record MeshHandshakeResult(bool Linked, string? Reason, bool Terminal)
{
    /// <summary>
    /// A successful link carries no reason and is never terminal.
    /// </summary>
    internal static MeshHandshakeResult Up { get; } = new(true, null, false);

    /// <summary>
    /// Only these four reasons are terminal; any other reason, including an unknown one, is marked
    /// as retryable.
    /// </summary>
    internal static MeshHandshakeResult Failed(string reason) => new(
        false,
        reason,
        reason is "mesh_peer_revoked" or "mesh_self_connection" or "mesh_revocation_target_invalid" or "mesh_tls_fingerprint_mismatch");
}

/// <summary>Credentials a node needs to dial a peer.</summary>
internal sealed record MeshDialCredential(string SessionPin, string? ExpectedFingerprint = null);
