/*
 * Defines the JSON contracts for station passenger work and checks incoming operations commands
 * for it. The plan names a leg and role, and the report lists passenger groups. The work record
 * carries assignment, report sequencing, events and allowed actions. The protocol class holds size
 * limits and action names. It validates a command in two stages: first the fields every station
 * action shares, then the fields for the specific action.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// ValidReport enforces the rules here: a non-empty id, a count from 0 to 10,000, and trimmed
/// accommodations text of at most 240 characters with no control or surrogate characters.
/// </summary>
public sealed record SimulationStationPassengerGroup(
    [property: JsonRequired, JsonPropertyName("groupId")] Guid GroupId,
    [property: JsonRequired, JsonPropertyName("presentCount")] int PresentCount,
    [property: JsonRequired, JsonPropertyName("accommodations")] string Accommodations);

/// <summary>
/// LegIndex has no JsonRequired, so an omitted key deserializes as 0; ValidPlan accepts -1 through
/// 63.
/// </summary>
public sealed record SimulationStationPassengerPlan(
    [property: JsonPropertyName("legIndex")] int LegIndex,
    [property: JsonRequired, JsonPropertyName("role")] string Role);

public sealed record SimulationStationPassengerReport(
    [property: JsonRequired, JsonPropertyName("groups")]
    ImmutableArray<SimulationStationPassengerGroup> Groups);

/// <summary>
/// The nullable members are still JsonRequired, so each key must be present in the JSON even when
/// its value is null.
/// </summary>
public sealed record SimulationStationPassengerWork(
    [property: JsonRequired, JsonPropertyName("stationJobId")] Guid StationJobId,
    [property: JsonPropertyName("legIndex")] int LegIndex,
    [property: JsonRequired, JsonPropertyName("role")] string Role,
    [property: JsonRequired, JsonPropertyName("stage")] string Stage,
    [property: JsonRequired, JsonPropertyName("assignedOperatorId")] Guid? AssignedOperatorId,
    [property: JsonRequired, JsonPropertyName("assignmentGeneration")] long AssignmentGeneration,
    [property: JsonRequired, JsonPropertyName("assignmentRequired")] bool AssignmentRequired,
    [property: JsonRequired, JsonPropertyName("report")] SimulationStationPassengerReport? Report,
    [property: JsonRequired, JsonPropertyName("reportSequence")] long? ReportSequence,
    [property: JsonRequired, JsonPropertyName("acceptedReportSequence")] long? AcceptedReportSequence,
    [property: JsonRequired, JsonPropertyName("events")] ImmutableArray<SimulationStationPassengerEvent> Events,
    [property: JsonRequired, JsonPropertyName("allowedActions")] ImmutableArray<string> AllowedActions,
    [property: JsonRequired, JsonPropertyName("reason")] string Reason);

public static class SimulationStationPassengerProtocol
{
    public const int MaximumJobs = 16;
    public const int MaximumEvents = 32;
    public const int MaximumGroups = 16;
    /// <summary>
    /// Caps the length of each group's Accommodations text.
    /// </summary>
    public const int MaximumNotesLength = 240;
    public const string Create = "create-station-passenger-work";
    public const string Claim = "claim-station-passenger-work";
    public const string Report = "report-station-passengers";
    public const string Release = "release-station-passenger-work";
    public const string Accept = "accept-station-passengers";

    /// <summary>
    /// Matches by exact, case-sensitive string equality, so any other spelling or a null action is
    /// rejected.
    /// </summary>
    public static bool IsAction(string action) => action is Create or Claim or Report or Release or Accept;

    public static bool ValidPlan(SimulationStationPassengerPlan? plan) =>
        plan is not null && plan.LegIndex is >= -1 and < 64 && plan.Role is "StationAgent" or "TicketAgent";

    /// <summary>
    /// A default or empty Groups array fails. Duplicate ids fail because Distinct shrinks the
    /// count: two groups sharing an id give 1, not 2. The Trim comparison rejects leading or
    /// trailing whitespace, such as " ramp".
    /// </summary>
    public static bool ValidReport(SimulationStationPassengerReport? report) =>
        report is not null && !report.Groups.IsDefaultOrEmpty && report.Groups.Length <= MaximumGroups &&
        report.Groups.All(group => group is not null && group.GroupId != Guid.Empty && group.PresentCount is >= 0 and <= 10_000 &&
            group.Accommodations is not null && group.Accommodations.Length <= MaximumNotesLength &&
            group.Accommodations == group.Accommodations.Trim() && !group.Accommodations.Any(char.IsControl) &&
            !group.Accommodations.Any(char.IsSurrogate)) && report.Groups.Select(group => group.GroupId).Distinct().Count() == report.Groups.Length;

    public static bool ValidCommand(SimulationOperationsCommand? command)
    {
        var operationsAreInvalid = command is null || !IsAction(command.Action) || command.SessionId == Guid.Empty;
        // Rejects a revision below 1 and long.MaxValue itself, so a valid revision runs from 1 to
        // long.MaxValue - 1.
        if (!operationsAreInvalid) operationsAreInvalid = command!.ExpectedRevision is < 1 or long.MaxValue;
        // The job, conductor job and station job ids must all be non-empty and pairwise distinct.
        // Every field that belongs to another workflow must be null.
        if (operationsAreInvalid || command!.JobId == Guid.Empty || command.ConductorJobId is null || command.ConductorJobId == Guid.Empty ||
            command.ConductorJobId == command.JobId || command.StationJobId is null || command.StationJobId == Guid.Empty ||
            command.StationJobId == command.JobId || command.StationJobId == command.ConductorJobId ||
            command.ScheduleId is not null || command.TrainId is not null || command.Text is not null || command.NpcPersonaId is not null ||
            command.NpcEra is not null || command.DispatcherRequestId is not null || command.FreightPlan is not null ||
            command.FreightExecution is not null || command.YardmasterJobId is not null ||
            command.YardmasterAssignmentGeneration is not null || command.YardmasterPlan is not null || command.InspectionId is not null ||
            command.EngineerAssignmentGeneration is not null || command.HostlerPlan is not null || command.HostlerAssignmentGeneration is not null ||
            command.HostlerRollingStockId is not null || command.HostlerService is not null || command.PassengerPlan is not null ||
            command.PassengerGroupId is not null)
        {
            return false;
        }

        if (command.Action == Create)
        {
            // Creation carries only a plan. The assignment generation exists only after work has
            // been created, so it must be absent here.
            return ValidPlan(command.StationPlan) && command.StationReport is null && command.StationAssignmentGeneration is null;
        }

        // For Claim, Report, Release and Accept, a null generation also fails this pattern. Valid
        // generations run from 0 to long.MaxValue - 1.
        if (command.StationPlan is not null || command.StationAssignmentGeneration is not (>= 0 and < long.MaxValue)) return false;
        // Only Report may carry a report: a Claim with 2 valid groups fails, and a Report with
        // generation 5 and those groups passes.
        return command.Action == Report ? ValidReport(command.StationReport) : command.StationReport is null;
    }
}
