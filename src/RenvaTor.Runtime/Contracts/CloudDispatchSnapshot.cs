using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Per-block occupant identity of a train.
/// </summary>
public sealed record CloudDispatchTrainTag(
    string? TravelEnd = null,
    string? FrontEnd = null,
    string? Motion = null,
    string? Engines = null);

/// <summary>
/// Per-block occupancy state: an occupancy flag, the occupying train, an optional
/// train tag and whether the occupancy is unknown.
/// </summary>
public sealed record CloudDispatchBlockState(
    bool IsOccupied,
    string? OccupyingTrainName = null,
    Guid? OccupyingTrainId = null)
{
    /// <summary>
    /// Set outside the constructor, so TrainTag stays null unless given.
    /// </summary>
    public CloudDispatchTrainTag? TrainTag { get; init; }
    /// <summary>
    /// When true, IsOccupied does not reflect a known occupancy state.
    /// </summary>
    public bool OccupancyUnknown { get; init; }
}
