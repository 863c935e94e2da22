namespace RenvaTor.Runtime.Core;

/// <summary>
/// The result of matching one candidate rule during rule evaluation.
/// </summary>
/// <param name="RuleId">The candidate rule's identifier.</param>
/// <param name="Trigger">
/// The trigger's value when it was evaluated; <c>null</c> beyond a
/// matching failure.
/// </param>
/// <param name="Condition">
/// The condition's value when it was evaluated; <c>null</c> beyond a
/// matching failure, and always <c>null</c> where there was no condition
/// to evaluate.
/// </param>
/// <param name="Eligible">Whether the rule's guards passed.</param>
/// <param name="Applied">
/// Whether the rule drove its signal. Only the highest-ranking eligible
/// rule per signal is applied, so an eligible rule is not necessarily
/// applied.
/// </param>
/// <param name="Reason">
/// <c>applied</c>, <c>beaten_by_stronger_rule</c>, or — where the rule
/// never reached matching — <c>beyond_first_condition</c> or
/// <c>capacity_exhausted</c>.
/// </param>
/// <remarks>
/// Evaluation is phase-complete: every candidate is matched before any
/// decision is applied, so this explanation is real rather than anti-join
/// residue. The interlocking simulation exposes them per
/// decision tick.
/// </remarks>
internal sealed record SignalRuleDecision(
    Guid RuleId,
    bool? Trigger,
    bool? Condition,
    bool Eligible,
    bool Applied,
    string Reason);
