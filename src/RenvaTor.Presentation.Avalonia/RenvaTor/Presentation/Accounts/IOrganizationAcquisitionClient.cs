namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0205A §9.3 — the native acquisition surface. Each call is the
/// completed outcome of one cloud layout acquisition episode: an error
/// finishes phase-local and reverts to catalog mode with the prior
/// opened file's dialog intact, and the next entry retries honestly. A
/// 409 busy is identity-free evidence read against the engine's own
/// busy source.
/// </summary>
public interface IOrganizationAcquisitionClient
{
    /// <summary>Observes any in-flight workspace acquisition episode to
    /// its completed outcome (reconnect, or a dialog opened while one
    /// was running).</summary>
    Task<OrganizationAcquisitionResult> ObserveAcquisitionAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Each call returns the completed outcome of one episode; an error reverts to catalog mode and
    /// keeps the prior dialog.
    /// </summary>
    Task<OrganizationAcquisitionResult> OpenOrganizationAsync(
        Guid organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A 409 busy is evidence read against the engine's own busy source, not a failure to retry
    /// blindly.
    /// </summary>
    Task<OrganizationAcquisitionResult> RefreshCloudLayoutsAsync(
        Guid organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// After an error the next entry retries from scratch; no partial acquisition state is carried
    /// forward.
    /// </summary>
    Task<OrganizationAcquisitionResult> AcquireLayoutAsync(
        Guid organizationId, Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits the in-flight episode to its completed outcome for
    /// shutdown barriering. A no-op episode completes immediately.
    /// </summary>
    Task DrainAcquisitionAsync();
}
