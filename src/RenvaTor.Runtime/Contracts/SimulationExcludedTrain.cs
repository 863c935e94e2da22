using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Description of an in-schedule train that was not placed.
/// </summary>
public sealed record SimulationExcludedTrain(
    Guid TrainId,
    string Name,
    string Reason)
{
    /// <summary>Maximum train-name length.</summary>
    public const int MaximumNameLength = 240;
}
