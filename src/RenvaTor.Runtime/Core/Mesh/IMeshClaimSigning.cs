namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// What the mesh's lifetime claim needs to prove this node is itself - signing what it claims - and that
/// any other reachable node really is who it says it is, WITHOUT the claim logic depending on the concrete
/// zero-authority service/store that owns the account credential/key-pair file (composition constructs the
/// one concrete both sides bridge through; authority construction stays owned by the authority/provisioning
/// module per AGENTS.md's composition-owns-construction boundary). Reasons:
/// FULFILLMENT-ZERO-AUTHORITY-CERTIFICATES-DESIGN.md ("Peer Auth" - a sequencer membership claim and a
/// presentation redirect are both accepted only from a peer whose mint/account/layout/fingerprint match).
/// </summary>
internal interface IMeshClaimSigning
{
    /// <summary>This node's own account-key signer; null until this node has enrolled (reasons:
    /// CONFIG-CC-CONTROL-PLANE).</summary>
    IMeshSigner? Signer { get; }

    /// <summary>Reasons: CONFIG-CC-CONTROL-PLANE.</summary>
    IMeshPeerVerifier Peers { get; }
}

/// <summary>True only when <paramref name="signature"/> is a valid signature over <paramref name="data"/>
/// by the private half of the fingerprint-addressed self-key this node has already verified for
/// <paramref name="nodeId"/> under one mint; never trusts a signature on the strength of a transport
/// frame's own claimed identity, which is forgeable until this check succeeds. Reasons:
/// CONFIG-CC-CONTROL-PLANE.</summary>
internal interface IMeshPeerVerifier
{
    /// <summary>
    /// The nodeId and fingerprint must both match a self-key that was already verified; a frame's
    /// own claimed sender is never enough, because it can be forged until this returns true.
    /// </summary>
    bool Verify(Guid nodeId, string fingerprint, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature);
}
