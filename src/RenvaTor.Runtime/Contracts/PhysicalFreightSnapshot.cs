/*
 * Immutable record that pairs a simulation freight snapshot with its physical position, control
 * revision and coupling eligibility.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalFreightSnapshot(PhysicalStartupRequest Scope,
    Guid OrganizationId, long ControlRevision, SimulationFreightSnapshot Freight,
    PhysicalFreightPosition Position, string PositionSource, Guid? CouplingCutId,
    bool CanCouple, string? CouplingReason = null);
