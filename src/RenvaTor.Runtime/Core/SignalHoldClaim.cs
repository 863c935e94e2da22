namespace RenvaTor.Runtime.Core;

/// <summary>
/// One held signal as published in a snapshot: the token and owner, whom the owner acts for, the
/// signal, the reason, when it was acquired, and whether its owner is still active.
/// </summary>
internal sealed record SignalHoldClaim(
    Guid TokenId,
    Guid OwnerId,
    Guid PrincipalId,
    Guid AssignmentId,
    long AssignmentGeneration,
    Guid TerritoryId,
    long DelegationGeneration,
    Guid SignalNodeId,
    string Reason,
    long AcquiredRevision,
    bool OwnerActive);
