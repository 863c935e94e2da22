using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshOperateInstall(
    Guid MeshSessionId,
    Guid? LayoutId,
    Guid LeaderNodeId,
    long Term,
    long Generation,
    long Sequence,
    string RequiredSetDigest,
    ImmutableArray<MeshRequiredMember> RequiredSet,
    Guid? TakeoverId) : IMeshSignedPayload
{
    public static string ClaimKind { get; } = "operate_install";
    /// <summary>
    /// A null LayoutId passes, since a lifted comparison of null with Guid.Empty is unequal, but an
    /// explicit empty Guid fails; TakeoverId gets the same rule spelled out. Term, Generation and
    /// Sequence must each be at least 1, and the required set must be non-empty.
    /// </summary>
    [JsonIgnore] public bool IsWellFormed => MeshSessionId != Guid.Empty && LayoutId != Guid.Empty
        && LeaderNodeId != Guid.Empty && Term >= 1 && Generation >= 1 && Sequence >= 1
        && MeshAuthorityRules.IsDigest(RequiredSetDigest) && MeshAuthorityRules.IsRequiredSet(RequiredSet)
        && RequiredSet.Length >= 1
        && (TakeoverId is null || TakeoverId != Guid.Empty);
}

/// <summary>
/// Carries the same leader, counters and digest fields as an install, but no session or layout
/// identifiers.
/// </summary>
public sealed record MeshOperateInstallAck(
    Guid LeaderNodeId,
    long Term,
    long Generation,
    long Sequence,
    string RequiredSetDigest,
    bool Accepted,
    string? Reason) : IMeshSignedPayload
{
    public static string ClaimKind { get; } = "operate_install_ack";

    /// <summary>
    /// An accepted ack must carry no Reason, while a rejected one is well-formed only when its
    /// Reason passes MeshProtocol.IsToken.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => LeaderNodeId != Guid.Empty && Term >= 1
        && Generation >= 1 && Sequence >= 1 && MeshAuthorityRules.IsDigest(RequiredSetDigest)
        && (Accepted ? Reason is null : MeshProtocol.IsToken(Reason));
}

public sealed record MeshOperateCertificate(
    Guid MeshSessionId,
    Guid? LayoutId,
    Guid LeaderNodeId,
    long Term,
    long Generation,
    string RequiredSetDigest,
    ImmutableArray<MeshRequiredMember> RequiredSet,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    Guid? TakeoverId) : IMeshSignedPayload
{
    public static string ClaimKind { get; } = "operate_certificate";
    /// <summary>
    /// Not serialized; an issue time of noon and an expiry of five past gives five minutes, and
    /// IsWellFormed keeps this strictly positive.
    /// </summary>
    [JsonIgnore] public TimeSpan Lifetime => ExpiresAtUtc - IssuedAtUtc;
    [JsonIgnore] public bool IsWellFormed => MeshSessionId != Guid.Empty && LayoutId != Guid.Empty
        && LeaderNodeId != Guid.Empty && Term >= 1
        && Generation >= 1 && MeshAuthorityRules.IsDigest(RequiredSetDigest)
        && MeshAuthorityRules.IsRequiredSet(RequiredSet) && RequiredSet.Length >= 1
        && IssuedAtUtc != default && ExpiresAtUtc > IssuedAtUtc
        && (TakeoverId is null || TakeoverId != Guid.Empty);

    /// <summary>
    /// A null argument yields false. The RequiredSet array is not compared, only its digest, and
    /// issue and expiry times are ignored, so two certificates that differ only in their validity
    /// window still match.
    /// </summary>
    public bool SameLineage(MeshOperateCertificate? other) => other is not null
        && other.MeshSessionId == MeshSessionId && other.LayoutId == LayoutId
        && other.LeaderNodeId == LeaderNodeId && other.Term == Term
        && other.Generation == Generation && other.RequiredSetDigest == RequiredSetDigest
        && other.TakeoverId == TakeoverId;
}
