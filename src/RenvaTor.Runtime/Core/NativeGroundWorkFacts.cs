namespace RenvaTor.Runtime.Core;

/// <summary>
/// What the ground-work rules read about one ground job action: the job, its train, the role and
/// action, the order acted on, whether the train stands, who is assigned and holding, the block the
/// train stands in, and the principal acting ("Human" or "Npc").
/// </summary>
internal sealed record NativeGroundWorkFacts(
    Guid JobId,
    Guid TrainId,
    string Role,
    string Action,
    Guid? OrderId,
    bool Stopped,
    bool EngineerAssigned,
    bool ConductorAssigned,
    bool ConductorHeld,
    bool BriefingReviewed,
    Guid? BlockId,
    Guid PrincipalId,
    string PrincipalKind);
