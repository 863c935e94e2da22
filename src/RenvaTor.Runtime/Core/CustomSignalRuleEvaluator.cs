/*
 * Applies user-defined custom rules on top of an already computed signal state and records a
 * decision for every rule. Each rule is checked in turn: its trigger, then its optional condition,
 * then whether its override type is allowed against the baseline aspect's restrictiveness from the
 * signaling system. Eligible rules compete through Before, and only the single winner replaces the
 * indication through SignalIndicationResolver.Map. The returned state carries the new indication
 * and the per-rule decisions list, with the winner marked as applied.
 */
namespace RenvaTor.Runtime.Core;

internal static class CustomSignalRuleEvaluator
{
    internal static SignalEvaluationState Apply(
        SignalEvaluationState baseline,
        IReadOnlyList<CustomSignalRule> rules,
        SignalingSystemDefinition? system,
        RuleConditionContext context,
        CancellationToken cancellationToken = default)
    {
        // With no rules the baseline is returned as is, so its RuleDecisions are left unchanged.
        if (rules.Count == 0)
            return baseline;

        var decisions = new List<SignalRuleDecision>(rules.Count);
        CustomSignalRule? winner = null;
        // Null when there is no system or the baseline aspect code is not one of its aspects;
        // Restrict rules then cannot apply.
        int? baseRestrictiveness = system?.Aspects.TryGetValue(
            baseline.Indication.Result.AspectCode, out var baseAspectTmp) == true
            ? baseAspectTmp!.Restrictiveness
            : (int?)null;

        foreach (var rule in rules)
        {
            var triggerMatched = rule.Trigger.Evaluate(context, cancellationToken);
            // The condition is evaluated only after the trigger returns true, and a missing
            // condition counts as matched; otherwise it stays null.
            var conditionMatched = triggerMatched == true
                ? (rule.Condition is null ? true : rule.Condition.Evaluate(context, cancellationToken))
                : null;
            string? skipReason =
                triggerMatched != true ? (triggerMatched is null ? "trigger_unevaluable" : "trigger_false")
                : conditionMatched != true ? (conditionMatched is null ? "condition_unevaluable" : "condition_false")
                : null;

            // Replace is always allowed; Restrict must be strictly more restrictive than the
            // baseline, e.g. baseline 3 with rule 3 gives not_more_restrictive while rule 5 is
            // allowed; Upgrade must be strictly less restrictive and is refused outright when the
            // baseline is a safety override.
            skipReason ??= rule.OverrideType switch
            {
                SignalRuleOverrideType.Replace => null,
                SignalRuleOverrideType.Restrict when baseRestrictiveness is not null &&
                    rule.Restrictiveness <= baseRestrictiveness.Value => "not_more_restrictive",
                SignalRuleOverrideType.Restrict when baseRestrictiveness is null => "base_restrictiveness_unknown",
                SignalRuleOverrideType.Upgrade when !baseline.Indication.Result.IsSafetyOverride &&
                    baseRestrictiveness is null => "base_restrictiveness_unknown",
                SignalRuleOverrideType.Upgrade when !baseline.Indication.Result.IsSafetyOverride &&
                    rule.Restrictiveness >= baseRestrictiveness!.Value => "not_less_restrictive",
                SignalRuleOverrideType.Upgrade when baseline.Indication.Result.IsSafetyOverride => "base_safety_override",
                SignalRuleOverrideType.Restrict or SignalRuleOverrideType.Upgrade => null
            };

            // Because Before imposes a full ordering, the winner does not depend on the order of
            // the rules list.
            if (skipReason is null && (winner is null || Before(rule, winner)))
                winner = rule;

            decisions.Add(new SignalRuleDecision(
                rule.Id, triggerMatched, conditionMatched,
                skipReason is null,
                Applied: false,
                Reason: skipReason ?? "eligible"));
        }

        var indication = baseline.Indication;
        if (winner is not null)
        {
            var result = new SignalCalculationResult(
                winner.AspectCode,
                winner.AspectName,
                winner.MaxSpeedMph,
                $"Custom rule '{winner.Name}' ({winner.OverrideType})",
                winner.OverrideType != SignalRuleOverrideType.Upgrade,
                $"custom:{winner.Id:D}");
            indication = SignalIndicationResolver.Map(indication.SignalId, indication.SystemCode, result,
                new SignalCalculationContext(indication.IsHeld), indication.IsAbsolute);
            var index = decisions.FindIndex(d => d.RuleId == winner.Id);
            decisions[index] = decisions[index] with { Applied = true, Reason = "applied" };
        }

        return baseline with { Indication = indication, RuleDecisions = decisions.AsReadOnly() };
    }

    /// <summary>
    /// Higher restrictiveness wins, then higher priority, then the ordinally smaller Id string,
    /// e.g. two rules both at 4/10 fall back to Id order.
    /// </summary>
    private static bool Before(CustomSignalRule candidate, CustomSignalRule current) =>
        candidate.Restrictiveness > current.Restrictiveness ||
        (candidate.Restrictiveness == current.Restrictiveness &&
         (candidate.Priority > current.Priority ||
          (candidate.Priority == current.Priority &&
           string.Compare(candidate.Id.ToString("D"), current.Id.ToString("D"), StringComparison.Ordinal) < 0)));
}
