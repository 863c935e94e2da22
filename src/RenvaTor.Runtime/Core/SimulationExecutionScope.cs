/*
 * Identifies one simulation run; IsValid requires non-empty layout and session ids and positive
 * generations.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record SimulationExecutionScope(
    Guid LayoutId,
    Guid SessionId,
    long LeaseGeneration,
    long WorkloadGeneration)
{
    internal bool IsValid =>
        LayoutId != Guid.Empty &&
        SessionId != Guid.Empty &&
        LeaseGeneration > 0 &&
        WorkloadGeneration > 0;
}
