namespace RenvaTor.Runtime.Contracts;

/// <summary>Passengers assigned to one selected BVE rolling stock instance for a departure.</summary>
public sealed record SimulationPassengerAllocation(Guid RollingStockId, int Count);
