/*
 * Covers hardware learning in two groups. A live learn session is started from a command and then
 * observed or stopped by its session Guid. A second set of calls each take a request object and
 * return HardwareLearnStoreResult. DrainHardwareLearnAsync takes no arguments and no cancellation
 * token.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeHardwareLearnClient
{
    Task<HardwareLearnResult> StartHardwareLearnAsync(
        HardwareLearnStartCommand request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Observe and stop both key on a learnSessionId Guid rather than on the start command.
    /// </summary>
    Task<HardwareLearnResult> ObserveHardwareLearnAsync(
        Guid learnSessionId,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnResult> StopHardwareLearnAsync(
        Guid learnSessionId,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnStoreResult> ReadHardwareLearnReviewAsync(
        HardwareLearnScopeRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Begin, record, apply, complete and unbind each take their own request type. The review,
    /// roster and unplaced reads all reuse HardwareLearnScopeRequest.
    /// </summary>
    Task<HardwareLearnStoreResult> BeginHardwareLearnReviewAsync(
        HardwareLearnBeginRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnStoreResult> RecordHardwareLearnObservationsAsync(
        HardwareLearnObservationsRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnStoreResult> ApplyHardwareLearnDecisionsAsync(
        HardwareLearnDecisionsRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnStoreResult> CompleteHardwareLearnReviewAsync(
        HardwareLearnCompleteRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnStoreResult> UnbindHardwareLearnAsync(
        HardwareLearnUnbindRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an immutable array of roster items directly, not a wrapping result object like the
    /// other reads in this interface.
    /// </summary>
    Task<ImmutableArray<HardwareLearnRosterItem>> ReadHardwareLearnRosterAsync(
        HardwareLearnScopeRequest request,
        CancellationToken cancellationToken = default);

    Task<HardwareLearnUnplacedResult> ReadHardwareLearnUnplacedAsync(
        HardwareLearnScopeRequest request,
        CancellationToken cancellationToken = default);

    Task DrainHardwareLearnAsync();
}
