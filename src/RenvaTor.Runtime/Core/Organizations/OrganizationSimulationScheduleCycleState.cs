/*
 * Immutable snapshot of a schedule cycle's lap counts, restart allowance and cooldown.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationScheduleCycleState(
    long PlannedLaps,
    long CompletedLaps,
    long CurrentLap,
    int RemainingRestarts,
    long FirstRetainedOccurrence,
    int RestartCooldownTicks);
