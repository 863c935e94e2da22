/*
 * Holds a read-only picture of one simulation session: identifiers, revisions, status, completed
 * tick, trains and placement edges come through the constructor, and optional detail sections are
 * set with init-only properties.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationSessionSnapshot(
    Guid SessionId,
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long DefinitionRevision,
    string LayoutName,
    string Status,
    long Revision,
    long CompletedTick,
    ImmutableArray<SimulationTrainObservation> Trains,
    ImmutableArray<SimulationPlacementEdge> PlacementEdges,
    long SavedStateRevision,
    string? Reason = null)
{
    /// <summary>
    /// Each nullable section stays null unless an object initializer supplies it, so readers must
    /// check before use.
    /// </summary>
    public RuleNotificationSnapshot? RuleNotifications { get; init; }
    public EpisodeContextSnapshot? Episode { get; init; }
    /// <summary>
    /// Falls back to "Arcade" when the creator does not set it.
    /// </summary>
    public string Profile { get; init; } = "Arcade";
    public SimulationOperationsSnapshot? Operations { get; init; }
    public SimulationDispatchSnapshot? Dispatch { get; init; }
    public SimulationClockSnapshot? Clock { get; init; }
    public SimulationScheduleSnapshot? Schedules { get; init; }
    public SimulationAutomationSnapshot? Automation { get; init; }
    public SimulationOccupancySnapshot? Occupancy { get; init; }
    public TrainStartingPositionReport? StartingPositions { get; init; }
    public SimulationFirstTrainReport? FirstTrain { get; init; }
    /// <summary>
    /// Starting from Empty rather than default means reading Length or enumerating does not throw
    /// when a creator omits these lists; the constructor's Trains and PlacementEdges have no such
    /// default.
    /// </summary>
    public ImmutableArray<SimulationExcludedTrain> ExcludedTrains { get; init; } =
        ImmutableArray<SimulationExcludedTrain>.Empty;
    public ImmutableArray<StepConfirmationObservation> StepConfirmations { get; init; } =
        ImmutableArray<StepConfirmationObservation>.Empty;
}
