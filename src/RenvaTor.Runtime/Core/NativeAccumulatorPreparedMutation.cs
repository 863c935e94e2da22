namespace RenvaTor.Runtime.Core;

/// <summary>
/// A batch prepared against one revision of one owner. It can be committed once, and only by the
/// owner that prepared it.
/// </summary>
internal sealed class NativeAccumulatorPreparedMutation
{
    private readonly NativeAccumulatorState owner;
    private readonly object identity;
    private int consumed;

    internal NativeAccumulatorPreparedMutation(
        NativeAccumulatorState owner,
        object identity,
        Guid ownerEpoch,
        long predecessorRevision,
        NativeAccumulatorSnapshot next)
    {
        this.owner = owner;
        this.identity = identity;
        OwnerEpoch = ownerEpoch;
        PredecessorRevision = predecessorRevision;
        Next = next;
    }

    internal Guid OwnerEpoch { get; }
    internal long PredecessorRevision { get; }
    internal NativeAccumulatorSnapshot Next { get; }
    internal bool IsConsumed => Volatile.Read(ref consumed) != 0;

    internal bool BelongsTo(NativeAccumulatorState state, object preparationIdentity) =>
        ReferenceEquals(owner, state) && ReferenceEquals(identity, preparationIdentity);

    internal void MarkConsumed() => Volatile.Write(ref consumed, 1);
}
