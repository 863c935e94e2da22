/*
 * Turns counter rule actions into runtime ChangeCounter commands and turns counter edges from a
 * prepared change into rule events. Subscriptions collects the counters that rule triggers watch.
 * Occurrences keeps counter-equals edges for those counters and pairs each one with its snapshot
 * value and crossing generation. Events then wraps the occurrences as CounterChange events for one
 * epoch, scope and tick.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

internal static class NativeCounterState
{
    internal const int MaximumPendingChanges = 4096;
    internal const string QueueFull = "automation_counter_queue_full";
    internal const string ValueInvalid = "automation_counter_value_invalid";

    /// <summary>
    /// ResetCounter is matched here ignoring case, while the step and set checks are delegated to
    /// NativeAutomationRuleAction.
    /// </summary>
    internal static bool IsCounterAction(string token) =>
        NativeAutomationRuleAction.IsCounterStep(token) || NativeAutomationRuleAction.IsSetCounter(token) ||
        token.Equals("ResetCounter", StringComparison.OrdinalIgnoreCase);

    /// <summary>Runtime command only; authored actions carry targets and an optional absolute value.</summary>
    internal static AutomationStateRuntime.ChangeCounter? Command(NativeAutomationRuleAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var type = action.ActionType;
        // Increment and decrement carry CounterAmount, reset carries no value, and set needs a
        // CounterValue. Any other type, or a set without a value, yields null.
        if (type.Equals("IncrementCounter", StringComparison.OrdinalIgnoreCase))
        {
            return new(action.TargetId, AutomationStateRuntime.CounterAction.Increment) { Amount = action.CounterAmount };
        }
        if (type.Equals("DecrementCounter", StringComparison.OrdinalIgnoreCase))
        {
            return new(action.TargetId, AutomationStateRuntime.CounterAction.Decrement) { Amount = action.CounterAmount };
        }
        if (type.Equals("ResetCounter", StringComparison.OrdinalIgnoreCase))
        {
            return new(action.TargetId, AutomationStateRuntime.CounterAction.Reset);
        }
        if (!NativeAutomationRuleAction.IsSetCounter(type) || action.CounterValue is not { } value) return null;
        return new(action.TargetId, AutomationStateRuntime.CounterAction.Set) { Value = value };
    }

    internal static IReadOnlySet<Guid> Subscriptions(NativeAutomationRuleCatalog catalog) =>
        catalog.Rules.Select(rule => rule.Trigger.CounterChangeTrigger?.CounterId)
            .OfType<Guid>()
            .ToHashSet();

    internal static IEnumerable<NativeAutomationCounterOccurrence> Occurrences(
        AutomationStateRuntime.PreparedChange change,
        IReadOnlySet<Guid> subscribed,
        DateTimeOffset changedAtUtc)
    {
        foreach (var edge in change.Edges)
        {
            // An edge is skipped unless it is a counter-equals edge for a subscribed counter that
            // has both a value and a crossing generation in the snapshot. A Detail of "on" becomes
            // a true state.
            if (edge.Kind is not AutomationStateRuntime.EdgeKind.CounterEquals
                || edge.ObjectId is not { } counterId
                || !subscribed.Contains(counterId)
                || !change.Snapshot.Counters.TryGetValue(counterId, out var value)
                || !change.Snapshot.CounterCrossings.TryGetValue(counterId, out var edgeGeneration)) continue;
            yield return new(counterId, edge.Detail == "on", value, edgeGeneration, changedAtUtc);
        }
    }

    internal static bool Changed(
        AutomationStateRuntime.Snapshot before,
        AutomationStateRuntime.Snapshot after) =>
        before.Counters.Count != after.Counters.Count ||
        before.Counters.Any(pair => !after.Counters.TryGetValue(pair.Key, out var value) || value != pair.Value);

    internal static ImmutableArray<NativeAutomationRuleEvent> Events(
        Guid epoch,
        SimulationExecutionScope scope,
        long tick,
        IEnumerable<NativeAutomationCounterOccurrence> occurrences) =>
        ImmutableCollectionsMarshal.AsImmutableArray(occurrences.Select(occurrence => new NativeAutomationRuleEvent(
            epoch,
            scope,
            tick,
            NativeAutomationRuleDependencyKind.CounterChange,
            occurrence.TargetId,
            occurrence.State,
            operation: null,
            scheduled: null,
            crossRule: null,
            accumulatorThreshold: null,
            control: null,
            counter: occurrence)).ToArray());
}
