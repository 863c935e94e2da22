/*
 * Holds one crew assignment as a positional record: its identifiers, timing, HOS limit,
 * eligibility, and extra untyped JSON in Data.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Properties are init-only, so changes are made by copying with a with-expression.
/// </summary>
internal sealed record NpcCrewAssignment(
    Guid Id,
    string PublicId,
    Guid OrganizationId,
    Guid OpsSessionId,
    Guid NpcPersonaId,
    string Role,
    string TerritoryCode,
    Guid? TrainId,
    int DccAddress,
    Guid? AssignedByUserId,
    DateTimeOffset AssignedAtUtc,
    int HosLimitMinutes,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    NpcCrewEligibility Eligibility,
    JsonElement Data);
