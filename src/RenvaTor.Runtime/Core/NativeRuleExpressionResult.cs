/*
 * Carries the outcome of one rule expression evaluation: its status, value, reason, work spent,
 * and the reads recorded along the way.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

internal sealed record NativeRuleExpressionResult(
    NativeRuleExpressionStatus Status,
    NativeRuleExpressionValue Value,
    string Reason,
    int Work)
{
    internal bool DecisionValidated { get; init; }
    /// <summary>
    /// True only when all three hold: the result is validated, evaluated and Boolean true. An
    /// unvalidated true or any Boolean false yields false.
    /// </summary>
    internal bool IsTrueDecision => DecisionValidated &&
        Status is NativeRuleExpressionStatus.Evaluated &&
        Value.Kind == NativeRuleExpressionValueKind.Boolean &&
        Value.BooleanValue;
    internal ImmutableArray<NativeRuleExpressionRead> Reads { get; init; } =
        ImmutableArray<NativeRuleExpressionRead>.Empty;
    internal int ReadCount { get; init; }
    internal int AccumulatorReadCount { get; init; }
}
