/*
 * Immutable positional record holding one learn session's scope, filters, time window, state,
 * candidate tallies and candidates; any changed value needs a new instance, such as from a with
 * expression.
 */
namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

public sealed record HardwareLearnStoreSession(
    Guid LearnSessionId,
    Guid OrganizationId,
    Guid LayoutId,
    string Mode,
    ImmutableArray<string> KindFilters,
    decimal ConfidenceThreshold,
    int DurationSeconds,
    ImmutableArray<Guid> ConnectionIds,
    string State,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? EndedAtUtc,
    int CandidatesObserved,
    int CandidatesAccepted,
    ImmutableArray<HardwareLearnStoreCandidate> Candidates,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// Not a constructor parameter, so new sessions start with an empty array unless an initializer
    /// or with expression sets it.
    /// </summary>
    public ImmutableArray<HardwareLearnKindCount> ReviewCounts { get; init; } = [];
}
