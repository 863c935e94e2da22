/*
 * Holds the inputs for native signal direction evaluation and a computed result ready to publish.
 * The preview's Tick joins its states with the evidence, holds, inputs and blocks into one
 * SignalEvaluationTick.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeSignalDirectionContext(
    object Owner,
    long CoverageRevision,
    InterlockingRouteSnapshot Interlocking,
    ImmutableDictionary<Guid, SignalRouteViewKey> Selected,
    ImmutableDictionary<Guid, IReadOnlySet<SignalRelation>> Relations,
    ImmutableHashSet<Guid> GovernedMasts,
    ImmutableHashSet<Guid> PermittedMasts,
    ImmutableHashSet<Guid> DirectionalMasts,
    ImmutableHashSet<Guid> BlockedSources);

/// <summary>
/// In Tick, keys found only in PreviousStates produce no change entry, and a key new in States gets
/// a change with no earlier state.
/// </summary>
internal sealed record NativeSignalDirectionPreview(
    object Owner,
    long TickSequence,
    SignalPhaseEvidence Evidence,
    SignalEvaluationTick PreviousTick,
    IReadOnlyDictionary<Guid, SignalEvaluationState> PreviousStates,
    IReadOnlyDictionary<Guid, SignalEvaluationState> States,
    SignalHoldSnapshot Holds,
    SignalFeedbackSnapshot Inputs,
    BlockOccupancySnapshot Blocks)
{
    /// <summary>
    /// The tick this preview would publish: its rows over the evidence, holds, inputs and blocks it
    /// was computed from, with the changes from the previous states in key order.
    /// </summary>
    internal SignalEvaluationTick Tick => new(
        Evidence.Scope.LayoutId, Evidence.RuntimeEpoch, TickSequence, Evidence.Scope, Inputs.InputEpochs, States,
        States.Where(row => !PreviousStates.TryGetValue(row.Key, out var before) || before != row.Value)
            .OrderBy(row => row.Key)
            .Select(row => new SignalEvaluationChange(PreviousStates.GetValueOrDefault(row.Key)!, row.Value))
            .ToArray())
    {
        // Interlocking and the turnout and direction fields come from the evidence, while holds,
        // feedback and occupancy come from the preview's own snapshots, so the tick carries the
        // exact inputs it was computed from.
        ManualTurnouts = Evidence.ManualTurnouts,
        Interlocking = Evidence.Interlocking,
        PoweredTurnouts = Evidence.PoweredTurnouts,
        OwnedHolds = Holds,
        NativeDirections = Evidence.NativeDirections,
        Feedback = Inputs,
        Occupancy = Blocks,
    };
}
