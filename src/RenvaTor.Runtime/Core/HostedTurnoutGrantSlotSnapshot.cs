namespace RenvaTor.Runtime.Core;

/// <summary>
/// A hosted cab client's panel-grant slot at one moment: whether it still takes grants, whether its
/// grant is suspended (a heartbeat expiry is pending), and the grant it holds, if any.
/// </summary>
internal sealed record HostedTurnoutGrantSlotSnapshot(
    bool Open,
    bool Suspended,
    HostedTurnoutGrant? Current);
