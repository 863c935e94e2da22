/*
 * Defines immutable records for what an automation rule depends on: an event stamped with a
 * runtime epoch, an execution scope and a tick, and a fact observation. The event's constructor
 * checks the stamp first. It then picks the payload allowed for the dependency kind and requires
 * targetId and detail to ordinally equal the fields that payload carries. A trailing set of checks
 * rejects payloads attached to the wrong kind. Values are stored only after every check passes,
 * and the detail text is bounded in length.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// As a record, it compares by value across every stored property, including the occurrence
/// payloads.
/// </summary>
internal sealed record NativeAutomationRuleEvent
{
    /// <summary>
    /// The upper bound for the stored Detail includes the three-character ellipsis that BoundDetail
    /// appends, so a truncated value is exactly this long.
    /// </summary>
    internal const int MaximumDetailChars = 1024;

    /// <summary>
    /// Callers pass the one occurrence that matches the kind, with targetId and detail already set
    /// to the strings that occurrence yields. Any mismatch throws ArgumentException with a fixed
    /// code as the message and the offending argument as the parameter name.
    /// </summary>
    internal NativeAutomationRuleEvent(
        Guid runtimeEpoch,
        SimulationExecutionScope scope,
        long tickSequence,
        NativeAutomationRuleDependencyKind kind,
        string targetId,
        string detail,
        NativeAutomationOperationEvent? operation = null,
        NativeAutomationScheduledOccurrence? scheduled = null,
        NativeAutomationCrossRuleOccurrence? crossRule = null,
        NativeAutomationAccumulatorThresholdOccurrence? accumulatorThreshold = null,
        NativeAutomationControlOccurrence? control = null,
        NativeAutomationCounterOccurrence? counter = null,
        NativeScheduleOperationOccurrence? scheduleOperation = null,
        NativeFunctionMacroOccurrence? functionMacro = null,
        NativeAutomationMarkerReachedOccurrence? markerReached = null)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Scope is null-checked before this point so that the IsValid read below cannot
        // dereference null.
        if (runtimeEpoch == Guid.Empty)
        {
            throw new ArgumentException("automation_rule_epoch_invalid", nameof(runtimeEpoch));
        }
        if (!scope.IsValid)
        {
            throw new ArgumentException("automation_rule_scope_invalid", nameof(scope));
        }
        // Ticks must be positive, so zero and negative values fail, and the OperationEvent branch
        // compares operation.Tick against a positive bound.
        if (tickSequence <= 0)
        {
            throw new ArgumentException("automation_rule_tick_invalid", nameof(tickSequence));
        }
        // Each branch requires its own payload and rejects the others it tests. Payloads a branch
        // does not test are caught by the per-kind checks after the chain.
        if (kind == NativeAutomationRuleDependencyKind.OperationEvent)
        {
            if (operation is null ||
                scheduled is not null ||
                crossRule is not null ||
                accumulatorThreshold is not null)
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(operation));
            }
            // The operation must belong to the scope's session and may not be later than this
            // event. An operation at tick 5 fits an event at tick 5 or 7, but not one at tick 4.
            if (operation.SessionId != scope.SessionId)
            {
                throw new ArgumentException("automation_rule_scope_invalid", nameof(operation));
            }
            if (operation.Tick > tickSequence)
            {
                throw new ArgumentException("automation_rule_tick_invalid", nameof(operation));
            }
            // The comparison uses the raw detail before BoundDetail runs. A detail longer than
            // MaximumDetailChars must still match EventType in full and is only shortened when
            // stored.
            if (!string.Equals(targetId, operation.StreamId, StringComparison.Ordinal) ||
                !string.Equals(detail, operation.EventType, StringComparison.Ordinal))
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(operation));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.Scheduled)
        {
            if (scheduled is null ||
                operation is not null ||
                crossRule is not null ||
                accumulatorThreshold is not null)
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(scheduled));
            }
            // Callers must format the rule id with "D" and the schedule time with the round-trip
            // "O" format under the invariant culture, or the ordinal compare fails.
            if (!string.Equals(targetId, scheduled.RuleId.ToString("D"), StringComparison.Ordinal) ||
                !string.Equals(
                    detail,
                    scheduled.ScheduledAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(scheduled));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.CrossRule)
        {
            if (crossRule is null ||
                operation is not null ||
                scheduled is not null ||
                accumulatorThreshold is not null)
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(crossRule));
            }
            // The upstream rule slug and completion kind become targetId and detail.
            if (!string.Equals(targetId, crossRule.UpstreamRuleSlug, StringComparison.Ordinal) ||
                !string.Equals(detail, crossRule.CompletionKind, StringComparison.Ordinal))
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(crossRule));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.AccumulatorThreshold)
        {
            if (accumulatorThreshold is null ||
                operation is not null ||
                scheduled is not null ||
                crossRule is not null)
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid",
                    nameof(accumulatorThreshold));
            }
            if (!string.Equals(
                    targetId,
                    accumulatorThreshold.Address,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    detail,
                    accumulatorThreshold.Detail,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid",
                    nameof(accumulatorThreshold));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.Control)
        {
            // This branch does not test counter, scheduleOperation, functionMacro or
            // markerReached; the trailing per-kind checks reject them.
            if (control is null ||
                operation is not null ||
                scheduled is not null ||
                crossRule is not null ||
                accumulatorThreshold is not null)
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(control));
            }
            if (!string.Equals(targetId, control.TargetId, StringComparison.Ordinal) ||
                !string.Equals(detail, control.State, StringComparison.Ordinal))
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(control));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.CounterChange)
        {
            // This branch rejects a control payload directly, while the trailing checks catch
            // scheduleOperation, functionMacro and markerReached.
            if (counter is null ||
                control is not null ||
                operation is not null ||
                scheduled is not null ||
                crossRule is not null ||
                accumulatorThreshold is not null)
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(counter));
            }
            if (!string.Equals(targetId, counter.TargetId, StringComparison.Ordinal) ||
                !string.Equals(detail, counter.State, StringComparison.Ordinal))
            {
                throw new ArgumentException("automation_rule_event_invalid", nameof(counter));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.Schedule &&
                 scheduleOperation is not null)
        {
            if (control is not null ||
                counter is not null ||
                operation is not null ||
                scheduled is not null ||
                crossRule is not null ||
                accumulatorThreshold is not null ||
                functionMacro is not null)
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid",
                    nameof(scheduleOperation));
            }
            if (!string.Equals(
                    targetId,
                    scheduleOperation.TargetId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    detail,
                    scheduleOperation.Slot,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid",
                    nameof(scheduleOperation));
            }
        }
        else if (functionMacro is not null)
        {
            if (kind != NativeAutomationRuleDependencyKind.Schedule ||
                control is not null ||
                counter is not null ||
                operation is not null ||
                scheduled is not null ||
                crossRule is not null ||
                accumulatorThreshold is not null ||
                scheduleOperation is not null)
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid",
                    nameof(functionMacro));
            }
            if (!string.Equals(targetId, functionMacro.TargetId, StringComparison.Ordinal) ||
                !string.Equals(detail, functionMacro.State, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid",
                    nameof(functionMacro));
            }
        }
        else if (kind == NativeAutomationRuleDependencyKind.MarkerReached)
        {
            if (markerReached is null ||
                functionMacro is not null ||
                control is not null || counter is not null || operation is not null ||
                scheduled is not null || crossRule is not null ||
                accumulatorThreshold is not null || scheduleOperation is not null)
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid", nameof(markerReached));
            }
            // The detail is fixed: only the literal "reached" passes, regardless of what the
            // occurrence holds.
            if (!string.Equals(
                    targetId, markerReached.TargetId, StringComparison.Ordinal) ||
                !string.Equals(detail, "reached", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "automation_rule_event_invalid", nameof(markerReached));
            }
        }
        else if (operation is not null ||
                 scheduled is not null ||
                 accumulatorThreshold is not null)
        {
            throw new ArgumentException("automation_rule_event_invalid", nameof(operation));
        }
        // These checks pin each of the last six payloads to its own kind, covering combinations
        // the branches did not test, such as an OperationEvent carrying a control. Operation,
        // scheduled and accumulatorThreshold need no such check, because every branch above
        // already rejects them outside their kind.
        if (kind != NativeAutomationRuleDependencyKind.MarkerReached &&
            markerReached is not null)
        {
            throw new ArgumentException(
                "automation_rule_event_invalid", nameof(markerReached));
        }
        if (kind != NativeAutomationRuleDependencyKind.Schedule && functionMacro is not null)
        {
            throw new ArgumentException("automation_rule_event_invalid", nameof(functionMacro));
        }
        if (kind != NativeAutomationRuleDependencyKind.Control && control is not null)
        {
            throw new ArgumentException("automation_rule_event_invalid", nameof(control));
        }
        if (kind != NativeAutomationRuleDependencyKind.CounterChange && counter is not null)
        {
            throw new ArgumentException("automation_rule_event_invalid", nameof(counter));
        }
        if (kind != NativeAutomationRuleDependencyKind.Schedule &&
            scheduleOperation is not null)
        {
            throw new ArgumentException(
                "automation_rule_event_invalid",
                nameof(scheduleOperation));
        }
        if (kind != NativeAutomationRuleDependencyKind.CrossRule &&
            crossRule is not null)
        {
            throw new ArgumentException("automation_rule_event_invalid", nameof(crossRule));
        }
        RuntimeEpoch = runtimeEpoch;
        Scope = scope;
        TickSequence = tickSequence;
        Kind = kind;
        // A null targetId survives the checks only when no comparison ran or the payload's own
        // field was also null. It is stored as empty.
        TargetId = targetId ?? "";
        // When the payload field is longer than MaximumDetailChars, the stored Detail differs from
        // the field it was checked against.
        Detail = BoundDetail(detail);
        Operation = operation;
        Scheduled = scheduled;
        CrossRule = crossRule;
        AccumulatorThreshold = accumulatorThreshold;
        Control = control;
        Counter = counter;
        ScheduleOperation = scheduleOperation;
        FunctionMacro = functionMacro;
        MarkerReached = markerReached;
    }

    /// <summary>
    /// The properties are get-only, so a with expression cannot change them and cannot bypass the
    /// constructor checks.
    /// </summary>
    internal Guid RuntimeEpoch { get; }
    internal SimulationExecutionScope Scope { get; }
    internal long TickSequence { get; }
    internal NativeAutomationRuleDependencyKind Kind { get; }
    internal string TargetId { get; }
    internal string Detail { get; }
    internal NativeAutomationOperationEvent? Operation { get; }
    internal NativeAutomationScheduledOccurrence? Scheduled { get; }
    internal NativeAutomationCrossRuleOccurrence? CrossRule { get; }
    internal NativeAutomationAccumulatorThresholdOccurrence? AccumulatorThreshold { get; }

    internal NativeAutomationControlOccurrence? Control { get; }
    internal NativeAutomationCounterOccurrence? Counter { get; }
    internal NativeScheduleOperationOccurrence? ScheduleOperation { get; }
    internal NativeFunctionMacroOccurrence? FunctionMacro { get; }
    internal NativeAutomationMarkerReachedOccurrence? MarkerReached { get; }

    /// <summary>
    /// Null becomes empty, and values up to MaximumDetailChars are kept as they are. Longer values
    /// keep their first 1021 characters plus "...", so a 2000-character detail becomes 1024
    /// characters.
    /// </summary>
    private static string BoundDetail(string? detail)
    {
        var value = detail ?? "";
        return value.Length <= MaximumDetailChars
            ? value
            : string.Concat(value.AsSpan(0, MaximumDetailChars - 3), "...");
    }
}

/// <summary>
/// Pairs a dependency kind and target with a Known flag and an observed string. As a positional
/// record it compares by value, including the init-only members below.
/// </summary>
internal sealed record NativeAutomationRuleFactObservation(
    NativeAutomationRuleDependencyKind Kind,
    string TargetId,
    bool Known,
    string ObservedValue)
{
    /// <summary>
    /// These init-only members have defaults, so callers that omit them get an empty property, no
    /// hash and a false truncation flag.
    /// </summary>
    internal string Property { get; init; } = "";
    internal string? SourceSha256 { get; init; }
    internal bool ValueTruncated { get; init; }
}
