namespace RenvaTor.Runtime.Contracts;

/// <summary>Seat capacity supplied by a selected BVE car section or exact cab stock identity.</summary>
public sealed record SimulationPassengerCapacity(Guid RollingStockId, int Seats);
