/*
 * Immutable request records that carry identifiers for assigning crew to a train, binding or
 * linking a throttle device to an assignment, and releasing an assignment.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Only TrainId and Role are required; every other field defaults to null when omitted.
/// </summary>
public sealed record CloudCrewAssignRequest(
    Guid TrainId, 
    int Role, 
    Guid? CrewMemberId = null, 
    Guid? NpcPersonaId = null, 
    int? DccAddress = null,
    Guid? OpsSessionId = null,
    string? TerritoryCode = null,
    Guid? ConnectedThrottleId = null);

public sealed record CloudCrewBindThrottleRequest(
    Guid AssignmentId,
    Guid OpsSessionId,
    Guid TrainId,
    Guid DeviceId,
    int Role);

/// <summary>
/// Reason may be left out, giving null.
/// </summary>
public sealed record CloudCrewReleaseRequest(Guid AssignmentId, string? Reason = null);

public sealed record CloudCrewLinkThrottleRequest(Guid AssignmentId, Guid ThrottleDeviceId);
