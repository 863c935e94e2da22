using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>A bounded member heartbeat.</summary>
public sealed record MeshHeartbeatClaims(
    MeshNodeIdentity Node,
    long Beat,
    Guid? MeshSessionId = null,
    Guid? LayoutId = null,
    bool HasSourceTenure = false,
    bool HasHardwareIo = false,
    double? CpuScore = null,
    Guid? SequencerNodeId = null,
    long SequencerTerm = 0,
    bool IsSequencer = false,
    long PromisedTerm = 0,
    Guid? PromisedLeaderNodeId = null,
    long? CertificateTerm = null,
    long? CertificateGeneration = null,
    Guid? ClockMasterNodeId = null,
    bool HardStopLatched = false,
    long? StoreGeneration = null,
    DateTimeOffset? StoreCommittedAtUtc = null,
    bool StoreIsReplica = false) : IMeshSignedPayload
{
    /// <summary>
    /// Serialized as the signed claim's kind; gossip accepts only claims whose kind equals this
    /// value.
    /// </summary>
    public static string ClaimKind => "heartbeat";

    /// <summary>
    /// Excluded from JSON so the derived check never travels on the wire. Null optional ids pass,
    /// but an explicit empty Guid fails, and Beat starts at 1.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsWellFormed =>
        Node is { IsValid: true, CertificateFingerprint: not null } &&
        Beat >= 1 &&
        MeshSessionId != Guid.Empty &&
        LayoutId != Guid.Empty &&
        (CpuScore is not { } cpu || (double.IsFinite(cpu) && cpu >= 0)) &&
        SequencerNodeId != Guid.Empty &&
        SequencerTerm >= 0 &&
        // The zero-is-unset convention needs the id and term to agree: a
        // non-empty sequencer id under term 0 (or the reverse) is a
        // wire-level lie about leader identity, so it is not well-formed.
        SequencerNodeId.HasValue == (SequencerTerm != 0) &&
        (!IsSequencer || SequencerNodeId == Node.NodeId) &&
        PromisedTerm >= 0 &&
        PromisedLeaderNodeId != Guid.Empty &&
        PromisedLeaderNodeId.HasValue == (PromisedTerm != 0) &&
        // A promise's certificate coordinates travel together.
        CertificateTerm.HasValue == CertificateGeneration.HasValue &&
        (!CertificateTerm.HasValue || CertificateTerm.Value >= 1) &&
        (!CertificateGeneration.HasValue || CertificateGeneration.Value >= 1) &&
        ClockMasterNodeId != Guid.Empty &&
        (!StoreGeneration.HasValue || StoreGeneration.Value >= 0);
}

/// <summary>Bounded state anti-entropy; the batch is capped at 64.</summary>
public sealed record MeshGossip(ImmutableArray<MeshSignedClaim> Heartbeats) : IMeshMessage
{
    /// <summary>
    /// Caps batch size so one gossip frame stays small relative to the 256 KiB frame limit.
    /// </summary>
    public const int MaximumHeartbeats = 64;

    public static string Kind => "gossip";

    /// <summary>
    /// A default or empty array is rejected, as is any null, malformed or non-heartbeat claim; one
    /// bad claim rejects the whole batch.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsWellFormed =>
        !Heartbeats.IsDefaultOrEmpty &&
        Heartbeats.Length <= MaximumHeartbeats &&
        Heartbeats.All(claim =>
            claim is not null &&
            claim.IsWellFormed &&
            claim.Kind == MeshHeartbeatClaims.ClaimKind);
}

/// <summary>
/// A typed authority announcement wrapping a single signed claim.
/// </summary>
public sealed record MeshAuthorityMessage(MeshSignedClaim Claim) : IMeshMessage
{
    public static string Kind => "authority";

    /// <summary>
    /// A null claim is rejected here rather than throwing, since the record may come from
    /// deserialized input.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsWellFormed => Claim is not null && Claim.IsWellFormed;
}
