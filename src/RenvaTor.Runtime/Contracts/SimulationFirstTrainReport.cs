using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Result returned by the first-train occupancy command, whether it
/// placed a train or surfaced a stable skip status.
/// </summary>
public sealed record SimulationFirstTrainReport(
    string Status,
    Guid? TrainId,
    string? TrainName,
    Guid? BlockNodeId,
    string? BlockName,
    string? Reason,
    string Message);
