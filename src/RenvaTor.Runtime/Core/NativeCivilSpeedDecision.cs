/*
 * Holds one civil speed decision: whether a rule matched, an optional speed cap, and the evidence,
 * actions, invocations and work behind it. Intersect merges two decisions, keeping the lower cap
 * via Minimum, and CandidateRefusal checks a step's projected speed against the result.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A null Matched marks the decision as unresolved, and a null MaximumSpeedMph leaves speed
/// unchecked.
/// </summary>
internal sealed record NativeCivilSpeedDecision(
    bool? Matched,
    decimal? MaximumSpeedMph,
    string? Reason,
    NativeTrainMovementSourceProvenance Provenance,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeCivilSpeedAction> Actions,
    ImmutableArray<NativeOperatingRuleInvocation> Invocations,
    int Work,
    NativeCivilSpeedAdmissionFacts? AdmissionFacts = null,
    NativeCivilOccupancyFacts? OccupancyFacts = null)
{
    /// <summary>
    /// If either side is unresolved, the result is unresolved and uses that side's reason (the
    /// right one's when both are). Provenance and the facts always come from the left.
    /// </summary>
    internal static NativeCivilSpeedDecision Intersect(
        NativeCivilSpeedDecision left,
        NativeCivilSpeedDecision right) => left with
    {
        Matched = left.Matched is not null && right.Matched is not null
            ? left.Matched.Value || right.Matched.Value
            : null,
        MaximumSpeedMph = Minimum(left.MaximumSpeedMph, right.MaximumSpeedMph),
        Reason = left.Matched is not null && right.Matched is not null
            ? left.Reason ?? right.Reason
            : right.Matched is null ? right.Reason : left.Reason,
        Evidence = left.Evidence.AddRange(right.Evidence),
        Actions = left.Actions.AddRange(right.Actions),
        Invocations = left.Invocations.AddRange(right.Invocations),
        Work = left.Work + right.Work,
    };

    internal string? CandidateRefusal(int step, decimal? projectedMph)
    {
        // Steps 0 and 1 are never refused, whatever the decision holds.
        if (step <= 1) return null;
        // An unresolved decision refuses even when no cap is set, because this check runs before
        // the cap is read.
        if (Matched is null) return Reason ?? "civil_speed_rule_unresolved";
        if (MaximumSpeedMph is not decimal maximum) return null;
        if (projectedMph is null) return "civil_speed_rule_projection_required";
        // Reaching the cap exactly passes: with a cap of 25, a projection of 25 gives null and
        // 25.5 is refused.
        return projectedMph.Value > maximum ? "civil_speed_rule_speed_exceeded" : null;
    }

    /// <summary>
    /// A missing side never wins, so null and 40 give 40, while 30 and 40 give 30.
    /// </summary>
    internal static decimal? Minimum(decimal? left, decimal? right) =>
        left is not null && right is not null ? Math.Min(left.Value, right.Value) : left ?? right;
}
