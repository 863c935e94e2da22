/*
 * Immutable records carry hardware learn data: one holds a session's settings, state, timing,
 * counters and its persisted candidates, and the other records the decision made on a single
 * candidate.
 */
using NorraTia.Domain.Enums.RenvaTor;

using HardwareLearnCandidateKind = RenvaTor.Runtime.Core.HardwareLearnCandidateKind;

namespace NorraTia.App.Services;

/// <summary>
/// EndedAtUtc is nullable, so a session can be stored without an end time.
/// </summary>
public sealed record PersistedHardwareLearnSession(
    Guid LearnSessionId,
    Guid LayoutId,
    HardwareLearnMode Mode,
    IReadOnlyList<HardwareLearnCandidateKind> KindFilters,
    decimal ConfidenceThreshold,
    int DurationSeconds,
    IReadOnlyList<Guid> ConnectionIds,
    HardwareLearnSessionState State,
    DateTime StartedAtUtc,
    DateTime ExpiresAtUtc,
    DateTime? EndedAtUtc,
    int CandidatesObserved,
    int CandidatesAccepted,
    IReadOnlyList<PersistedHardwareLearnCandidate> Candidates);

/// <summary>
/// TargetEntityId is nullable, so a decision can name no target entity.
/// </summary>
public sealed record HardwareLearnReviewDecision(
    Guid CandidateId,
    HardwareLearnCandidateState Decision,
    string DisplayLabel,
    Guid? TargetEntityId);
