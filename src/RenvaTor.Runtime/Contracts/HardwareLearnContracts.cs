/*
 * Immutable records for hardware learn session messages: a command naming a session, a scope of
 * mount and layout, a begin request with filters, threshold and timing, and per-connection
 * observations.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record HardwareLearnSessionCommand(Guid LearnSessionId);

public sealed record HardwareLearnScopeRequest(Guid MountId, Guid LayoutId);

public sealed record HardwareLearnBeginRequest(
    Guid MountId,
    Guid LayoutId,
    Guid LearnSessionId,
    string Mode,
    ImmutableArray<string> KindFilters,
    decimal ConfidenceThreshold,
    int DurationSeconds,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    ImmutableArray<Guid> ConnectionIds);

/// <summary>
/// Confidence is a double while the begin request's threshold is a decimal, so comparing them needs
/// an explicit conversion.
/// </summary>
public sealed record HardwareLearnObservationInput(
    Guid ConnectionId,
    string ProtocolId,
    string Kind,
    string ProtocolAddress,
    string CanonicalAddress,
    bool Persistable,
    double Confidence,
    DateTimeOffset FirstObservedAtUtc,
    DateTimeOffset LastObservedAtUtc,
    int ObservationCount,
    ImmutableArray<string> EvidenceSources);
