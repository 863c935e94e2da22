namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The result of a peer transport operation (revoke). Deliberately
/// small: it says whether the peer ACCEPTED the operation and, when relevant, which
/// deterministic refusal reason it produced — never the peer's pairing secret, membership
/// epoch, or store path (design §9.7).
/// </summary>
public sealed record MeshTransportReceipt(bool Accepted, string Reason, string? PairingSecretRotation = null)
{
    /// <summary>The only <see cref="PairingSecretRotation"/> value that reports a COMPLETED rotation.</summary>
    public const string Rotated = "rotated";
}
