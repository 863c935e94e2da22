using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Observation-only record of one rule's decision during one simulation scan.
/// RuleId/RuleName/Priority: the rule's identity.
/// TickSequence/OperatingTimeUtc: the tick and operating timestamp of the scan that evaluated this rule.
/// TriggerResult/ConditionResult: tri-state evaluation results; null when there is no result.
/// ConditionEvaluated: true when the rule's condition was evaluated this scan.
/// LatchTriggerTrue/LatchEvaluated/LatchTransition: the rule's latch state seen this scan.
/// ActionType/TargetId: the rule's action and its target.
/// Outcome/Reason: the rule's outcome this scan and the reason behind it.
/// CorrelationId: optional correlation of this decision.
/// TriggeringEventCount/TriggeringEvents: the events that triggered the rule.
/// </summary>
public sealed record SimulationRuleDecisionObservation(
    Guid RuleId,
    string RuleName,
    int Priority,
    long TickSequence,
    DateTimeOffset OperatingTimeUtc,
    bool? TriggerResult,
    bool? ConditionResult,
    bool ConditionEvaluated,
    bool LatchTriggerTrue,
    bool LatchEvaluated,
    string LatchTransition,
    string ActionType,
    Guid TargetId,
    string Outcome,
    string? Reason,
    Guid? CorrelationId,
    int TriggeringEventCount,
    ImmutableArray<SimulationRuleEventObservation> TriggeringEvents)
{
    /// <summary>
    /// Facts captured for this rule this scan; defaults to an empty array.
    /// </summary>
    public ImmutableArray<SimulationRuleFactObservation> Facts { get; init; } = ImmutableArray<SimulationRuleFactObservation>.Empty;

    /// <summary>
    /// Count of facts captured for this rule this scan; defaults to 0.
    /// </summary>
    public int FactCount { get; init; }

    /// <summary>
    /// Flattened projection of this rule's expression tree; defaults to an empty array.
    /// </summary>
    public ImmutableArray<SimulationRuleTreeNodeObservation> TreeNodes { get; init; } = ImmutableArray<SimulationRuleTreeNodeObservation>.Empty;

    /// <summary>
    /// Count of projected tree nodes; defaults to 0.
    /// </summary>
    public int TreeNodeCount { get; init; }

    /// <summary>
    /// Summary outcome of this rule's expression tree this scan; null unless set.
    /// </summary>
    public string TreeOutcome { get; init; }
}

/// <summary>
/// One event that triggered the owning rule.
/// </summary>
public sealed record SimulationRuleEventObservation(
    string SourceKind,
    string TargetId,
    string Detail);
