/*
 * Immutable records for manual switch work in a simulation: an intent to report, a request to set
 * a turnout to a position by a deadline, and a state that holds arrays of requests and reports.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The three identifiers default to null, so a caller may supply only role and evidence.
/// </summary>
public sealed record SimulationManualSwitchReportIntent(
    string Role,
    string Evidence,
    Guid? RequestId = null,
    Guid? JobId = null,
    long? AssignmentGeneration = null);

public sealed record SimulationManualSwitchRequest(
    Guid SessionId,
    Guid RequestId,
    string TurnoutId,
    string Position,
    Guid? RouteId,
    Guid DirectedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset Deadline,
    string State)
{
    /// <summary>
    /// With System.Text.Json, each of these optional properties is left out of the output while it
    /// is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceKind { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? RuleId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClaimKey { get; init; }
}

public sealed record SimulationManualSwitchState(
    ImmutableArray<SimulationManualSwitchRequest> Requests,
    ImmutableArray<SimulationManualSwitchReport> Reports);
