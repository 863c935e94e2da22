using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The eligibility recorded with an NPC crew assignment: the persona and seat template it was
/// evaluated for, the job, roles, era, skill and traffic level, location, priority and when it was
/// evaluated, with the row it was read from.
/// </summary>
internal sealed record NpcCrewEligibility(
    string Kind,
    Guid NpcPersonaId,
    Guid SeatTemplateId,
    string JobId,
    string JobName,
    string Role,
    string CrewRole,
    string Era,
    string SkillLevel,
    string TrafficLevel,
    string? Location,
    int Priority,
    DateTimeOffset EvaluatedAtUtc,
    JsonElement Data);
