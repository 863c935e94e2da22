/*
 * Immutable record tying engineer and conductor jobs to one train, its stock and a pickup flag.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationPassengerReservation(
    Guid EngineerJobId,
    Guid ConductorJobId,
    Guid TrainId,
    ImmutableArray<Guid> RollingStockIds,
    bool SecuredForPickup);
