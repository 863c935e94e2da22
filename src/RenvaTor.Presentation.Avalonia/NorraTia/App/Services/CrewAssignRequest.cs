using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// One crew assignment to write: the crew member or NPC persona that takes the role on the train,
/// in the ops session and territory, optionally bound to a throttle device.
/// </summary>
public sealed record CrewAssignRequest(
    Guid? CrewMemberId,
    Guid TrainId,
    int? DccAddress,
    CrewRole Role,
    Guid OpsSessionId,
    string? TerritoryCode,
    Guid? ThrottleDeviceId = null,
    Guid? NpcPersonaId = null);
