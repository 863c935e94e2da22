namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// ADR-0221 simulation track work or condition change inside that simulation's current committed
/// state, wire-interchangeable with its physical counterpart. A Changed result carries
/// no checkpoint; the consumer re-reads simulation status, and a stale guard is
/// resolved through the ordinary recovery read.
/// </summary>
public interface ISimulationTrackWorkClient
{
    /// <summary>
    /// A Changed result carries no checkpoint; re-read simulation status, and resolve a stale guard
    /// through the ordinary recovery read.
    /// </summary>
    Task<SimulationSessionResult> SendSimulationTrackWorkAsync(
        SimulationTrackWorkCommand command,
        CancellationToken cancellationToken = default);
}
