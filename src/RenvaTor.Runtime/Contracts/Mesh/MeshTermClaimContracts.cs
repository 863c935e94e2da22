/*
 * Term claims name a leader and a required member set for a term, and acks answer them;
 * IsWellFormed checks each record against the shared mesh rules.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshTermClaim(
    Guid Nonce,
    long Term,
    Guid LeaderNodeId,
    string RequiredSetDigest,
    ImmutableArray<MeshRequiredMember> RequiredSet,
    Guid? TakeoverId) : IMeshSignedPayload
{
    public static string ClaimKind => "term_claim";

    /// <summary>
    /// Terms start at 1, and a takeover id may be absent but never the empty Guid.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Nonce != Guid.Empty
        && Term >= 1
        && LeaderNodeId != Guid.Empty
        && MeshAuthorityRules.IsDigest(RequiredSetDigest)
        && MeshAuthorityRules.IsRequiredSet(RequiredSet)
        && (TakeoverId is null || TakeoverId != Guid.Empty);
}

public sealed record MeshTermClaimAck(
    Guid Nonce,
    long Term,
    string RequiredSetDigest,
    bool Accepted,
    string? Reason,
    long HighestTerm) : IMeshSignedPayload
{
    public static string ClaimKind => "term_claim_ack";

    /// <summary>
    /// An accepted ack must carry no reason, while a rejected one must carry a protocol token as
    /// its reason.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Nonce != Guid.Empty
        && Term >= 1
        && MeshAuthorityRules.IsDigest(RequiredSetDigest)
        && HighestTerm >= 0
        && (Accepted ? Reason is null : MeshProtocol.IsToken(Reason));
}
