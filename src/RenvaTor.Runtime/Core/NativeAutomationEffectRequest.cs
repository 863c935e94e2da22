/*
 * Defines accumulator effect mutations, concrete operands and the request that carries them. A
 * mutation checks its operation name and value source: Reset takes no value, and every other
 * operation takes exactly one of a literal or an expression. An operand pairs an operation and a
 * target with a concrete decimal. The request bundles operands with a scope, a simulated time and
 * an optional module, plus init-only rule and observed-state details.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationEffectMutation
{
    internal const string Set = "Set";
    internal const string Add = "Add";
    internal const string Subtract = "Subtract";
    internal const string Reset = "Reset";

    internal NativeAutomationEffectMutation(
        string operation,
        string target,
        decimal? literalValue,
        string valueExpressionText,
        NativeRuleExpression? valueExpression)
    {
        // The constant pattern compares names ordinally, so "set" is rejected.
        if (operation is not (Set or Add or Subtract or Reset))
            throw new ArgumentException("automation_tree_effect_invalid", nameof(operation));
        if (string.IsNullOrEmpty(target))
            throw new ArgumentException("automation_tree_effect_invalid", nameof(target));
        // A Reset may not carry a literal, an expression or any expression text.
        if (operation == Reset)
        {
            if (literalValue is not null || valueExpression is not null
                || !string.IsNullOrEmpty(valueExpressionText))
                throw new ArgumentException("automation_tree_effect_invalid");
        }
        else if ((literalValue is null) == (valueExpression is null))
        {
            // Throws when both a literal and an expression are given, or when neither is.
            throw new ArgumentException("automation_tree_effect_invalid");
        }

        Operation = operation;
        Target = target;
        LiteralValue = literalValue;
        // A null expression text is stored as empty.
        ValueExpressionText = valueExpressionText ?? "";
        ValueExpression = valueExpression;
    }

    internal string Operation { get; }

    internal string Target { get; }

    internal decimal? LiteralValue { get; }

    internal string ValueExpressionText { get; }

    internal NativeRuleExpression? ValueExpression { get; }

    internal bool IsReset => Operation == Reset;
}

internal sealed record NativeAutomationEffectOperand(
    string Operation,
    string Target,
    decimal Operand);

internal sealed record NativeAutomationEffectRequest(
    ImmutableArray<NativeAutomationEffectOperand> Operands,
    Guid ScopeId,
    DateTimeOffset SimulatedUtc,
    Guid? ModuleId = null)
{
    /// <summary>
    /// These init-only values default to Guid.Empty, an empty name and null observations unless
    /// they are set.
    /// </summary>
    internal Guid RuleId { get; init; }

    internal string RuleName { get; init; } = "";

    internal NativeAccumulatorState? ObservedOwner { get; init; }

    internal Guid? ObservedEpoch { get; init; }

    internal long? ObservedRevision { get; init; }

    internal bool DerivedFromAccumulatorRead { get; init; }
}
