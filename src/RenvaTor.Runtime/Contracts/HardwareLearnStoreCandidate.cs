/*
 * An immutable record that holds one hardware learn candidate: its identifiers, protocol and
 * canonical addresses, confidence, state, observation times and count, evidence sources and an
 * optional accepted entity id. The constructor takes fourteen values, and Deconstruct hands back
 * the same fourteen in the same order. Four further properties are left out of both and can be set
 * only through an object initializer or a with expression.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record HardwareLearnStoreCandidate
{
    /// <summary>
    /// The constructor copies each argument into its property without any checks, so null strings
    /// and a default EvidenceSources array are stored just as they are passed.
    /// </summary>
    public HardwareLearnStoreCandidate(
        Guid CandidateId,
        Guid ConnectionId,
        string Kind,
        string ProtocolId,
        string ProtocolAddress,
        string CanonicalAddress,
        string DisplayLabel,
        decimal Confidence,
        string State,
        DateTimeOffset FirstObservedAtUtc,
        DateTimeOffset LastObservedAtUtc,
        int ObservationCount,
        ImmutableArray<string> EvidenceSources,
        Guid? AcceptedAsEntityId)
    {
        this.CandidateId = CandidateId;
        this.ConnectionId = ConnectionId;
        this.Kind = Kind;
        this.ProtocolId = ProtocolId;
        this.ProtocolAddress = ProtocolAddress;
        this.CanonicalAddress = CanonicalAddress;
        this.DisplayLabel = DisplayLabel;
        this.Confidence = Confidence;
        this.State = State;
        this.FirstObservedAtUtc = FirstObservedAtUtc;
        this.LastObservedAtUtc = LastObservedAtUtc;
        this.ObservationCount = ObservationCount;
        this.EvidenceSources = EvidenceSources;
        this.AcceptedAsEntityId = AcceptedAsEntityId;
        // Starting Alternatives at Empty keeps it from being a default ImmutableArray, on which
        // Length or enumeration would throw. An initializer can still replace it.
        this.Alternatives = ImmutableArray<HardwareLearnTargetOption>.Empty;
    }

    public Guid CandidateId { get; init; }
    public Guid ConnectionId { get; init; }
    public string Kind { get; init; }
    public string ProtocolId { get; init; }
    public string ProtocolAddress { get; init; }
    public string CanonicalAddress { get; init; }
    public string DisplayLabel { get; init; }
    public decimal Confidence { get; init; }
    public string State { get; init; }
    public DateTimeOffset FirstObservedAtUtc { get; init; }
    public DateTimeOffset LastObservedAtUtc { get; init; }
    public int ObservationCount { get; init; }
    /// <summary>
    /// Record equality compares an ImmutableArray by its underlying array reference, so two
    /// candidates that list equal sources in separate arrays are not equal.
    /// </summary>
    public ImmutableArray<string> EvidenceSources { get; init; }
    public Guid? AcceptedAsEntityId { get; init; }
    /// <summary>
    /// Record equality and with copies include this property and the three after it, even though
    /// the constructor and Deconstruct leave them out.
    /// </summary>
    public HardwareLearnSuggestedTarget? Suggested { get; init; }
    public ImmutableArray<HardwareLearnTargetOption> Alternatives { get; init; }
    public string? OpenQuestion { get; init; }
    public HardwareLearnBoundTarget? Bound { get; init; }

    /// <summary>
    /// A positional pattern or tuple deconstruction of a candidate never sees Suggested,
    /// Alternatives, OpenQuestion or Bound.
    /// </summary>
    public void Deconstruct(
        out Guid CandidateId,
        out Guid ConnectionId,
        out string Kind,
        out string ProtocolId,
        out string ProtocolAddress,
        out string CanonicalAddress,
        out string DisplayLabel,
        out decimal Confidence,
        out string State,
        out DateTimeOffset FirstObservedAtUtc,
        out DateTimeOffset LastObservedAtUtc,
        out int ObservationCount,
        out ImmutableArray<string> EvidenceSources,
        out Guid? AcceptedAsEntityId)
    {
        CandidateId = this.CandidateId;
        ConnectionId = this.ConnectionId;
        Kind = this.Kind;
        ProtocolId = this.ProtocolId;
        ProtocolAddress = this.ProtocolAddress;
        CanonicalAddress = this.CanonicalAddress;
        DisplayLabel = this.DisplayLabel;
        Confidence = this.Confidence;
        State = this.State;
        FirstObservedAtUtc = this.FirstObservedAtUtc;
        LastObservedAtUtc = this.LastObservedAtUtc;
        ObservationCount = this.ObservationCount;
        EvidenceSources = this.EvidenceSources;
        AcceptedAsEntityId = this.AcceptedAsEntityId;
    }
}
