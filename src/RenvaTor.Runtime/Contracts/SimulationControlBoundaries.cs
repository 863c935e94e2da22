using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Observable source fact associated with a simulated rule evaluation.</summary>
/// <param name="Property">The source fact property that was read.</param>
/// <param name="TargetId">The resource identifier represented by the fact.</param>
/// <param name="Known">Whether the generated runtime had authoritative data for the property.</param>
/// <param name="Value">The value visible when the update executed.</param>
public sealed record SimulationRuleFactObservation(
    string Property,
    string TargetId,
    bool Known,
    string Value)
{
    /// <summary>Gets the content digest of the rule source.</summary>
    public string SourceSha256 { get; init; } = string.Empty;

    /// <summary>Gets a value indicating whether the encoded value was shortened.</summary>
    public bool ValueTruncated { get; init; }
}

/// <summary>One leaf decision in a rule decision tree.</summary>
/// <param name="Path">The decision leaf path.</param>
/// <param name="Kind">The decision kind.</param>
/// <param name="Status">The leaf status token as encoded in the tree.</param>
/// <param name="Reason">The reason token, or null when the leaf carries none.</param>
/// <param name="ModuleId">The compiled module id, or null when unresolved.</param>
/// <param name="ScopeId">The compiled scope id, or null when unresolved.</param>
/// <param name="ActionType">The action type, or null when the leaf carries none.</param>
/// <param name="TargetId">The target id, or null when the leaf carries none.</param>
/// <param name="CorrelationId">The correlation id, or null when the leaf carries none.</param>
public sealed record SimulationRuleTreeNodeObservation(
    string Path,
    string Kind,
    string Status,
    string? Reason,
    Guid? ModuleId,
    Guid? ScopeId,
    string? ActionType,
    Guid? TargetId,
    Guid? CorrelationId)
{
    /// <summary>Gets the resource identifier of the target, when known.</summary>
    public string? TargetResourceId { get; init; }
}

/// <summary>Command payload that controls a scheduled run in a simulation session.</summary>
/// <param name="SessionId">The simulation session the command targets.</param>
/// <param name="ExpectedRevision">The revision that must still be current.</param>
/// <param name="Action">The requested schedule action.</param>
/// <param name="ScheduleId">The schedule the command applies to, if any.</param>
/// <param name="TrainId">The train the command applies to, if any.</param>
/// <param name="SpeedStep">The requested speed step, if any.</param>
/// <param name="RunId">The stable command identity.</param>
public sealed record SimulationScheduleCommand(
    Guid SessionId,
    long ExpectedRevision,
    string Action,
    Guid? ScheduleId = null,
    Guid? TrainId = null,
    int? SpeedStep = null,
    Guid? RunId = null)
{
    /// <summary>Gets the accepted stop destination.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DestinationBlockId { get; init; }

    /// <summary>Gets the optional stop selector.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RunToStopPoint? StopPoint { get; init; }

    /// <summary>Gets the requested scheduled-train orientation.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Reverse { get; init; }
}

/// <summary>Lap progress of a scheduled simulation run.</summary>
/// <param name="PlannedLaps">The planned number of laps.</param>
/// <param name="CompletedLaps">The number of completed laps.</param>
/// <param name="CurrentLap">The current lap.</param>
/// <param name="RemainingRestarts">The number of remaining restarts.</param>
public sealed record SimulationScheduleCycleObservation(
    long PlannedLaps,
    long CompletedLaps,
    long CurrentLap,
    int RemainingRestarts);
