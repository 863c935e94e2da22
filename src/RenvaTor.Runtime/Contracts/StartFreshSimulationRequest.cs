/*
 * Immutable value-equality record bundling four identifiers and a recovery choice, plus an
 * optional profile.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record StartFreshSimulationRequest(
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long DefinitionRevision,
    SimulationRecoveryChoice Choice)
{
    /// <summary>
    /// Callers that omit Profile in an initializer get "Arcade".
    /// </summary>
    public string Profile { get; init; } = "Arcade";
}
