/*
 * Holds a claim as a base64 payload and signature with a hex signer fingerprint, checks its shape
 * through the size-bounded TryDecode, and builds the exact bytes that get signed; two records
 * describe mesh status.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Contracts.Mesh;
/// <summary>
/// A signed authority claim. The signer signs the versioned envelope
/// below, never an ad-hoc subset. The carrier does not parse payload
/// semantics; each verifier does, after validating this outer envelope.
/// </summary>
public sealed record MeshSignedClaim(string Kind, string Payload, string SignerFingerprint, string Signature)
{
    /// <summary>
    /// The payload decodes to at most 65,536 bytes, and the signature must decode to exactly 64.
    /// </summary>
    public const int MaximumPayloadBytes = 64 * 1024, SignatureBytes = 64;
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("renvator-mesh-claim-v1\n");
    [JsonIgnore] public bool IsWellFormed => MeshProtocol.IsToken(Kind) && IsFingerprint(SignerFingerprint)
        && TryDecode(Payload, MaximumPayloadBytes) is { Length: > 0 }
        && TryDecode(Signature, SignatureBytes) is { Length: SignatureBytes };
    public byte[]? PayloadBytes() => TryDecode(Payload, MaximumPayloadBytes);
    public byte[]? SignatureBytesOrNull() => TryDecode(Signature, SignatureBytes) is { Length: SignatureBytes } value ? value : null;
    /// <summary>
    /// The layout is domain tag, ASCII kind, one 0x0a byte, then payload: kind "x" with a 3-byte
    /// payload gives 23 + 1 + 1 + 3 = 28 bytes.
    /// </summary>
    public static byte[] SignedBytes(string kind, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(kind);
        var kindBytes = Encoding.ASCII.GetBytes(kind);
        var result = new byte[Domain.Length + kindBytes.Length + 1 + payload.Length];
        Domain.CopyTo(result, 0); kindBytes.CopyTo(result, Domain.Length); result[Domain.Length + kindBytes.Length] = 0x0a;
        payload.CopyTo(result.AsSpan(Domain.Length + kindBytes.Length + 1)); return result;
    }
    /// <summary>
    /// Only lowercase hex is accepted, so uppercase digits fail.
    /// </summary>
    public static bool IsFingerprint(string? value) => value is { Length: SignatureBytes } && value.All(static c =>
        c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static byte[]? TryDecode(string? value, int maximumBytes)
    {
        // Strings longer than any base64 form of maximumBytes are rejected before decoding; for 64
        // bytes the cap is ((64+2)/3)*4 = 88 characters.
        if (string.IsNullOrEmpty(value) || value.Length > ((maximumBytes + 2) / 3) * 4) return null;
        // Sized for the longest decode a string of this length allows, so 88 characters gives 66
        // bytes.
        var buffer = new byte[((value.Length + 3) / 4) * 3];
        // Invalid base64 or a result over the limit yields null; otherwise only the decoded bytes
        // are returned.
        return Convert.TryFromBase64String(value, buffer, out var count) && count <= maximumBytes ? buffer[..count] : null;
    }
}
public sealed record MeshStatusSnapshot(MeshNodeIdentity Local, string State, string Reason, int ContractVersion,
    Guid? PrimaryNodeId, ImmutableArray<MeshMember> Members, MeshAuthorityStatus? Authority = null);
public sealed record MeshCertificateStatus(Guid LeaderNodeId, long Term, long Generation, string RequiredSetDigest,
    DateTimeOffset ExpiresAtUtc, Guid? TakeoverId);
