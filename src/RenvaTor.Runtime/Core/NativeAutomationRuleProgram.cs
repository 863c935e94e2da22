/*
 * Evaluate drives the engine between ticks, draining shared queues that other calls fill. Enqueue,
 * TryEnqueueFunctionMacro and NotifyCommittedAccumulatorEffect add rows to pending. Evaluate takes
 * the rows due by its tick, resumes running and detached tree runs, then walks the rules. A busy
 * rule's leftover occurrences are parked in waiting, and finished invocations put cross-rule rows
 * into delayedCrossRule until their ready time. Abandon and Release move what dropped runs still
 * held into two abandoned lists, which stay there until the host calls a Take method. After
 * Retire, or after a fault caught inside Evaluate, later passes run nothing, and the Capture
 * methods export latches, memory and disabled rule ids for saving.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The automation rule engine of one runtime. Occurrences and samples are queued as rule events
/// between ticks; Evaluate then runs every enabled rule once, in catalog order: a level trigger
/// (condition tree or expression) fires on its rising edge, an occurrence trigger fires on each
/// matching queued occurrence, a scheduled trigger fires once per scheduled minute. A fired rule
/// whose condition holds starts one invocation: its behaviour tree runs through the tree executor
/// (and is resumed on later ticks while it answers "running"), or its single action is dispatched.
/// A finished invocation offers a cross-rule occurrence to the rules downstream of it. Latches,
/// invocation memory and the enabled overrides are the state the owner saves.
/// </summary>
internal sealed class NativeAutomationRuleProgram
{
    /// <summary>
    /// Enqueue checks this against pending plus waiting, and Carry against the same total;
    /// NotifyCommittedAccumulatorEffect and PreflightAccumulatorThresholdAdmissions compare it with
    /// pending alone.
    /// </summary>
    internal const int MaximumPendingEvents = 4096;
    /// <summary>
    /// Only Completed checks this bound before adding to delayedCrossRule; an offer over it is
    /// counted as cancelled instead.
    /// </summary>
    internal const int MaximumPendingCrossRule = 1024;
    /// <summary>
    /// Bounds two separate things: queued plus running function-macro invocations in
    /// TryEnqueueFunctionMacro, and the number of detached modules in StartModule.
    /// </summary>
    internal const int MaximumFunctionMacroRuns = 64;
    /// <summary>
    /// LastTraces keeps only the last 128 traces of a pass, so with 200 fired rules the first 72
    /// traces are not kept.
    /// </summary>
    internal const int MaximumTraces = 128;
    /// <summary>
    /// Trace stores at most 16 triggering events but still records the full count beside them.
    /// </summary>
    internal const int MaximumTriggeringEvents = 16;
    /// <summary>
    /// The reason strings below are returned as refusals by SetRuleEnabled and StartModule, or
    /// thrown as exception messages.
    /// </summary>
    internal const string RetiredReason = "automation_rule_program_retired";
    internal const string RevisionReason = "automation_rule_revision_changed";
    internal const string UnknownRuleReason = "automation_rule_unknown";
    /// <summary>
    /// Enqueue throws this text and PreflightAccumulatorThresholdAdmissions returns it, so a
    /// refused preflight and an overflowing queue report the same reason.
    /// </summary>
    internal const string EventLimitReason = "automation_rule_event_limit";
    internal const string ContextReason = "rule_expression_context_invalid";

    /// <summary>
    /// Kept for its modules (ModulesFor), its source hash stamped on every trace, and the
    /// HasCrossRuleRules shortcut in Completed.
    /// </summary>
    private readonly NativeAutomationRuleCatalog catalog;
    private readonly Guid epoch;
    private readonly SimulationExecutionScope scope;
    private readonly NativeAccumulatorExpressionSource accumulators;
    /// <summary>
    /// Rules are addressed by their position in this array; running, waiting, detached, memory and
    /// order all use that index, not the rule id.
    /// </summary>
    private readonly ImmutableArray<NativeAutomationRuleDefinition> rules;
    /// <summary>
    /// Every pass and every threshold scan walks this index list, so a rule's position in the
    /// catalog sets when it runs relative to the others.
    /// </summary>
    private readonly ImmutableArray<int> order;
    /// <summary>
    /// Maps a rule id to its index for SetRuleEnabled and memory restore; ToFrozenDictionary throws
    /// when two rules share an id, so such a catalog fails construction.
    /// </summary>
    private readonly FrozenDictionary<Guid, int> byId;
    /// <summary>
    /// Per-rule memory by index: enabled flags, invocation ordinals, consumed thresholds, the last
    /// scheduled minute handled and reservations released on abandon.
    /// </summary>
    private readonly NativeAutomationRuleMemoryStore memory;
    /// <summary>
    /// Edge latches keyed by the rule id in "D" format; Fire, the level-trigger path and RunTree
    /// all look them up with that same text.
    /// </summary>
    private readonly Dictionary<string, SavedRuleLatchState> latches = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one live invocation per rule index: an entry exists only while its tree last
    /// answered Running.
    /// </summary>
    private readonly Dictionary<int, Invocation> running = [];
    /// <summary>
    /// Modules started through StartModule, each with its own continuation; they are resumed every
    /// pass until they stop answering Running or their rule is abandoned.
    /// </summary>
    private readonly List<DetachedModule> detached = [];
    /// <summary>
    /// Rows wait here until an Evaluate whose tick reaches their TickSequence takes them.
    /// </summary>
    private readonly List<NativeAutomationRuleEvent> pending = [];
    /// <summary>Occurrences a rule could not take while it was still running, kept for that rule only.</summary>
    private readonly Dictionary<int, List<NativeAutomationRuleEvent>> waiting = [];
    /// <summary>
    /// Each row is one cross-rule occurrence aimed at one downstream rule index; Evaluate moves it
    /// into the pass once ReadyAtUtc is at or before the pass time.
    /// </summary>
    private readonly List<(NativeAutomationRuleEvent Event, int Rule, DateTimeOffset ReadyAtUtc)> delayedCrossRule = [];
    /// <summary>
    /// Off commands owed for momentary functions of dropped runs; filled by Release and emptied
    /// only by TakeAbandonedMomentaries or TakeMomentaries.
    /// </summary>
    private readonly List<NativeMomentaryFunction> abandonedMomentaries = [];
    /// <summary>
    /// Steps of dropped runs that were still running, tagged with their rule id; emptied only by
    /// TakeAbandonedRunning.
    /// </summary>
    private readonly List<NativeRunningStep> abandonedRunning = [];
    /// <summary>
    /// Stays null until UseRandomSource is called; it is handed as-is to every tree memory built
    /// afterwards.
    /// </summary>
    private INativeAutomationRandomSource? random;
    /// <summary>
    /// Set once by Retire and never cleared; Enqueue and Evaluate then throw, while most other
    /// calls return a refusal or do nothing.
    /// </summary>
    private bool retired;

    /// <summary>
    /// One running tree run: the invocation ordinal taken from memory when it began, the
    /// continuation holding its progress, and the event that started it, rebound as the expression
    /// root on each resume.
    /// </summary>
    private sealed class Invocation(
        long ordinal,
        NativeAutomationTreeContinuation continuation,
        NativeAutomationRuleEvent? trigger)
    {
        internal long Ordinal { get; } = ordinal;
        internal NativeAutomationTreeContinuation Continuation { get; } = continuation;
        internal NativeAutomationRuleEvent? Trigger { get; } = trigger;
    }

    /// <summary>
    /// A module started detached from its rule; Ordinal is the ordinal of the invocation that
    /// started it, so its tree memory reads and writes under that invocation.
    /// </summary>
    private sealed record DetachedModule(
        int Rule,
        long Ordinal,
        NativeAutomationModuleDefinition Module,
        NativeAutomationModuleInvocation Call,
        NativeAutomationTreeContinuation Continuation);

    /// <summary>
    /// Builds the engine over one catalog for one runtime epoch and scope; restored latches and
    /// memory must match this catalog's rule ids.
    /// </summary>
    internal NativeAutomationRuleProgram(
        NativeAutomationRuleCatalog rules,
        Guid epoch,
        SimulationExecutionScope scope,
        IEnumerable<SavedRuleLatchState>? latches,
        IEnumerable<NativeAutomationRuleMemoryState>? memory,
        NativeAccumulatorExpressionSource accumulators)
    {
        // Rules, scope and accumulators must be present; the epoch must be non-empty and the scope
        // valid, otherwise construction throws an ArgumentException.
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(accumulators);
        if (epoch == Guid.Empty) throw new ArgumentException("automation_rule_epoch_invalid", nameof(epoch));
        if (!scope.IsValid) throw new ArgumentException("automation_rule_scope_invalid", nameof(scope));
        catalog = rules;
        this.epoch = epoch;
        this.scope = scope;
        this.accumulators = accumulators;
        // A default (uninitialized) rule array is treated as empty, so Length and the LINQ calls
        // below never fail on it.
        this.rules = rules.Rules.IsDefault ? [] : rules.Rules;
        // Pairs each rule id with its position, so the lookup gives the same index the rules array
        // and order use.
        byId = this.rules.Select((rule, index) => (rule.Id, index)).ToFrozenDictionary(row => row.Id, row => row.index);
        // The catalog holds its rules in evaluation order: by priority, then by id.
        order = [.. Enumerable.Range(0, this.rules.Length)];
        // The memory store is sized from this array, which is why its indices line up with the
        // rules.
        this.memory = new NativeAutomationRuleMemoryStore(this.rules);
        // Null input means no saved latches; each row needs a rule id and a non-negative fire
        // count or construction fails with InvalidDataException.
        foreach (var latch in latches ?? [])
        {
            if (latch is null || string.IsNullOrWhiteSpace(latch.RuleId) || latch.FireCount < 0)
                throw new InvalidDataException("automation_rule_latch_invalid");
            // The later row for one rule wins, so appended baselines refine restored rows.
            this.latches[latch.RuleId] = latch;
        }
        // Memory rows are matched to rules through byId, so restored state lands on the current
        // index of each rule.
        if (memory is not null)
            this.memory.Restore(memory, byId);
    }

    /// <summary>
    /// Set only by the fault handler in Evaluate; while it is non-null every pass cancels its
    /// events and fires nothing.
    /// </summary>
    internal string? FaultReason { get; private set; }
    /// <summary>
    /// Starts at 1 and rises only when SetRuleEnabled actually changes a rule, so callers pass the
    /// value they last read to detect a concurrent change.
    /// </summary>
    internal long RulesRevision { get; private set; } = 1;
    /// <summary>
    /// Replaced at the end of each pass that gets past the fault check; a fault-skipped pass sets
    /// it to empty.
    /// </summary>
    internal ImmutableArray<NativeAutomationRuleTrace> LastTraces { get; private set; } = [];
    internal ImmutableArray<NativeAutomationRuleWorkLimit> LastWorkLimited { get; private set; } = [];
    /// <summary>
    /// Counts OperationEvent rows both in pending and in the per-rule waiting lists.
    /// </summary>
    internal int PendingEventCount => Queued.Count(row => row.Kind == NativeAutomationRuleDependencyKind.OperationEvent);
    internal int CancelledEventCount { get; private set; }
    internal int PendingScheduledCount => Queued.Count(row => row.Kind == NativeAutomationRuleDependencyKind.Scheduled);
    internal int CancelledScheduledCount { get; private set; }
    /// <summary>
    /// Adds the not-yet-ready cross-rule rows to those already queued or waiting, so an offer
    /// counts as pending from the moment Completed records it.
    /// </summary>
    internal int PendingCrossRuleCount => delayedCrossRule.Count + Queued.Count(row => row.Kind == NativeAutomationRuleDependencyKind.CrossRule);
    internal int CancelledCrossRuleCount { get; private set; }
    internal int PendingAccumulatorThresholdCount =>
        Queued.Count(row => row.Kind == NativeAutomationRuleDependencyKind.AccumulatorThreshold);
    internal int CancelledAccumulatorThresholdCount { get; private set; }

    /// <summary>Every event still to be offered: the queue and what busy rules still wait to take.</summary>
    private IEnumerable<NativeAutomationRuleEvent> Queued => pending.Concat(waiting.Values.SelectMany(rows => rows));

    /// <summary>The rules with an invocation still running, in rule order.</summary>
    internal ImmutableArray<Guid> RunningRuleIds =>
        [.. running.Keys.Concat(detached.Select(row => row.Rule)).Distinct().Order().Select(index => rules[index].Id)];

    /// <summary>
    /// Only the concrete source type is accepted; a later call replaces the source for tree
    /// memories built afterwards.
    /// </summary>
    internal void UseRandomSource(NativeAutomationRandomSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        random = source;
    }

    /// <summary>
    /// Adds one rule event to the queue; the row must carry this program's epoch and scope.
    /// </summary>
    internal void Enqueue(NativeAutomationRuleEvent row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row from another epoch or scope is stale and refused with an exception rather than
        // silently dropped.
        if (retired) throw new InvalidOperationException(RetiredReason);
        if (row.RuntimeEpoch != epoch || row.Scope != scope)
            throw new InvalidOperationException("automation_rule_event_stale");
        // The limit counts what is queued and what busy rules still hold: with 4000 pending and 96
        // waiting, the next row is refused.
        if (pending.Count + waiting.Values.Sum(rows => rows.Count) >= MaximumPendingEvents)
        {
            // The refused row is counted as cancelled before the exception, so the counters record
            // it even though the caller gets an error.
            Cancel(row.Kind);
            throw new InvalidOperationException(EventLimitReason);
        }
        // Rows keep arrival order, which becomes firing order for each occurrence rule within a
        // pass.
        pending.Add(row);
    }

    /// <summary>
    /// Queues one function-macro run, unless as many runs as the limit are already queued or still
    /// going; false then, and nothing is queued.
    /// </summary>
    internal bool TryEnqueueFunctionMacro(NativeAutomationRuleEvent row)
    {
        // Checks are cheapest first: a retired program, a row without a macro, or a full queue
        // give false without counting anything.
        ArgumentNullException.ThrowIfNull(row);
        if (retired || row.FunctionMacro is null || pending.Count >= MaximumPendingEvents) return false;
        // Queued macro rows and running macro invocations share one limit: 60 queued plus 4
        // running reaches 64, so the next run is refused.
        var queued = Queued.Count(item => item.FunctionMacro is not null);
        // Only rules whose own trigger is a function macro are counted here; detached modules are
        // bounded separately in StartModule.
        var going = running.Count(item => rules[item.Key].Trigger.IsFunctionMacro);
        if (queued + going >= MaximumFunctionMacroRuns) return false;
        // Enqueue still checks epoch, scope and the overall queue limit; its
        // InvalidOperationException becomes false here, though a limit refusal has already been
        // counted as cancelled.
        try
        {
            Enqueue(row);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists rules whose memory flag is off, in catalog order, for saving alongside latches and
    /// memory.
    /// </summary>
    internal ImmutableArray<Guid> CaptureDisabledRuleIds() =>
        [.. Enumerable.Range(0, rules.Length).Where(index => !memory.IsEnabled(index)).Select(index => rules[index].Id)];

    /// <summary>
    /// Ordinal sort by rule id text gives a stable order for the saved latches regardless of
    /// dictionary order.
    /// </summary>
    internal ImmutableArray<SavedRuleLatchState> CaptureLatches() =>
        [.. latches.Values.OrderBy(row => row.RuleId, StringComparer.Ordinal)];

    /// <summary>
    /// Delegates to the memory store; the rows it returns are what the constructor's memory
    /// parameter accepts on restore.
    /// </summary>
    internal ImmutableArray<NativeAutomationRuleMemoryState> CaptureMemory() => memory.Capture();

    /// <summary>
    /// Enables or disables one rule. A stale expected revision refuses; disabling a rule drops its
    /// running invocation, whose momentary functions and running steps become abandoned.
    /// </summary>
    internal string? SetRuleEnabled(Guid ruleId, bool enabled, long expectedRevision)
    {
        // Checks run in order: retired, stale revision, unknown rule; each returns its reason text
        // and changes nothing.
        if (retired) return RetiredReason;
        if (expectedRevision != RulesRevision) return RevisionReason;
        if (!byId.TryGetValue(ruleId, out var index)) return UnknownRuleReason;
        // Asking for the state the rule already has succeeds without bumping the revision.
        if (memory.IsEnabled(index) == enabled) return null;
        // The memory store may still refuse the change; its reason is returned and the revision
        // stays as it was.
        if (memory.SetEnabled(index, enabled) is { } refusal) return refusal;
        // The revision rises before any clean-up, so any caller holding the old value is refused
        // next time.
        RulesRevision++;
        if (!enabled)
        {
            // Abandon drops the running and detached runs and their reservations; Drop then
            // cancels occurrences the rule had waiting.
            Abandon(index);
            Drop(index);
            // A rule enabled again later starts from a fresh edge.
            latches.Remove(ruleId.ToString("D"));
        }
        return null;
    }

    /// <summary>
    /// Re-arms imported rules: their latches start over, so a trigger already true fires on the
    /// next pass as a fresh edge. Nothing is disabled or cancelled.
    /// </summary>
    internal void Rearm(IReadOnlySet<Guid> ruleIds)
    {
        // Only latches are cleared: running invocations, queues and enabled flags stay as they
        // are.
        ArgumentNullException.ThrowIfNull(ruleIds);
        // After retirement this is a no-op rather than an error.
        if (retired) return;
        foreach (var id in ruleIds)
            latches.Remove(id.ToString("D"));
    }

    /// <summary>Stops every module started to run detached from its rule.</summary>
    internal void CancelDetachedModules()
    {
        // Each detached module's momentaries and running steps become abandoned and its
        // continuation is cancelled before the list is emptied.
        foreach (var module in detached)
            Release(module.Rule, module.Continuation);
        detached.Clear();
    }

    /// <summary>
    /// Idempotent: a second call returns at once.
    /// </summary>
    internal void Retire()
    {
        if (retired) return;
        // The flag is set before clean-up, so anything that checks it during the steps below
        // already sees the program as retired.
        retired = true;
        // Keys are copied first because Abandon removes entries from running.
        foreach (var index in running.Keys.ToArray())
            Abandon(index);
        CancelDetachedModules();
        // Every queued row is counted as cancelled by kind, then the queue is emptied.
        foreach (var row in pending) Cancel(row.Kind);
        pending.Clear();
        // Waiting occurrences of busy rules are cancelled as well, rule by rule.
        foreach (var index in waiting.Keys.ToArray()) Drop(index);
        // Delayed cross-rule offers were never queued rows, so they are added to the cross-rule
        // cancel count directly.
        CancelledCrossRuleCount += delayedCrossRule.Count;
        delayedCrossRule.Clear();
    }

    /// <summary>
    /// Hands over and clears the abandoned off commands; a second call right after returns empty.
    /// </summary>
    internal ImmutableArray<NativeMomentaryFunction> TakeAbandonedMomentaries()
    {
        var taken = abandonedMomentaries.ToImmutableArray();
        abandonedMomentaries.Clear();
        return taken;
    }

    /// <summary>
    /// Hands over and clears the abandoned running steps, tagged with the rule id that ran them.
    /// </summary>
    internal ImmutableArray<NativeRunningStep> TakeAbandonedRunning()
    {
        var taken = abandonedRunning.ToImmutableArray();
        abandonedRunning.Clear();
        return taken;
    }

    /// <summary>
    /// Every momentary function still owed its off, abandoned ones first. A run that still holds
    /// one is dropped with it, so it never switches the function on or off again.
    /// </summary>
    internal ImmutableArray<NativeMomentaryFunction> TakeMomentaries()
    {
        // Snapshotted with ToArray because the loop removes entries; a running invocation holding
        // any momentary is ended and its reservations released.
        foreach (var (index, invocation) in running.Where(row => row.Value.Continuation.Momentaries.Any()).ToArray())
        {
            running.Remove(index);
            Release(index, invocation.Continuation);
            memory.ReleaseReservations(index);
        }
        // Detached modules holding momentaries are released too, but without a reservation
        // release, since those belong to the rule's running invocation.
        foreach (var module in detached.Where(row => row.Continuation.Momentaries.Any()).ToArray())
        {
            detached.Remove(module);
            Release(module.Rule, module.Continuation);
        }
        // The result also holds momentaries abandoned earlier and not yet taken, so nothing owed
        // an off is missed.
        return TakeAbandonedMomentaries();
    }

    /// <summary>
    /// Refuses an accumulator effect whose committed values would cross a threshold watched by an
    /// enabled rule while no event can be queued for it.
    /// </summary>
    internal string? PreflightAccumulatorThresholdAdmissions(
        NativeAccumulatorSnapshot before,
        NativeAccumulatorSnapshot after,
        NativeAutomationEffectRequest request,
        NativeAccumulatorExpressionSource source,
        long tick)
    {
        // The snapshots and request must be present; a retired program or a non-positive tick is
        // refused before any counting.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(request);
        if (retired) return RetiredReason;
        if (tick <= 0) return "automation_rule_tick_invalid";
        // Counts one crossing per enabled watching rule, not per address, so two rules on one
        // threshold count twice: with 4090 pending and 7 crossings the effect is refused.
        var crossings = ThresholdCrossings(before, after).Count();
        // No crossing means no refusal even when the queue is already full.
        return crossings > 0 && pending.Count + crossings > MaximumPendingEvents ? EventLimitReason : null;
    }

    /// <summary>Queues one threshold occurrence for each watched threshold the committed effect crossed.</summary>
    internal void NotifyCommittedAccumulatorEffect(
        NativeAccumulatorSnapshot before,
        NativeAccumulatorSnapshot after,
        NativeAutomationEffectRequest request,
        NativeAccumulatorExpressionSource source,
        long tick)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(request);
        // A retired program or a non-positive tick silently queues nothing.
        if (retired || tick <= 0) return;
        // Each crossing carries the watching trigger, the old and new value and the key's reset
        // generation from the after snapshot.
        foreach (var (trigger, oldValue, newValue, generation) in ThresholdCrossings(before, after).ToArray())
        {
            // The occurrence is stamped with the after snapshot's revision, owner epoch,
            // organization and layout, and the request's simulated time in UTC.
            var occurrence = new NativeAutomationAccumulatorThresholdOccurrence(
                trigger.AccumulatorKey, trigger.Address, trigger.Scope, oldValue, newValue, after.Revision,
                generation, request.SimulatedUtc.ToUniversalTime(), after.OwnerEpoch, after.OrganizationId, after.LayoutId);
            // The event's target is the occurrence address, so rules whose dependencies name that
            // address can also sample it.
            var row = new NativeAutomationRuleEvent(
                epoch, scope, tick, NativeAutomationRuleDependencyKind.AccumulatorThreshold,
                occurrence.Address, occurrence.Detail, accumulatorThreshold: occurrence);
            // A full queue counts the crossing as cancelled and moves on to the next, rather than
            // failing the whole notification.
            if (pending.Count >= MaximumPendingEvents)
            {
                Cancel(row.Kind);
                continue;
            }
            // One occurrence per address and revision, however many rules watch it.
            if (!pending.Any(item => item.AccumulatorThreshold?.Identity == occurrence.Identity))
                pending.Add(row);
        }
    }

    /// <summary>
    /// Yields the threshold crossings of enabled rules between two snapshots, in catalog order.
    /// </summary>
    private IEnumerable<(NativeAutomationAccumulatorThresholdTrigger Trigger, decimal Before, decimal After, long Generation)>
        ThresholdCrossings(NativeAccumulatorSnapshot before, NativeAccumulatorSnapshot after)
    {
        foreach (var index in order)
        {
            // Rules without an accumulator-threshold trigger and disabled rules never contribute.
            var trigger = rules[index].Trigger.AccumulatorThresholdTrigger;
            if (trigger is null || !memory.IsEnabled(index)) continue;
            // A key missing from the after snapshot has no current value and is skipped.
            if (!after.TryGet(trigger.Address, out var current)) continue;
            // A key new in the after snapshot uses its current value as the previous one, so the
            // trigger compares that value with itself.
            var previous = before.TryGet(trigger.Address, out var row) ? row.Value : current.Value;
            if (!trigger.Crossed(previous, current.Value)) continue;
            // A key with no recorded reset generation reads as generation 0 here.
            after.TryGetResetGeneration(trigger.Address, out var generation);
            // Fire-once triggers skip a generation already consumed; a reset that moves the
            // generation on lets the threshold fire again.
            if (trigger.FireOnceUntilReset && memory.HasConsumedThreshold(index, trigger.AccumulatorKey, generation)) continue;
            yield return (trigger, previous, current.Value, generation);
        }
    }

    /// <summary>
    /// Runs one automation pass. The queued events are consumed; a rule fault stops the pass and is
    /// kept as FaultReason until the program is replaced.
    /// </summary>
    internal void Evaluate(
        long tick,
        DateTimeOffset now,
        RuleConditionContext conditions,
        Func<NativeAutomationRuleDefinition, NativeAutomationRuleActionOutcome> dispatch,
        CancellationToken cancellationToken,
        NativeRuleExpressionContext? expressions,
        NativeRuleEvaluationBudget? budget,
        string? expressionFault,
        Func<NativeAutomationEffectRequest, NativeAutomationRuleActionOutcome>? dispatchEffects,
        bool clockRunning,
        DateTimeOffset? earliestSet,
        DateTimeOffset utcNow)
    {
        // Every pass needs a condition context, a dispatcher and a positive tick; a retired
        // program throws.
        ArgumentNullException.ThrowIfNull(conditions);
        ArgumentNullException.ThrowIfNull(dispatch);
        if (retired) throw new InvalidOperationException(RetiredReason);
        if (tick <= 0) throw new ArgumentException("automation_rule_tick_invalid", nameof(tick));
        // Both clocks are normalised to UTC so minute flooring and ready-time comparisons line up.
        now = now.ToUniversalTime();
        utcNow = utcNow.ToUniversalTime();
        // Takes every queued row due by this tick and leaves later ones: with rows at ticks 5, 6
        // and 9, a pass at tick 6 takes the first two.
        var events = pending.Where(row => row.TickSequence <= tick).ToList();
        pending.RemoveAll(row => row.TickSequence <= tick);
        // Delayed cross-rule occurrences join the pass once their delay has run out.
        var ready = delayedCrossRule.Where(row => row.ReadyAtUtc <= now).ToArray();
        // Ready rows leave delayedCrossRule here; from now on they live only in this pass's ready
        // array.
        delayedCrossRule.RemoveAll(row => row.ReadyAtUtc <= now);
        var traces = new List<NativeAutomationRuleTrace>();
        var limited = ImmutableArray.CreateBuilder<NativeAutomationRuleWorkLimit>();
        // Every rule gets a fresh allowance of the pass's size over the pass's shared caches.
        var caches = budget?.Caches ?? new NativeRuleEvaluationCaches();
        var work = budget?.Limit ?? NativeRuleEvaluationBudget.RuleWork(expressions);
        // Each call makes a new allowance of the same size over the shared caches, so one
        // expensive rule does not starve the next.
        NativeRuleEvaluationBudget Budget() => NativeRuleEvaluationBudget.ForRule(caches, work);
        // A faulted program cancels this pass's events, drops waiting occurrences and counts ready
        // cross-rule rows as cancelled; running and detached runs are not resumed.
        if (FaultReason is not null)
        {
            // A faulted program runs nothing; what was queued for it is dropped.
            foreach (var row in events) Cancel(row.Kind);
            foreach (var index in waiting.Keys.ToArray()) Drop(index);
            CancelledCrossRuleCount += ready.Length;
            LastTraces = [];
            LastWorkLimited = [];
            return;
        }

        // Faults from here on are caught below and stop the rest of the pass.
        try
        {
            // A clock set moves the model-clock schedules with it: the minutes before the new time
            // count as passed, so setting the clock neither replays nor skips a whole day.
            if (earliestSet is { } set)
            {
                // Each model-clock scheduled rule gets its walk moved to the minute before the set
                // time, so Scheduled then walks on from there instead of from its old mark.
                foreach (var index in order.Where(index => rules[index].Trigger.ScheduledTrigger is { IsModelClock: true }))
                    memory.SetModelClockThrough(index, NativeAutomationScheduledTrigger.LastMinuteBefore(set.ToUniversalTime()));
            }

            // Invocations still running are resumed before any new work starts.
            foreach (var index in running.Keys.Order().ToArray())
            {
                // Cancellation is checked before each resume; the exception passes straight out of
                // the pass.
                cancellationToken.ThrowIfCancellationRequested();
                var rule = rules[index];
                var invocation = running[index];
                // A resumed run gets its original trigger as its only triggering event, no trigger
                // or condition result, and the transition "resumed".
                traces.Add(RunTree(rule, index, invocation, invocation.Trigger is null ? [] : [invocation.Trigger], null, null,
                    tick, now, expressions, expressionFault, Budget(), dispatch, dispatchEffects, cancellationToken, "resumed"));
            }
            // Snapshot because a detached module that stops running removes itself; a module
            // started during the resumes above already runs in this loop.
            foreach (var module in detached.ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                RunDetached(module, tick, now, expressions, Budget(), dispatch, dispatchEffects, cancellationToken);
            }

            // New work starts only after every resume, so a rule resumed this pass is still busy
            // below when its tree answered Running again.
            foreach (var index in order)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A disabled rule neither takes occurrences nor samples its level; its queued
                // occurrences for this pass are simply not used.
                if (!memory.IsEnabled(index)) continue;
                var rule = rules[index];
                var trigger = rule.Trigger;
                // Occurrence and scheduled triggers fire once per matching occurrence; everything
                // else is a level trigger handled further down.
                if (trigger.IsRuntimeOccurrence || trigger.IsScheduled)
                {
                    var occurrences = Occurrences(rule, index, events, ready, tick, now, utcNow, clockRunning);
                    // Occurrences are fired one by one; once a fired tree answers Running, the
                    // rest wait for a later pass.
                    for (var next = 0; next < occurrences.Count; next++)
                    {
                        // A rule busy from a resume, or whose previous occurrence started a run
                        // this pass, stops here: with three matches and a tree still running after
                        // the first, the other two are carried.
                        if (running.ContainsKey(index))
                        {
                            // A rule still running takes its occurrences on a later pass.
                            Carry(index, occurrences.Skip(next), ready);
                            break;
                        }
                        var occurrence = occurrences[next];
                        // A fire-once threshold is checked against memory again at firing time, so
                        // a duplicate occurrence for a consumed generation is skipped.
                        if (occurrence.AccumulatorThreshold is { } consumed && trigger.AccumulatorThresholdTrigger is { FireOnceUntilReset: true })
                        {
                            if (memory.HasConsumedThreshold(index, consumed.Address, consumed.ResetGeneration)) continue;
                            // The mark is written before the rule fires; a refusal from memory
                            // faults the program.
                            if (memory.MarkThresholdConsumed(index, consumed.Address, consumed.ResetGeneration) is { } refusal)
                                throw new InvalidDataException(refusal);
                        }
                        // Occurrence triggers count as a true trigger result and have no edge
                        // transition; Fire then reports "occurrence".
                        if (Fire(rule, index, occurrence, true, null, tick, now, conditions, expressions, expressionFault,
                                Budget, dispatch, dispatchEffects, cancellationToken, limited) is { } trace)
                            traces.Add(trace);
                    }
                    // Occurrence rules never go through the latch logic below.
                    continue;
                }
                // A level rule with a live invocation is not sampled at all, so its latch stays as
                // it was until the run ends.
                if (running.ContainsKey(index)) continue;

                // A level trigger is sampled when an event names one of its dependencies.
                if (!events.Any(row => Samples(rule, row))) continue;
                // The trigger gets its own allowance, separate from the one Fire gives the
                // condition.
                var triggerBudget = Budget();
                var level = FlagmanTrigger.Decide(rule, trigger, conditions, expressions, triggerBudget, out var triggerLimited,
                    cancellationToken);
                // A trigger that ran out of allowance is recorded as work-limited with the limit
                // and the expression node count.
                if (triggerLimited)
                    limited.Add(new(rule.Id, rule.Name, rule.TargetId, triggerBudget.Limit, expressions?.Roots.NodeCount));
                var key = rule.Id.ToString("D");
                var latch = latches.GetValueOrDefault(key);
                // A missing latch counts as previously false, so a trigger true on its first
                // sample is a rising edge.
                var wasTrue = latch?.TriggerTrue == true;
                // A null level means the trigger could not be decided; the latch is left
                // untouched.
                if (level is null)
                {
                    // An unknown level neither fires nor re-arms the latch.
                    continue;
                }
                // A first latch starts with fire count 0 and the minimum time; an existing one
                // keeps its fire count and last fire time.
                latches[key] = latch is null
                    ? new SavedRuleLatchState(key, level.Value, true, 0, DateTimeOffset.MinValue)
                    : latch with { TriggerTrue = level.Value, Evaluated = true };
                // Edge names from previous and current level: false then true is "rising", true
                // then true "steady", true then false "falling", false then false "idle".
                var transition = level.Value ? wasTrue ? "steady" : "rising" : wasTrue ? "falling" : "idle";
                // Only a rising edge fires; every other transition has only updated the latch.
                if (!level.Value || wasTrue) continue;
                // The first event that sampled the rule is passed on as its cause and bound as the
                // "event" root.
                var sample = events.FirstOrDefault(row => Samples(rule, row));
                if (Fire(rule, index, sample, level, transition, tick, now, conditions, expressions, expressionFault,
                        Budget, dispatch, dispatchEffects, cancellationToken, limited) is { } fired)
                    traces.Add(fired);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a fault: it leaves FaultReason unset and skips the trace update
            // below.
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException
                                              or OverflowException)
        {
            // The exception message becomes the fault reason, with a fixed text when the message
            // is blank; every later pass runs nothing.
            FaultReason = string.IsNullOrWhiteSpace(exception.Message) ? "automation_rule_program_fault" : exception.Message;
            // Running invocations are abandoned; the events taken this pass are not put back on
            // the queue.
            foreach (var index in running.Keys.ToArray())
                Abandon(index);
        }
        // Traces are published even after a fault, so the fault pass still shows what fired before
        // it.
        LastTraces = [.. traces.TakeLast(MaximumTraces)];
        LastWorkLimited = limited.ToImmutable();
    }

    /// <summary>
    /// A StateCondition event samples every level rule; any other event must match a dependency's
    /// kind and, by ordinal comparison, its target id.
    /// </summary>
    private static bool Samples(NativeAutomationRuleDefinition rule, NativeAutomationRuleEvent row) =>
        row.Kind == NativeAutomationRuleDependencyKind.StateCondition
        || !rule.Dependencies.IsDefaultOrEmpty && rule.Dependencies.Any(dependency =>
            dependency.Kind == row.Kind && string.Equals(dependency.TargetId, row.TargetId, StringComparison.Ordinal));

    /// <summary>The occurrences that fire an occurrence-triggered or scheduled rule this pass, oldest first.</summary>
    private List<NativeAutomationRuleEvent> Occurrences(
        NativeAutomationRuleDefinition rule,
        int index,
        List<NativeAutomationRuleEvent> events,
        IReadOnlyList<(NativeAutomationRuleEvent Event, int Rule, DateTimeOffset ReadyAtUtc)> ready,
        long tick,
        DateTimeOffset now,
        DateTimeOffset utcNow,
        bool clockRunning)
    {
        // A scheduled trigger takes only its own minutes, and a cross-rule trigger only ready rows
        // aimed at this rule index; queued events are ignored for both.
        var trigger = rule.Trigger;
        if (trigger.ScheduledTrigger is { } scheduled)
            return [.. Scheduled(rule, index, scheduled, tick, now, utcNow, clockRunning)];
        if (trigger.CrossRuleTrigger is not null)
            return [.. ready.Where(row => row.Rule == index).Select(row => row.Event)];
        // What the rule could not take earlier comes before this pass's occurrences.
        var earlier = waiting.Remove(index, out var kept) ? kept : [];
        // Removing the waiting list here hands ownership to this pass; Carry puts back whatever
        // the busy rule still cannot take.
        return [.. earlier, .. events.Where(row => Matches(trigger, row))];
    }

    /// <summary>
    /// The scheduled minutes a rule has passed since it last fired. A model-clock schedule walks
    /// the model minutes while the clock runs (at most one day is caught up); a wall-clock
    /// schedule matches the host time within its window.
    /// </summary>
    private IEnumerable<NativeAutomationRuleEvent> Scheduled(
        NativeAutomationRuleDefinition rule,
        int index,
        NativeAutomationScheduledTrigger scheduled,
        long tick,
        DateTimeOffset now,
        DateTimeOffset utcNow,
        bool clockRunning)
    {
        // Collects the scheduled minutes due for one rule this pass.
        var minutes = new List<DateTimeOffset>();
        if (scheduled.IsModelClock)
        {
            // A stopped clock, or a model time earlier than one minute after the start of the time
            // scale, yields no minutes and leaves the mark alone.
            if (!clockRunning || now.UtcTicks < TimeSpan.TicksPerMinute) return [];
            // The current model minute, floored, is the end of the walk.
            var last = Minute(now);
            // With no saved mark yet, the mark is set to the minute before the current time, so
            // the first pass can still produce the current minute.
            if (memory.ScheduledThroughUtc(index) is not { } through)
            {
                // The first reading starts the walk at the minute before it.
                through = NativeAutomationScheduledTrigger.LastMinuteBefore(now);
                memory.SetModelClockThrough(index, through);
            }
            // The trigger lists the scheduled minutes between the mark and the current minute; the
            // mark then moves only when time has gone forward.
            minutes.AddRange(scheduled.Crossings(through, last));
            if (last > through) memory.MarkScheduledThrough(index, last);
        }
        else if (scheduled.TryMatch(utcNow, out var at))
        {
            // A wall-clock match is floored to its minute and fires only when that minute is newer
            // than the mark, so repeated passes within one minute fire once.
            var minute = Minute(at);
            if (memory.ScheduledThroughUtc(index) is not { } through || minute > through)
            {
                memory.MarkScheduledThrough(index, minute);
                minutes.Add(at);
            }
        }
        // Each due minute becomes a Scheduled event targeting the rule id, with the minute in
        // round-trip "O" format as its detail.
        return minutes.Select(at => new NativeAutomationRuleEvent(
            epoch, scope, tick, NativeAutomationRuleDependencyKind.Scheduled, rule.Id.ToString("D"),
            at.ToString("O", CultureInfo.InvariantCulture), scheduled: new NativeAutomationScheduledOccurrence(rule.Id, at)));
    }

    /// <summary>
    /// Floors to the whole minute in UTC: 10:15:42.5 becomes 10:15:00 with offset zero.
    /// </summary>
    private static DateTimeOffset Minute(DateTimeOffset value) =>
        new(value.UtcTicks - value.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);

    /// <summary>
    /// The first occurrence payload present decides the match, in this order; an event with none of
    /// these payloads matches no occurrence trigger.
    /// </summary>
    private static bool Matches(NativeAutomationRuleCondition trigger, NativeAutomationRuleEvent row) => row switch
    {
        { Operation: { } operation } => trigger.EventTrigger?.Matches(operation.EventType) == true,
        { AccumulatorThreshold: { } threshold } => trigger.AccumulatorThresholdTrigger?.Matches(threshold) == true,
        { Control: { } control } => trigger.ControlChangeTrigger?.Matches(control) == true,
        { Counter: { } counter } => trigger.CounterChangeTrigger?.Matches(counter) == true,
        { MarkerReached: { } marker } => trigger.MarkerReachedTrigger?.MarkerId == marker.MarkerId,
        { ScheduleOperation: { } operation } => trigger.ScheduleOperationTrigger?.Matches(operation) == true,
        { FunctionMacro: { } macro } => trigger.FunctionMacroTrigger?.Matches(macro) == true,
        _ => false,
    };

    /// <summary>
    /// Keeps the occurrences a busy rule could not take: queued events go back to the queue,
    /// ready cross-rule occurrences wait on as ready. A scheduled minute is not kept; it passed.
    /// </summary>
    private void Carry(
        int index,
        IEnumerable<NativeAutomationRuleEvent> left,
        IReadOnlyList<(NativeAutomationRuleEvent Event, int Rule, DateTimeOffset ReadyAtUtc)> ready)
    {
        // Each leftover occurrence is routed by kind, in the order the rule would have fired them.
        foreach (var row in left)
        {
            // A scheduled minute that could not be taken is counted as cancelled, not kept.
            if (row.Kind == NativeAutomationRuleDependencyKind.Scheduled)
            {
                CancelledScheduledCount++;
                continue;
            }
            if (row.CrossRule is not null)
            {
                // The original ready tuple is found by reference, so the row goes back with its
                // own ready time and target rule.
                var waiting = ready.First(item => item.Rule == index && ReferenceEquals(item.Event, row));
                delayedCrossRule.Add(waiting);
                continue;
            }
            // The queue limit is checked row by row against queued plus waiting, so a long
            // leftover list can be cut part way, each dropped row counted as cancelled.
            if (Queued.Count() >= MaximumPendingEvents)
            {
                Cancel(row.Kind);
                continue;
            }
            // The waiting list is created on first use and removed again by Occurrences or Drop.
            if (!waiting.TryGetValue(index, out var rows)) waiting[index] = rows = [];
            rows.Add(row);
        }
    }

    private void Drop(int index)
    {
        // A rule with nothing waiting is a no-op; otherwise each waiting row is counted as
        // cancelled by its kind.
        if (!waiting.Remove(index, out var rows)) return;
        foreach (var row in rows) Cancel(row.Kind);
    }

    /// <summary>Checks the condition and, when it holds, starts one invocation of the rule.</summary>
    private NativeAutomationRuleTrace? Fire(
        NativeAutomationRuleDefinition rule,
        int index,
        NativeAutomationRuleEvent? cause,
        bool? triggerResult,
        string? transition,
        long tick,
        DateTimeOffset now,
        RuleConditionContext conditions,
        NativeRuleExpressionContext? expressions,
        string? expressionFault,
        Func<NativeRuleEvaluationBudget> budget,
        Func<NativeAutomationRuleDefinition, NativeAutomationRuleActionOutcome> dispatch,
        Func<NativeAutomationEffectRequest, NativeAutomationRuleActionOutcome>? dispatchEffects,
        CancellationToken cancellationToken,
        ImmutableArray<NativeAutomationRuleWorkLimit>.Builder limited)
    {
        // The cause, when there is one, is the only triggering event recorded on the trace.
        var triggering = cause is null ? ImmutableArray<NativeAutomationRuleEvent>.Empty : [cause];
        // The cause is bound as the "event" root, so the condition can read the occurrence that
        // fired the rule.
        var context = Bind(expressions, cause);
        // A rule without a condition is treated as a true condition that was not evaluated.
        bool? condition = true;
        var conditionEvaluated = false;
        if (rule.Condition is not null)
        {
            var conditionBudget = budget();
            condition = FlagmanTrigger.Decide(rule, rule.Condition, conditions, context, conditionBudget, out var conditionLimited,
                cancellationToken);
            conditionEvaluated = true;
            if (conditionLimited)
                limited.Add(new(rule.Id, rule.Name, rule.TargetId, conditionBudget.Limit, expressions?.Roots.NodeCount));
        }
        var key = rule.Id.ToString("D");
        var latched = latches.GetValueOrDefault(key);
        // False or undecided conditions report NoChange and start nothing: undecided uses the
        // expression fault text, or a fixed reason when there is none.
        if (condition != true)
        {
            return Trace(rule, triggering, triggerResult, condition, conditionEvaluated, latched, transition ?? "occurrence",
                new NativeAutomationRuleActionOutcome(NativeAutomationRuleActionOutcome.NoChange,
                    condition is null ? expressionFault ?? "automation_rule_condition_unknown" : "automation_rule_condition_false"),
                tick, now);
        }
        // Memory may refuse to begin an invocation; that refusal faults the whole program.
        if (!memory.TryBeginInvocation(index, out var beginRefusal))
            throw new InvalidDataException(beginRefusal ?? NativeAutomationRuleMemoryStore.InvalidReason);
        // The ordinal names this invocation for tree memory and for the cross-rule occurrence it
        // later produces.
        var ordinal = memory.InvocationOrdinal(index);
        // The fire count rises by one in checked arithmetic, so an overflow faults the program; a
        // first latch takes its level from this trigger result.
        latched = (latched ?? new SavedRuleLatchState(key, triggerResult == true, triggerResult is not null, 0, DateTimeOffset.MinValue))
            with { FireCount = checked((latched?.FireCount ?? 0) + 1), LastFiredAtUtc = now };
        latches[key] = latched;

        // Trees and function-macro rules run through the tree executor; other rules dispatch their
        // single action once.
        if (rule.BehaviorTree is not null || rule.Trigger.IsFunctionMacro)
        {
            var invocation = new Invocation(ordinal, new NativeAutomationTreeContinuation(), cause);
            return RunTree(rule, index, invocation, triggering, triggerResult, condition, tick, now, expressions, expressionFault,
                budget(), dispatch, dispatchEffects, cancellationToken, transition ?? "occurrence");
        }

        NativeAutomationRuleActionOutcome outcome;
        // A rule with neither a tree nor an action is refused without dispatching anything.
        if (rule.Action is null)
        {
            outcome = new(NativeAutomationRuleActionOutcome.Refused, "automation_action_unsupported");
        }
        else
        {
            // A dispatch that throws interrupts this action only, as it does inside a tree.
            try
            {
                // A null outcome is turned into an exception so it is reported the same way as a
                // dispatch that throws.
                outcome = dispatch(rule) ?? throw new InvalidOperationException("automation_rule_action_status_invalid");
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
            {
                // A caught dispatch exception becomes an Interrupted outcome carrying the
                // exception message instead of faulting the program.
                outcome = new(NativeAutomationTreeResult.Interrupted, exception.Message);
            }
        }
        // Committed, NoChange, Pending and "success" count as success downstream; Refused,
        // Interrupted and any other status count as failure.
        Completed(rule, index, ordinal, cause, outcome.Status is NativeAutomationRuleActionOutcome.Committed
            or NativeAutomationRuleActionOutcome.NoChange or NativeAutomationRuleActionOutcome.Pending or "success", now);
        return Trace(rule, triggering, triggerResult, condition, conditionEvaluated, latched, transition ?? "occurrence", outcome, tick, now);
    }

    /// <summary>Runs or resumes one tree invocation; a run that answers "running" is kept for the next pass.</summary>
    private NativeAutomationRuleTrace RunTree(
        NativeAutomationRuleDefinition rule,
        int index,
        Invocation invocation,
        ImmutableArray<NativeAutomationRuleEvent> triggering,
        bool? triggerResult,
        bool? condition,
        long tick,
        DateTimeOffset now,
        NativeRuleExpressionContext? expressions,
        string? expressionFault,
        NativeRuleEvaluationBudget budget,
        Func<NativeAutomationRuleDefinition, NativeAutomationRuleActionOutcome> dispatch,
        Func<NativeAutomationEffectRequest, NativeAutomationRuleActionOutcome>? dispatchEffects,
        CancellationToken cancellationToken,
        string transition)
    {
        // The latch read here is the one Fire has just updated, or the last saved one for a
        // resumed run.
        var latched = latches.GetValueOrDefault(rule.Id.ToString("D"));
        var context = Bind(expressions, invocation.Trigger);
        var modules = catalog.ModulesFor(rule);
        // A macro call is worked out only for rules without their own tree, and only when the
        // trigger's module exists in the catalog.
        var macro = rule.BehaviorTree is null ? Macro(rule, invocation.Trigger, modules) : null;
        var tree = rule.BehaviorTree ?? macro?.Module.BehaviorTree;
        // Without an expression context or a tree to run, the invocation ends as refused.
        if (context is null || tree is null)
        {
            // A run that cannot go on gives up what it still holds.
            if (running.Remove(index)) Release(index, invocation.Continuation);
            // A missing tree gives "automation_tree_invalid"; a missing context gives the
            // expression fault or the context reason.
            var reason = tree is null ? "automation_tree_invalid" : expressionFault ?? ContextReason;
            // The refused run still completes as a failure, so downstream cross-rule rules see it
            // end.
            Completed(rule, index, invocation.Ordinal, invocation.Trigger, false, now);
            return Trace(rule, triggering, triggerResult, condition, condition is not null, latched, transition,
                new NativeAutomationRuleActionOutcome(NativeAutomationRuleActionOutcome.Refused, reason), tick, now)
                with { FailureReason = reason };
        }
        // Tree memory is bound to this rule index and invocation ordinal, and carries the pass
        // time as its elapsed clock.
        var treeMemory = new NativeAutomationTreeMemory(memory, index, scope.LayoutId, rule.Id, invocation.Ordinal,
            invocation.Continuation, random)
        {
            ElapsedUtc = now,
        };
        // Each tree action is dispatched as a copy of the rule whose Action and TargetId are that
        // action's.
        Func<NativeAutomationRuleAction, NativeAutomationRuleActionOutcome> actions =
            action => dispatch(rule with { Action = action, TargetId = action.TargetId });
        // Effect requests are stamped with this rule's id and name before they reach the host.
        Func<NativeAutomationEffectRequest, NativeAutomationRuleActionOutcome>? effects = dispatchEffects is null
            ? null
            : request => dispatchEffects(request with { RuleId = rule.Id, RuleName = rule.Name });
        // The executor stops the run when the program is retired or the rule disabled; module
        // starts come back through StartModule with this invocation's ordinal.
        var result = macro is { } call
            ? NativeAutomationTreeExecutor.ExecuteModule(
                call.Module, modules, context, call.Invocation, budget, actions, cancellationToken,
                () => retired || !memory.IsEnabled(index), invocation.Continuation, treeMemory, effects,
                start => StartModule(rule, index, invocation.Ordinal, start), rule.Id)
            : NativeAutomationTreeExecutor.Execute(
                tree, modules, context, rule.Id, budget, actions, cancellationToken,
                () => retired || !memory.IsEnabled(index), invocation.Continuation, treeMemory, effects,
                start => StartModule(rule, index, invocation.Ordinal, start), rule.Id);
        // Running keeps the invocation for the next pass; any other status ends it and fires its
        // completion.
        if (result.Status == NativeAutomationTreeResult.Running)
        {
            running[index] = invocation;
        }
        else
        {
            running.Remove(index);
            Completed(rule, index, invocation.Ordinal, invocation.Trigger, result.Status == NativeAutomationTreeResult.Success, now);
        }
        // Tree statuses map onto action outcomes, anything unrecognised becoming Refused; the
        // correlation is the first pending one, else the first action's.
        var outcome = new NativeAutomationRuleActionOutcome(
            result.Status switch
            {
                NativeAutomationTreeResult.Success => NativeAutomationRuleActionOutcome.Committed,
                NativeAutomationTreeResult.False => NativeAutomationRuleActionOutcome.NoChange,
                NativeAutomationTreeResult.Running => NativeAutomationRuleActionOutcome.Running,
                NativeAutomationTreeResult.Pending => NativeAutomationRuleActionOutcome.Pending,
                _ => NativeAutomationRuleActionOutcome.Refused,
            },
            result.Reason,
            result.FirstPendingCorrelationId ?? result.FirstActionCorrelationId);
        return Trace(rule, triggering, triggerResult, condition, condition is not null, latched, transition, outcome, tick, now)
            with
            {
                // Tree details replace the defaults Trace set, including a failure reason taken
                // from the tree result.
                FailureReason = result.FailureReason!,
                EvaluationReason = result.Reason,
                TreeNodes = result.Nodes.IsDefault ? [] : result.Nodes,
                TreeNodeCount = result.NodeCount,
                TreeOutcome = result.Status,
            };
    }

    /// <summary>
    /// The call a function-macro rule runs: the Module its trigger names, scoped to the vehicle
    /// whose function was switched; the Module's scope input carries the vehicle id.
    /// </summary>
    private static (NativeAutomationModuleDefinition Module, NativeAutomationModuleInvocation Invocation)? Macro(
        NativeAutomationRuleDefinition rule, NativeAutomationRuleEvent? cause, NativeAutomationModuleCatalog modules)
    {
        // Returns no call unless the rule has a function-macro trigger, its cause carries a macro
        // occurrence and the named module exists.
        if (rule.Trigger.FunctionMacroTrigger is not { } trigger || cause?.FunctionMacro is not { } occurrence
            || !modules.TryGet(trigger.ModuleId, out var module))
            return null;
        var vehicle = occurrence.VehicleId.ToString("D");
        var inputs = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase);
        // The vehicle id goes in under the module's scope parameter, matched ignoring case; a
        // module without one gets empty inputs but keeps the vehicle as scope text.
        if (!string.IsNullOrEmpty(module.ScopeParameter))
            inputs[module.ScopeParameter] = NativeRuleExpressionValue.String(vehicle);
        return (module, new NativeAutomationModuleInvocation(module.Id, NativeRuleExpressionValue.Record(inputs), vehicle));
    }

    /// <summary>
    /// Queues a module to run detached from the rule invocation that asked for it.
    /// </summary>
    private NativeAutomationRuleActionOutcome StartModule(
        NativeAutomationRuleDefinition rule, int index, long ordinal, NativeAutomationModuleStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (retired) return new(NativeAutomationRuleActionOutcome.Refused, RetiredReason);
        if (!catalog.ModulesFor(rule).TryGet(request.ModuleId, out var module))
            return new(NativeAutomationRuleActionOutcome.Refused, "automation_module_unknown");
        // The limit counts detached modules across every rule, so one busy rule can use up the
        // allowance for all.
        if (detached.Count >= MaximumFunctionMacroRuns)
            return new(NativeAutomationRuleActionOutcome.Refused, "automation_module_run_limit");
        // Each detached module gets a fresh continuation and runs under the invocation ordinal
        // that started it.
        detached.Add(new DetachedModule(index, ordinal, module,
            new NativeAutomationModuleInvocation(request.ModuleId, request.Inputs, request.ScopeText),
            new NativeAutomationTreeContinuation()));
        // Committed only means the module was queued; it first runs in the detached loop of this
        // pass or the next.
        return new(NativeAutomationRuleActionOutcome.Committed);
    }

    private void RunDetached(
        DetachedModule module,
        long tick,
        DateTimeOffset now,
        NativeRuleExpressionContext? expressions,
        NativeRuleEvaluationBudget budget,
        Func<NativeAutomationRuleDefinition, NativeAutomationRuleActionOutcome> dispatch,
        Func<NativeAutomationEffectRequest, NativeAutomationRuleActionOutcome>? dispatchEffects,
        CancellationToken cancellationToken)
    {
        // Resumes one detached module for this pass.
        var rule = rules[module.Rule];
        // Without an expression context, or once its rule is disabled, the module is dropped and
        // what it held is released.
        if (expressions is null || !memory.IsEnabled(module.Rule))
        {
            detached.Remove(module);
            Release(module.Rule, module.Continuation);
            return;
        }
        var treeMemory = new NativeAutomationTreeMemory(memory, module.Rule, scope.LayoutId, rule.Id, module.Ordinal,
            module.Continuation, random)
        {
            ElapsedUtc = now,
        };
        var result = NativeAutomationTreeExecutor.ExecuteModule(
            module.Module,
            catalog.ModulesFor(rule),
            expressions,
            module.Call,
            budget,
            action => dispatch(rule with { Action = action, TargetId = action.TargetId }),
            cancellationToken,
            () => retired,
            module.Continuation,
            treeMemory,
            dispatchEffects is null ? null : request => dispatchEffects(request with { RuleId = rule.Id, RuleName = rule.Name }),
            start => StartModule(rule, module.Rule, module.Ordinal, start),
            rule.Id);
        // A finished module is simply removed: it produces no cross-rule completion of its own.
        if (result.Status != NativeAutomationTreeResult.Running)
            detached.Remove(module);
    }

    /// <summary>
    /// A finished invocation offers its completion to every rule downstream of it: at once, or once
    /// the downstream rule's delay has run out.
    /// </summary>
    private void Completed(
        NativeAutomationRuleDefinition rule, int index, long ordinal, NativeAutomationRuleEvent? cause, bool success, DateTimeOffset now)
    {
        // Nothing is offered when the catalog has no cross-rule rules or this rule's slug is not
        // valid.
        if (!catalog.HasCrossRuleRules || !NativeAutomationCrossRuleTrigger.IsValidSlug(rule.Slug)) return;
        // Downstream rules are those whose cross-rule trigger names this rule's slug exactly, in
        // catalog order.
        var downstream = order.Where(other => rules[other].Trigger.CrossRuleTrigger is { } trigger
            && trigger.UpstreamRuleSlug.Equals(rule.Slug, StringComparison.Ordinal)).ToArray();
        if (downstream.Length == 0) return;
        // A completion caused by a cross-rule occurrence continues that chain; any other cause
        // starts a new chain rooted here.
        var parent = cause?.CrossRule;
        // The chain grows by this rule each step, so a loop of rules adds its ids again every time
        // round.
        var ancestors = (parent?.AncestorRuleIds ?? []).Add(rule.Id);
        // Over the ancestor limit, every downstream offer is counted as cancelled and none is
        // made.
        if (ancestors.Length > NativeAutomationCrossRuleOccurrence.MaximumAncestorCount)
        {
            // A chain that comes back around too often stops here.
            CancelledCrossRuleCount += downstream.Length;
            return;
        }
        // The root rule and ordinal come from the parent chain when there is one, otherwise from
        // this invocation.
        var occurrence = new NativeAutomationCrossRuleOccurrence(
            rule.Id, rule.Slug, ordinal,
            success ? NativeAutomationCrossRuleTrigger.CompletionSuccess : NativeAutomationCrossRuleTrigger.CompletionFailed,
            now, parent?.RootRuleId ?? rule.Id, parent?.RootInvocationOrdinal ?? ordinal, ancestors);
        // The row reuses the cause's tick, floored at 1, so its tick stays positive.
        var tick = Math.Max(1L, cause?.TickSequence ?? 1L);
        var row = new NativeAutomationRuleEvent(epoch, scope, tick, NativeAutomationRuleDependencyKind.CrossRule,
            occurrence.UpstreamRuleSlug, occurrence.CompletionKind, crossRule: occurrence);
        foreach (var other in downstream)
        {
            var trigger = rules[other].Trigger.CrossRuleTrigger!;
            // Each downstream trigger filters the occurrence itself, for example on its completion
            // kind.
            if (!trigger.Matches(occurrence)) continue;
            // At the delayed-offer limit, each further downstream offer is counted as cancelled.
            if (delayedCrossRule.Count >= MaximumPendingCrossRule)
            {
                CancelledCrossRuleCount++;
                continue;
            }
            // The ready time comes from the downstream trigger and this pass time; Evaluate
            // releases the row once that time is reached.
            delayedCrossRule.Add((row, other, trigger.ReadyAtUtc(now)));
        }
    }

    private NativeRuleExpressionContext? Bind(NativeRuleExpressionContext? expressions, NativeAutomationRuleEvent? cause)
    {
        // Without a context or a cause the context is returned unchanged.
        if (expressions is null || cause is null) return expressions;
        NativeRuleExpressionValue? value = cause switch
        {
            { Operation: { } operation } => operation.ExpressionValue,
            { CrossRule: { } crossRule } => crossRule.ExpressionValue,
            { AccumulatorThreshold: { } threshold } => threshold.ExpressionValue,
            { FunctionMacro: { } macro } => macro.ExpressionValue,
            { MarkerReached: { } marker } => marker.ExpressionValue,
            _ => null,
        };
        // Occurrence kinds with no expression view leave the context as it is; the others are
        // bound under the name "event".
        return value is null ? expressions : expressions.WithRoots([new("event", value)]);
    }

    /// <summary>
    /// Builds the trace common to every path; RunTree later overwrites the tree fields on its copy.
    /// </summary>
    private NativeAutomationRuleTrace Trace(
        NativeAutomationRuleDefinition rule,
        ImmutableArray<NativeAutomationRuleEvent> triggering,
        bool? triggerResult,
        bool? condition,
        bool conditionEvaluated,
        SavedRuleLatchState? latch,
        string transition,
        NativeAutomationRuleActionOutcome outcome,
        long tick,
        DateTimeOffset now) =>
        new(rule.Id, rule.Name, rule.Priority, catalog.SourceSha256,
            [.. triggering.Take(MaximumTriggeringEvents)], triggering.Length,
            triggerResult, condition, conditionEvaluated,
            latch?.TriggerTrue == true, latch?.Evaluated == true, transition,
            outcome, tick, now)
        {
            Scope = scope,
            FailureReason = outcome.Status == NativeAutomationRuleActionOutcome.Refused ? outcome.Reason! : null!,
            EvaluationReason = null!,
            TreeOutcome = null!,
        };

    /// <summary>Drops a rule's running invocation; what it still held becomes abandoned.</summary>
    private void Abandon(int index)
    {
        // The running invocation, if any, is removed and released first.
        if (running.Remove(index, out var invocation))
            Release(index, invocation.Continuation);
        // Detached modules started by this rule are dropped too, each releasing its own
        // continuation.
        foreach (var module in detached.Where(row => row.Rule == index).ToArray())
        {
            detached.Remove(module);
            Release(index, module.Continuation);
        }
        // Reservations are released even when the rule had nothing running.
        memory.ReleaseReservations(index);
    }

    private void Release(int index, NativeAutomationTreeContinuation continuation)
    {
        // Each held momentary becomes an owed off command, and each still-running step is recorded
        // with the rule id.
        abandonedMomentaries.AddRange(Momentaries(index, continuation));
        abandonedRunning.AddRange(continuation.RunningSteps.Select(step => new NativeRunningStep(rules[index].Id, step.Correlation, step.Action)));
        // Cancelling the continuation comes after its momentaries and steps are copied out.
        continuation.Cancel();
    }

    /// <summary>
    /// Each held momentary is turned into an off command by copying its action with mode "Off"; the
    /// function path is kept.
    /// </summary>
    private IEnumerable<NativeMomentaryFunction> Momentaries(int index, NativeAutomationTreeContinuation continuation) =>
        continuation.Momentaries.Select(row => new NativeMomentaryFunction(
            rules[index].Id, row.Path, row.Action with { LocoFunctionMode = "Off" }));

    private void Cancel(NativeAutomationRuleDependencyKind kind)
    {
        // Only these four kinds have cancel counters; a cancelled row of any other kind leaves
        // every counter unchanged.
        switch (kind)
        {
            case NativeAutomationRuleDependencyKind.OperationEvent: CancelledEventCount++; break;
            case NativeAutomationRuleDependencyKind.Scheduled: CancelledScheduledCount++; break;
            case NativeAutomationRuleDependencyKind.CrossRule: CancelledCrossRuleCount++; break;
            case NativeAutomationRuleDependencyKind.AccumulatorThreshold: CancelledAccumulatorThresholdCount++; break;
        }
    }
}
