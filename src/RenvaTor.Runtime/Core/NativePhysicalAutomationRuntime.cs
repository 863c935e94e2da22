/*
 * Runs the automation for one organization's physical layout. An AutomationStateRuntime (`owner`)
 * holds the committed flagmen, counters, panel controls and clock. A rule program decides actions,
 * and an accumulator state is persisted as versioned deltas. Each Evaluate pass advances the
 * episode clock and reads control inputs. It then admits queued control and counter occurrences,
 * settles flagman memory and runs the program, which calls back into Dispatch to commit, queue or
 * refuse each action. Device writes collect in pendingControlOutputs until a pump calls
 * DrainControlOutputs. Saving is two-phase: WriteOperational captures an accumulator delta, and
 * AcknowledgeAccumulatorSave adopts it only after the caller has persisted it.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.MicroNodes;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>The native physical automation owner.</summary>
internal sealed class NativePhysicalAutomationRuntime
{
    /// <summary>Writes one durable block-end lock.</summary>
    internal delegate string? BlockEndLockWriter(
        BlockEndSlot slot,
        bool locking,
        Guid ruleId,
        string? ruleName,
        DateTimeOffset now,
        out bool changed);

    /// <summary>
    /// Accumulator rows of any other organization are skipped when a save is captured, and fail
    /// effect authorization.
    /// </summary>
    private readonly Guid organizationId;
    private readonly NativeAccumulatorExpressionSource accumulators;
    private readonly NativeAccumulatorState accumulatorOwner;
    private readonly NativeAccumulatorEffectBinding effectBinding;
    /// <summary>
    /// The accumulator snapshot last acknowledged as durably saved. Each save capture diffs the
    /// live rows against it, and only AcknowledgeAccumulatorSave replaces it after construction.
    /// </summary>
    private NativeAccumulatorSnapshot savedAccumulatorBaseline;
    /// <summary>
    /// Store version per accumulator key as of the last acknowledged save. A key with no entry
    /// reads as version 0.
    /// </summary>
    private ImmutableDictionary<NativeAccumulatorKey, long> savedAccumulatorVersions;
    /// <summary>
    /// The tick of the Evaluate pass in flight. It is nonzero only between the assignment before
    /// program.Evaluate and the finally block, so accumulator dispatch and authorization refuse
    /// outside a pass.
    /// </summary>
    private long evaluatingTick;
    /// <summary>
    /// Facts of the pass in flight, or null outside one. CommitControl uses them to build fresh
    /// restriction conditions while rules run.
    /// </summary>
    private OrganizationSimulationAutomationFacts? evaluatingFacts;
    private BlockEndLockWriter? blockEndLockWriter;
    /// <summary>
    /// UTC wall time of the latest Evaluate call. It is not reset after the pass, so the
    /// abandoned-step callback and shunting steps read the same instant.
    /// </summary>
    private DateTimeOffset evaluatingNow;
    /// <summary>
    /// Cleared at the start of each Evaluate and set when a block-end lock really changes, so a
    /// lock-only change still marks saved state as changed.
    /// </summary>
    private bool blockEndLockChanged;
    /// <summary>
    /// Builds the next accumulator save without touching the saved baseline. Only rows of this
    /// organization that differ from the baseline in id, value, update time, history or reset
    /// generation are appended, each one version higher than its last acknowledged version. Calling
    /// it twice without an acknowledge yields the same versions.
    /// </summary>
    internal NativeAccumulatorSaveCapture CaptureAccumulatorSave()
    {
        var snapshot = accumulatorOwner.Capture();
        var appended = ImmutableArray.CreateBuilder<NativeAccumulatorPersistedRow>();
        var next = savedAccumulatorVersions.ToBuilder();
        foreach (var entry in snapshot.Rows)
        {
            var row = entry.Value;
            if (row.OrganizationId != organizationId)
            {
                continue;
            }

            // The reset generation is compared separately, so a reset that leaves the value equal
            // to the saved one still counts as a change.
            snapshot.TryGetResetGeneration(entry.Key, out var generation);
            // A key absent from the baseline gives null here, which makes the row count as changed
            // and be saved for the first time.
            var saved = savedAccumulatorBaseline.TryGet(entry.Key, out var previous) ? previous : null;
            savedAccumulatorBaseline.TryGetResetGeneration(entry.Key, out var savedGeneration);
            var changed = saved is null || saved.Id != row.Id
                || saved.Value != row.Value
                || saved.LastUpdatedSimTime != row.LastUpdatedSimTime
                || saved.HistoryJson != row.HistoryJson
                || savedGeneration != generation;
            if (!changed)
            {
                continue;
            }

            var current = savedAccumulatorVersions.GetValueOrDefault(entry.Key);
            // Checked before the increment so an exhausted key fails with a readable data error
            // rather than an arithmetic overflow.
            if (current == long.MaxValue)
            {
                throw new InvalidDataException("accumulator_revision_exhausted");
            }

            // Example: a key last saved at version 4 is appended as version 5, and the row also
            // carries 4 as the version it replaces.
            var version = checked(current + 1L);
            appended.Add(new NativeAccumulatorPersistedRow(
                row.Id,
                row.OrganizationId,
                row.Key,
                row.Scope,
                row.EntityId,
                row.EntityType,
                row.LayoutId,
                row.CarrierId,
                row.Value,
                row.LastUpdatedSimTime,
                row.HistoryJson,
                generation,
                version,
                snapshot.SeedSourceSha256,
                current));
            // Only the builder copy moves forward; savedAccumulatorVersions keeps the old numbers
            // until the caller acknowledges this capture.
            next[entry.Key] = version;
        }

        var nextVersions = next.ToImmutable();
        var delta = new NativeAccumulatorStateCommit(appended.ToImmutable());
        // The checkpoint pairs the full live snapshot with the advanced versions, so the written
        // checkpoint and the appended delta agree.
        var checkpoint = NativeAccumulatorCheckpointState.From(snapshot, nextVersions);
        return new NativeAccumulatorSaveCapture(snapshot, delta, checkpoint, nextVersions);
    }

    /// <summary>
    /// Adopts a capture as the new baseline once the caller has persisted it. Without this call the
    /// next capture re-emits the same changed rows with the same version numbers.
    /// </summary>
    internal void AcknowledgeAccumulatorSave(NativeAccumulatorSaveCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        savedAccumulatorBaseline = capture.Snapshot;
        savedAccumulatorVersions = capture.NextStoreVersions;
    }

    /// <summary>
    /// Applies one accumulator effect requested by a rule. It is refused when the runtime is
    /// retired or no Evaluate pass is running. The binding gets the program's threshold preflight
    /// and its committed-effect notification, both bound to this request and the tick in flight.
    /// </summary>
    private NativeAutomationRuleActionOutcome DispatchAccumulator(NativeAutomationEffectRequest request)
    {
        if (retired || evaluatingTick <= 0)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "physical_automation_retired",
                null);
        }

        return effectBinding.Apply(
            request,
            (before, after) => program.PreflightAccumulatorThresholdAdmissions(
                before,
                after,
                request,
                accumulators,
                evaluatingTick),
            (before, after) => program.NotifyCommittedAccumulatorEffect(
                before,
                after,
                request,
                accumulators,
                evaluatingTick));
    }

    /// <summary>
    /// Authorization callback handed to the effect binding in the constructor. It accepts an effect
    /// only for this runtime's own accumulator state, epoch, organization and layout. Every operand
    /// must resolve to a found row that is present in the current snapshot for this organization. A
    /// request with no operands passes once those owner checks hold.
    /// </summary>
    private bool AuthorizeAccumulatorEffect(NativeAccumulatorEffectAuthorization authorization)
    {
        if (retired || evaluatingTick <= 0
            || !ReferenceEquals(authorization.Owner, accumulatorOwner))
        {
            return false;
        }

        var snapshot = authorization.Current;
        if (snapshot.OwnerEpoch != epoch || snapshot.OrganizationId != organizationId
            || snapshot.LayoutId != scope.LayoutId)
        {
            return false;
        }

        foreach (var operand in authorization.Request.Operands)
        {
            var lookup = accumulators.Lookup(operand.Target);
            if (lookup.Kind != NativeAccumulatorExpressionLookupKind.Found
                || lookup.Row is null
                || !snapshot.TryGet(lookup.Row.Address, out var current)
                || current.OrganizationId != organizationId)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Seeds the per-key store versions at construction. A live key takes its persisted
    /// StoreVersion when a persisted row of the same organization exists, and 0 otherwise. Its
    /// first saved change therefore becomes version 1.
    /// </summary>
    private static ImmutableDictionary<NativeAccumulatorKey, long> AccumulatorVersions(
        NativeAccumulatorPersistedSet? persisted,
        NativeAccumulatorSnapshot live)
    {
        var versions = ImmutableDictionary.CreateBuilder<NativeAccumulatorKey, long>();
        foreach (var actual in live.Rows)
        {
            if (persisted is not null && persisted.TryGet(actual.Key, out var saved)
                && saved.OrganizationId == live.OrganizationId)
            {
                versions[actual.Key] = saved.StoreVersion;
            }
            else
            {
                versions[actual.Key] = 0L;
            }
        }

        return versions.ToImmutable();
    }

    /// <summary>Wires the cell's durable block-locks action (null leaves them refused).</summary>
    internal void UseBlockEndLocks(BlockEndLockWriter writer)
    {
        // A null writer throws here; until a writer is wired, block-end lock actions are refused
        // as owner unavailable.
        blockEndLockWriter = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <summary>
    /// Handles lock and unlock actions on a block end. The checks run in order: writer present,
    /// valid end word, known block, lockable block, end found. The slot records Entry or Exit from
    /// the action type, and the writer reports a failure text or whether the durable lock actually
    /// changed.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateBlockEndLock(
        NativeAutomationRuleDefinition rule,
        NativeAutomationRuleAction action)
    {
        if (blockEndLockWriter is null)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "physical_automation_action_owner_unavailable",
                null);
        }

        if (!NativeRuleExpression.IsBlockEndWord(action.BlockEndWord))
        {
            return new NativeAutomationRuleActionOutcome(
                "refused", "rule_expression_block_end_invalid", null);
        }

        var layout = BlockEndLockLayout.For(definition);
        if (!layout.HasBlock(action.TargetId))
        {
            return new NativeAutomationRuleActionOutcome("refused", "automation_block_unknown", null);
        }

        if (!layout.IsLockable(action.TargetId))
        {
            return new NativeAutomationRuleActionOutcome(
                "refused", "block_end_lock_ends_not_ordered", null);
        }

        var endKey = layout.EndOfWord(action.TargetId, action.BlockEndWord);
        if (endKey is null)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused", "block_end_lock_end_not_found", null);
        }

        var slot = new BlockEndSlot(
            action.TargetId,
            endKey,
            NativeAutomationRuleAction.IsBlockEntryLockAction(action.ActionType)
                ? "Entry"
                : "Exit");
        var failure = blockEndLockWriter(
            slot,
            NativeAutomationRuleAction.LocksBlockEnd(action.ActionType),
            rule.Id,
            rule.Name,
            evaluatingNow,
            out var changed);
        if (failure is not null)
        {
            return new NativeAutomationRuleActionOutcome("refused", failure, null);
        }

        if (!changed)
        {
            return new NativeAutomationRuleActionOutcome("no-change", null, null);
        }

        // Recorded so Evaluate reports Changed even when no other saved state moved.
        blockEndLockChanged = true;
        return new NativeAutomationRuleActionOutcome("committed", null, null);
    }

    /// <summary>Applies one physical panel control change (the UI/CMRI request boundary).</summary>
    internal string? CommandControl(Guid controlId, string position)
    {
        if (retired)
        {
            return "physical_automation_retired";
        }

        var change = NativePanelControlState.Change(position);
        if (change is null)
        {
            return "automation_control_change_invalid";
        }

        var kind = authored.Controls.FirstOrDefault(item => item.Id == controlId)?.Kind;
        if (kind == AutomationDefinitions.ControlKind.Indicator)
        {
            // Lamps (track lighting) report operator events but are computed, never commanded.
            return "automation_control_is_indicator";
        }

        // The "operator" source is carried into control occurrences, so rules can tell operator
        // changes from rule and input changes.
        var outcome = CommitControl(controlId, change.Value, "operator");
        if (outcome.Status == "committed")
        {
            Changed = true;
        }

        return outcome.Status == "refused" ? outcome.Reason : null;
    }

    /// <summary>Resets one flagman at the operator's request.</summary>
    internal string? ResetFlagman(Guid flagmanId)
    {
        if (retired)
        {
            return "physical_automation_retired";
        }

        // A reset is refused for an authored flagman whose level was not proven last pass and
        // whose committed state is off. Nothing proves there is anything to reset.
        if (authored.Flagmen.Any(item => item.Id == flagmanId)
            && !knownFlagmen.ContainsKey(flagmanId)
            && owner.Capture().Flagmen.TryGetValue(flagmanId, out var state)
            && !state.IsOn)
        {
            return "physical_flagman_current_evidence_required";
        }

        var failure = owner.CommitFlagmanReset(flagmanId);
        if (failure is null)
        {
            // Remembered until the end of the next Evaluate, where an off flagman with a false
            // trigger level is then recorded as known off.
            operatorResets.Add(flagmanId);
            Changed = true;
        }

        return failure;
    }

    /// <summary>Returns and clears change-driven lamp outputs awaiting device writes (pump).</summary>
    internal ImmutableArray<ControlOutputRequest> DrainControlOutputs()
    {
        // Copies then clears, so each queued device write is handed out exactly once, in the order
        // it was queued.
        var drained = ImmutableArray.ToImmutableArray(pendingControlOutputs);
        pendingControlOutputs.Clear();
        return drained;
    }

    internal void RecordControlOutput(Guid controlId, string? refusal)
    {
        // Storing null clears the output issue, because CaptureControls treats a null entry the
        // same as no entry.
        controlOutputOutcomes[controlId] = refusal;
    }

    private NativeAutomationRuleActionOutcome MutateControl(
        Guid id,
        NativeAutomationRuleAction action)
    {
        var change = NativePanelControlState.Change(action);
        if (change is null)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "automation_switch_state_invalid",
                null);
        }

        return CommitControl(id, change.Value, "rule");
    }

    /// <summary>
    /// Commits one control change under the owner guard and queues its side effects. Both the
    /// change queue and the output queue are checked, because one commit can add to both.
    /// Restriction rules run against conditions from the pass in flight, or from the last completed
    /// pass when called outside Evaluate.
    /// </summary>
    private NativeAutomationRuleActionOutcome CommitControl(
        Guid id,
        AutomationStateRuntime.ControlChange change,
        string source)
    {
        if (authored.Controls.All(item => item.Id != id))
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "automation_control_unknown",
                null);
        }

        if (pendingControlChanges.Count >= NativePhysicalAutomationRuntime.MaxPendingControlChanges
            || pendingControlOutputs.Count >= NativePhysicalAutomationRuntime.MaxPendingControlChanges)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "automation_control_queue_full",
                null);
        }

        try
        {
            return owner.UseGuard(() =>
            {
                var current = owner.Capture();
                var prepared = owner.PrepareCommand(
                    current.Stamp,
                    new AutomationStateRuntime.ChangeControl(id, change));
                // A control restricted by an element restriction refuses the change.
                RuleConditionContext? conditions = lastControlConditions;
                // During a pass the shared facts are first rewritten from the current committed
                // snapshot, so restrictions see values already changed earlier in the same pass.
                if (evaluatingFacts is not null)
                {
                    AddObjectFacts(evaluatingFacts, current);
                    conditions = OrganizationSimulationAutomationRuntime.CreateContext(evaluatingFacts);
                }

                var wasOn = prepared.Snapshot.Controls[id].IsOn;
                var refusal = NativeControlRestrictionRules.Refusal(
                    definition.ElementRestrictions.ForControl(id),
                    wasOn,
                    conditions);
                // Refusal happens before ValidatePrepared and CommitPrepared, so a restricted
                // change leaves the committed state untouched.
                if (refusal is not null)
                {
                    NativeControlRestrictionRules.LogRefusal(id, wasOn, refusal);
                    return new NativeAutomationRuleActionOutcome(
                        "refused", "automation_control_restricted", null);
                }

                owner.ValidatePrepared(prepared);
                owner.CommitPrepared(prepared);
                NoteControlChanges(prepared, source);
                // A commit that produced no edges reports no-change rather than committed.
                return prepared.Edges.IsDefaultOrEmpty
                    ? new NativeAutomationRuleActionOutcome("no-change", null, null)
                    : new NativeAutomationRuleActionOutcome("committed", null, null);
            });
        }
        catch (InvalidOperationException exception)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused", exception.Message, null);
        }
    }

    /// <summary>
    /// Turns the edges of a committed change into queued work. Each control whose state edge has an
    /// authored output and an output toggle for the new level queues a device write, flagged
    /// Released when the source is "release". All lamp images are then re-queued, and subscribed
    /// control occurrences are queued for the next pass.
    /// </summary>
    private void NoteControlChanges(AutomationStateRuntime.PreparedChange change, string source)
    {
        foreach (var edge in change.Edges)
        {
            if (edge.Kind == AutomationStateRuntime.EdgeKind.ControlState
                && edge.ObjectId is { } controlId)
            {
                var control = authored.Controls.FirstOrDefault(row => row.Id == controlId);
                var output = control?.Output;
                if (output is not null
                    && change.Snapshot.Controls.TryGetValue(controlId, out var state))
                {
                    var toggle = output.For(state.IsOn);
                    if (toggle is not null)
                    {
                        pendingControlOutputs.Add(new ControlOutputRequest(
                            controlId,
                            control!.Name,
                            output,
                            state.IsOn)
                        {
                            Released = source == "release",
                        });
                    }
                }
            }
        }

        // Authored lamp lighting queues on any state change (rule, operator or input).
        QueueLampOutputs(completedTick, change.Snapshot);
        if (controlSubscriptions.Count == 0)
        {
            return;
        }

        pendingControlChanges.AddRange(NativePanelControlState.Occurrences(
            change,
            authored,
            controlSubscriptions,
            source,
            change.Snapshot.Clock.Time));
    }

    /// <summary>
    /// Moves control occurrences queued since the last pass into the rule program as
    /// Control-dependency events stamped with this tick. The list is copied and cleared before
    /// enqueueing.
    /// </summary>
    private void AdmitControlChanges(long tick)
    {
        if (pendingControlChanges.Count == 0)
        {
            return;
        }

        var pending = pendingControlChanges.ToArray();
        pendingControlChanges.Clear();
        foreach (var occurrence in pending)
        {
            program.Enqueue(new NativeAutomationRuleEvent(
                epoch,
                scope,
                tick,
                NativeAutomationRuleDependencyKind.Control,
                occurrence.TargetId,
                occurrence.State,
                null,
                null,
                null,
                null,
                occurrence));
        }
    }

    /// <summary>
    /// Counts are compared first; with equal counts, any key missing from after, or any differing
    /// IsOn or Lamp, means a change.
    /// </summary>
    private static bool ControlsChanged(
        AutomationStateRuntime.Snapshot before,
        AutomationStateRuntime.Snapshot after)
    {
        return before.Controls.Count != after.Controls.Count
            || before.Controls.Any(pair =>
                !after.Controls.TryGetValue(pair.Key, out var current)
                || current.IsOn != pair.Value.IsOn
                || current.Lamp != pair.Value.Lamp);
    }

    /// <summary>
    /// Decorates each control observation with the last recorded output, lamp and input issue for
    /// that control.
    /// </summary>
    private ImmutableArray<PanelControlObservation> CaptureControls(
        AutomationStateRuntime.Snapshot current)
    {
        return ImmutableArray.ToImmutableArray(
            NativePanelControlState.Observations(authored, current).Select(row =>
            {
                var outputIssue = controlOutputOutcomes.GetValueOrDefault(row.Id);
                if (outputIssue is not null)
                {
                    row = row with { OutputIssue = outputIssue };
                }

                var lampIssue = lampOutputOutcomes.GetValueOrDefault(row.Id);
                if (lampIssue is not null)
                {
                    row = row with { LampIssue = lampIssue };
                }

                // Reading the property forces ResolveInputs on first use, which fills inputIssues
                // before it is read on the next line.
                _ = ControlInputAddresses;
                var inputIssue = inputIssues.GetValueOrDefault(row.Id);
                if (inputIssue is not null)
                {
                    row = row with { InputIssue = inputIssue };
                }

                return row;
            }));
    }

    /// <summary>
    /// Applies a counter action. The checks run in order: known counter, valid command, room in the
    /// counter queue. The committed value is compared with the value before the command to tell
    /// committed from no-change.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateCounter(NativeAutomationRuleAction action)
    {
        var id = action.TargetId;
        if (authored.Counters.All(item => item.Id != id))
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "automation_counter_unknown",
                null);
        }

        var command = NativeCounterState.Command(action);
        if (command is null)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "automation_counter_value_invalid",
                null);
        }

        if (pendingCounterChanges.Count >= NativePhysicalAutomationRuntime.MaxPendingCounterChanges)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                "automation_counter_queue_full",
                null);
        }

        try
        {
            return owner.UseGuard(() =>
            {
                var current = owner.Capture();
                var prepared = owner.PrepareCommand(current.Stamp, command);
                owner.ValidatePrepared(prepared);
                owner.CommitPrepared(prepared);
                // Occurrences are built only when some rule subscribes to counters; they wait in
                // pendingCounterChanges until the next Evaluate admits them.
                if (counterSubscriptions.Count > 0)
                {
                    pendingCounterChanges.AddRange(NativeCounterState.Occurrences(
                            prepared,
                            counterSubscriptions,
                            prepared.Snapshot.Clock.Time));
                }

                return prepared.Snapshot.Counters[id] == current.Counters[id]
                    ? new NativeAutomationRuleActionOutcome("no-change", null, null)
                    : new NativeAutomationRuleActionOutcome("committed", null, null);
            });
        }
        catch (InvalidOperationException exception)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused",
                exception.Message,
                null);
        }
    }

    /// <summary>
    /// Hands counter occurrences queued since the last pass to the program as events stamped with
    /// this tick, clearing the queue first.
    /// </summary>
    private void AdmitCounterChanges(long tick)
    {
        if (pendingCounterChanges.Count == 0)
        {
            return;
        }

        var pending = pendingCounterChanges.ToArray();
        pendingCounterChanges.Clear();
        foreach (var occurrence in NativeCounterState.Events(epoch, scope, tick, pending))
        {
            program.Enqueue(occurrence);
        }
    }

    /// <summary>
    /// Physical actions that execute outside this runtime, such as signal, route, turnout, schedule
    /// and train actions. Its history is restored at construction and saved by WriteOperational.
    /// </summary>
    internal NativePhysicalAutomationActions Actions { get; } = new();
    /// <summary>Saved operating state changed.</summary>
    internal bool Changed { get; private set; }

    /// <summary>
    /// Builds all owned state in a fixed order. The accumulator state comes first, so its capture
    /// can serve as the saved baseline and seed the versions. The episode boundary comes before the
    /// state owner, so the seed clock already carries operating time. The rule program comes last,
    /// once the owner exists to provide the flagman latch baseline.
    /// </summary>
    internal NativePhysicalAutomationRuntime(
        LayoutRuntimeDefinition definition,
        Guid epoch,
        SimulationExecutionScope scope,
        Guid organizationId,
        SavedOperationalState? restored,
        JsonObject operationalData,
        DateTimeOffset now,
        NativeAccumulatorPersistedSet? persistedAccumulators = null,
        EpisodeContextSnapshot? episode = null)
    {
        this.definition = definition;
        this.epoch = epoch;
        this.scope = scope;
        rules = NativeFunctionMacroRules.Bind(definition).Rules;
        sounds = new NativeSoundPlayback(definition.Sounds);
        scheduleOperations = new NativeScheduleOperationTracker(definition);
        authored = NativePanelControlCatalog.WithControls(definition);
        controlSubscriptions = OrganizationSimulationAutomationRuntime.ControlSubscriptions(
            definition.AutomationRules);
        counterSubscriptions = NativeCounterState.Subscriptions(definition.AutomationRules);
        authoringWarnings = NativeFlagmanOperationRules.AuthoringWarnings(definition.Automation);
        this.organizationId = organizationId;
        accumulators = NativeAccumulatorExpressionSource.From(definition.Accumulators);
        accumulatorOwner = new NativeAccumulatorState(
            definition.Accumulators,
            epoch,
            organizationId,
            scope.LayoutId,
            persistedAccumulators is null ? null : NativeAccumulatorRestore.From(persistedAccumulators));
        savedAccumulatorBaseline = accumulatorOwner.Capture();
        savedAccumulatorVersions = AccumulatorVersions(persistedAccumulators, savedAccumulatorBaseline);
        effectBinding = new NativeAccumulatorEffectBinding(
            definition.Accumulators,
            accumulatorOwner,
            accumulators,
            AuthorizeAccumulatorEffect);
        // Provenance from the saved operational data; it decides below whether restored latches
        // and memory may be reused.
        var provenance = OrganizationSimulationAutomationState.Read(operationalData);
        var fresh = AutomationStateRuntime.FreshSession(authored, now);
        var seed = OrganizationSimulationAutomationRuntime.Overlay(fresh, restored, authored);
        if (restored is not null)
        {
            // A restored save keeps its fast-clock time and ratio over the fresh session's clock.
            seed = seed with
            {
                Clock = new AutomationStateRuntime.ClockState(
                    restored.FastClockTime,
                    restored.FastClockRatio,
                    false),
            };
        }

        // Bind every automation clear to the persisted accumulator owner. Its ActionKeys
        // evaluate against this install and never prove another install's work.
        resetPlan = NativeAutomationResetBinding.Bind(
            definition.AutomationRules,
            accumulators,
            organizationId,
            scope.LayoutId);
        // The episode boundary over this runtime's own accumulator owner.
        episodeBoundary = new NativeEpisodeBoundary(
            organizationId,
            scope.LayoutId,
            resetPlan,
            accumulatorOwner,
            operationalData,
            episode,
            seed.Clock.Time);
        // When an episode session is current, the seed clock time is converted to its operating
        // time before any reader can see the state owner.
        var session = episodeBoundary.Current;
        if (session is not null)
        {
            // The episode's operating age applies before the owner exists: no reader may observe
            // a session running on headerless time.
            seed = seed with
            {
                Clock = seed.Clock with
                {
                    Time = NativeEpisodeCatalog.OperatingTime(session, seed.Clock.Time),
                },
            };
        }

        owner = AutomationStateRuntime.Create(
            authored,
            epoch,
            scope,
            new AutomationLineage(
                scope.SessionId,
                1,
                Guid.NewGuid(),
                AutomationLineage.Policy.Fresh,
                seed.Clock.Time,
                definition.Automation.InitialClockRatio,
                null,
                null),
            seed,
            NativePanelControlRules.RulesRelease(definition.AutomationRules));
        Clock = new OrganizationSimulationClockRuntime(owner, scope);
        var boundSession = episodeBoundary.Current;
        if (boundSession is not null)
        {
            Clock.BindEpisode(boundSession);
        }

        PublishEpisodeClock();
        // History recording starts at the committed clock time of the newly created owner.
        accumulatorOwner.EnableHistoryRecording(owner.Capture().Clock.Time);
        // Latches and memory are reused only when both the rules source hash and the tables source
        // hash match what was saved.
        var provenanceMatches = provenance.SourceSha256 == rules.SourceSha256
            && provenance.TablesSourceSha256 == definition.AutomationTables.SourceSha256;

        // Rules imported from a signal design own their own persistence and disable/release
        // identity, separately from the layout's automation rules.
        importedSignalRules = ImportedSignalRules.Ids(definition, rules.Rules);
        // Reused latches must be in the saved owned list and not belong to an imported signal
        // rule. A latch whose rule id is not a GUID is kept.
        var ownedLatches = provenanceMatches
            ? restored?.RuleLatches.Where(row => provenance.OwnedLatchIds.Contains(row.RuleId)
                && (!Guid.TryParse(row.RuleId, out var id) || !importedSignalRules.Contains(id)))
            : null;
        var memory = provenanceMatches && !provenance.Memory.IsDefaultOrEmpty
            ? (IEnumerable<NativeAutomationRuleMemoryState>)provenance.Memory
            : null;
        program = new NativeAutomationRuleProgram(
            rules,
            epoch,
            scope,
            ownedLatches?.Concat(NativeFlagmanOperationRules.Baseline(authored, owner.Capture())),
            memory,
            accumulators);
        RefreshRuleLifetimes();
        Actions.RestoreHistory(operationalData["nativePhysicalAutomationActions"]);
    }

    /// <summary>Enabling a design's imported rule is not a disable/enable cycle.</summary>
    internal void RearmImportedSignalRules()
    {
        // Ignored once retired.
        if (!retired)
        {
            program.Rearm(importedSignalRules);
        }
    }

    internal string? StartFunctionMacro(NativeFunctionMacroRequest request)
    {
        // The tick is at least 1, so a macro started before the first completed pass is still
        // stamped with a positive tick.
        return retired
            ? "physical_automation_retired"
            : NativeFunctionMacroAdmission.Start(
                definition,
                program,
                epoch,
                scope,
                Math.Max(1L, completedTick),
                request);
    }

    /// <summary>Explicit marker signal-head host boundary: the head at a marker proves the
    /// named train stopped there through one bounded, idempotent unordered occurrence.</summary>
    internal string? StartMarkerReached(Guid markerId, Guid trainId)
    {
        if (retired)
        {
            return "physical_automation_retired";
        }

        // Each call creates a fresh occurrence id.
        var occurrence = new NativeAutomationMarkerReachedOccurrence(
            Guid.NewGuid(),
            markerId,
            trainId);
        try
        {
            program.Enqueue(new NativeAutomationRuleEvent(
                epoch,
                scope,
                Math.Max(1L, completedTick),
                NativeAutomationRuleDependencyKind.MarkerReached,
                occurrence.TargetId,
                "reached",
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                occurrence));
            return null;
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        catch (InvalidOperationException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>Creates and synchronously commits matching action stamps only after every match is planned.</summary>
    internal RuleConditionContext Evaluate(
        long tick,
        DateTimeOffset now,
        OrganizationSimulationAutomationFacts facts,
        IReadOnlyDictionary<SensorAddress, SensorReading> inputs,
        IEnumerable<NativeRuleExpressionValue>? trains)
    {
        // Re-evaluating the same or an older tick throws, so each tick runs at most once.
        if (retired || tick <= completedTick)
        {
            throw new InvalidOperationException("physical_automation_tick_stale");
        }

        evaluatingNow = now.ToUniversalTime();
        blockEndLockChanged = false;
        // Clock before the advance; it is compared with the clock after the pass to decide
        // Changed.
        var priorClock = owner.Capture().Clock;
        AdvanceEpisodeClock();
        // Schedule runs reconcile against the operating age:
        // the mechanism must never see the suspended session's headerless
        // clock while the episode session is running.
        var scheduleNow = now;
        // From here on rules see the owner's committed operating time; scheduleNow keeps the
        // caller's time for schedule reconciliation.
        now = OperatingTime(now);
        var accumulatorRevision = accumulatorOwner.Capture().Revision;
        // Inputs are read before `before` is captured, so input-driven control commits fall
        // outside the ControlsChanged comparison and are reported by this flag instead.
        var controlInputsChanged = ObserveControlInputs(inputs);
        var before = owner.Capture();
        // Baselines of durable latches and memory; they are compared after the pass to decide
        // Changed.
        var durableLatches = program.CaptureLatches();
        var memory = program.CaptureMemory();
        // Occurrences queued by commands between passes are admitted now, stamped with this tick.
        AdmitControlChanges(tick);
        AdmitCounterChanges(tick);
        // Schedule progress is monitored as its own occurrence stream, flushed into the
        // scheduled-occurrence catalog that reset-on-accept flagmen wait on.
        if (scheduleOperations.Listening)
        {
            var operationSnapshots = scheduleOperations.Observe(facts.ScheduleRuns, facts.TrainPositions);
            foreach (var operation in operationSnapshots)
            {
                program.Enqueue(new NativeAutomationRuleEvent(
                    epoch,
                    scope,
                    tick,
                    NativeAutomationRuleDependencyKind.Schedule,
                    operation.TargetId,
                    operation.Slot,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    operation,
                    null,
                    null));
            }
        }

        // Inputs that differ from the last completed pass invalidate the proven flagman levels, so
        // AddObjectFacts writes no flagman facts this pass.
        if (!SameInputs(inputs))
        {
            // A physical input value forbids reusing cached output levels.
            knownFlagmen.Clear();
        }

        AddObjectFacts(facts, before);
        var conditions = OrganizationSimulationAutomationRuntime.CreateContext(facts);
        // Kept so control commits made outside a pass use the latest conditions.
        lastControlConditions = conditions;
        NativeRuleExpressionContext? expressions = null;
        string? expressionFault = null;
        try
        {
            expressions = NativeAutomationExpressionContext.Create(facts, trains, now, definition.AutomationTables)
                .WithAccumulators(accumulators)
                .WithLiveAccumulators(accumulatorOwner);
        }
        catch (InvalidDataException)
        {
            // A malformed physical train payload refuses table conditions at this boundary.
            expressionFault = "rule_expression_context_invalid";
        }

        // One pass-shared structure cache for the flagman actions below and the
        // behavior-tree program (ActionOutcomes stage reads the same instance).
        var passCaches = new NativeRuleEvaluationCaches();

        // Every trigger, condition and program budget shares the same pass caches.
        NativeRuleEvaluationBudget Budget(NativeRuleExpressionContext? world) =>
            NativeRuleEvaluationBudget.ForRule(
                passCaches,
                NativeRuleEvaluationBudget.RuleWork(world));

        // Trigger level per flagman, fed to the memory commit. Null means no rule was resolved.
        var levels = ImmutableDictionary.CreateBuilder<Guid, bool?>();
        var workLimited = ImmutableArray.CreateBuilder<NativeAutomationRuleWorkLimit>();
        var eligible = new HashSet<Guid>();
        // Flagmen with an unresolved or disabled rule whose memory inputs are known; their
        // committed level may still be proven after the pass.
        var untriggered = new HashSet<Guid>();
        // Flagmen whose trigger and condition are both true and whose rule action is SetFlagmanOn,
        // matched case-insensitively.
        var fireDecisions = new HashSet<Guid>();
        var disabledRules = program.CaptureDisabledRuleIds().ToHashSet();
        foreach (var flagman in definition.Automation.Flagmen)
        {
            var evaluation = FlagmanTrigger.Select(
                definition.AutomationRules,
                flagman.Id,
                disabledRules);
            var behaviorRule = evaluation.Rule;
            if (behaviorRule is null)
            {
                levels[flagman.Id] = null;
                // A flagman without a resolved or enabled rule still reports its committed level
                // when its memory inputs are known.
                if (evaluation.Problem is FlagmanTriggerProblem.Unresolved
                        or FlagmanTriggerProblem.Disabled
                    && MemoryInputsKnown(flagman, facts))
                {
                    untriggered.Add(flagman.Id);
                }

                continue;
            }

            var triggerBudget = Budget(expressions);
            var trigger = FlagmanTrigger.Decide(
                behaviorRule,
                behaviorRule.Trigger,
                conditions,
                expressions,
                triggerBudget,
                out var conditionMissing,
                CancellationToken.None);
            levels[flagman.Id] = trigger;
            var conditionFailed = false;
            // A rule without a condition gets no budget and counts as condition true.
            var conditionBudget = behaviorRule.Condition is null ? null : Budget(expressions);
            var condition = conditionBudget is null
                ? true
                : FlagmanTrigger.Decide(
                    behaviorRule,
                    behaviorRule.Condition,
                    conditions,
                    expressions,
                    conditionBudget,
                    out conditionFailed,
                    CancellationToken.None);
            // When either Decide call sets its out flag, the rule is listed as work-limited with
            // the limit of the budget that set it, checked trigger first.
            if (conditionMissing || conditionFailed)
            {
                workLimited.Add(new NativeAutomationRuleWorkLimit(
                    behaviorRule.Id,
                    behaviorRule.Name,
                    behaviorRule.TargetId,
                    conditionMissing ? triggerBudget.Limit : conditionBudget!.Limit,
                    expressions?.Roots.NodeCount));
            }

            if (trigger.HasValue && trigger.Value && condition.HasValue && condition.Value
                && behaviorRule.Action?.ActionType.Equals(
                    "SetFlagmanOn",
                    StringComparison.OrdinalIgnoreCase) == true)
            {
                fireDecisions.Add(flagman.Id);
            }

            // Eligible when the trigger is known and is either false or paired with a known
            // condition. Example: trigger true with condition null is not eligible; trigger false
            // is eligible whatever the condition.
            if (trigger.HasValue && (!trigger.Value || condition.HasValue))
            {
                // Latch release needs only memory inputs; train/automation conditions are
                // silently false on a pass whose status pass could not surface current trains
                // (context invalid), which must not stop a blocked flagman from releasing.
                if (MemoryInputsKnown(flagman, facts))
                {
                    eligible.Add(flagman.Id);
                }
            }
        }

        // Commits flagman memory from the trigger levels, from block facts keyed by GUID text with
        // unknown blocks as null, from flagman facts and from the fire decisions. Changes from
        // this commit are noted with the "release" source.
        owner.UseGuard(() =>
        {
            var prepared = owner.PrepareMemory(
                before.Stamp,
                tick,
                FixedStepClock.Period,
                new AutomationStateRuntime.MemoryInputs(
                    levels.ToImmutable(),
                    facts.Blocks.ToImmutableDictionary(
                        pair => pair.Key.ToString("D"),
                        pair => pair.Value.Item1 ? pair.Value.Item2 : (bool?)null,
                        StringComparer.Ordinal),
                    facts.Flagmen.ToImmutableDictionary())
                {
                    FireDecisions = fireDecisions.ToImmutableHashSet(),
                });
            owner.ValidatePrepared(prepared);
            owner.CommitPrepared(prepared);
            NoteControlChanges(prepared, "release");
            // A change-driven lamp output must drain this pump cycle, not wait on new activity.
            return true;
        });

        // Facts and contexts are rebuilt from the state just committed, so the rule program sees
        // the updated flagman levels.
        AddObjectFacts(facts, owner.Capture());
        conditions = OrganizationSimulationAutomationRuntime.CreateContext(facts);
        try
        {
            // Recreated because flagman indicator levels changed after state propagation.
            expressions = NativeAutomationExpressionContext.Create(facts, trains, now, definition.AutomationTables)
                .WithAccumulators(accumulators)
                .WithLiveAccumulators(accumulatorOwner);
        }
        catch (InvalidDataException)
        {
            expressions = null;
            expressionFault = "rule_expression_context_invalid";
        }

        // Each distinct dependency gets one physical-sample event. Kinds that arrive as their own
        // occurrences, and schedule or macro keys, are skipped here.
        foreach (var dependency in definition.AutomationRules.Rules.SelectMany(rule => rule.Dependencies).Distinct())
        {
            if (dependency.Kind is NativeAutomationRuleDependencyKind.OperationEvent
                or NativeAutomationRuleDependencyKind.Scheduled
                or NativeAutomationRuleDependencyKind.CrossRule
                or NativeAutomationRuleDependencyKind.AccumulatorThreshold
                or NativeAutomationRuleDependencyKind.Control
                or NativeAutomationRuleDependencyKind.CounterChange
                or NativeAutomationRuleDependencyKind.MarkerReached
                || NativeScheduleOperationRules.IsKey(dependency.TargetId)
                || NativeFunctionMacroTrigger.IsKey(dependency.TargetId))
            {
                continue;
            }

            // Automation supplies only the current deterministic train context; railway truth is read by
            // the enqueued program.
            program.Enqueue(new NativeAutomationRuleEvent(
                epoch,
                scope,
                tick,
                dependency.Kind,
                dependency.TargetId,
                "physical-sample"));
        }

        // One state-condition sample with an empty target is always enqueued.
        program.Enqueue(new NativeAutomationRuleEvent(
            epoch,
            scope,
            tick,
            NativeAutomationRuleDependencyKind.StateCondition,
            string.Empty,
            "physical-sample"));
        // Set just before the program runs, so Dispatch, accumulator effects and control
        // restrictions act inside this pass only.
        evaluatingTick = tick;
        evaluatingFacts = facts;
        try
        {
            program.Evaluate(
                tick,
                now,
                conditions,
                Dispatch,
                CancellationToken.None,
                expressions,
                Budget(expressions),
                expressionFault,
                DispatchAccumulator,
                owner.Capture().Clock.Running && !EpisodeSavePending,
                Clock.TakeEarliestSet(),
                scheduleNow);
        }
        finally
        {
            // Reset even when the program throws, and rule lifetimes are refreshed to match which
            // rules are now enabled.
            evaluatingTick = 0;
            evaluatingFacts = null;
            RefreshRuleLifetimes();
        }
        lastFlagmenWorkLimited = workLimited.ToImmutable();
        // Kept until DrainAbandonedMomentaries or TakeMomentaries hands them out.
        abandonedMomentaries.AddRange(program.TakeAbandonedMomentaries());
        foreach (var abandoned in program.TakeAbandonedRunning())
        {
            // Each abandoned running step is released through the shunting owner's forget
            // callback, when one is wired.
            shuntingStepForget?.Invoke(abandoned.Correlation, evaluatingNow);
        }

        var after = owner.Capture();
        // Lamp images are queued with this tick, so flash phases follow the pass just run.
        QueueLampOutputs(tick, after);
        Changed = blockEndLockChanged
            || controlInputsChanged
            || priorClock != after.Clock
            || accumulatorRevision != accumulatorOwner.Capture().Revision
            || !before.Flagmen.OrderBy(row => row.Key).SequenceEqual(after.Flagmen.OrderBy(row => row.Key))
            || NativeCounterState.Changed(before, after)
            || ControlsChanged(before, after)
            || !durableLatches.SequenceEqual(program.CaptureLatches())
            || !memory.SequenceEqual(program.CaptureMemory());
        // Proven levels are rebuilt from scratch; when the program has faulted they stay empty.
        knownFlagmen.Clear();
        if (program.FaultReason is null)
        {
            foreach (var flagman in definition.Automation.Flagmen.Where(eligibleRow =>
                         eligible.Contains(eligibleRow.Id) || untriggered.Contains(eligibleRow.Id)))
            {
                var committed = after.Flagmen[flagman.Id];
                // A disarmed flagman is never proven.
                if (committed.Disarmed)
                {
                    // A tripped non-retentive latch awaits conclusive clear evidence,
                    // so neither the level nor its action eligibility is proven.
                    continue;
                }

                // On and activated or decided on this pass: proven on.
                if (committed.IsOn && (currentActivations.Contains(flagman.Id)
                    || fireDecisions.Contains(flagman.Id)))
                {
                    knownFlagmen[flagman.Id] = true;
                    continue;
                }

                // Off despite an activation this pass: left unproven.
                if (!committed.IsOn && currentActivations.Contains(flagman.Id))
                {
                    continue;
                }

                // Off after an operator reset this pass with a false trigger level: proven off.
                if (!committed.IsOn && operatorResets.Contains(flagman.Id)
                    && levels[flagman.Id] is false)
                {
                    knownFlagmen[flagman.Id] = false;
                    continue;
                }

                // An automatic flagman whose trigger level is false takes its committed level as
                // proven; any other case stays unproven.
                if (flagman.Mode == AutomationDefinitions.Memory.Automatic
                    && levels[flagman.Id] is false)
                {
                    knownFlagmen[flagman.Id] = committed.IsOn;
                }
            }
        }

        currentActivations.Clear();
        operatorResets.Clear();
        // Saved so SameInputs can compare the next readings with this pass's readings.
        observedInputs = inputs.ToDictionary();
        completedTick = tick;
        // Facts are refreshed with the newly proven flagmen before the returned conditions are
        // built.
        AddObjectFacts(facts, after);
        lastControlConditions = OrganizationSimulationAutomationRuntime.CreateContext(facts);
        return lastControlConditions;
    }

    /// <summary>
    /// ByTrain needs a GUID target naming a block whose fact is known; ByIndicator and
    /// WithIndicator need a fact for the target flagman. Every other mode counts as known.
    /// </summary>
    private static bool MemoryInputsKnown(
        AutomationDefinitions.Flagman flagman,
        OrganizationSimulationAutomationFacts facts)
    {
        return flagman.Mode switch
        {
            AutomationDefinitions.Memory.ByTrain => Guid.TryParse(flagman.TargetId, out var blockId)
                && facts.Blocks.TryGetValue(blockId, out var block) && block.Item1,
            AutomationDefinitions.Memory.ByIndicator
                or AutomationDefinitions.Memory.WithIndicator
                => Guid.TryParse(flagman.TargetId, out var otherId)
                   && facts.Flagmen.ContainsKey(otherId),
            _ => true,
        };
    }
    /// <summary>A turntable-move automation step refuses, because surfaces must not advertise
    /// capabilities before the host contract publishes them.
    /// Covers the move action and any step validation would normalise to it.</summary>
    internal static NativeAutomationRuleActionOutcome? TurntableRefusal(string actionType)
    {
        return NativeTurntableMovementRules.IsMoveTurntable(actionType)
            ? new NativeAutomationRuleActionOutcome(
                "refused",
                NativePhysicalAutomationRuntime.PhysicalTurntableMoveUnavailable)
            : null;
    }

    internal const string PhysicalTurntableMoveUnavailable = "native_physical_turntable_move_unavailable";

    /// <summary>
    /// Routes one rule action. The order decides which owner wins. Control actions come first, then
    /// turntable refusal, shunting steps, block-end locks, sounds, and signal aspects aimed at a
    /// panel control, which go to its lamp. Counters follow, then physical actions queued for
    /// outside execution. Only SetFlagmanOn commits here.
    /// </summary>
    private NativeAutomationRuleActionOutcome Dispatch(NativeAutomationRuleDefinition rule)
    {
        var action = rule.Action;
        var command = action?.ActionType.ToUpperInvariant() == "SETFLAGMANON"
            ? new AutomationStateRuntime.TriggerFlagman(action!.TargetId)
            : null;
        if (action is not null && NativePanelControlState.IsControlAction(action.ActionType))
        {
            return MutateControl(action.TargetId, action);
        }

        if (action is not null)
        {
            if (TurntableRefusal(action.ActionType) is { } turntableRefusal)
            {
                return turntableRefusal;
            }
        }

        if (action is not null && ShuntingSteps.IsShuntingStep(action.ActionType))
        {
            return shuntingSteps is null
                ? new NativeAutomationRuleActionOutcome(
                    "refused",
                    "physical_automation_action_owner_unavailable")
                : shuntingSteps(action, evaluatingNow);
        }

        if (action is not null && NativeAutomationRuleAction.IsBlockEndLockAction(action.ActionType))
        {
            return MutateBlockEndLock(rule, action);
        }

        if (action is not null && SoundActions.IsSoundAction(action.ActionType))
        {
            return sounds.Apply(action.ActionType, action.TargetId);
        }

        // A SetSignalAspect whose target is not a panel control falls through to the queued
        // physical actions below.
        if (action is not null
            && NativeAutomationRuleAction.IsSetSignalAspect(action.ActionType)
            && authored.Controls.Any(item => item.Id == action.TargetId))
        {
            return MutateLamp(action.TargetId, action.SignalAspect);
        }

        if (action is not null && NativeCounterState.IsCounterAction(action.ActionType))
        {
            return MutateCounter(action);
        }

        if (command is null)
        {
            // Physical execution owns train, signal, route and turnout commands, validated inside
            // the tick's load transaction.
            var queued = action is not null
                && (NativeAutomationRuleAction.IsSignalHoldAction(action.ActionType)
                    || NativeAutomationRuleAction.IsSetSignalAspect(action.ActionType)
                    || NativeAutomationRuleAction.IsSetLocoFunction(action.ActionType)
                    || NativeAutomationRuleAction.IsSetLocoFunctionOnAll(action.ActionType)
                    || NativeAutomationRuleAction.IsUncoupleTrain(action.ActionType)
                    || action.ActionType.ToUpperInvariant() is "STARTSCHEDULE"
                        or "TERMINATESCHEDULE"
                        or "SETTURNOUTPOSITION"
                        or "ACTIVATEROUTE"
                        or "DEACTIVATEROUTE");
            if (queued)
            {
                if (action!.TrainFromStartBlock)
                {
                    // A train-typed action in "train in the block marked as start"
                    // mode collapses to the resolver's one answer - a deterministic train, a
                    // deliberate no-change when there is none, or a typed refusal. Only a
                    // resolved copy is dispatched; the authored rule definition is never mutated.
                    var resolved = NativeStartBlockTrain.Resolve(
                        definition, evaluatingFacts, action);
                    if (resolved.Refusal is { } startBlockRefusal)
                    {
                        return new NativeAutomationRuleActionOutcome("refused", startBlockRefusal);
                    }

                    if (resolved.NothingToDo)
                    {
                        return new NativeAutomationRuleActionOutcome("no-change");
                    }

                    // Only the dispatched copy carries the resolved train.
                    rule = rule with { Action = action with { TrainId = resolved.TrainId } };
                }

                // The queue returns the outcome for the queued request.
                return Actions.Enqueue(rule);
            }

            return new NativeAutomationRuleActionOutcome(
                "refused",
                "physical_automation_action_owner_unavailable");
        }

        try
        {
            owner.UseGuard(() =>
            {
                var prepared = owner.PrepareCommand(owner.Capture().Stamp, command);
                owner.ValidatePrepared(prepared);
                owner.CommitPrepared(prepared);
                return true;
            });
            if (command is AutomationStateRuntime.TriggerFlagman trigger)
            {
                // Recorded after a successful commit, so Evaluate can prove the flagman on after
                // the pass.
                currentActivations.Add(trigger.Id);
            }

            return new NativeAutomationRuleActionOutcome("committed");
        }
        catch (InvalidOperationException exception)
        {
            return new NativeAutomationRuleActionOutcome("refused", exception.Message);
        }
    }

    /// <summary>
    /// Committed level, or null for an id the owner does not hold.
    /// </summary>
    internal bool? FlagmanLevel(Guid id) =>
        owner.Capture().Flagmen.TryGetValue(id, out var state) ? state.IsOn : null;

    internal int? CounterValueForTests(Guid id) =>
        owner.Capture().Counters.TryGetValue(id, out var value) ? value : null;

    /// <summary>
    /// Rewrites shared facts from a committed snapshot. Flagman facts are cleared and refilled only
    /// for flagmen whose level is proven. Every authored counter gets its value and on-flag, and
    /// controls are added last.
    /// </summary>
    private void AddObjectFacts(
        OrganizationSimulationAutomationFacts facts,
        AutomationStateRuntime.Snapshot snapshot)
    {
        facts.Flagmen.Clear();
        foreach (var pair in knownFlagmen)
        {
            facts.Flagmen[pair.Key] = snapshot.Flagmen[pair.Key].IsOn;
        }

        foreach (var counter in definition.Automation.Counters)
        {
            var value = snapshot.Counters[counter.Id];
            facts.Counters[counter.Id] = (
                value,
                AutomationStateRuntime.IsCounterOn(counter, value));
        }

        NativePanelControlState.AddFacts(facts, authored, snapshot);
    }

    /// <summary>
    /// True only when both readings hold exactly the same keys with equal values. Example: an extra
    /// address or one changed reading gives false.
    /// </summary>
    private bool SameInputs(IReadOnlyDictionary<SensorAddress, SensorReading> inputs)
    {
        return inputs.Count == observedInputs.Count
            && inputs.All(pair => observedInputs.TryGetValue(pair.Key, out var previous)
                && previous == pair.Value);
    }

    /// <summary>Captures native automation evidence for a staged train recompute at one committed tick.</summary>
    internal RuleAutomationSnapshot? CaptureForRules(
        long tick,
        IReadOnlyDictionary<SensorAddress, SensorReading> inputs)
    {
        if (retired || tick != completedTick)
        {
            return null;
        }

        var facts = new OrganizationSimulationAutomationFacts();
        AddObjectFacts(facts, owner.Capture());
        return new RuleAutomationSnapshot(
            epoch,
            scope,
            tick,
            [],
            SameInputs(inputs) ? knownFlagmen : new Dictionary<Guid, bool>(),
            facts.Counters.ToDictionary(
                pair => pair.Key,
                pair => new RuleCounterObservation(pair.Value.Item2, pair.Value.Item1)))
        {
            PhysicalInputs = observedInputs.ToImmutableDictionary(),
        };
    }
    internal ImmutableArray<NativeAutomationRuleWorkLimit> LastWorkLimited =>
        NativeAutomationRuleWorkLimit.Merge(lastFlagmenWorkLimited, program.LastWorkLimited);

    /// <summary>
    /// Builds a bounded diagnostic view: at most 128 flagmen ordered by id, 128 disabled ids and
    /// the last 128 decisions. The truncation flag is set when flagmen or disabled rules exceed
    /// 128.
    /// </summary>
    internal PhysicalAutomationSnapshot CaptureDiagnostics(
        IReadOnlyDictionary<SensorAddress, SensorReading> inputs)
    {
        var current = owner.Capture();
        var disabled = program.CaptureDisabledRuleIds();
        // Real readings are only in memory, and only when they were read at exactly this
        // committed idle tick. They are never baselines for a later level or change step.
        var liveInputs = SameInputs(inputs);
        var observations = ImmutableArray.ToImmutableArray(definition.Automation.Flagmen
            .OrderBy(row => row.Id)
            .Take(128)
            .Select(flagman =>
            {
                var effective = !retired && liveInputs && knownFlagmen.ContainsKey(flagman.Id);
                // Issue order: retired, then program fault, then trigger problem, then disarmed
                // memory, then missing current evidence.
                var issue = retired
                    ? "physical_automation_retired"
                    : program.FaultReason
                      ?? FlagmanTrigger.Select(
                         definition.AutomationRules,
                         flagman.Id,
                         disabled).Problem switch
                      {
                          FlagmanTriggerProblem.Unresolved => "physical_flagman_rule_unresolved",
                          FlagmanTriggerProblem.Disabled => "physical_flagman_rule_disabled",
                          FlagmanTriggerProblem.Ambiguous => "physical_flagman_rule_ambiguous",
                          _ when current.Flagmen[flagman.Id].Disarmed
                              => "physical_flagman_memory_disarmed",
                          _ => effective ? null : "physical_flagman_current_evidence_required",
                      };
                return new PhysicalFlagmanObservation(
                    flagman.Id,
                    effective,
                    current.Flagmen[flagman.Id].IsOn,
                    issue);
            }));

        var rulesById = rules.Rules.ToDictionary(row => row.Id);
        // Program traces come first and queued-action rows follow, so TakeLast keeps action rows
        // ahead of older traces. Action rows are stamped with completedTick.
        ImmutableArray<PhysicalAutomationDecision> decisions = ImmutableArray.ToImmutableArray(
            program.LastTraces.Select(trace => new PhysicalAutomationDecision(
                trace.RuleId,
                trace.TickSequence,
                trace.TriggerResult,
                trace.ConditionResult,
                rulesById.GetValueOrDefault(trace.RuleId)?.Action?.ActionType ?? "behavior-tree",
                trace.ActionOutcome?.Status,
                trace.ActionOutcome?.Reason ?? trace.FailureReason ?? trace.EvaluationReason))
            .Concat(Actions.Capture().Select(row => new PhysicalAutomationDecision(
                row.Request.RuleId,
                completedTick,
                null,
                null,
                row.Request.Action.ActionType,
                row.Outcome.Status,
                row.Outcome.Reason)
            {
                CorrelationId = row.Request.CorrelationId,
                OwnerCorrelationId = row.Outcome.CorrelationId,
            })).TakeLast(128));
        return new PhysicalAutomationSnapshot(
            completedTick,
            definition.AutomationRules.SourceSha256,
            definition.AutomationRules.Rules.Length,
            definition.Automation.Flagmen.Length,
            disabled.Length,
            ImmutableArray.ToImmutableArray(
                disabled.Take(128)),
            observations,
            decisions,
            program.FaultReason,
            definition.Automation.Flagmen.Length > 128
            || disabled.Length > 128)
        {
            AuthoringWarnings = authoringWarnings,
            Controls = CaptureControls(current),
            WorkLimitedRules = [.. LastWorkLimited.Select(row => new PhysicalRuleWorkLimit(
                row.RuleId,
                row.RuleName,
                row.TargetId ?? Guid.Empty,
                row.Work,
                row.WorldNodes))],
        };
    }

    /// <summary>
    /// Returns the given state with the clock, counters, flagmen, controls and rule latches merged
    /// in from the current committed state.
    /// </summary>
    internal SavedOperationalState ApplyTo(SavedOperationalState state)
    {
        var snapshot = owner.Capture();
        return state with
        {
            FastClockTime = snapshot.Clock.Time,
            FastClockRatio = snapshot.Clock.Ratio,
            FastClockRunning = snapshot.Clock.Running,
            Counters = OrganizationSimulationAutomationRuntime.MergeCounters(
                state.Counters,
                snapshot.Counters),
            Flagmen = OrganizationSimulationAutomationRuntime.MergeFlagmen(
                state.Flagmen,
                snapshot.Flagmen),
            Controls = NativePanelControlState.Merge(
                state.Controls,
                snapshot.Controls,
                authored),
            RuleLatches = OrganizationSimulationAutomationRuntime.MergeLatches(
                state.RuleLatches,
                program.CaptureLatches()),
        };
    }

    /// <summary>
    /// Writes rule provenance, action history, episode data and the accumulator checkpoint into the
    /// given data. The capture is returned so the caller can acknowledge it once the data is
    /// persisted.
    /// </summary>
    internal NativeAccumulatorSaveCapture WriteOperational(JsonObject data)
    {
        // The rule ids written here become the owned latch list that the constructor checks
        // against on restore.
        data["nativeAutomationRules"] = new OrganizationSimulationAutomationState(
            5,
            rules.SourceSha256,
            [.. program.CaptureLatches().Select(row => row.RuleId)])
        {
            TablesSourceSha256 = definition.AutomationTables.SourceSha256,
            Memory = program.CaptureMemory(),
        }.Write();
        data["nativePhysicalAutomationActions"] = Actions.CaptureHistory();
        NativeEpisodeCatalog.WriteSaved(data, episodeBoundary.Current);
        data["nativeEpisodeContextsByEra"] = episodeBoundary.CaptureHistory();
        var accumulatorSave = CaptureAccumulatorSave();
        data["nativeAccumulators"] = accumulatorSave.Checkpoint.Write();
        return accumulatorSave;
    }

    internal SourceTenureProof? CaptureRuleLifetime(Guid ruleId) =>
        retired ? null : ruleLifetimes.GetValueOrDefault(ruleId);

    /// <summary>
    /// Keeps one tenure proof per enabled rule. A program fault counts every rule as disabled, so
    /// all proofs retire. A rule that is disabled and later re-enabled gets a new proof.
    /// </summary>
    private void RefreshRuleLifetimes()
    {
        var enabled = program.FaultReason is null
            ? rules.Rules.Select(row => row.Id)
                .Except(program.CaptureDisabledRuleIds())
                .ToHashSet()
            : [];
        foreach (var id in ruleLifetimes.Keys.Where(id => !enabled.Contains(id)).ToArray())
        {
            ruleLifetimes[id].Retire();
            ruleLifetimes.Remove(id);
        }

        foreach (var id in enabled)
        {
            ruleLifetimes.TryAdd(id, new SourceTenureProof());
        }
    }

    /// <summary>
    /// Copies then clears, so each abandoned momentary is handed out once.
    /// </summary>
    internal ImmutableArray<NativeMomentaryFunction> DrainAbandonedMomentaries()
    {
        var drained = ImmutableArray.ToImmutableArray(abandonedMomentaries);
        abandonedMomentaries.Clear();
        return drained;
    }

    internal ImmutableArray<NativeMomentaryFunction> TakeMomentaries()
    {
        return [.. DrainAbandonedMomentaries(), .. program.TakeMomentaries()];
    }

    /// <summary>
    /// Retires every owned part. Once retired is set, commands return retired refusals and
    /// CaptureForRules returns null.
    /// </summary>
    internal void Retire()
    {
        foreach (var proof in ruleLifetimes.Values)
        {
            proof.Retire();
        }

        ruleLifetimes.Clear();
        retired = true;
        knownFlagmen.Clear();
        Actions.Retire();
        program.Retire();
        accumulatorOwner.Retire();
        Clock.Retire();
        sounds.Dispose();
    }

    /// <summary>Returns a lock-free reader of the latest published episode clock time.</summary>
    internal Func<DateTimeOffset> CaptureEpisodeClock()
    {
        // The delegate reads the published field on each call, so it sees later publications and
        // not one captured value.
        return () => Volatile.Read(ref episodeClock).Time;
    }

    private void PublishEpisodeClock()
    {
        // Called after every clock change so the delegate readers see the new committed clock.
        Volatile.Write(ref episodeClock, owner.Capture().Clock);
    }

    internal EpisodeContextSnapshot? CaptureEpisode()
    {
        return episodeBoundary.Current;
    }

    internal JsonNode? CaptureEpisodeHistory()
    {
        return episodeBoundary.CaptureHistory();
    }

    internal bool EpisodeSavePending => episodeBoundary.PendingSave;

    internal void AcknowledgeEpisodeSave(EpisodeContextSnapshot saved)
    {
        episodeBoundary.Acknowledge(saved);
    }

    internal DateTimeOffset OperatingTime(DateTimeOffset now)
    {
        // Returns the owner's committed clock time.
        return owner.Capture().Clock.Time;
    }

    internal SimulationClockSnapshot CaptureClock()
    {
        // The flag is false once retired or while an episode save is pending.
        return Clock.Capture(!retired && !EpisodeSavePending);
    }

    internal string? CommandClock(SimulationClockCommand command)
    {
        if (retired)
        {
            return "episode_runtime_retired";
        }

        // While an episode save is pending only "stop" is accepted.
        if (EpisodeSavePending && command.Action != "stop")
        {
            return "episode_context_save_required";
        }

        var failure = Clock.Command(command);
        if (failure is null)
        {
            PublishEpisodeClock();
            Changed = true;
        }

        return failure;
    }

    /// <summary>
    /// Stops the clock at its current revision. A refused stop or a guard failure retires the clock
    /// instead. The clock is published and Changed is set in every case.
    /// </summary>
    internal void SuspendClock()
    {
        try
        {
            if (Clock.Command(new SimulationClockCommand(
                    scope.SessionId,
                    Clock.Capture(false).Revision,
                    "stop",
                    null,
                    null)) is not null)
            {
                Clock.Retire();
            }
        }
        catch (InvalidOperationException)
        {
            Clock.Retire();
        }

        PublishEpisodeClock();
        Changed = true;
    }

    private void AdvanceEpisodeClock()
    {
        // The clock stays frozen while an episode save is pending; otherwise each Evaluate
        // advances it by one fixed period.
        if (EpisodeSavePending)
        {
            return;
        }

        Clock.AdvancePhysical(FixedStepClock.Period);
        PublishEpisodeClock();
    }

    internal void ApplyEpisode(EpisodeContextSnapshot next)
    {
        if (retired)
        {
            throw new InvalidDataException("episode_runtime_retired");
        }

        // Applied at the committed clock time, then bound to the clock and published.
        episodeBoundary.Apply(next, owner.Capture().Clock.Time);
        Clock.BindEpisode(next);
        PublishEpisodeClock();
        Changed = true;
    }

    internal void BeginSession()
    {
        sessionBoundaryResetApplied = false;
    }

    /// <summary>
    /// Runs at most once per session, until BeginSession clears the flag. Detached modules are
    /// cancelled, and per-session accumulator keys are reset at the current clock time. A failed
    /// reset throws before the flag is set, so a later call tries again.
    /// </summary>
    internal void ApplySessionBoundaryReset()
    {
        if (sessionBoundaryResetApplied)
        {
            return;
        }

        program.CancelDetachedModules();
        if (!resetPlan.PerSessionKeys.IsDefaultOrEmpty)
        {
            var reset = accumulatorOwner.PrepareReset(
                resetPlan.PerSessionKeys,
                owner.Capture().Clock.Time);
            if (!accumulatorOwner.Commit(reset).Succeeded)
            {
                throw new InvalidDataException("accumulator_session_reset_failed");
            }
        }

        sessionBoundaryResetApplied = true;
        Changed = true;
    }

    private readonly NativeAutomationRuleCatalog rules;
    private readonly NativeSoundPlayback sounds;
    private readonly NativeScheduleOperationTracker scheduleOperations;
    private readonly AutomationDefinitions authored;
    private readonly IReadOnlySet<Guid> controlSubscriptions;
    /// <summary>
    /// Control occurrences noted by commits, drained into the program at the next Evaluate.
    /// </summary>
    private readonly List<NativeAutomationControlOccurrence> pendingControlChanges = [];
    /// <summary>
    /// Device writes for control outputs and lamps, handed out by DrainControlOutputs.
    /// </summary>
    private readonly List<ControlOutputRequest> pendingControlOutputs = [];
    /// <summary>
    /// Last device outcome per control, shown as OutputIssue.
    /// </summary>
    private readonly Dictionary<Guid, string?> controlOutputOutcomes = [];
    private readonly IReadOnlySet<Guid> counterSubscriptions;
    private readonly List<NativeAutomationCounterOccurrence> pendingCounterChanges = [];
    /// <summary>Bounds the pending control and counter change queues; a full queue refuses the
    /// change with a visible reason.</summary>
    private const int MaxPendingControlChanges = 4096;
    /// <summary>
    /// Caps the counter occurrence queue; MutateCounter refuses once it is reached.
    /// </summary>
    private const int MaxPendingCounterChanges = 4096;

    private readonly LayoutRuntimeDefinition definition;
    private readonly ImmutableArray<string> authoringWarnings;
    private readonly Guid epoch;
    private readonly SimulationExecutionScope scope;
    private readonly AutomationStateRuntime owner;
    private readonly OrganizationSimulationClockRuntime Clock;
    private readonly NativeAutomationRuleProgram program;
    private readonly NativeAutomationResetPlan resetPlan;
    private readonly NativeEpisodeBoundary episodeBoundary;
    private bool sessionBoundaryResetApplied;
    /// <summary>
    /// Flagmen triggered by rules during the current pass, cleared after the proven levels are
    /// rebuilt.
    /// </summary>
    private readonly HashSet<Guid> currentActivations = [];
    /// <summary>
    /// Flagmen reset by the operator since the last pass, cleared at the end of Evaluate.
    /// </summary>
    private readonly HashSet<Guid> operatorResets = [];
    private readonly Dictionary<Guid, SourceTenureProof> ruleLifetimes = [];
    /// <summary>
    /// Flagman levels proven by the last completed pass. Only these flagmen appear in facts and
    /// rule snapshots.
    /// </summary>
    private readonly Dictionary<Guid, bool> knownFlagmen = [];
    private IReadOnlyDictionary<SensorAddress, SensorReading> observedInputs =
        new Dictionary<SensorAddress, SensorReading>();
    /// <summary>
    /// Last tick Evaluate finished; zero before the first pass.
    /// </summary>
    private long completedTick;
    private RuleConditionContext? lastControlConditions;
    private bool retired;
    private readonly System.Collections.Frozen.FrozenSet<Guid> importedSignalRules;
    /// <summary>
    /// With 10 steps a flash lamp shows lit for 5 ticks and dark for 5.
    /// </summary>
    internal const int BlinkSteps = 10;
    private ImmutableArray<NativeAutomationRuleWorkLimit> lastFlagmenWorkLimited = [];
    private readonly List<NativeMomentaryFunction> abandonedMomentaries = [];
    /// <summary>The committed clock of the latest episode/save owner, published lock-free.</summary>
    private AutomationStateRuntime.ClockState episodeClock;
    // GUI-visible lamp image. Flash lamps alternate over BlinkSteps pump ticks;
    // the queue remembers the last image sent per lamp.
    internal const string LampStateUnmapped = "control_lamp_state_unmapped";
    internal const string LampFollowsSignalHead = "control_lamp_follows_signal_head";
    internal const string LampSignalHeadConflict = "control_lamp_output_address_conflict";
    /// <summary>
    /// Last queued lamp position and flash image per control, used to skip re-queueing an image
    /// already sent.
    /// </summary>
    private readonly Dictionary<Guid, (AutomationDefinitions.LampState Position,
        bool? FlashImageOn)> lampQueued = [];
    private readonly Dictionary<Guid, string?> lampOutputOutcomes = [];
    /// <summary>
    /// Last known active state per control input, used to detect rising edges.
    /// </summary>
    private readonly Dictionary<Guid, bool> inputActive = [];
    private ImmutableDictionary<Guid, SensorAddress>? controlInputAddresses;
    // Control points the authored stable-IO bindings bind to a SIGNAL HEAD's
    // AddressIndex (the one addressing model). A linked lamp FOLLOWS its head's resolved
    // aspect instead of driving the same address from a lamp state (which would contend
    // for the bit). Lazily bound.
    private (ImmutableDictionary<Guid, NativeSignalHeadBinding> Followers,
        ImmutableHashSet<Guid> Conflicts)? signalFollowers;
    /// <summary>
    /// Input problems per control, filled while input addresses are resolved.
    /// </summary>
    private readonly Dictionary<Guid, string?> inputIssues = [];
    private ShuntingStepOwner? shuntingSteps;
    /// <summary>
    /// Called for each running step the program abandoned.
    /// </summary>
    private Action<Guid, DateTimeOffset>? shuntingStepForget;

    internal delegate NativeAutomationRuleActionOutcome ShuntingStepOwner(
        NativeAutomationRuleAction action,
        DateTimeOffset now);

    /// <summary>Wires the shunting-step runner; ``forget`` releases a running
    /// step whose self-reset was abandoned.</summary>
    internal void UseShuntingSteps(
        ShuntingStepOwner owner,
        Action<Guid, DateTimeOffset> forget)
    {
        // Both callbacks are required; a null throws.
        shuntingSteps = owner ?? throw new ArgumentNullException(nameof(owner));
        shuntingStepForget = forget ?? throw new ArgumentNullException(nameof(forget));
    }

    private (ImmutableDictionary<Guid, NativeSignalHeadBinding> Followers,
        ImmutableHashSet<Guid> Conflicts) SignalFollowers
    {
        get
        {
            // Resolved on first use and cached for the life of the runtime.
            signalFollowers ??= ResolveSignalFollowers();
            return signalFollowers.Value;
        }
    }

    /// <summary>Binds each signal-head lamp to the one head driven at its authored addresses;
    /// a lamp whose addresses reach several heads is a conflict.</summary>
    private (ImmutableDictionary<Guid, NativeSignalHeadBinding> Followers,
        ImmutableHashSet<Guid> Conflicts) ResolveSignalFollowers()
    {
        // Address ownership for the layout, used to find which signal heads each authored lamp
        // address drives.
        var ownership = AccessoryAddressOwnership.For(definition);
        var followers = ImmutableDictionary.CreateBuilder<Guid, NativeSignalHeadBinding>();
        var conflicts = ImmutableHashSet.CreateBuilder<Guid>();
        foreach (var control in authored.Controls)
        {
            var output = control.Lamp?.Output;
            if (output is null || output.Kind != AutomationDefinitions.LampOutputKind.SignalHead)
            {
                continue;
            }

            // A lamp whose connection is not known to the ownership map is neither a follower nor
            // a conflict.
            if (ownership.Connection(output.ConnectionId) is not { } connection)
            {
                continue;
            }

            var heads = output.Aspects
                .SelectMany(aspect => aspect.Writes)
                .Select(write => write.Address)
                .Distinct()
                .SelectMany(address => ownership.DrivenHeadsAt(connection, address))
                .DistinctBy(head => head.HeadId)
                .ToArray();
            // Exactly one driven head makes the lamp a follower. Several heads make it a conflict,
            // and none leaves it an ordinary lamp.
            if (heads.Length == 1)
            {
                followers[control.Id] = heads[0];
            }
            else if (heads.Length > 1)
            {
                conflicts.Add(control.Id);
            }
        }

        return (followers.ToImmutable(), conflicts.ToImmutable());
    }

    /// <summary>Shows each linked lamp the aspect its signal head accepted.</summary>
    internal bool FollowSignalOutputs(NativeSignalOutputSnapshot snapshot)
    {
        // Updates each follower lamp from its head's output and returns whether any lamp's
        // committed state changed.
        ArgumentNullException.ThrowIfNull(snapshot);
        var changed = false;
        foreach (var (controlId, head) in SignalFollowers.Item1)
        {
            var output = snapshot.Heads.FirstOrDefault(item =>
                item.MastId == head.MastId && item.Ordinal == head.Ordinal);
            // Heads that are missing or not accepted leave the lamp as it is.
            if (output is null || output.Accepted != true)
            {
                continue;
            }

            if (HeadWrite(output) is not { } write)
            {
                continue;
            }

            // The first authored aspect whose writes contain the head's write picks the lamp
            // state; no match records the lamp as unmapped.
            var aspect = authored.Controls.First(item => item.Id == controlId)
                .Lamp!.Output!.Aspects
                .FirstOrDefault(row => row.Writes.Contains(write));
            if (aspect is null)
            {
                lampOutputOutcomes[controlId] = NativePhysicalAutomationRuntime.LampStateUnmapped;
            }
            else
            {
                lampOutputOutcomes.Remove(controlId);
                changed |= ShowFollowedLamp(controlId, aspect.Lamp!.Value);
            }
        }

        return changed;
    }

    private static AutomationDefinitions.LampWrite? HeadWrite(NativeSignalHeadOutput row)
    {
        // Maps an output appearance to one write on the head's two addresses. Example with base
        // 40: Red is 40 on, Green is 40 off, Yellow is 41 on, Dark is 41 off. Other appearances,
        // or no base address, give null.
        if (row.HeadBaseAddress is not { } address)
        {
            return null;
        }

        return row.OutputAppearance switch
        {
            "Red" => new AutomationDefinitions.LampWrite(address, true),
            "Green" => new AutomationDefinitions.LampWrite(address, false),
            "Yellow" => new AutomationDefinitions.LampWrite(address + 1, true),
            "Dark" => new AutomationDefinitions.LampWrite(address + 1, false),
            _ => null,
        };
    }

    /// <summary>
    /// Commits the lamp state as a "signal" change and reports whether IsOn or Lamp changed. A
    /// guard failure is recorded as the lamp issue.
    /// </summary>
    private bool ShowFollowedLamp(Guid id, AutomationDefinitions.LampState lamp)
    {
        try
        {
            return owner.UseGuard(() =>
            {
                var current = owner.Capture();
                var before = current.Controls[id];
                var prepared = owner.PrepareCommand(
                    current.Stamp,
                    new AutomationStateRuntime.SetControlLamp(id, lamp));
                owner.ValidatePrepared(prepared);
                owner.CommitPrepared(prepared);
                NoteControlChanges(prepared, "signal");
                var committed = prepared.Snapshot.Controls[id];
                return committed.IsOn != before.IsOn || committed.Lamp != before.Lamp;
            });
        }
        catch (InvalidOperationException exception)
        {
            lampOutputOutcomes[id] = exception.Message;
            return false;
        }
    }

    /// <summary>Returns the relative hardware device addresses (one-authority model):
    /// the control point CONNECTION names a line in the cell's hardware configuration, and
    /// the authored address there is the device's own. (Deliberately not the old
    /// connection-scaled `1000 + connection*1000 + address` global space.)</summary>
    internal ImmutableDictionary<Guid, SensorAddress> ControlInputAddresses
    {
        get
        {
            // Resolved on first use and cached; later hardware changes do not alter it.
            return controlInputAddresses ??= ResolveInputs();
        }
    }

    /// <summary>Resolves each control input to its device address, recording unresolved connections.</summary>
    private ImmutableDictionary<Guid, SensorAddress> ResolveInputs()
    {
        // Candidate devices are enabled, detection-capable connections with a non-empty GUID id.
        var candidates = definition.HardwareConfiguration.Connections
            .Where(row => row.IsEnabled && row.CanDetection
                && Guid.TryParse(row.ConnectionId, out var id) && id != Guid.Empty)
            .Select(row => Guid.Parse(row.ConnectionId))
            .Distinct()
            .ToArray();
        var result = ImmutableDictionary.CreateBuilder<Guid, SensorAddress>();
        foreach (var control in authored.Controls)
        {
            var input = control.Input;
            if (input is null)
            {
                continue;
            }

            // An input without its own connection falls back to the only candidate. With zero or
            // two candidates it is recorded as unresolved.
            var connection = input.ConnectionId ?? (candidates.Length == 1
                ? candidates[0]
                : default(Guid?));
            if (connection is not { } device)
            {
                inputIssues[control.Id] = "control_input_connection_unresolved";
                continue;
            }

            // Device-relative addressing: the authored address addresses the
            // device within its configured line, never a global line-scaled space.
            result[control.Id] = new NumericSensorAddress(device, input.Address);
        }

        return result.ToImmutable();
    }

    /// <summary>Reads panel control inputs. A press is a rising edge against the previous known
    /// reading, so a first or unknown reading never clicks a control.</summary>
    private bool ObserveControlInputs(IReadOnlyDictionary<SensorAddress, SensorReading> inputs)
    {
        var changed = false;
        foreach (var entry in ControlInputAddresses)
        {
            var controlId = entry.Key;
            var address = entry.Value;
            // A missing or unknown reading forgets the previous state, so the next known active
            // reading is not a press.
            if (!inputs.TryGetValue(address, out var reading) || !reading.Known)
            {
                inputActive.Remove(controlId);
                continue;
            }

            // A press needs a known previous inactive reading. Example: false then true clicks
            // once; a first reading of true, or true then true, does not.
            var rising = reading.Active
                && inputActive.TryGetValue(controlId, out var previous) && !previous;
            inputActive[controlId] = reading.Active;
            if (rising)
            {
                var control = authored.Controls.First(row => row.Id == controlId);
                var change = NativePanelControlState.InputClick(control);
                if (change is not null
                    && CommitControl(controlId, change.Value, "input").Status == "committed")
                {
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>Authored lamp state commands one serialized, solely-owned
    /// device write; a change-driven one is prepared in this same pump cycle.</summary>
    private NativeAutomationRuleActionOutcome MutateLamp(Guid id, string word)
    {
        // Applies a rule's lamp state. Follower lamps are refused, because their head drives them.
        // A "release" word commits a null lamp.
        var control = authored.Controls.First(item => item.Id == id);
        if (SignalFollowers.Item1.ContainsKey(id))
        {
            // One authority per resolved address: a linked lamp is driven only by
            // its signal head.
            return new NativeAutomationRuleActionOutcome(
                "refused", NativePhysicalAutomationRuntime.LampFollowsSignalHead);
        }

        var (lamp, release, failure) = NativePanelControlState.LampChange(control, word);
        if (failure is not null)
        {
            return new NativeAutomationRuleActionOutcome("refused", failure);
        }

        // Both queues are checked, because the commit notes control changes and lamp outputs.
        if (pendingControlChanges.Count
                >= NativePhysicalAutomationRuntime.MaxPendingControlChanges
            || pendingControlOutputs.Count
                >= NativePhysicalAutomationRuntime.MaxPendingControlChanges)
        {
            return new NativeAutomationRuleActionOutcome(
                "refused", "automation_control_queue_full");
        }

        try
        {
            return owner.UseGuard(() =>
            {
                var current = owner.Capture();
                var before = current.Controls[id];
                var prepared = owner.PrepareCommand(
                    current.Stamp,
                    new AutomationStateRuntime.SetControlLamp(
                        id,
                        release ? null : lamp));
                owner.ValidatePrepared(prepared);
                owner.CommitPrepared(prepared);
                NoteControlChanges(prepared, "rule");
                var committed = prepared.Snapshot.Controls[id];
                // No-change when neither IsOn nor Lamp moved.
                var unchanged = committed.IsOn == before.IsOn && committed.Lamp == before.Lamp;
                return unchanged
                    ? new NativeAutomationRuleActionOutcome("no-change")
                    : new NativeAutomationRuleActionOutcome("committed");
            });
        }
        catch (InvalidOperationException exception)
        {
            return new NativeAutomationRuleActionOutcome("refused", exception.Message);
        }
    }

    /// <summary>
    /// Queues one device write per lamp whose image differs from the image last queued. Lamps
    /// without an effective state are skipped, as are followers, whose heads carry them.
    /// Conflicting lamps and unmapped states record an issue and forget the queued image.
    /// </summary>
    private void QueueLampOutputs(long tick, AutomationStateRuntime.Snapshot current)
    {
        foreach (var control in authored.Controls)
        {
            var output = control.Lamp?.Output;
            if (output is null || !current.Controls.TryGetValue(control.Id, out var state))
            {
                continue;
            }

            var effective = AutomationStateRuntime.EffectiveLamp(control, state);
            if (effective is null)
            {
                continue;
            }

            var position = effective.Value;
            if (SignalFollowers.Item1.ContainsKey(control.Id))
            {
                // Following lamps ride the signal-head outputs pump (never the control
                // lamp queue, which would preflight the same authored address).
                lampQueued.Remove(control.Id);
                continue;
            }

            if (SignalFollowers.Item2.Contains(control.Id))
            {
                lampOutputOutcomes[control.Id] =
                    NativePhysicalAutomationRuntime.LampSignalHeadConflict;
                lampQueued.Remove(control.Id);
                continue;
            }

            var drive = control.Lamp!.Lit;
            bool? imageOn = null;
            // A flash lamp alternates with a phase from the committed deterministic pump tick.
            var writes = output.Writes(position, drive);
            // A flash state with no direct writes is shown as alternating steady and off images.
            if (writes is null && position.Flash)
            {
                // Example with 10 steps: tick 23 gives 3, which is below 5, so lit; tick 27 gives
                // 7, so dark.
                imageOn = Math.Abs(tick % BlinkSteps) < BlinkSteps / 2;
                writes = output.Writes(imageOn.Value ? position with { Flash = false }
                    : AutomationDefinitions.LampState.Off, drive);
            }

            if (writes is null)
            {
                lampOutputOutcomes[control.Id] = NativePhysicalAutomationRuntime.LampStateUnmapped;
                lampQueued.Remove(control.Id);
                continue;
            }

            // The same position and image as last queued needs no new write.
            if (lampQueued.TryGetValue(control.Id, out var queued)
                && queued.Position == position && queued.FlashImageOn == imageOn)
            {
                continue;
            }

            if (pendingControlOutputs.Count
                >= NativePhysicalAutomationRuntime.MaxPendingControlChanges)
            {
                // A full queue records the issue but keeps the old queued image, so a later call
                // retries this lamp.
                lampOutputOutcomes[control.Id] = "automation_control_queue_full";
                continue;
            }

            lampQueued[control.Id] = (position, imageOn);
            string display;
            // A steady lamp shows its position; a flashing one shows the steady image or "Off".
            if (imageOn is null)
            {
                display = position.Display;
            }
            else
            {
                display = imageOn.Value
                    ? (position with { Flash = false }).Display
                    : "Off";
            }

            pendingControlOutputs.Add(new ControlOutputRequest(
                control.Id,
                control.Name,
                null,
                position.Lit)
            {
                Lamp = new NativePhysicalAutomationRuntime.LampOutputWork(
                    output.ConnectionId,
                    output.Kind,
                    writes.Value,
                    display)
                {
                    MicroNode = output.MicroNode,
                },
            });
        }
    }

    internal void RecordLampOutput(Guid controlId, string? refusal)
    {
        // Storing null clears the lamp issue shown by CaptureControls.
        lampOutputOutcomes[controlId] = refusal;
    }

    /// <summary>One device write requested by a panel control or lamp change.</summary>
    internal sealed record ControlOutputRequest(
        Guid ControlId,
        string Name,
        AutomationDefinitions.ControlOutput? Output,
        bool IsOn)
    {
        /// <summary>The lamp write; null for panel switch outputs.</summary>
        internal LampOutputWork? Lamp { get; init; }

        /// <summary>Set when the change came from a rule release.</summary>
        internal bool Released { get; init; }
    }

    /// <summary>One lamp image to write to its device.</summary>
    internal sealed record LampOutputWork(
        Guid? ConnectionId,
        AutomationDefinitions.LampOutputKind Kind,
        ImmutableArray<AutomationDefinitions.LampWrite> Writes,
        string Lamp)
    {
        /// <summary>
        /// Optional micro-node target copied from the authored lamp output.
        /// </summary>
        internal MicroNodeOutputTarget? MicroNode { get; init; }
    }
}
