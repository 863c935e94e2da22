using System.Text.Json;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Signs authority payloads into <see cref="MeshSignedClaim"/>s and opens them again. The
/// signature covers the domain, the claim kind and the exact payload bytes
/// (<see cref="MeshSignedClaim.SignedBytes"/>); opening checks the kind, the signature against the
/// sending peer's enrolled key and the payload's own well-formedness.
/// </summary>
internal static class MeshClaims
{
    internal static MeshSignedClaim Sign<T>(IMeshSigner signer, T payload) where T : IMeshSignedPayload
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(payload);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, MeshWire.Json);
        if (bytes.Length > MeshSignedClaim.MaximumPayloadBytes)
        {
            throw new InvalidOperationException("mesh_claim_too_large");
        }
        var signature = signer.Sign(MeshSignedClaim.SignedBytes(T.ClaimKind, bytes));
        return new MeshSignedClaim(T.ClaimKind, Convert.ToBase64String(bytes), signer.Fingerprint, Convert.ToBase64String(signature));
    }

    /// <summary>
    /// Reads a claim this node signed itself, without checking the signature; null when it is
    /// malformed or of another kind.
    /// </summary>
    internal static T? Peek<T>(MeshSignedClaim claim) where T : class, IMeshSignedPayload
        => claim is { IsWellFormed: true } && claim.Kind == T.ClaimKind ? Read<T>(claim) : null;

    internal static bool TryOpen<T>(MeshSignedClaim claim, Guid from, IMeshPeerVerifier peers, out T? value, out string? reason)
        where T : class, IMeshSignedPayload
    {
        ArgumentNullException.ThrowIfNull(peers);
        value = null;
        if (claim is null || !claim.IsWellFormed)
        {
            reason = "mesh_message_malformed";
            return false;
        }
        if (claim.Kind != T.ClaimKind)
        {
            reason = "mesh_message_kind_unexpected";
            return false;
        }
        var payload = claim.PayloadBytes()!;
        var signature = claim.SignatureBytesOrNull()!;
        if (!peers.Verify(from, claim.SignerFingerprint, MeshSignedClaim.SignedBytes(claim.Kind, payload), signature))
        {
            reason = "mesh_claim_signature_invalid";
            return false;
        }
        value = Read<T>(claim);
        if (value is null)
        {
            reason = "mesh_message_malformed";
            return false;
        }
        reason = null;
        return true;
    }

    private static T? Read<T>(MeshSignedClaim claim) where T : class, IMeshSignedPayload
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(claim.PayloadBytes()!, MeshWire.Json);
            return value is { IsWellFormed: true } ? value : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
