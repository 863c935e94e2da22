/*
 * Term probes carry a candidate node and a required-set digest, and probe acks return a term, an
 * optional leader and an optional digest; IsWellFormed checks each record's fields.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshTermProbe(Guid Nonce, Guid CandidateNodeId, string RequiredSetDigest) : IMeshSignedPayload
{
    public static string ClaimKind => "term_probe";

    [JsonIgnore]
    public bool IsWellFormed => Nonce != Guid.Empty
        && CandidateNodeId != Guid.Empty
        && MeshAuthorityRules.IsDigest(RequiredSetDigest);
}

public sealed record MeshTermProbeAck(
    Guid Nonce,
    long Term,
    Guid? LeaderNodeId,
    string? RequiredSetDigest) : IMeshSignedPayload
{
    public static string ClaimKind => "term_probe_ack";

    /// <summary>
    /// A leader is present exactly when Term is above zero, so Term 0 with a leader, or Term 3
    /// without one, is malformed.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Nonce != Guid.Empty
        && Term >= 0
        && LeaderNodeId is null == (Term == 0)
        && (LeaderNodeId is null || LeaderNodeId != Guid.Empty)
        && (RequiredSetDigest is null || MeshAuthorityRules.IsDigest(RequiredSetDigest));
}
