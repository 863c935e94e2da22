using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Resolves the native marker-practice setting with the regular rule-policy
/// winner. On a conflict or an unresolved tier no value is chosen, and every
/// marker rule the policy reports is named.
/// </summary>
public static class MarkerPracticeResolver
{
    /// <summary>
    /// These codes are the only reason strings a decision carries; Decided and Missing carry none.
    /// </summary>
    public const string Conflict = "marker_practice_conflict";
    public const string Unresolved = "marker_practice_unresolved";

    /// <summary>
    /// Returns the regular decision for <paramref name="action"/>.
    /// </summary>
    public static MarkerPracticeDecision Decide(
        string action,
        System.Collections.Generic.IEnumerable<MarkerPracticeCandidate> candidates)
    {
        ArgumentException.ThrowIfNullOrEmpty(action);
        ArgumentNullException.ThrowIfNull(candidates);
        // Only rows for this action take part; if none match, the policy sees an empty array.
        var rows = candidates.Where(row => row.Value.Action == action).ToImmutableArray();
        var (outcome, winner, conflict) = NativeRulePolicyTiers.Decide(
            rows.Select(row => (row.Tier, row.Priority, row.Holds)).ToArray(),
            (first, second) => rows[second].Value.SameValue(rows[first].Value));
        // Any outcome other than Decided or Missing is reported as Unresolved unless it is
        // Conflict, and every such outcome leaves the value and winning row null.
        var decision = outcome switch
        {
            NativeRulePolicyTierOutcome.Decided => new MarkerPracticeDecision(
                action, rows[winner].Value, rows[winner], null, null),
            NativeRulePolicyTierOutcome.Missing => new MarkerPracticeDecision(
                action, null, null, null, null),
            _ => new MarkerPracticeDecision(
                action, null, null,
                outcome == NativeRulePolicyTierOutcome.Conflict ? Conflict : Unresolved,
                action + ": " + string.Join(", ", conflict.Select(index =>
                    rows[index].Unresolved is { } unresolved
                        ? rows[index].RuleNumber + " (" + unresolved + ")"
                        : rows[index].RuleNumber))),
        };
        return decision;
    }
}
