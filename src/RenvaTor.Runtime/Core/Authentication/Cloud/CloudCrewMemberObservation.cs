namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// One crew member as observed from the cloud: directory identity plus
/// display status, with at most one active run assignment.
/// </summary>
internal sealed record CloudCrewMemberObservation(
    Guid CrewMemberId,
    Guid OrganizationId,
    string Name,
    string Callsign,
    Guid? UserId,
    string Status,
    Guid? ActiveAssignmentId,
    DateTimeOffset? UpdatedAtUtc)
{
    /// <summary>
    /// Named values for Status; the field is a plain string, so it can also hold text outside this
    /// list.
    /// </summary>
    internal const string Available = "Available";
    internal const string OnDuty = "OnDuty";
    internal const string OffDuty = "OffDuty";
    internal const string Rest = "Rest";
    internal const string Unavailable = "Unavailable";
}
