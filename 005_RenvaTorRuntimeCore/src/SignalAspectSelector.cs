using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Record equality compares these collections by reference, so two contexts holding equal contents
/// in separate instances are unequal.
/// </summary>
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
/// Holds the previous tick's states beside the current ones, so one preview can compare them.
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
    BlockOccupancySnapshot Blocks);
