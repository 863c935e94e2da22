using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One group of approach blocks held by one owner, issued at one revision. A group moved to a
/// successor owner names the group it replaces.
/// </summary>
internal sealed class MovableApproachReservation(
    InterlockingRouteRuntime source,
    MovableApproachOwnerLease owner,
    Guid groupId,
    Guid? operationId,
    long acquiredRevision,
    ImmutableArray<Guid> blockIds,
    string reason,
    MovableApproachReservation? predecessor = null)
{
    internal InterlockingRouteRuntime Source { get; } = source;
    internal MovableApproachOwnerLease Owner { get; } = owner;
    internal Guid GroupId { get; } = groupId;
    internal Guid? OperationId { get; } = operationId;
    internal long AcquiredRevision { get; } = acquiredRevision;
    internal ImmutableArray<Guid> BlockIds { get; } = blockIds;
    internal string Reason { get; } = reason;
    internal MovableApproachReservation? Predecessor { get; } = predecessor;

    public override string ToString() => $"MovableApproachReservation {{ GroupId = {GroupId:D} }}";
}
