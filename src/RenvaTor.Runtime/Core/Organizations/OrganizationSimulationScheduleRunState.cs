/*
 * Holds the serializable progress of one scheduled run: the leg reached out of how many, the
 * stage, the remaining delay and the speed step, plus optional sub-states. Each optional part
 * carries a when-writing-null JsonIgnore, so a null part is left out of the JSON rather than
 * written as null.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Traversal needs the property: target so the attribute lands on the generated property, where
/// System.Text.Json reads it.
/// </summary>
internal sealed record OrganizationSimulationScheduleRunState(
        Guid RunId,
        Guid ScheduleId,
        Guid TrainId,
        string SourceSha256,
        int LegIndex,
        int LegCount,
        string Stage,
        int RemainingDelayMs,
        int SpeedStep,
        string? Reason = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        OrganizationSimulationScheduleTraversalState? Traversal = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationScheduleStartRetryState? StartRetry { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationScheduleCycleState? Cycle { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationScheduleShuttleState? Shuttle { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationSchedulePathWindowState? Window { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationScheduleRunToState? RunTo { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationScheduleSuccessorState? Successor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationSimulationSchedulePathState? Path { get; init; }
}
