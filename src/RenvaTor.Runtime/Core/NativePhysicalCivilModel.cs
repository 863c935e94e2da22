/*
 * Merges civil speed rule results for admission scopes and occupancy events into one decision,
 * using NativeCivilSpeedDecision.Intersect. Protect turns that decision into a refusal for a
 * candidate step and projected speed.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalCivilScope(NativeCivilSpeedAdmissionFacts Facts, NativeRuleScope Scope);
internal sealed record NativePhysicalCivilEvent(
    NativeCivilOccupancyFacts Facts,
    NativeRuleScope Scope,
    SourceTenureProof Proof,
    string? Refusal = null);

internal sealed record NativePhysicalCivilAdmission(
    NativeCivilSpeedRules Rules,
    ImmutableArray<NativePhysicalCivilScope> Scopes,
    ImmutableArray<NativePhysicalCivilEvent> Events)
{
    /// <summary>
    /// An optional proof for the whole event set; when it is present but invalid, both Evaluate and
    /// Protect report civil_speed_event_changed.
    /// </summary>
    internal SourceTenureProof? EventGeneration { get; init; }
    internal NativeCivilSpeedDecision Evaluate(
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        // This one budget instance is passed to every scope and event evaluation in the call.
        budget ??= new NativeRuleEvaluationBudget();
        NativeCivilSpeedDecision? result = null;
        void Add(NativeCivilSpeedDecision decision)
        {
            result = result is null ? decision : NativeCivilSpeedDecision.Intersect(result, decision);
        }

        foreach (var physical in Scopes)
            Add(Rules.EvaluateAdmission(physical.Facts, at, At(physical.Scope, at), budget));

        foreach (var physical in Events)
        {
            // Each event is evaluated as given and again with its phase forced to RetainedEvent,
            // and both outcomes are intersected.
            var decision = NativeCivilSpeedDecision.Intersect(Rules.EvaluateOccupancy(
                physical.Facts,
                at,
                At(physical.Scope, at),
                budget),
                Rules.EvaluateOccupancy(
                    physical.Facts with { Phase = NativeCivilOccupancyPhase.RetainedEvent },
                    at,
                    At(physical.Scope, at),
                    budget));
            // An event whose proof is invalid, or whose refusal is set without an explicit
            // non-match, becomes undetermined, with its refusal or civil_speed_event_changed as
            // the reason.
            if (!physical.Proof.IsValid ||
                (physical.Refusal is not null && decision.Matched is not false))
            {
                decision = decision with
                {
                    Matched = null,
                    Reason = physical.Refusal ?? "civil_speed_event_changed"
                };
            }
            Add(decision);
        }
        return EventGeneration is not null && !EventGeneration.IsValid
            ? new NativeCivilSpeedDecision(null, null, "civil_speed_event_changed", Rules.Provenance, [], [], [], 0, null, null)
            : result!;
    }

    internal string? Protect(
        int step,
        decimal? projectedMph,
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        var decision = Evaluate(at, budget);
        // Evaluation still runs first, but an invalid generation or event proof overrides its
        // outcome.
        return EventGeneration?.IsValid == false ||
               Events.Any(row => !row.Proof.IsValid)
            ? "civil_speed_event_changed"
            : decision?.CandidateRefusal(step, projectedMph);
    }

    /// <summary>
    /// Copies the scope with its date set to the UTC calendar day of at, so 23:30 at offset -05:00
    /// falls on the next UTC day; element classes survive only when marked known.
    /// </summary>
    private static NativeRuleScope? At(NativeRuleScope? scope, DateTimeOffset at) => scope is null
        ? null
        : new(
            scope.OrganizationId, scope.LayoutId, DateOnly.FromDateTime(at.UtcDateTime),
            scope.DivisionId, scope.SubdivisionId, scope.DistrictId, scope.CellId, scope.ElementInstanceId,
            scope.ElementClassesKnown ? scope.ElementClasses : null,
            scope.DivisionKnown, scope.SubdivisionKnown);
}
