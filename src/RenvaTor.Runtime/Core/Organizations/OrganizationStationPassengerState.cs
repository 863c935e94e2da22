/*
 * Serializable passenger state for one leg of a station job: role and stage held as strings,
 * assignment tracking, an optional report with its sequence numbers, and an event list.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Every property is JsonRequired, so deserialization rejects JSON missing any member; nullable
/// ones such as Report, ReportSequence and AcceptedReportSequence must still be present, though
/// they may be null.
/// </summary>
internal sealed record OrganizationStationPassengerState(
    [property: System.Text.Json.Serialization.JsonRequired] Guid StationJobId,
    [property: System.Text.Json.Serialization.JsonRequired] int LegIndex,
    [property: System.Text.Json.Serialization.JsonRequired] string Role,
    [property: System.Text.Json.Serialization.JsonRequired] string Stage,
    [property: System.Text.Json.Serialization.JsonRequired] Guid? LastAssignedOperatorId,
    [property: System.Text.Json.Serialization.JsonRequired] long AssignmentGeneration,
    [property: System.Text.Json.Serialization.JsonRequired]
    SimulationStationPassengerReport? Report,
    [property: System.Text.Json.Serialization.JsonRequired] long? ReportSequence,
    [property: System.Text.Json.Serialization.JsonRequired] long? AcceptedReportSequence,
    [property: System.Text.Json.Serialization.JsonRequired]
    System.Collections.Immutable.ImmutableArray<SimulationStationPassengerEvent> Events);
