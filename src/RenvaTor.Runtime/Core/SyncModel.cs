using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One Train's authoritative sync state: its name and naming provenance, its set flag,
/// the Guid it was left by (if any), its direct Members, and its current placement.
/// </summary>
internal sealed record DesktopTrainSyncState(
    Guid TrainId,
    string Name,
    string NameOrigin,
    Guid? LeftBy,
    bool IsSet,
    ImmutableArray<DesktopTrainSyncMember> Members,
    DesktopTrainSyncPlacement Placement);

/// <summary>
/// An incremental Train fact: either an upsert carrying the Train's current state, or a
/// Removal that carries no state and may name the Train it was absorbed into. Revision is
/// the per-Train sequence the change was authored at.
/// </summary>
internal sealed record DesktopTrainSyncChange(
    Guid TrainId,
    long Revision,
    bool Removed,
    string? Name,
    string? NameOrigin,
    Guid? LeftBy,
    bool IsSet,
    ImmutableArray<DesktopTrainSyncMember>? Members,
    DesktopTrainSyncPlacement? Placement,
    Guid? AbsorbedInto)
{
    /// <summary>
    /// Copies every field of the state into the change, with Removed false and AbsorbedInto null,
    /// so an upsert never names an absorbing Train. The revision is taken as given; nothing here
    /// checks that it rises per Train.
    /// </summary>
    internal static DesktopTrainSyncChange Upsert(DesktopTrainSyncState state, long revision)
        => new(state.TrainId, revision, false,
            state.Name, state.NameOrigin, state.LeftBy, state.IsSet, state.Members, state.Placement, null);

    /// <summary>
    /// A removal leaves Name, NameOrigin, LeftBy, Members and Placement null and IsSet false.
    /// Readers must check Removed before reading them, because a null Members here means no state
    /// at all, not an empty member list. AbsorbedInto stays null unless the caller supplies it.
    /// </summary>
    internal static DesktopTrainSyncChange Removal(Guid trainId, long revision, Guid? absorbedInto = null)
        => new(trainId, revision, true, null, null, null, false, null, null, absorbedInto);
}

/// <summary>One sync batch: the Train facts recorded for one authored operation.</summary>
internal sealed record DesktopTrainSyncBatch(Guid OperationId, ImmutableArray<DesktopTrainSyncChange> Trains);

/// <summary>
/// How one Train fared: the revision reported for it and the outcome verdict.
/// </summary>
internal sealed record DesktopTrainSyncTrainOutcome(Guid TrainId, long Revision, string Outcome);

/// <summary>
/// The account of one batch: whether it succeeded, whether it was a replay, the per-Train
/// outcomes, and the Trains that were emptied.
/// </summary>
internal sealed record DesktopTrainSyncReceipt(
    bool Success,
    Guid OperationId,
    bool Replayed,
    ImmutableArray<DesktopTrainSyncTrainOutcome> Trains,
    ImmutableArray<Guid> Emptied);
