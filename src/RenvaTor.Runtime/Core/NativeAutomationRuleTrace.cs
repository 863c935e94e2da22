/*
 * Holds one rule's trace for a single automation tick as an immutable record: the constructor
 * captures trigger, condition, latch and action results, while init-only properties set after
 * construction add scope, fact observations, tree nodes and reasons.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Runtime evidence that one enabled rule reached an automation cycle.</summary>
internal sealed record NativeAutomationRuleTrace(
    Guid RuleId,
    string Name,
    int Priority,
    string SourceSha256,
    ImmutableArray<NativeAutomationRuleEvent> TriggeringEvents,
    int TriggeringEventCount,
    bool? TriggerResult,
    bool? ConditionResult,
    bool ConditionEvaluated,
    bool LatchTriggerTrue,
    bool LatchEvaluated,
    string LatchTransition,
    NativeAutomationRuleActionOutcome ActionOutcome,
    long TickSequence,
    DateTimeOffset OperatingTimeUtc)
{
    internal SimulationExecutionScope Scope { get; init; }

    internal bool ActivationObservation { get; init; }

    /// <summary>
    /// Starts empty rather than default, so enumerating it without setting it works; a default
    /// ImmutableArray throws when enumerated.
    /// </summary>
    internal ImmutableArray<NativeAutomationRuleFactObservation> FactObservations { get; init; } = [];

    internal int FactObservationCount { get; init; }

    internal string FailureReason { get; init; }

    internal string EvaluationReason { get; init; }

    /// <summary>
    /// Starts empty for the same reason as FactObservations.
    /// </summary>
    internal ImmutableArray<NativeAutomationTreeNodeTrace> TreeNodes { get; init; } = [];

    internal int TreeNodeCount { get; init; }

    internal string TreeOutcome { get; init; }
}
