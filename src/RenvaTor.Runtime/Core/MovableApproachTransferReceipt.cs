using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The move of every group a withdrawn owner held to its successor, under one operation id and one
/// revision, in the order the groups were acquired.
/// </summary>
internal sealed class MovableApproachTransferReceipt(
    InterlockingRouteRuntime source,
    MovableApproachOwnerLease withdrawn,
    MovableApproachOwnerLease successor,
    Guid operationId,
    long revision,
    ImmutableArray<MovableApproachTransferPair> pairs)
{
    internal InterlockingRouteRuntime Source { get; } = source;
    internal MovableApproachOwnerLease Withdrawn { get; } = withdrawn;
    internal MovableApproachOwnerLease Successor { get; } = successor;
    internal Guid OperationId { get; } = operationId;
    internal long Revision { get; } = revision;
    internal ImmutableArray<MovableApproachTransferPair> Pairs { get; } = pairs;
}
