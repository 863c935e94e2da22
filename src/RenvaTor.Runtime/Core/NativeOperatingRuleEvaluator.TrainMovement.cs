/*
 * Holds one train speed-limit decision, folds several decisions so the strictest limit wins, and
 * checks a candidate step and projected speed against the result. Intersect merges two decisions;
 * CandidateRefusal returns a refusal code or null.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeTrainSpeedLimitDecision(
    bool? Matched,
    int? MaximumStep,
    decimal? MaximumSpeedMph,
    string? Reason,
    NativeTrainMovementSourceProvenance? Provenance,
    NativeTrainMovementFacts? Facts,
    DateTimeOffset OperatingTimeUtc,
    ImmutableArray<NativeOperatingRuleEvidence> Evidence,
    ImmutableArray<NativeTrainSpeedLimitAction> Actions,
    ImmutableArray<NativeOperatingRuleInvocation> Invocations,
    int Work,
    NativeSimulationTrainMovementFacts? SimulationFacts = null)
{
    /// <summary>
    /// If either side's Matched is unresolved, the result is unresolved; otherwise it matches if
    /// either side matched. Each limit takes the lower value, so limits of 40 and 25 mph give 25.
    /// Evidence, actions and invocations are concatenated, and work is summed.
    /// </summary>
    internal static NativeTrainSpeedLimitDecision Intersect(NativeTrainSpeedLimitDecision first, NativeTrainSpeedLimitDecision next)
    {
        return first with
        {
            Matched = first.Matched is not null && next.Matched is not null ? first.Matched.Value || next.Matched.Value : null,
            MaximumStep = Minimum(first.MaximumStep, next.MaximumStep),
            MaximumSpeedMph = Minimum(first.MaximumSpeedMph, next.MaximumSpeedMph),
            Reason = first.Matched is null && next.Matched is not null ? first.Reason : first.Matched is not null && next.Matched is not null ? first.Reason ?? next.Reason : next.Reason,
            Evidence = first.Evidence.AddRange(next.Evidence),
            Actions = first.Actions.AddRange(next.Actions),
            Invocations = first.Invocations.AddRange(next.Invocations),
            Work = first.Work + next.Work
        };
    }

    internal static T? Minimum<T>(T? first, T? next) where T : struct, IComparable<T>
    {
        // A null bound means no limit, so the other value wins; ties keep first.
        return first is null ? next : next is null ? first : first.Value.CompareTo(next.Value) <= 0 ? first : next;
    }

    /// <summary>
    /// A step of 1 or below is always allowed. Checks run in order: unresolved rule, then step
    /// limit, then speed limit. A speed limit with no projection refuses.
    /// </summary>
    internal string? CandidateRefusal(int step, decimal? projectedMph)
    {
        if (step <= 1)
        {
            return null;
        }

        if (Matched is null)
        {
            return Reason ?? "train_speed_limit_rule_unresolved";
        }

        if (MaximumStep is int maximumStep && step > maximumStep)
        {
            return "train_speed_limit_rule_step_exceeded";
        }

        if (MaximumSpeedMph is decimal maximumSpeed && (projectedMph is not decimal projected || projected > maximumSpeed))
        {
            return projectedMph is null ? "train_speed_limit_rule_projection_required" : "train_speed_limit_rule_speed_exceeded";
        }

        return null;
    }
}
