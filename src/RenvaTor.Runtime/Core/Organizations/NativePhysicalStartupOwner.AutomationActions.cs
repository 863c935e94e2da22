/*
 * Turns this owner's physical state into the facts that automation rules read, and carries out the
 * actions those rules issue. PublishPhysicalAutomationOwnerFacts gathers turnout, signal, route,
 * schedule, block-reservation and train-travel facts under the gate and hands them to the world in
 * one call. DrainPhysicalAutomationActions takes requests from the world. Signal aspect and hold
 * actions are applied at once under the gate. Schedule, route, uncouple, turnout and loco-function
 * actions are queued with an invocation that captures the session, control generation and source
 * tenure. A single background worker runs that queue, and the schedule executor rechecks the
 * invocation through PhysicalAutomationInvocationRefusal so that work from an older generation or
 * source is refused as stale.
 */
using System.Collections.Immutable;
using System.IO;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private void ReleaseLookAheadLocked(Guid trainId)
    {
        // Removing the entry first makes a repeated call for the same train do nothing. The path
        // hold is released only when dispatch routes exist.
        if (!lookAheadHolds.Remove(trainId, out var hold)) return;
        dispatchRoutes?.ReleasePathHold(hold.Item1);
    }
    /// <summary>
    /// Returns null when no automation conditions were captured or they carry no turnout-reverse
    /// reader.
    /// </summary>
    internal bool? TurnoutReverseForRulesForTests(TurnoutIdentity turnout) => world.CaptureAutomationConditions()?.IsTurnoutReverse?.Invoke(turnout.ToString());
    internal DateTimeOffset? PointSetFromForTests(TurnoutIdentity point)
    {
        var read = controlPoints?.Snapshot();
        // A missing position or address gives null, so an unknown point reports no commanded time.
        var address = read?.Positions.GetValueOrDefault(point)?.Address;
        return address is not null ? read!.Feedback.GetValueOrDefault(address)?.CommandedAtUtc : null;
    }
    /// <summary>
    /// Phase: "completed" maps to Completed, "cancelled" to Ended, and every other status to
    /// Active. The second value is true for waiting-route, dwell, departure-delay and completed,
    /// false for moving, arriving and completing, and null for any other status, such as
    /// "cancelled".
    /// </summary>
    private static NativeScheduleOperationTracker.RunView PhysicalScheduleOperationView(PhysicalAutomaticRun run)
        => new(run.Id, run.Plan.ScheduleId, run.Plan.TrainId,
            run.Status switch { "completed" => NativeScheduleOperationTracker.Phase.Completed, "cancelled" => NativeScheduleOperationTracker.Phase.Ended, _ => NativeScheduleOperationTracker.Phase.Active },
            run.Status switch { "waiting-route" or "dwell" or "departure-delay" or "completed" => true, "moving" or "arriving" or "completing" => false, _ => null }, run.BrakeReached);
    /// <summary>
    /// Publishes what the automation rules read from this owner, as the simulation's rules read
    /// its dispatch board: turnout positions, signal aspects and indications and route phases
    /// from the dispatch snapshot (with the automation's own claim on a route), the turnout sets,
    /// which schedules run and which train each running schedule drives, the blocks the route
    /// claims and path holds of each train keep reserved, each placed train's travel, and the runs
    /// the schedule-operation tracker follows.
    /// </summary>
    private void PublishPhysicalAutomationOwnerFacts()
    {
        // Every read below happens inside one gate, so the published facts describe a single
        // moment.
        lock (gate)
        {
            var facts = new OrganizationSimulationAutomationFacts();
            var state = world.Capture();
            var dispatch = DispatchSnapshot();
            foreach (var turnout in dispatch.Turnouts)
                facts.Turnouts[turnout.TurnoutId] = (turnout.Confirmed, turnout.Position == "Reverse");
            foreach (var signal in dispatch.Signals)
            {
                facts.Signals[signal.SignalNodeId] = signal.AspectCode;
                facts.SignalAspectNames[signal.SignalNodeId] = signal.AspectName;
                facts.SignalIndications[signal.SignalNodeId] = (signal.Aspect, signal.IsHeld);
            }
            foreach (var route in dispatch.Routes)
            {
                // Routes the automation has not claimed still appear, with a null rule id, an
                // empty key and both flags false.
                var claim = automationRoutes.GetValueOrDefault(route.RouteId);
                facts.Routes[route.RouteId] = new(
                    OrganizationSimulationAutomationFacts.RouteLocked(route.Phase), route.Phase, route.TrainId,
                    claim?.Issuer.RuleId, claim?.Key ?? "", claim?.ReleasePending ?? false, claim?.Suspended ?? false);
            }
            foreach (var item in turnoutSetStates) facts.TurnoutSets[item.Key] = item.Value;
            // Every authored schedule gets an entry. It is true only if some run of it has a
            // status that ScheduleActive accepts, so a schedule with no runs reads false.
            foreach (var row in input.Definition.AuthoredSchedules.Schedules)
                facts.Schedules[row.Id] = scheduleRuns.Values.Any(run =>
                    run.Plan.ScheduleId == row.Id && OrganizationSimulationAutomationFacts.ScheduleActive(run.Status));
            // If two non-terminal runs drive the same train, the later one enumerated overwrites
            // the earlier.
            foreach (var run in scheduleRuns.Values.Where(run => !run.Terminal))
                facts.TrainSchedules[run.Plan.TrainId] = run.Plan.ScheduleId;
            if (dispatchRoutes is not null)
            {
                // Claims and holds name the consist; the rules read the train.
                var trains = state.Consists.Values.Select(row => row.Binding.Definition)
                    .GroupBy(row => row.ConsistId.ToString("D"))
                    .ToDictionary(group => group.Key, group => group.First().TrainId);
                // Only claims whose phase holds resources and that have a known dispatch plan
                // reserve blocks. Claims or holds for a consist not in the world are skipped.
                foreach (var claim in dispatchRoutes.Snapshot().Claims.Where(row =>
                             RouteClaimPolicy.ClaimsResources(row.Value.Phase) && DispatchPlans.ContainsKey(row.Key)))
                    if (trains.TryGetValue(claim.Value.TrainId, out var train))
                        Reserve(facts, DispatchPlans[claim.Key].Blocks, train);
                foreach (var hold in dispatchRoutes.CapturePathHolds().Values)
                    if (trains.TryGetValue(hold.TrainId, out var train))
                        Reserve(facts, hold.Blocks, train);
            }
            AddPhysicalTrainTravel(facts, state);
            facts.ScheduleRuns.AddRange(scheduleRuns.Values.Select(PhysicalScheduleOperationView));
            world.PublishAutomationOwnerFacts(facts);
        }
    }
    private static void Reserve(OrganizationSimulationAutomationFacts facts, IEnumerable<Guid> blocks, Guid train)
    {
        foreach (var block in blocks)
        {
            // The list for a block is created on first use, so a block claimed by two trains lists
            // both.
            if (!facts.BlockReservations.TryGetValue(block, out var trains)) facts.BlockReservations[block] = trains = [];
            trains.Add(train);
        }
    }
    private void AddPhysicalTrainTravel(OrganizationSimulationAutomationFacts facts, NativePhysicalWorldSnapshot state)
    {
        var facingEvidence = world.FacingEvidence();
        foreach (var train in state.Trains.Values)
        {
            var fact = PhysicalTrainTravel(train.Placement.TrainId, state, facingEvidence);
            // Trains without a usable known position or facing get no travel entry at all.
            if (fact is not null) facts.TrainTravel[train.Placement.TrainId] = fact;
        }
    }
    /// <summary>
    /// Where a controlled train stands in its current block, when its live estimate places it
    /// there with a known entry edge. This run's placement evidence for the block makes the source
    /// a placement; otherwise the position was restored from the saved world.
    /// </summary>
    private PhysicalControlKnownPosition? KnownPositionLocked(
        Guid trainId,
        NativePhysicalWorldSnapshot state,
        PhysicalTrainControl? control,
        ImmutableDictionary<Guid, PhysicalFacingEvidence> facingEvidence)
    {
        // An unplaced train, or one whose placement names the empty block, has no known position.
        if (state.Trains.GetValueOrDefault(trainId)?.Placement.CurrentBlockId is not { } current || current == Guid.Empty)
            return null;
        // The live estimate must carry no reason, name a block and an entry edge, agree with the
        // placement's block, and that block must be in the control blocks.
        if (control?.Position is not { Reason: null, BlockId: { } block, BlockEntryEdgeId: { } entry } position
            || block != current || !controlBlocks.Blocks.TryGetValue(current, out var span))
            return null;
        var increasing = position.ForwardAlongEdge;
        // The source is Placement only when the facing evidence is for this same block and comes
        // from this run.
        var source = facingEvidence.TryGetValue(trainId, out var evidence) && evidence.BlockId == current && evidence.ThisRun
            ? PhysicalControlKnownPositionProtocol.Placement
            : PhysicalControlKnownPositionProtocol.SavedPosition;
        // Facing away from the entry edge, the faced end is the block's other end.
        var entryEnd = span.Ends.FirstOrDefault(end => end.EdgeId == entry);
        // The other end is the first end whose edge is not the entry edge. If no end matches the
        // entry, entryEnd is null and its name is omitted.
        var otherEnd = span.Ends.FirstOrDefault(end => end.EdgeId != entry);
        var faced = increasing ? otherEnd : entryEnd;
        var behind = increasing ? entryEnd : otherEnd;
        // The distance is measured to the faced end. For example, with length 1000 and offset 300,
        // a train moving with increasing offset is 700 from the faced end and one moving the other
        // way is 300. An offset past the length, such as 1050, gives -50, which the Math.Max below
        // clamps to 0.
        var fromFaced = increasing ? span.LengthMm - position.OffsetMm : position.OffsetMm;
        return new PhysicalControlKnownPosition(
            current, entry, position.OffsetMm, increasing, source, Math.Max(0, fromFaced), false)
        {
            FacedEndName = KnownEndName(faced?.NeighbourName),
            BehindEndName = KnownEndName(behind?.NeighbourName),
        };
    }

    // End names are reported trimmed and without control characters; anything else is omitted.
    private static string? KnownEndName(string? value)
    {
        var name = value?.Trim();
        // Trimming happens before the checks, so a name that is only whitespace, longer than 240
        // characters or holding any control character is dropped.
        return string.IsNullOrEmpty(name) || name.Length > 240 || name.Any(char.IsControl) ? null : name;
    }
    private NativeAutomationBlockFacts.TrainTravel? PhysicalTrainTravel(Guid id, NativePhysicalWorldSnapshot state, ImmutableDictionary<Guid, PhysicalFacingEvidence> facingEvidence)
    {
        if (state.Trains.GetValueOrDefault(id)?.Placement.CurrentBlockId is not { } block || block == Guid.Empty) return null;
        controls.TryGetValue(id, out var control);
        // The known position is rebuilt from the live control estimate and must still be in the
        // placed block.
        var known = KnownPositionLocked(id, state, control, facingEvidence);
        if (known is null || known.BlockId != block ||
            PhysicalKnownPositions.FacingOf(input.Definition, block, known.BlockEntryEdgeId, known.FacingIncreasing) is not { } facing) return null;
        // A train with no control entry is treated as running forward. Running in reverse flips
        // the block's facing through Opposite.
        var forward = control?.Forward ?? true;
        return new(ImmutableDictionary<Guid, TrainFacingOrientation>.Empty.Add(
            block, forward ? facing : TrainTagProjector.Opposite(facing)), forward);
    }
    private void RestorePhysicalAutomationHolds(NativePhysicalDispatchState saved)
    {
        // Both maps are emptied first, so the restored holds are exactly the saved ones, replayed
        // through the same path as a live HoldSignal action.
        automationSignalOwners.Clear(); automationSignalHolds.Clear();
        foreach (var hold in saved.AutomationSignalHolds)
        {
            var outcome = MutatePhysicalAutomationHold(hold.RuleId, new("HoldSignal", hold.SignalNodeId) { HoldKey = hold.HoldKey });
            // Any refused hold aborts the restore with an exception. The fallback reason covers a
            // refusal that carries none.
            if (outcome.Status == "refused") throw Invalid(outcome.Reason ?? "physical_automation_hold_restore_failed");
        }
    }
    /// <summary>
    /// Sorting by rule, then key (ordinal), then signal gives a stable order whatever the
    /// dictionary's order.
    /// </summary>
    private ImmutableArray<NativePhysicalAutomationSignalHold> CapturePhysicalAutomationHolds() => automationSignalHolds.Keys
        .OrderBy(row => row.Item1).ThenBy(row => row.Item2, StringComparer.Ordinal).ThenBy(row => row.Item3)
        .Select(row => new NativePhysicalAutomationSignalHold(row.Item1, row.Item2, row.Item3)).ToImmutableArray();
    private void DrainPhysicalAutomationActions()
    {
        lock (gate)
        {
            // Deferred uncouples, shunting steps and coupling proofs are only re-armed while
            // automation is neither closing nor faulted.
            if (!automationClosing && automationFault is null)
            {
                RequeueDeferredUncouplesLocked();
                ArmShuntingStepsLocked();
                StartCouplingProofsLocked();
            }
        }
        foreach (var request in world.DrainAutomationActions())
        {
            // Each request takes the gate on its own, so other work can interleave between
            // requests.
            lock (gate)
            {
                NativeAutomationRuleActionOutcome outcome;
                try
                {
                    observationStop.Token.ThrowIfCancellationRequested(); RequireAvailable(); RequireSource();
                    var lifetime = world.CaptureAutomationRuleLifetime(request.RuleId);
                    // A rule whose lifetime is missing or invalid is refused before its action is
                    // looked at.
                    if (lifetime?.IsValid != true) throw Invalid("physical_automation_rule_retired");
                    // These action types run asynchronously on the worker. All other types, the
                    // signal aspect and hold actions, are applied right here under the gate.
                    if (request.Action.ActionType is "StartSchedule" or "ActivateRoute" or "UncoupleTrain" or "SetTurnoutSet" or "TerminateSchedule" or "SetTurnoutPosition" or "DeactivateRoute" or "SetLocoFunction" or "ClearTurnoutSet" or "SetLocoFunctionOnAll")
                    {
                        var source = files.CaptureRuntimeSourceTenure(input);
                        // A queue already holding 128 entries is refused as stale, as is any
                        // closing, faulted, sourceless or inactive control state.
                        if (automationClosing || automationFault is not null || source is null || lifetime?.IsValid != true || !controlActive || controlEnding || automationWork.Count >= 128)
                            outcome = new("refused", "physical_automation_invocation_stale", null);
                        else
                        {
                            // The invocation captures runtime, session, control generation, source
                            // tenure, token and lifetime, so the worker can later detect that any
                            // of them changed.
                            var invocation = new NativePhysicalAutomationInvocation(request.RuleId, request.CorrelationId, Scope.RuntimeId, SessionId, controlGeneration, source, observationStop.Token, lifetime);
                            automationWork.Enqueue((request, invocation));
                            // A worker starts only when none is running. The continue skips
                            // completion here because the worker records the outcome.
                            automationWorker ??= Task.Run(RunPhysicalAutomationActionsAsync);
                            continue;
                        }
                    }
                    else
                    {
                        // The action is marked issued before it is applied, so the world sees it
                        // issued even if it is refused.
                        world.MarkAutomationActionIssued(request);
                        outcome = NativeAutomationRuleAction.IsSetSignalAspect(request.Action.ActionType)
                            ? MutatePhysicalAutomationAspect(request.RuleId, request.Action)
                            : MutatePhysicalAutomationHold(request.RuleId, request.Action);
                    }
                }
                catch (OperationCanceledException) { outcome = new("refused", "automation_rule_action_interrupted", null); }
                catch (InvalidDataException exception) { outcome = new("refused", exception.Message, null); }
                catch (InvalidOperationException exception) { outcome = new("refused", exception.Message, null); }
                // Every action handled here, refused ones included, is completed and followed by a
                // fresh dispatch-state record.
                world.CompleteAutomationAction(request, outcome); world.RecordDispatchState(CaptureDispatchState());
            }
        }
    }
    /// <summary>
    /// The single automation worker. It takes the queued actions one at a time, marks each issued,
    /// runs it through the executor for its action type under the invocation it was queued with,
    /// and records the outcome. It clears itself under the gate once the queue is empty, so a later
    /// enqueue starts a fresh worker.
    /// </summary>
    private async Task RunPhysicalAutomationActionsAsync()
    {
        while (true)
        {
            NativePhysicalAutomationActions.Request request;
            NativePhysicalAutomationInvocation invocation;
            lock (gate)
            {
                // The worker clears itself under the same gate that enqueues, so a request added
                // after this check sees a null worker and starts a new one.
                if (automationWork.Count == 0)
                {
                    automationWorker = null;
                    activeAutomationInvocation = null;
                    return;
                }
                (request, invocation) = automationWork.Dequeue();
                activeAutomationInvocation = invocation;
            }
            NativeAutomationRuleActionOutcome outcome;
            try
            {
                lock (gate)
                    world.MarkAutomationActionIssued(request);
                outcome = request.Action.ActionType switch
                {
                    "StartSchedule" or "TerminateSchedule" =>
                        await ExecutePhysicalAutomationScheduleAsync(request, invocation).ConfigureAwait(false),
                    "ActivateRoute" or "DeactivateRoute" =>
                        await ExecutePhysicalAutomationRouteAsync(request, invocation).ConfigureAwait(false),
                    "UncoupleTrain" =>
                        await ExecutePhysicalAutomationUncoupleAsync(request, invocation).ConfigureAwait(false),
                    "SetTurnoutSet" or "ClearTurnoutSet" =>
                        await PhysicalTurnoutSetActionAsync(request, invocation).ConfigureAwait(false),
                    "SetTurnoutPosition" =>
                        await PhysicalTurnoutActionAsync(request, invocation).ConfigureAwait(false),
                    "SetLocoFunction" =>
                        await ExecutePhysicalAutomationFunctionAsync(request, invocation).ConfigureAwait(false),
                    "SetLocoFunctionOnAll" =>
                        await ExecutePhysicalAutomationFunctionOnAllAsync(request, invocation).ConfigureAwait(false),
                    _ => new("refused", "automation_tree_action_binding_invalid", null),
                };
            }
            catch (OperationCanceledException) { outcome = new("refused", "automation_rule_action_interrupted", null); }
            catch (InvalidDataException exception) { outcome = new("refused", exception.Message, null); }
            catch (InvalidOperationException exception) { outcome = new("refused", exception.Message, null); }
            lock (gate)
            {
                // The active invocation is cleared only if it is still this one.
                if (ReferenceEquals(activeAutomationInvocation, invocation))
                    activeAutomationInvocation = null;
            }
            // Recording happens outside the gate because it waits on the observation semaphore.
            await RecordPhysicalAutomationOutcomeAsync(request, outcome).ConfigureAwait(false);
        }
    }
    private void RetirePhysicalAutomationInvocations()
    {
        // Each invocation the owner still holds has its proof retired: the active one, queued and
        // deferred work, schedule runs and claimed routes.
        RetirePhysicalQueuedStarts();
        EndPhysicalSuccessions("native_physical_control_ending");
        activeAutomationInvocation?.Proof.Retire();
        foreach (var entry in automationWork) entry.Item2.Proof.Retire();
        foreach (var entry in deferredUncouples) entry.Item2.Proof.Retire();
        foreach (var run in scheduleRuns.Values) run.AutomationInvocation?.Proof.Retire();
        foreach (var route in automationRoutes.Values) route.Issuer.Proof.Retire();
    }
    private string? PhysicalAutomationInvocationRefusal(NativePhysicalAutomationInvocation invocation)
    {
        // The order fixes which reason wins: a pending episode save first, then the invocation's
        // own refusal, then staleness, and finally the control authorization. Null means the
        // action may proceed.
        if (world.EpisodeSavePending) return "episode_context_save_required";
        var proved = invocation.Refusal();
        if (proved is not null) return proved;
        if (released || automationClosing || automationFault is not null || !controlActive || controlEnding || controlHold is not null ||
            invocation.RuntimeId != Scope.RuntimeId || invocation.SessionId != SessionId || invocation.ControlGeneration != controlGeneration ||
            !ReferenceEquals(files.CaptureRuntimeSourceTenure(input), invocation.Source))
            return "physical_automation_invocation_stale";
        return controlAuthorization?.Invoke();
    }
    private async Task RecordPhysicalAutomationOutcomeAsync(NativePhysicalAutomationActions.Request request, NativeAutomationRuleActionOutcome outcome)
    {
        // The optional test hook is awaited before the semaphore is taken.
        if (AutomationRecordSeam?.Waiting is { } waiting) await waiting().ConfigureAwait(false);
        await worldObservation.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (gate) {
                // Once the owner is released, outcomes are dropped instead of completed.
                var complete = !released;
                if (complete) world.CompleteAutomationAction(request, outcome);
            }
        }
        finally { worldObservation.Release(); }
    }
    internal AutomationRecordSeamHooks? AutomationRecordSeam { get; set; }
    private async Task<NativeAutomationRuleActionOutcome> ExecutePhysicalAutomationScheduleAsync(
        NativePhysicalAutomationActions.Request request, NativePhysicalAutomationInvocation invocation)
    {
        var action = request.Action;
        PhysicalScheduleRequest? startRequest = null;
        var terminating = Array.Empty<PhysicalAutomaticRun>();
        lock (gate)
        {
            if (PhysicalAutomationInvocationRefusal(invocation) is { } stale) return new("refused", stale, null);
            if (action.ActionType == "StartSchedule")
            {
                // Refused when the train is the empty id, when start-block mode has no train, when
                // a named train has no speed step outside start-block mode, or when the speed step
                // lies outside 2 to 128. For example, step 1 is refused, while a null step passes
                // this range check.
                if (action.TrainId == Guid.Empty ||
                    (action.TrainFromStartBlock && action.TrainId is null) ||
                    (action.TrainId is not null && action.SpeedStep is null && !action.TrainFromStartBlock) ||
                    action.SpeedStep is < 2 or > 128)
                {
                    return new("refused", "automation_schedule_binding_required", null);
                }
                // In start-block mode the speed goes through ScheduleStartSpeed.Resolve; otherwise
                // the given step is used as is.
                startRequest = new(
                    ScheduleStartup(), ScheduleSnapshot().Revision, action.TargetId, action.TrainId, null,
                    action.TrainFromStartBlock ? ScheduleStartSpeed.Resolve(action.SpeedStep) : action.SpeedStep);
            }
            else
            {
                if (!action.EveryScheduleRun && (action.TrainId is null || action.TrainId == Guid.Empty))
                    return new("refused", "automation_schedule_binding_required", null);
                // Only live runs of the target schedule that were started by an invocation from
                // this same source tenure can be terminated.
                terminating = scheduleRuns.Values
                    .Where(row => !row.Terminal && row.Plan.ScheduleId == action.TargetId &&
                        (action.EveryScheduleRun || row.Plan.TrainId == action.TrainId) &&
                        row.AutomationInvocation is { } owner && ReferenceEquals(owner.Source, invocation.Source)).ToArray();
                if (terminating.Length == 0) return new("no-change", null, null);
                // A single-train termination that matches more than one run is refused instead of
                // picking one.
                if (!action.EveryScheduleRun && terminating.Length != 1)
                    return new("refused", "automation_schedule_run_ambiguous", null);
            }
        }
        if (action.ActionType == "StartSchedule")
        {
            // The callback rechecks the invocation under the gate, so staleness is caught again
            // after the lock above is released.
            var (started, queued) = await StartScheduleOrQueueAsync(
                startRequest!, request.RuleId, () =>
                { lock (gate) return PhysicalAutomationInvocationRefusal(invocation); },
                observationStop.Token, invocation, false, null, null, null).ConfigureAwait(false);
            if (!started.Success) return new("refused", started.ErrorMessage, null);
            // A queued start commits with the PhysicalStartQueued reason. Otherwise the id is the
            // last command's run id, falling back to the correlation id.
            return queued
                ? new("committed", PhysicalStartQueued, null)
                : new("committed", null, started.Schedules?.LastCommand?.RunId ?? request.CorrelationId);
        }
        foreach (var run in terminating)
        {
            lock (gate)
            {
                // Runs are rechecked under the gate because they may have ended since they were
                // selected.
                if (!scheduleRuns.TryGetValue(run.Id, out var current) || current.Terminal) continue;
                startRequest = new(ScheduleStartup(), ScheduleSnapshot().Revision, null, null, run.Id, null);
            }
            var cancelled = await ChangeScheduleAsync(startRequest, "/api/v1/organization-files/physical-schedules/cancel", request.RuleId, observationStop.Token, invocation).ConfigureAwait(false);
            // The first failed cancel stops the loop and names that run. Runs cancelled before it
            // stay cancelled.
            if (!cancelled.Success) return new("refused", cancelled.ErrorMessage, run.Id);
        }
        return new("committed", null, action.EveryScheduleRun ? request.CorrelationId : terminating[0].Id);
    }
    private NativeAutomationRuleActionOutcome MutatePhysicalAutomationAspect(Guid ruleId, NativeAutomationRuleAction action)
    {
        if (controlSignals is null || !controlSignals.Holds.Snapshot().Active) return new("refused", "physical_automation_retired", null);
        if (!NativeAutomationRuleAction.IsAspectWord(action.SignalAspect)) return new("refused", "automation_signal_aspect_invalid", null);
        // The rule's name comes from the bound definition, or "" when the rule is not found there.
        var ruleName = NativeFunctionMacroRules.Bind(input.Definition).Rules.Rules
            .FirstOrDefault(rule => rule.Id == ruleId)?.Name ?? "";
        // An unchanged aspect returns no-change without recording aspects or bumping the dispatch
        // revision.
        if (controlSignals.RuleAspectUnchanged(action.TargetId, action.SignalAspect, ruleId, ruleName))
            return new("no-change", null, null);
        var refusal = controlSignals.SetRuleAspect(action.TargetId, action.SignalAspect, ruleId, ruleName);
        if (refusal is not null)
        {
            // Signal-layer refusal codes are renamed to automation codes; unlisted codes pass
            // through unchanged.
            var word = refusal switch
            {
                "signal_aspect_signal_unknown" => "automation_signal_unknown",
                "signal_aspect_signal_ambiguous" => "automation_signal_ambiguous",
                "signal_aspect_unknown" => "automation_signal_aspect_unknown",
                "signal_aspect_invalid" => "automation_signal_aspect_invalid",
                "signal_aspect_system_unbound" => "automation_signal_aspect_system_unbound",
                _ => refusal
            };
            return new("refused", word, null);
        }
        RecordPhysicalSignalAspects();
        dispatchRevision++;
        return new("committed", null, null);
    }

    private void RecordPhysicalSignalAspects()
    {
        if (controlSignals is null) return;
        var inputs = controlSignals.CaptureAspectInputs();
        world.RecordSignalAspects(SavedSignalAspectState.Capture(inputs));
        // The recorded revision is the one whose aspects were just saved to the world.
        recordedAspectRevision = inputs.Revision;
    }
    private NativeAutomationRuleActionOutcome MutatePhysicalAutomationHold(Guid ruleId, NativeAutomationRuleAction action)
    {
        if (controlSignals is null || !controlSignals.Holds.Snapshot().Active) return new("refused", "physical_automation_retired", null);
        if (!NativeAutomationRuleAction.IsSignalHoldAction(action.ActionType) || !NativeAutomationRuleAction.IsHoldKey(action.HoldKey))
            return new("refused", "automation_signal_hold_key_invalid", null);
        // A null refusal means the target did not resolve at all; any refusal text is reported as
        // ambiguous.
        if (controlSignals.ResolveSignalOrRefusal(action.TargetId, out var resolveRefusal) is not { } signal)
            return new("refused", resolveRefusal is null ? "automation_signal_unknown" : "automation_signal_ambiguous", null);
        // Using the resolved signal makes holds placed under different names for one signal share
        // a key.
        action = action with { TargetId = signal };
        var matching = automationSignalHolds.Keys.Where(row => row.Item2 == action.HoldKey && row.Item3 == action.TargetId).ToArray();
        // An existing hold with the same key on the same signal is reused whichever rule placed
        // it. Otherwise the lifecycle key is this rule, key and signal.
        var lifecycle = matching.Length == 0 ? (ruleId, action.HoldKey, action.TargetId) : matching[0];
        // Every hold action other than ReleaseSignal, compared case-insensitively, acquires a
        // hold.
        if (!string.Equals(action.ActionType, "ReleaseSignal", StringComparison.OrdinalIgnoreCase))
        {
            if (automationSignalHolds.ContainsKey(lifecycle)) return new("no-change", null, null);
            // At most 500 automation holds exist at once.
            if (automationSignalHolds.Count >= 500) return new("refused", "physical_automation_hold_capacity", null);
            if (!automationSignalOwners.TryGetValue(ruleId, out var owner))
            {
                // Each rule gets one hold owner, opened on its first hold and reused after that.
                owner = controlSignals.Holds.OpenOwner(new(ruleId, SessionId, 1, Scope.LayoutId, 1, controlSignals.Snapshot().Keys));
                automationSignalOwners.Add(ruleId, owner);
            }
            automationSignalHolds.Add(lifecycle, controlSignals.Holds.Acquire(owner, action.TargetId, "physical_automation_hold", Guid.NewGuid()));
        }
        else
        {
            if (!automationSignalHolds.TryGetValue(lifecycle, out var token)) return new("no-change", null, null);
            // The release goes through the owner of the rule recorded in the lifecycle key, which
            // may differ from the calling rule.
            controlSignals.Holds.Release(automationSignalOwners[lifecycle.Item1], token);
            automationSignalHolds.Remove(lifecycle);
        }
        dispatchRevision++;
        return new("committed", null, null);
    }
    private NativeAutomationRuleActionOutcome PointsSetReadback(NativePhysicalAutomationActions.Request request, NativePhysicalAutomationInvocation invocation, IReadOnlyList<(TurnoutIdentity Identity, TurnoutPosition Position, long Revision)> points, bool offUnconfirmed, string reason)
    {
        lock (gate)
            automationPointReadbacks[request.CorrelationId] = new(request, points, offUnconfirmed);
        return new("pending", reason, invocation.CorrelationId);
    }
    private void CompletePhysicalAutomationRoute(PhysicalAutomationRoute owned, NativeAutomationRuleActionOutcome outcome)
    {
        // Every request gathered on the route receives the same outcome.
        foreach (var request in owned.Requests) world.CompleteAutomationAction(request, outcome);
    }
}
