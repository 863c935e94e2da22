/*
 * Picks the one enabled flagman rule for a target and turns its trigger into a three-valued
 * decision. Select narrows the catalog, Level passes the chosen rule's Trigger to Decide, and
 * Decide evaluates it. A null result means no decision was reached.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record FlagmanOccupancyChange(Guid FlagmanId, bool? Before, bool? After)
{
  /// <summary>
  /// True only for a false-to-true transition; an unknown (null) state on either side never counts
  /// as activation.
  /// </summary>
  internal bool Activated => Before is false && After is true;
}

internal static class FlagmanTrigger
{
  internal static (NativeAutomationRuleDefinition? Rule, FlagmanTriggerProblem Problem) Select(
    NativeAutomationRuleCatalog catalog,
    Guid flagmanId,
    IReadOnlyCollection<Guid> disabled)
  {
    ArgumentNullException.ThrowIfNull(catalog);
    ArgumentNullException.ThrowIfNull(disabled);
    // Domain matching ignores case, and rules are matched on domain and target before the disabled
    // list is checked, so Unresolved stays distinct from Disabled.
    var candidates = catalog.Rules.Where(row =>
      row.Domain.Equals("flagman", StringComparison.OrdinalIgnoreCase)
      && row.TargetId == flagmanId).ToArray();
    if (candidates.Length == 0)
      return (null, FlagmanTriggerProblem.Unresolved);
    var active = candidates.Where(row => !disabled.Contains(row.Id)).ToArray();
    // With two candidates and one disabled, the remaining rule is returned; with both enabled the
    // result is Ambiguous.
    return active.Length switch
    {
      0 => (null, FlagmanTriggerProblem.Disabled),
      1 => (active[0], FlagmanTriggerProblem.None),
      _ => (null, FlagmanTriggerProblem.Ambiguous)
    };
  }

  internal static bool? Level(
    NativeAutomationRuleCatalog catalog,
    Guid flagmanId,
    IReadOnlyCollection<Guid> disabled,
    RuleConditionContext facts,
    NativeRuleExpressionContext? expressions,
    NativeRuleEvaluationBudget budget,
    CancellationToken cancellation = default)
  {
    var selection = Select(catalog, flagmanId, disabled);
    if (selection.Rule is null)
      return null;
    return Decide(selection.Rule, selection.Rule.Trigger, facts, expressions,
      budget, cancellation);
  }

  internal static bool? Decide(
    NativeAutomationRuleDefinition rule,
    NativeAutomationRuleCondition condition,
    RuleConditionContext facts,
    NativeRuleExpressionContext? expressions,
    NativeRuleEvaluationBudget budget,
    CancellationToken cancellation = default)
    => Decide(rule, condition, facts, expressions, budget,
      out _, cancellation);

  internal static bool? Decide(
    NativeAutomationRuleDefinition rule,
    NativeAutomationRuleCondition condition,
    RuleConditionContext facts,
    NativeRuleExpressionContext? expressions,
    NativeRuleEvaluationBudget budget,
    out bool workLimited,
    CancellationToken cancellation = default)
  {
    ArgumentNullException.ThrowIfNull(rule);
    ArgumentNullException.ThrowIfNull(condition);
    workLimited = false;
    // Plain conditions bypass the expression engine and the budget, so workLimited stays false.
    if (!condition.IsExpression)
      return condition.Evaluate(facts, cancellation);
    if (expressions is null || condition.Expression is null)
      return null;
    // Keeps the existing tables but binds this rule's signal speed table and column.
    var expressionContext = expressions.WithTables(
      expressions.Tables,
      rule.SignalSpeedTableId,
      rule.SignalSpeedColumn);
    var result = condition.Expression.EvaluateDecision(expressionContext, budget);
    workLimited = result.Status == NativeRuleExpressionStatus.Limit;
    // Any non-success status, including a budget limit, or a non-boolean value yields null.
    return result is
    {
      Status: NativeRuleExpressionStatus.Success,
      Value.Kind: NativeRuleExpressionValueKind.Boolean
    } ? result.Value.BooleanValue : null;
  }
}
