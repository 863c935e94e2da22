namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0226 simulation recovery over the same opaque native handoffs as every ordinary
/// presentation-owned episode: inspect the link's durable checkpoints, then fork a fresh
/// world from the link's immutable scenario start. No oracle, credential, locator or
/// logical database appears; the cloud recomputes and authorizes every element and a
/// refused inspection is not a current fact (zero episodes is not "no checkpoints").
/// </summary>
public interface ISimulationRecoveryClient
{
    /// <summary>
    /// A refused inspection is not a current fact: zero episodes does not mean no checkpoints.
    /// </summary>
    Task<SimulationRecoveryResult> InspectSimulationRecoveryAsync(
        StartSimulationSessionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Forks a fresh world from the link's immutable scenario start; the cloud authorizes every
    /// element.
    /// </summary>
    Task<SimulationSessionResult> StartFreshSimulationSessionAsync(
        StartFreshSimulationRequest request,
        CancellationToken cancellationToken = default);

    Task DrainSimulationRecoveryAsync();
}
