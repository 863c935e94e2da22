using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;

/// <summary>
/// How far a run may go when the goal invites a stopping point. A run targeted at a block is run
/// through; a run targeted at nothing — a stop the operator calls — stops for the first state that
/// is decided. The train occupies the block it has entered whole, so the run reverses only when the
/// goal asks it to (ADR-0160).
/// </summary>
/// <param name="MayReverse">May the destination be behind the train, so that it comes back?</param>
/// <param name="TrainLengthMm">
/// The run's own report of how long the train is. The goal knows a route's length and nothing of a
/// train's, so the run says it here rather than letting the length be invented inside the search.
/// Without it the run cannot find a reversal and does not attempt one.
/// </param>
internal sealed record RunToReversalAllowance(bool MayReverse, double? TrainLengthMm)
{
    /// <summary>Run forward to the destination, and do not reverse.</summary>
    internal static RunToReversalAllowance None { get; } = new(false, null);

    /// <summary>
    /// Why the goal asked it of this run, or no — returns a refusal the goal could not have made
    /// either: a goal that reverses while staying needs a length to reverse with from then on, which
    /// the run cannot supply from there.
    /// </summary>
    internal string? Refusal { get; init; }

    /// <summary>Is the train still at the start of the run?</summary>
    internal bool AtStart { get; init; } = true;
}

/// <summary>The exact physical run from one block to another.</summary>
/// <param name="StartBlockId">Starting occupancy block.</param>
/// <param name="RequestedDestinationBlockId">Requested destination block.</param>
/// <param name="EndBlockId">Block occupied at the end of the found path.</param>
/// <param name="Blocks">Blocks in travel order.</param>
/// <param name="Edges">Directed edges in travel order.</param>
/// <param name="Turnouts">Required turnout positions with their normal-comparison identity.</param>
/// <param name="CostMm">Total known length in millimetres.</param>
/// <param name="DivergingTurnouts">Number of turnouts crossed on the diverging route.</param>
internal sealed record RunToPath(
    Guid StartBlockId,
    Guid RequestedDestinationBlockId,
    Guid EndBlockId,
    System.Collections.Immutable.ImmutableArray<Guid> Blocks,
    System.Collections.Immutable.ImmutableArray<Guid> Edges,
    System.Collections.Immutable.ImmutableArray<(TurnoutIdentity Identity, TurnoutPosition Position)> Turnouts,
    double CostMm,
    int DivergingTurnouts)
{
    /// <summary>
    /// A block along the way that is known to be unoccupied but whose length has not been measured:
    /// the most that can be said is that there is at least that much of way. Nothing stops at or
    /// departs from it, and reaching past it depends on what is on it, so a path through one is not
    /// definitive (ADR-0160).
    /// </summary>
    internal Guid? DarkBlockId { get; init; }

    /// <summary>Whether the path reaches past a block of unknown length (ADR-0160).</summary>
    internal bool StopsAtDarkBoundary => DarkBlockId is not null;
}

/// <summary>The result of trying to find a run.</summary>
/// <param name="Path">The least-cost path; null when the destination is not reachable within the maximum.</param>
/// <param name="Refusal">Refusal reason when <paramref name="Path"/> is null.</param>
internal sealed record RunToPathResult(RunToPath? Path, RunToPathRefusal Refusal, Guid? DarkBlockId = null)
{
    /// <summary>
    /// The first block along the way whose length has not been measured. The run is cut off just
    /// before it, because reaching past it depends on what is on it:
    /// <see cref="RunToPathRefusal.ReachesUnmeasuredBlock"/>.
    /// </summary>
    internal Guid? UnmeasuredBlockId { get; init; }

    /// <summary>Whether a run was found.</summary>
    internal bool Found => Path is not null;

    /// <summary>
    /// Whether the train reverses at the start of the run, before it moves on. Reversals along the
    /// way are given by <see cref="ReversalBlocks"/>. (ADR-0160.)
    /// </summary>
    internal bool ReversesAtStart { get; init; }

    /// <summary>
    /// The blocks, in the order the train's head crosses them, at which the reversal occurs (ADR-0160).
    /// Empty when the destination lies ahead of the train. Ends reverse too — at the beginning of the
    /// run when <see cref="ReversesAtStart"/>, else at <see cref="RunToPath.EndBlockId"/> — even
    /// though the whole body already occupies what is there.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<Guid> ReversalBlocks { get; init; } =
        System.Collections.Immutable.ImmutableArray<Guid>.Empty;

    /// <summary>Whether the train is faced another way somewhere along this way. (ADR-0160.)</summary>
    internal bool Reverses =>
        ReversesAtStart || !ReversalBlocks.IsDefaultOrEmpty;
}
