namespace RenvaTor.Runtime.Core;

/// <summary>
/// One owner opened on an interlocking's approach bookkeeping. Reservations are issued to this exact
/// instance; a copy with equal fields is refused.
/// </summary>
internal sealed class MovableApproachOwnerLease(
    InterlockingRouteRuntime source,
    Guid ownerId,
    SimulationExecutionScope scope,
    MovableApproachOwnerBinding binding)
{
    internal InterlockingRouteRuntime Source { get; } = source;
    internal Guid OwnerId { get; } = ownerId;
    internal SimulationExecutionScope Scope { get; } = scope;
    internal MovableApproachOwnerBinding Binding { get; } = binding;

    public override string ToString() => $"MovableApproachOwnerLease {{ OwnerId = {OwnerId:D} }}";
}
