using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The durable mesh-authority fact. Holding this — that the required set has operated at a
/// strictly higher term than any node that could still grant — is the permission to take over.
/// </summary>
/// <remarks>
/// The term is the single ordering; the leader node id and the operate certificate travel with
/// it so every member can refuse an older leader and verify what the leader says.
/// </remarks>
internal sealed record MeshAuthorityRecord(
    long Term,
    Guid? LeaderNodeId,
    string? RequiredSetDigest,
    ImmutableArray<MeshRequiredMember> RequiredSet,
    Guid? MeshSessionId,
    MeshOperateCertificate? LastCertificate,
    DateTimeOffset? LastCertificateLocalExpiryUtc)
{
    /// <summary>Whether the record is internally consistent; a torn record reads as corrupt.</summary>
    internal bool IsWellFormed =>
        Term >= 0 &&
        ((LeaderNodeId is null) == (Term == 0)) &&
        (LeaderNodeId is not { } leader || leader != Guid.Empty) &&
        (RequiredSetDigest is null || MeshAuthorityRules.IsDigest(RequiredSetDigest)) &&
        !RequiredSet.IsDefault &&
        MeshAuthorityRules.IsRequiredSet(RequiredSet) &&
        (MeshSessionId is not { } session || session != Guid.Empty) &&
        ((LastCertificate is null) == (LastCertificateLocalExpiryUtc is null)) &&
        LastCertificate is not { IsWellFormed: false };

    /// <summary>A node that has never seen a certified operate. Term 0 is never a leader.</summary>
    internal static MeshAuthorityRecord Empty { get; } = new(
        Term: 0,
        LeaderNodeId: null,
        RequiredSetDigest: null,
        RequiredSet: ImmutableArray<MeshRequiredMember>.Empty,
        MeshSessionId: null,
        LastCertificate: null,
        LastCertificateLocalExpiryUtc: null);
}
