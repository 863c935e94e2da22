/*
 * Turns a calculated stop into the list of blocks that cause it. Blocks extracts those block ids
 * from the hold reasons, and Permits checks that every one is shared with the partner and holds no
 * other train.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

internal static class NativeCouplingCallOn
{
    private const string NotClear = "signal_block_not_clear:";
    private const string Occupied = "signal_block_occupied:";

    /// <summary>
    /// Returns empty unless the signal is automatic and shows a calculated stop that is not held,
    /// dark or route-controlled and has at least one hold reason.
    /// </summary>
    internal static ImmutableArray<Guid> Blocks(
        SignalEvaluationState? state,
        bool automatic) =>
        !automatic || state is null || !state.Indication.Result.IsStop ||
        state.Indication.IsHeld || state.Indication.IsDark ||
        state.RouteControlled ||
        state.Authority != SignalAspectAuthority.Calculated ||
        state.HoldReasons.Count == 0
            ? ImmutableArray<Guid>.Empty
            : ExactReasons(state.HoldReasons);

    internal static bool Permits(
        ImmutableArray<Guid> blocks,
        IReadOnlyCollection<Guid> partnerBlocks,
        Func<Guid, bool> otherTrainIn)
    {
        // Empty or default blocks never permit. otherTrainIn is called only for blocks already
        // found in partnerBlocks, and the check stops at the first block that fails.
        return !blocks.IsDefaultOrEmpty &&
               blocks.All(block => partnerBlocks.Contains(block) &&
                                   !otherTrainIn(block));
    }

    private static ImmutableArray<Guid> ExactReasons(
        IReadOnlyCollection<string> reasons)
    {
        var output = ImmutableArray.CreateBuilder<Guid>();
        foreach (var reason in reasons)
        {
            var raw = reason.StartsWith(NotClear, StringComparison.Ordinal)
                ? reason.Substring(NotClear.Length)
                : reason.StartsWith(Occupied, StringComparison.Ordinal)
                    ? reason.Substring(Occupied.Length)
                    : null;
            // The result is all or nothing: one reason with neither prefix, or with an unparsable
            // or empty GUID, empties it. For example, occupied:g1 plus not_clear:g1 gives [g1],
            // but adding any other reason gives [].
            if (raw is null || !Guid.TryParse(raw, out var block) ||
                block == Guid.Empty)
                return ImmutableArray<Guid>.Empty;
            if (!output.Contains(block))
                output.Add(block);
        }

        return output.ToImmutable();
    }
}
