/*
 * Holds a required mesh member and the shared limits and checks that term claim and probe records
 * use to validate required sets and digests.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshRequiredMember(Guid NodeId, string CertificateFingerprint)
{
    [JsonIgnore]
    public bool IsWellFormed => NodeId != Guid.Empty
        && MeshSignedClaim.IsFingerprint(CertificateFingerprint);
}

public static class MeshAuthorityRules
{
    public const int MaximumRequiredMembers = 256;

    public static TimeSpan MaximumCertificateLifetime { get; } = TimeSpan.FromSeconds(60);

    public static TimeSpan ClockSkewMargin { get; } = TimeSpan.FromSeconds(30);

    public static bool IsRequiredSet(ImmutableArray<MeshRequiredMember> set)
    {
        // An initialised empty array passes but a default one fails; each NodeId must exceed the
        // one before it, so ids in the order A, B, C pass while B, A or A, A fail.
        return !set.IsDefault
            && set.Length <= MaximumRequiredMembers
            && set.All(member => member is not null && member.IsWellFormed)
            && set.Select(member => member.NodeId).Distinct().Count() == set.Length
            && set.Zip(set.Skip(1)).All(pair => pair.First.NodeId.CompareTo(pair.Second.NodeId) < 0);
    }

    public static bool IsDigest(string? value)
    {
        return MeshSignedClaim.IsFingerprint(value);
    }
}
