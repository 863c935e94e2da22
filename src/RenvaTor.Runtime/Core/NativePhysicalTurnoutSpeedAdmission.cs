/*
 * Decides whether a physical turnout traversal may use a speed step: Evaluate runs the turnout
 * speed rules once per scope and intersects the decisions, and Protect adds source-generation and
 * point-refusal checks around it, returning a refusal reason or null.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System;

internal sealed record NativePhysicalTurnoutSpeedAdmission(NativeTurnoutSpeedRules Rules, ImmutableArray<NativePhysicalTurnoutSpeedScope> Scopes, SourceTenureProof Generation, Func<string>? PointRefusal = null, string? CaptureRefusal = null)
{
    internal NativeTurnoutSpeedDecision Evaluate(DateTimeOffset at, NativeRuleEvaluationBudget? budget = null)
    {
        // One budget spans all scopes, so budget.Used totals the evaluation across every scope.
        budget ??= new NativeRuleEvaluationBudget();
        NativeTurnoutSpeedDecision? result = null;
        foreach (NativePhysicalTurnoutSpeedScope item in Scopes)
        {
            NativeRuleScope taken = item.Scope;
            // The scope is re-dated to the UTC date of at, and element classes that are not known
            // are passed as null.
            NativeRuleScope dated = new(
                taken.OrganizationId,
                taken.LayoutId,
                DateOnly.FromDateTime(at.UtcDateTime),
                taken.DivisionId,
                taken.SubdivisionId,
                taken.DistrictId,
                taken.CellId,
                taken.ElementInstanceId,
                taken.ElementClassesKnown ? taken.ElementClasses : null,
                taken.DivisionKnown,
                taken.SubdivisionKnown);
            NativeTurnoutSpeedDecision decision = Rules.Evaluate(item.Facts, at, dated, budget);
            // The first decision seeds the result, and each later one narrows it through
            // Intersect.
            result = result is null ? decision : NativeTurnoutSpeedDecision.Intersect(result, decision);
        }
        // With no scopes, a capture refusal becomes an undetermined decision that carries the
        // capture reason.
        if (result is null && CaptureRefusal is { } mandatory)
        {
            return new NativeTurnoutSpeedDecision(
                null,
                null,
                mandatory,
                Rules.Provenance,
                ImmutableArray<NativeOperatingRuleEvidence>.Empty,
                ImmutableArray<NativeTurnoutSpeedAction>.Empty,
                ImmutableArray<NativeOperatingRuleInvocation>.Empty,
                budget.Used);
        }
        // Matched or undetermined results become undetermined with the capture reason, while a
        // result with Matched false is kept as it is.
        if (result is { Matched: true or null } && CaptureRefusal is { } capture)
        {
            result = result with { Matched = null, Reason = capture };
        }
        return result!;
    }

    internal string? Protect(int step, decimal? mph, DateTimeOffset at, NativeRuleEvaluationBudget? budget)
    {
        // Steps of 1 or less are never refused.
        if (step <= 1)
        {
            return null;
        }
        if (!Generation.IsValid)
        {
            return "turnout_speed_traversal_changed";
        }
        if (PointRefusal?.Invoke() is { } taken)
        {
            return taken;
        }
        if (Evaluate(at, budget)?.CandidateRefusal(step, mph) is { } refusal)
        {
            return refusal;
        }
        // Both checks are repeated after evaluation, so a change during it still refuses.
        return Generation.IsValid ? PointRefusal?.Invoke() : "turnout_speed_traversal_changed";
    }
}
