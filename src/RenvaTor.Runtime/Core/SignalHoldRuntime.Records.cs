/*
 * Holds the runtime's whole state as one immutable record; each commit replaces it with a new
 * record rather than editing it. Transfer receipts are kept alongside. Owners and tokens are kept
 * separately from their active subsets, so withdrawn owners and released tokens stay known for
 * identity checks. Acquisition receipts are keyed by owner and operation identity for replay. Each
 * State carries the snapshot published for it.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Immutable runtime state and transfer receipt records.
/// </summary>
internal sealed partial class SignalHoldRuntime
{
    private sealed record State(
        ImmutableDictionary<Guid, SignalHoldOwnerLease> Owners,
        ImmutableHashSet<Guid> ActiveOwners,
        ImmutableDictionary<Guid, SignalHoldToken> Tokens,
        ImmutableHashSet<Guid> ActiveTokens,
        ImmutableDictionary<(Guid OwnerId, Guid OperationId), SignalHoldToken> Acquires,
        ImmutableDictionary<(Guid OwnerId, Guid OperationId), SignalHoldBatchReceipt>
            BatchAcquires,
        ImmutableDictionary<Guid, TransferReceipt> Transfers,
        SignalHoldSnapshot Snapshot)
    {
        internal ImmutableDictionary<Guid, SignalHoldOwnerLifecycle> OwnerLifetimes { get; init; }
            = ImmutableDictionary<Guid, SignalHoldOwnerLifecycle>.Empty;
        internal ImmutableDictionary<Guid, SignalHoldTokenLifecycle> TokenLifetimes { get; init; }
            = ImmutableDictionary<Guid, SignalHoldTokenLifecycle>.Empty;
        internal ImmutableDictionary<Guid, SignalHoldToken> Successors { get; init; }
            = ImmutableDictionary<Guid, SignalHoldToken>.Empty;
    }

    private sealed record TransferReceipt(
        SignalHoldOwnerLease Source,
        SignalHoldOwnerLease Successor,
        ImmutableArray<SignalHoldToken> Tokens);
}
