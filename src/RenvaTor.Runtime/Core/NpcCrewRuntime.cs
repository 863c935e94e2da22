/*
 * Immutable records carrying NPC crew data: session source identity, persona, member identity, and
 * a selection bundling session, persona, template and assignment, plus a result pairing an
 * optional selection with a reason.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record NpcCrewSourceIdentity(
    Guid OrganizationId,
    Guid LayoutId,
    Guid PlantSessionId,
    Guid SigningInstallId,
    Guid? BoundInstallId,
    string SessionRichness);

/// <summary>
/// Data holds extra persona fields as raw JSON rather than typed properties.
/// </summary>
internal sealed record NpcCrewPersona(
    Guid Id,
    Guid OrganizationId,
    string Name,
    string Role,
    string SkillLevel,
    string State,
    string Era,
    bool IsAvailable,
    TimeSpan ShiftStart,
    TimeSpan ShiftEnd,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    JsonElement Data);

internal sealed record NpcCrewMemberIdentity(
    Guid Id,
    Guid? UserId,
    Guid? DeviceId,
    Guid? ActiveAssignmentId,
    string Status);

internal sealed record NpcCrewSelection(
    LocalPackageSession Session,
    NpcCrewPersona Persona,
    NpcCrewTemplate Template,
    NpcCrewAssignment Assignment);

/// <summary>
/// Selection may be null, so callers check it before use; Reason is required either way.
/// </summary>
internal sealed record NpcCrewSelectionResult(NpcCrewSelection? Selection, string Reason);
