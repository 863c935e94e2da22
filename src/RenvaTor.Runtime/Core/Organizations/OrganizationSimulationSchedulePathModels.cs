/*
 * Two immutable records carry schedule data: a queued start pairs a schedule id with a speed step,
 * and a path window spans leg indices.
 */
using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationScheduleQueuedStart(
    Guid ScheduleId,
    int SpeedStep);

internal sealed record OrganizationSimulationSchedulePathWindowState(
    int FirstLegIndex,
    int LastLegIndex)
{
    /// <summary>
    /// False is left out of serialized JSON, and a missing property reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PointToPoint { get; init; }
}
