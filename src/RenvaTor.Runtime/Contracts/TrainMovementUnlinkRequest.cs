namespace RenvaTor.Runtime.Contracts;

/// <summary>Asks the connection to unlink one member address from its consist's top slot.</summary>
public sealed record TrainMovementUnlinkRequest(
    Guid LayoutId,
    Guid TrainId,
    Guid ConnectionId,
    int MemberAddress,
    int TopSlot);
