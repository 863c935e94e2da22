/*
 * Holds the outcome of a turnout speed rule check and merges such outcomes: Intersect keeps the
 * lower limit and appends evidence, actions and invocations, and CandidateRefusal turns a decision
 * into a refusal code or null for a movement step.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Immutable;
using System.Text.Json;

using RenvaTor.Runtime.Contracts;

internal sealed record NativeTurnoutSpeedDecision(
    bool? Matched,
    decimal? MaximumSpeedMph,
    string? Reason,
    NativeTrainMovementSourceProvenance Provenance,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeTurnoutSpeedAction> Actions,
    ImmutableArray<NativeOperatingRuleInvocation> Invocations,
    int Work,
    NativeTurnoutSpeedFacts? Facts = null)
{
    internal static NativeTurnoutSpeedDecision Intersect(
        NativeTurnoutSpeedDecision left,
        NativeTurnoutSpeedDecision right)
    {
        // Provenance and Facts come from left; Matched becomes null if either side is null,
        // otherwise true when either side matched.
        return left with
        {
            Matched = left.Matched is not null && right.Matched is not null
                ? left.Matched.GetValueOrDefault() || right.Matched.GetValueOrDefault()
                : null,
            MaximumSpeedMph = Minimum(left.MaximumSpeedMph, right.MaximumSpeedMph),
            Reason = left.Matched is null
                ? left.Reason
                : right.Matched is not null
                    ? left.Reason ?? right.Reason
                    : right.Reason,
            Evidence = left.Evidence.AddRange(right.Evidence),
            Actions = left.Actions.AddRange(right.Actions),
            Invocations = left.Invocations.AddRange(right.Invocations),
            Work = left.Work + right.Work,
        };
    }

    internal string? CandidateRefusal(int step, decimal? projectedMph)
    {
        // Steps at or below one are never refused.
        if (step <= 1)
        {
            return null;
        }

        if (Matched is null)
        {
            return Reason ?? "turnout_speed_rule_unresolved";
        }

        if (MaximumSpeedMph is not decimal maximum)
        {
            return null;
        }

        if (projectedMph is null)
        {
            return "turnout_speed_rule_projection_required";
        }

        // With a 30 mph limit, a projected 35 is refused and 30 passes.
        return projectedMph.Value > maximum
            ? "turnout_speed_rule_speed_exceeded"
            : null;
    }

    /// <summary>
    /// Null means no limit, so (null, 25) gives 25.
    /// </summary>
    internal static decimal? Minimum(decimal? left, decimal? right)
    {
        return left is null
            ? right
            : right is null ? left : Math.Min(left.Value, right.Value);
    }
}
