/*
 * Immutable records used in dispatch: a command checked against an expected revision, and
 * descriptions of dispatcher assignments and candidates.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationDispatchCommand(
    Guid SessionId,
    long ExpectedRevision,
    string Action,
    string ResourceId,
    Guid? TrainId = null,
    string? Position = null)
{
    /// <summary>
    /// Left out of serialized JSON when null, so commands without a manual report or reason carry
    /// no such properties.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationManualSwitchReportIntent? ManualReport { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}

public sealed record SimulationDispatcherAssignment(
    Guid AssignmentId,
    Guid PersonaId,
    Guid TemplateId,
    string Name,
    string Era,
    long Generation,
    bool AssignmentRequired);

/// <summary>
/// TemplateId is nullable here, unlike on an assignment, so a candidate may have no template.
/// </summary>
public sealed record SimulationDispatcherCandidate(
    Guid PersonaId,
    Guid? TemplateId,
    string Name,
    string Era,
    string SkillLevel,
    string Reason);
