/*
 * Immutable records that describe a hardware learn session and the candidates it has observed.
 * HardwareLearnSessionSnapshot nests the candidate records, and its Empty instance gives an
 * inactive default: passive mode, zero duration, no filters and no candidates.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record HardwareLearnCandidateSnapshot(
    Guid ConnectionId,
    string ProtocolId,
    string Kind,
    string ProtocolAddress,
    string CanonicalAddress,
    string CanonicalAddressStatus,
    bool Persistable,
    double Confidence,
    DateTimeOffset FirstObservedAt,
    DateTimeOffset LastObservedAt,
    int ObservationCount,
    ImmutableArray<string> EvidenceSources);

public sealed record HardwareLearnSessionSnapshot(
    bool Active,
    Guid? LearnSessionId,
    string Mode,
    int DurationSeconds,
    DateTimeOffset? StartedAt,
    DateTimeOffset? ExpiresAt,
    string? EndReason,
    string? LimitReason,
    ImmutableArray<Guid> ConnectionFilter,
    ImmutableArray<string> KindFilter,
    ImmutableArray<string> SupportedKinds,
    ImmutableArray<string> UnsupportedKinds,
    ImmutableArray<HardwareLearnCandidateSnapshot> Candidates)
{
    public int ElapsedSeconds { get; init; }

    public int EventCount { get; init; }

    public long ActivitySequence { get; init; }

    /// <summary>
    /// Activity defaults to an empty array so that a snapshot built without setting it never holds
    /// a default ImmutableArray, which throws when enumerated.
    /// </summary>
    public ImmutableArray<HardwareLearnActivityLine> Activity { get; init; } = ImmutableArray<HardwareLearnActivityLine>.Empty;

    /// <summary>
    /// Empty is built once, when the type is first initialized, so its supported and unsupported
    /// kind lists are copied from HardwareLearnProtocol at that moment.
    /// </summary>
    public static HardwareLearnSessionSnapshot Empty { get; } = new(
        Active: false,
        LearnSessionId: null,
        Mode: "passive",
        DurationSeconds: 0,
        StartedAt: null,
        ExpiresAt: null,
        EndReason: null,
        LimitReason: null,
        ConnectionFilter: [],
        KindFilter: [],
        SupportedKinds: [.. HardwareLearnProtocol.SupportedKinds.ToArray()],
        UnsupportedKinds: [.. HardwareLearnProtocol.UnsupportedKinds.ToArray()],
        Candidates: []);
}
