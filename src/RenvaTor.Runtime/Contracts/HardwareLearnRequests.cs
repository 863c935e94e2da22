/*
 * Immutable request records for a hardware learn session, each keyed by mount, layout and learn
 * session identifiers: one carries observations with a confidence threshold, one carries
 * per-candidate decisions, one completes or aborts the session, and one unbinds a single
 * candidate.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record HardwareLearnObservationsRequest(
    Guid MountId,
    Guid LayoutId,
    Guid LearnSessionId,
    decimal ConfidenceThreshold,
    ImmutableArray<HardwareLearnObservationInput> Observations);

public sealed record HardwareLearnDecisionInput(
    Guid CandidateId,
    string Decision,
    string DisplayLabel,
    Guid? TargetEntityId)
{
    /// <summary>
    /// Not part of the positional constructor, so it can only be set through an object initializer
    /// and stays null when left out.
    /// </summary>
    public string? CreateName { get; init; }
}

public sealed record HardwareLearnDecisionsRequest(
    Guid MountId,
    Guid LayoutId,
    Guid LearnSessionId,
    ImmutableArray<HardwareLearnDecisionInput> Decisions);

public sealed record HardwareLearnCompleteRequest(
    Guid MountId,
    Guid LayoutId,
    Guid LearnSessionId,
    bool Aborted);

public sealed record HardwareLearnUnbindRequest(
    Guid MountId,
    Guid LayoutId,
    Guid LearnSessionId,
    Guid CandidateId);
