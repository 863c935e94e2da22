namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Shared native path for scripted one-step composition operations. Semantic
/// answers, including Releases, and actual composition/switch commands avoid per-shape client
/// widening (ADR-0208). The send is UI-free
/// and account-free: it reports only non-sensitive user-safe states, never host
/// URLs or credentials.
/// </summary>
public interface IStepConfirmationClient
{
    /// <summary>
    /// Shared for all shapes so semantic answers, including Releases, need no per-shape client.
    /// </summary>
    Task<SimulationSessionResult> AnswerSimulationStepAsync(
        SimulationCompositionCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports only user-safe states, never host URLs or credentials.
    /// </summary>
    Task<PhysicalCompositionResult> AnswerPhysicalStepAsync(
        PhysicalCompositionRequest request,
        CancellationToken cancellationToken = default);
}
