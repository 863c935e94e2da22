using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// Bounded mesh authority facts for +<c>ADMIN STATUS</c>. This is not reason
/// 14.2: refusal stops one named action; sequencer unavailability keeps
/// running layouts on their own generators and holds only the coordinated
/// next change until there is a claimable consist lease plus an in-quorum
/// active sequencer term.
/// </summary>
public sealed record MeshAuthorityStatus(
    string Role,
    string Reason,
    Guid? MeshSessionId,
    Guid? SequencerNodeId,
    long Term,
    long PromisedTerm,
    ImmutableArray<MeshRequiredMember> RequiredSet,
    MeshCertificateStatus Certificate,
    string CertificateReason,
    Guid? ClockMasterNodeId,
    string ClockFailoverMode,
    bool SequencerRehomeOnPrimaryLoss,
    bool HardStopLatched,
    string HardStopReason,
    DateTimeOffset? HardStopSinceUtc,
    string LayoutStopOutcome,
    MeshTakeoverRecord LastTakeover,
    MeshTakeoverRecord Displacement,
    string RegistryOutcome = null)
{
    /// <summary>The builder's rendered mesh-authority status.</summary>
    public string RegistryOutcome { get; init; } = RegistryOutcome;
}
