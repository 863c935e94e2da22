namespace RenvaTor.Runtime.Contracts;

/// <summary>One assigned passenger group on a selected train; removal is service drop-off.</summary>
public sealed record SimulationPassengerGroup(
    Guid GroupId,
    string Name,
    int Count,
    int BoardLegIndex,
    int AlightLegIndex);
