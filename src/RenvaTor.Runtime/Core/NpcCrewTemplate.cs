using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One NPC crew seat template of the organization: the persona it seats, the job, the persona and crew
/// roles, traffic level, mode, whether active, the linked source assignment (always absent), the era
/// it is eligible for, location, priority and the row it was read from.
/// </summary>
internal sealed record NpcCrewTemplate(
    Guid TemplateId,
    Guid OrganizationId,
    Guid LayoutId,
    Guid NpcPersonaId,
    string JobId,
    string JobName,
    string Role,
    string CrewRole,
    string TrafficLevel,
    string Mode,
    bool IsActive,
    Guid? SourceCrewAssignmentId,
    string EligibleEra,
    string? Location,
    int Priority,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    JsonElement Data);
