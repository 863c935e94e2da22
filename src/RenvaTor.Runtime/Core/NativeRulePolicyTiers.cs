using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Immutable fold for DisP-026's three-tier rule/parameter order (schedule,
/// then owner, then product). Rows are priority first; a missing tier falls
/// through, an unknown selected row is unresolved, and equal priority whose
/// selected values differ under the supplied schema semantics is a visible
/// conflict. The stable source ordering is therefore never an implicit winner.
/// </summary>
public static class NativeRulePolicyTiers
{
    /// <summary>
    /// Returns the first tier that has a matching row. Sources hold the winner, the two differing
    /// rows of a conflict, or the unresolved row. Lower priority numbers are tried first.
    /// </summary>
    public static (NativeRulePolicyTierOutcome Outcome, int SelectedIndex, ImmutableArray<int> Sources)
        Decide(
            IReadOnlyList<(SchedulePolicyTier Tier, int Priority, bool? Matched)> rows,
            Func<int, int, bool> sameValue)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(sameValue);
        foreach (var tier in new[]
        {
            SchedulePolicyTier.Schedule,
            SchedulePolicyTier.Owner,
            SchedulePolicyTier.Product,
        })
        {
            int? selected = null;
            foreach (var index in Enumerable.Range(0, rows.Count)
                .Where(index => rows[index].Tier == tier)
                .OrderBy(index => rows[index].Priority))
            {
                var row = rows[index];
                // Only rows with the selected row's priority can conflict with it. The first
                // higher number ends this tier.
                if (selected is int chosen && row.Priority != rows[chosen].Priority)
                    break;
                // An unknown match stops the whole fold, even if a later tier would match.
                if (row.Matched is null)
                {
                    return (
                        NativeRulePolicyTierOutcome.Unresolved,
                        -1,
                        ImmutableCollectionsMarshal.AsImmutableArray(new[] { index }));
                }

                if (!row.Matched.Value)
                    continue;
                if (selected is int same)
                {
                    // Equal-priority matches whose values agree keep the first index.
                    if (!sameValue(same, index))
                        return (
                            NativeRulePolicyTierOutcome.Conflict,
                            -1,
                            ImmutableCollectionsMarshal.AsImmutableArray(new[] { same, index }));
                    continue;
                }

                selected = index;
            }

            // A tier with no match falls through to the next.
            if (selected is int winner)
                return (
                    NativeRulePolicyTierOutcome.Decided,
                    winner,
                    ImmutableCollectionsMarshal.AsImmutableArray(new[] { winner }));
        }

        return (
            NativeRulePolicyTierOutcome.Missing,
            -1,
            ImmutableArray<int>.Empty);
    }
}
