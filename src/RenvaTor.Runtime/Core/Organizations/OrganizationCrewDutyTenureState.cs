/*
 * Holds one crew duty tenure as a snapshot that System.Text.Json can serialize. Deserialization
 * fails when the payload lacks any JsonRequired member. Nullable members such as TrainId,
 * EndedUtc, StoppedUtc, Expiry and Fault may be absent.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationCrewDutyTenureState(
    [property: JsonRequired] Guid TenureId,
    [property: JsonRequired] Guid PrincipalId,
    [property: JsonRequired] Guid SessionId,
    [property: JsonRequired] Guid JobId,
    Guid? TrainId,
    [property: JsonRequired] long AssignmentGeneration,
    [property: JsonRequired] DateTimeOffset AssignedUtc,
    [property: JsonRequired] DateTimeOffset OperatingUtc,
    DateTimeOffset? EndedUtc,
    DateTimeOffset? StoppedUtc,
    [property: JsonRequired] string Status,
    [property: JsonRequired] OrganizationCrewDutyClaimState Claim,
    OrganizationCrewDutyExpiryState? Expiry,
    OrganizationCrewDutyFaultState? Fault,
    [property: JsonRequired] long ReserveBytes)
{
    /// <summary>
    /// These init members sit outside the constructor and carry no JsonRequired, so a payload may
    /// omit them; PrincipalKind and Role then keep their empty-string defaults.
    /// </summary>
    public string PrincipalKind { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public Guid TargetId { get; init; }
    /// <summary>
    /// Era starts null when not set, unlike the other strings here.
    /// </summary>
    public string Era { get; init; } = null!;
}
