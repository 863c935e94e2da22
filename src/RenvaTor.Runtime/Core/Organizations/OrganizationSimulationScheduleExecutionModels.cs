using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core.Organizations;
/// <summary>Retained progress of a Shuttle within one retained occurrence.</summary>
internal sealed record OrganizationSimulationScheduleShuttleState(
    long PlannedTrips, long CompletedTrips, long CurrentTrip, int RemainingRestarts, bool Reversed,
    long FirstRetainedOccurrence, int RestartCooldownTicks);
/// <summary>A queued entry whose first exact lease denial has begun a wall-clock window.</summary>
internal sealed record OrganizationSimulationScheduleStartRetryState(
    long WindowMs, long RemainingWindowMs, long Attempts, int RemainingRetryTicks,
    string LastRefusal, string GeometrySha256, string PlacementSha256);

/// <summary>Wait for a Shuttle restart gate refusal.</summary>
internal sealed record OrganizationSimulationScheduleGateRetry(
    Guid ScheduleId, Guid? TrainId, int SpeedStep, long WindowMs, long RemainingWindowMs,
    long Attempts, int RemainingRetryTicks, string LastRefusal);
/// <summary>Retained scheduler progress.</summary>
internal sealed record OrganizationSimulationScheduleState(
    int SchemaVersion, Guid LayoutId, ImmutableArray<OrganizationSimulationScheduleRunState> Runs)
{
    /// <summary>The current execution-state schema version.</summary>
    internal const int CurrentSchemaVersion = 15;
    /// <summary>Decided commands awaiting their exact committed valid tick.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<OrganizationSimulationScheduleQueuedStart> Queued { get; init; }
    /// <summary>Shuttle restart gate windows.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<OrganizationSimulationScheduleGateRetry> Retrying { get; init; }
}
