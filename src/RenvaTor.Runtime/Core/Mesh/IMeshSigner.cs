namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// What the lifetime claim needs from this node's account key: its own fingerprint, and a signature over an
/// exact byte string. Composition bridges this to the zero-authority service's own Ed25519 key without the
/// membership claim depending on the service type directly (reasons: FULFILLMENT-MESH-LIFETIME-CLAIM-DESIGN.md
/// "Architecture": a lifetime claim is accepted only when signed by an authenticated peer-scoped key).
/// </summary>
internal interface IMeshSigner
{
    /// <summary>
    /// The account-key fingerprint that peers match against when they verify what this node signs.
    /// </summary>
    string Fingerprint { get; }

    /// <summary>
    /// Signs exactly these bytes, so the signer and the verifier must serialize the claim into the
    /// identical byte string.
    /// </summary>
    byte[] Sign(ReadOnlySpan<byte> data);
}
