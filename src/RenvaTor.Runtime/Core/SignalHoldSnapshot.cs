using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One committed revision of a signal hold runtime: its epoch and scope, whether it is still active,
/// the held claims in canonical order and the set of held signals, with the owner and token
/// lifetimes, the receipts retained, and the revisions reserved so every hold can still end.
/// </summary>
internal sealed record SignalHoldSnapshot(
    SignalHoldRuntime Source,
    Guid RuntimeEpoch,
    SimulationExecutionScope Scope,
    long Revision,
    bool Active,
    ImmutableArray<SignalHoldClaim> Claims,
    FrozenSet<Guid> HeldSignals)
{
    internal ImmutableDictionary<Guid, SignalHoldOwnerLifecycle> OwnerLifetimes { get; init; }
        = ImmutableDictionary<Guid, SignalHoldOwnerLifecycle>.Empty;
    internal ImmutableDictionary<Guid, SignalHoldTokenLifecycle> TokenLifetimes { get; init; }
        = ImmutableDictionary<Guid, SignalHoldTokenLifecycle>.Empty;
    internal int RetainedReceipts { get; init; }
    internal long ReservedTerminalRevisions { get; init; }
}
