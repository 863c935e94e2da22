/*
 * Wraps one rule trigger or condition of one of eleven kinds and bundles trigger, condition,
 * action and dependencies into an immutable rule definition. Callers build a condition only
 * through the static From… factories, which reject null, so each instance carries exactly one
 * non-null payload plus the authored JSON taken from it. The Is… properties report which payload
 * is set. Only the tree kind can be evaluated directly: Evaluate forwards to the tree and yields
 * null for every other kind.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Acts as a tagged union. Every constructor is private and sets exactly one payload property,
/// leaving the other ten null. A caller must test the Is… flags before reading a payload.
/// </summary>
internal sealed class NativeAutomationRuleCondition
{
    internal RuleConditionTree Tree { get; }

    internal NativeRuleExpression Expression { get; }

    internal NativeAutomationEventTrigger EventTrigger { get; }

    internal NativeAutomationScheduledTrigger ScheduledTrigger { get; }

    internal NativeAutomationCrossRuleTrigger CrossRuleTrigger { get; }

    internal NativeAutomationAccumulatorThresholdTrigger AccumulatorThresholdTrigger { get; }

    internal NativeAutomationControlChangeTrigger ControlChangeTrigger { get; }

    internal NativeAutomationCounterChangeTrigger CounterChangeTrigger { get; }

    internal NativeAutomationMarkerReachedTrigger MarkerReachedTrigger { get; }

    /// <summary>
    /// Holds the authored text for whichever payload is set. Every kind except the expression
    /// copies it from its payload object. For an expression, the factory receives it separately.
    /// </summary>
    internal string AuthoredJson { get; }

    internal bool IsExpression => Expression is not null;

    internal bool IsEvent => EventTrigger is not null;

    internal bool IsScheduled => ScheduledTrigger is not null;

    internal bool IsCrossRule => CrossRuleTrigger is not null;

    internal bool IsAccumulatorThreshold => AccumulatorThresholdTrigger is not null;

    internal bool IsControlChange => ControlChangeTrigger is not null;

    internal bool IsCounterChange => CounterChangeTrigger is not null;

    internal bool IsMarkerReached => MarkerReachedTrigger is not null;

    /// <summary>
    /// Covers the seven trigger kinds only. A tree, expression, schedule-operation or
    /// function-macro condition reports false here.
    /// </summary>
    internal bool IsOccurrence =>
        IsEvent || IsScheduled || IsCrossRule || IsAccumulatorThreshold
        || IsControlChange || IsCounterChange || IsMarkerReached;

    internal NativeScheduleOperationTrigger ScheduleOperationTrigger { get; }

    internal bool IsScheduleOperation => ScheduleOperationTrigger is not null;

    internal NativeFunctionMacroTrigger FunctionMacroTrigger { get; }

    internal bool IsFunctionMacro => FunctionMacroTrigger is not null;

    /// <summary>
    /// Extends IsOccurrence with the schedule-operation and function-macro kinds. As a result, only
    /// tree and expression conditions report false. For example, a condition from FromFunctionMacro
    /// has IsOccurrence false but IsRuntimeOccurrence true.
    /// </summary>
    internal bool IsRuntimeOccurrence => IsOccurrence || IsScheduleOperation || IsFunctionMacro;

    private NativeAutomationRuleCondition(RuleConditionTree tree)
    {
        Tree = tree;
        AuthoredJson = tree.AuthoredJson;
    }

    /// <summary>
    /// The expression object supplies no authored text of its own, so the caller passes it in.
    /// FromExpression checks it before this constructor runs.
    /// </summary>
    private NativeAutomationRuleCondition(NativeRuleExpression expression, string authored)
    {
        Expression = expression;
        AuthoredJson = authored;
    }

    private NativeAutomationRuleCondition(NativeAutomationEventTrigger events)
    {
        EventTrigger = events;
        AuthoredJson = events.AuthoredJson;
    }

    private NativeAutomationRuleCondition(NativeAutomationScheduledTrigger scheduled)
    {
        ScheduledTrigger = scheduled;
        AuthoredJson = scheduled.AuthoredJson;
    }

    private NativeAutomationRuleCondition(NativeAutomationCrossRuleTrigger crossRule)
    {
        CrossRuleTrigger = crossRule;
        AuthoredJson = crossRule.AuthoredJson;
    }

    private NativeAutomationRuleCondition(NativeAutomationAccumulatorThresholdTrigger threshold)
    {
        AccumulatorThresholdTrigger = threshold;
        AuthoredJson = threshold.AuthoredJson;
    }

    private NativeAutomationRuleCondition(NativeAutomationControlChangeTrigger control)
    {
        ControlChangeTrigger = control;
        AuthoredJson = control.AuthoredJson;
    }

    private NativeAutomationRuleCondition(NativeAutomationCounterChangeTrigger counter)
    {
        CounterChangeTrigger = counter;
        AuthoredJson = counter.AuthoredJson;
    }

    private NativeAutomationRuleCondition(NativeAutomationMarkerReachedTrigger marker)
    {
        MarkerReachedTrigger = marker;
        AuthoredJson = marker.AuthoredJson;
    }

    private NativeAutomationRuleCondition(
        NativeScheduleOperationTrigger trigger)
    {
        ScheduleOperationTrigger = trigger;
        AuthoredJson = trigger.AuthoredJson;
    }

    private NativeAutomationRuleCondition(
        NativeFunctionMacroTrigger trigger)
    {
        FunctionMacroTrigger = trigger;
        AuthoredJson = trigger.AuthoredJson;
    }

    /// <summary>
    /// Throws ArgumentNullException on a null tree before construction, so Tree is never null for
    /// this kind. The same null guard repeats in each factory below.
    /// </summary>
    internal static NativeAutomationRuleCondition FromTree(RuleConditionTree tree)
    {
        return new NativeAutomationRuleCondition(
            tree ?? throw new ArgumentNullException(nameof(tree)));
    }

    internal static NativeAutomationRuleCondition FromExpression(
        NativeRuleExpression expression,
        string authored)
    {
        // The expression is checked first. A null expression therefore raises
        // ArgumentNullException even when the authored text is also missing.
        ArgumentNullException.ThrowIfNull(expression);
        // Null, empty and whitespace-only text such as "  " are all rejected. The exception
        // carries a message code rather than prose, and the parameter name is authored.
        if (string.IsNullOrWhiteSpace(authored))
        {
            throw new ArgumentException(
                "automation_rule_expression_invalid", nameof(authored));
        }

        return new NativeAutomationRuleCondition(expression, authored);
    }

    internal static NativeAutomationRuleCondition FromEvent(
        NativeAutomationEventTrigger events)
    {
        return new NativeAutomationRuleCondition(
            events ?? throw new System.ArgumentNullException(nameof(events)));
    }

    internal static NativeAutomationRuleCondition FromScheduled(
        NativeAutomationScheduledTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromCrossRule(
        NativeAutomationCrossRuleTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromAccumulatorThreshold(
        NativeAutomationAccumulatorThresholdTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromControlChange(
        NativeAutomationControlChangeTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromCounterChange(
        NativeAutomationCounterChangeTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromMarkerReached(
        NativeAutomationMarkerReachedTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromScheduleOperation(
        NativeScheduleOperationTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    internal static NativeAutomationRuleCondition FromFunctionMacro(
        NativeFunctionMacroTrigger trigger)
    {
        return new NativeAutomationRuleCondition(
            trigger ?? throw new System.ArgumentNullException(nameof(trigger)));
    }

    /// <summary>
    /// Returns true or false only when this condition wraps a tree; the context and token are
    /// passed straight to the tree. For any other kind Tree is null, so the null-conditional call
    /// yields null instead of throwing. For example, a condition from FromEvent returns null here.
    /// Callers must treat null as "not evaluable this way", not as false.
    /// </summary>
    internal bool? Evaluate(
        RuleConditionContext context,
        CancellationToken cancellationToken = default)
    {
        return Tree?.Evaluate(context, cancellationToken);
    }
}

/// <summary>
/// Trigger and Condition share the same wrapper type, so either slot may hold any of the eleven
/// kinds. Priority is carried as a plain int with no range check here. Dependencies lists what the
/// rule relies on.
/// </summary>
internal sealed record NativeAutomationRuleDefinition(
    Guid Id,
    string Domain,
    Guid TargetId,
    string Name,
    int Priority,
    NativeAutomationRuleCondition Trigger,
    NativeAutomationRuleCondition Condition,
    NativeAutomationRuleAction Action,
    ImmutableArray<NativeAutomationRuleDependency> Dependencies)
{
    /// <summary>
    /// Left null unless set in an object initializer. These three optional values are independent
    /// of each other and of the positional parameters.
    /// </summary>
    internal Guid? SignalSpeedTableId { get; init; }
    internal string? SignalSpeedColumn { get; init; }
    internal NativeAutomationTreeNode? BehaviorTree { get; init; }
    // Stable authored identity of the rule.
    internal string Slug { get; init; } = "";
    // The "Starts enabled" flag.
    internal bool InitiallyEnabled { get; init; } = true;
    // When a trigger-scoped behaviour tree resets.
    internal NativeAutomationResetPolicy ResetPolicy { get; init; }
    // Accumulators swept back to their declared initial value on a reset; empty when none.
    internal ImmutableArray<string> ResetAccumulatorKeys { get; init; } = [];
}

/// <summary>
/// Names one dependency by kind plus a string target. This differs from the Guid TargetId used on
/// the rule definition itself.
/// </summary>
internal sealed record NativeAutomationRuleDependency(
    NativeAutomationRuleDependencyKind Kind,
    string TargetId);
