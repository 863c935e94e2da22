using NorraTia.Domain.Enums.RenvaTor;

using HardwareLearnCandidateKind = RenvaTor.Runtime.Core.HardwareLearnCandidateKind;

namespace NorraTia.App.Services;

/// <summary>Module 30 hardware Learn persistence boundary (Studio; sibling of Module 29 face-learning persistence). It never wraps the Ops Edge muster contract.</summary>
public interface IHardwareLearnPersistenceClient
{
    /// <summary>True when a command sender is wired; the UI must disable START with honest copy when false.</summary>
    bool IsAvailable { get; }

    /// <summary>Opens a durable hardware learn session (ends any prior open one) and embeds kind filters, threshold, window and baseline connection ids.</summary>
    Task<HardwareLearnPersistenceResult> BeginAsync(
        Guid learnSessionId,
        Guid layoutId,
        HardwareLearnMode mode,
        IReadOnlyCollection<HardwareLearnCandidateKind> kindFilters,
        decimal confidenceThreshold,
        int durationSeconds,
        DateTime startedAtUtc,
        DateTime expiresAtUtc,
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default);

    /// <summary>Lists the open bounded learn session for the layout, if any.</summary>
    Task<HardwareLearnPersistenceResult> GetActiveAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>Records learned candidates idempotently against the supplied confidence threshold: ≥ threshold candidates enter <c>Pending</c>.</summary>
    Task<HardwareLearnPersistenceResult> RecordObservationsAsync(
        Guid learnSessionId,
        decimal confidenceThreshold,
        IReadOnlyCollection<HardwareLearnCandidate> candidates,
        CancellationToken cancellationToken = default);

    /// <summary>Stores engineer decisions and, on Apply, atomically promotes accepted readable-ID candidates to wired connections with uniqueness enforcement.</summary>
    Task<HardwareLearnPersistenceResult> ApplyDecisionsAsync(
        Guid learnSessionId,
        IReadOnlyCollection<HardwareLearnReviewDecision> decisions,
        CancellationToken cancellationToken = default);

    /// <summary>Ends the bounded layout-scoped session; aborted once; frozen after.</summary>
    Task<HardwareLearnPersistenceResult> CompleteAsync(Guid learnSessionId, bool aborted, CancellationToken cancellationToken = default);
}
