/*
 * Validates and carries out dispatcher commands for a simulation dispatch runtime: route requests
 * and releases, turnout throws, and signal holds. It also hands a withdrawn dispatcher's routes
 * and holds over to other owners, overlays judged occupancy on simulated snapshots, applies
 * automation loco-function actions, and keeps a size-capped history of manual switch requests. The
 * entry points that take the shared gate lock run under it, and changes they make set dirty and
 * usually publish movement. A dispatcher command is checked in a fixed order before any action
 * runs: retirement, lease, session, revision, then rules. Manual request history is kept within
 * limits on request count and serialized size.
 */
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Text.Json;
using AccountProtocol = RenvaTor.Runtime.Contracts.AccountProtocol;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
        /// <summary>
        /// Returns a result whose flag says whether the command took effect, with a reason code on
        /// refusal. Refusals are returned as values rather than thrown. Only
        /// InvalidOperationException messages starting with "dispatcher_" become refusals, and
        /// every other exception propagates after the finally block has run.
        /// </summary>
        private DispatcherCommandResult CommandDispatcherCore(
            DispatcherAssignmentLease assignment,
            SimulationDispatchCommand command,
            DispatcherRouteClaim? claim,
            bool evaluateRules)
        {
            static DispatcherCommandResult Refuse(string reason) => new(false, reason);
            lock (gate)
            {
                if (retired) return Refuse("simulation_dispatch_retired");
                // The lease must have been issued by the current assignment issuer, compared by
                // reference, so a lease from an earlier issuer is refused even if it still reports
                // itself as current.
                if (dispatcherAssignments is null || !ReferenceEquals(assignment.Issuer, dispatcherAssignments) ||
                    !assignment.IsCurrent)
                    return Refuse("dispatcher_assignment_changed");
                // Dispatchers may not attest physical state, either through a manual report or
                // through the attest-turnout action.
                if (command.ManualReport is not null || command.Action == "attest-turnout")
                    return Refuse("dispatcher_physical_attestation_forbidden");
                if (command.SessionId != scope.SessionId) return Refuse("simulation_session_changed");
                // Occupancy is refreshed before the revision check so that the revision compared
                // reflects current occupancy. Because the refresh can end the lease, currency is
                // checked again straight after.
                RefreshOccupancy(time.GetUtcNow());
                if (!assignment.IsCurrent) return Refuse("dispatcher_assignment_changed");
                // Optimistic concurrency: a caller that read revision 7 while the runtime is now
                // at 8 is refused and must read again.
                if (command.ExpectedRevision != CaptureCore().Revision)
                    return Refuse("simulation_dispatch_changed");
                // The budget is created even when rules are skipped. Only the route request below
                // uses it.
                var ruleBudget = new NativeRuleEvaluationBudget(1_000_000);
                if (evaluateRules)
                {
                    var refusal = DispatcherRuleRefusal(assignment, command);
                    if (refusal is not null) return Refuse(refusal);
                }
                // Rule evaluation may change the assignment, so the lease is checked a third time
                // before anything is mutated.
                if (!assignment.IsCurrent) return Refuse("dispatcher_assignment_changed");
                try
                {
                    switch (command.Action)
                    {
                        // A route request needs a Guid resource, a train, no position and no
                        // existing claim. Any other combination falls through to the
                        // invalid-command refusal.
                        case "route" when Guid.TryParse(command.ResourceId, out var routeId) &&
                            command.TrainId is { } routeTrain && command.Position is null &&
                            claim is null:
                            {
                                var requestError = RequestRoute(routeId, routeTrain, "Npc", ruleBudget,
                                    null, default, assignment);
                                // The stored claim is returned only when it belongs to this lease,
                                // so a claim held by another dispatcher for the same route is
                                // never handed back.
                                var existing = npcClaims.GetValueOrDefault(routeId);
                                return new DispatcherCommandResult(requestError is null,
                                    requestError, ReferenceEquals(existing?.Assignment, assignment) ? existing : null);
                            }
                        // A release must name exactly the claimed route in "D" format, and the
                        // claim must belong to the calling lease.
                        case "release-route" when claim is not null &&
                            command.ResourceId == claim.RouteId.ToString("D") && ReferenceEquals(claim.Assignment, assignment) &&
                            command.TrainId is null && command.Position is null:
                            var release = routes.ReleaseDispatcher(epoch, claim);
                            // The local claim is dropped only when the interlocking accepts the
                            // release, so a refused release keeps the claim.
                            if (release.Accepted) { npcClaims.Remove(claim.RouteId); dirty = true; }
                            return new DispatcherCommandResult(release.Accepted, release.Reason);
                        // The position is parsed through the three-way helper, which yields the
                        // Left and Right legs as well as ordinary positions.
                        case "turnout" when TurnoutIdentity.TryParse(command.ResourceId, out var id) &&
                            ThreeWayTurnout.Command(command.Position) is { } position &&
                            command.TrainId is null && claim is null:
                        {
                            IReadOnlyList<(TurnoutIdentity, TurnoutPosition)> commands;
                            // For a three-way turnout, Reverse does not say which leg is meant, so
                            // a leg is required. The helper then expands the node into one command
                            // per point.
                            if (ThreeWayTurnout.IsThreeWay(id, authoredTurnouts.ContainsKey))
                            {
                                if (position == TurnoutPosition.Reverse)
                                    return Refuse("turnout_three_way_leg_required");
                                commands = ThreeWayTurnout.Commands(id.NodeId, position);
                            }
                            else
                            {
                                if (position is TurnoutPosition.Left or TurnoutPosition.Right)
                                    return Refuse("turnout_not_three_way");
                                // When the sibling point is authored, a throw that would leave
                                // both points reversed is refused, judged against the sibling's
                                // current position.
                                if (authoredTurnouts.ContainsKey(ThreeWayTurnout.Sibling(id)) &&
                                    ThreeWayTurnout.BothReversed(id, position,
                                        CurrentPoint(ThreeWayTurnout.Sibling(id))))
                                    return Refuse("turnout_three_way_both_points_reverse");
                                commands = new[] { (id, position) };
                            }
                            // Every command is checked for manual control, lease refusal and point
                            // locking before any is dispatched. The dispatch loop further down
                            // stops at the first error, and commands issued before that error stay
                            // issued.
                            foreach (var (turnoutId, _) in commands)
                            {
                                if (IsAuthoredManual(turnoutId)) return Refuse("simulation_manual_report_required");
                                var changed = assignment.Refusal(epoch, definition.LayoutId, "turnout", turnoutId.ToString());
                                if (changed is not null) return Refuse(changed);
                                var routeError = PointReason(turnoutId);
                                if (routeError is not null) return Refuse(routeError);
                            }
                            // Dirty is set and movement published before the dispatch, and the
                            // finally block publishes again afterwards.
                            dirty = true;
                            PublishMovement();
                            string? dispatchError = null;
                            foreach (var (turnoutId, turnoutPosition) in commands)
                                if ((dispatchError = trains.SetDispatchTurnout(turnoutId, turnoutPosition, manual,
                                    epoch, assignment.Actor)) is not null) break;
                            return new DispatcherCommandResult(dispatchError is null, dispatchError);
                        }
                        // Hold and release share one case, and the action string picks the
                        // direction passed to the helper.
                        case "hold-signal" or "release-signal" when
                            Guid.TryParse(command.ResourceId, out var signal) && command.TrainId is null &&
                            command.Position is null && claim is null:
                            SetDispatcherHold(assignment, signal, command.Action == "hold-signal");
                            return new DispatcherCommandResult(true, null);
                        // This is also reached by a known action whose fields do not match its
                        // guard, for example a route with a position.
                        default:
                            return Refuse("simulation_dispatch_command_invalid");
                    }
                }
                catch (InvalidOperationException exception) when (
                    exception.Message.StartsWith("dispatcher_", StringComparison.Ordinal)) { return Refuse(exception.Message); }
                finally
                {
                    // This runs on every exit from the try, refusals included. If the manual,
                    // route or hold subsystem reports itself inactive, the runtime retires, and
                    // the core state is captured again.
                    if (!manual.Snapshot().Active || !routes.Snapshot().Active || !signals.Holds.Snapshot().Active)
                        Retire();
                    PublishMovement();
                    CaptureCore();
                }
            }
        }

        /// <summary>
        /// Throws a dispatcher-prefixed exception for an unbound signal, which the command handler
        /// turns into a refusal. The rest runs inside the hold subsystem's dispatcher callback.
        /// </summary>
        private void SetDispatcherHold(DispatcherAssignmentLease assignment, Guid signal,
            bool hold)
        {
            if (!bindings.ContainsKey(signal)) throw new InvalidOperationException("dispatcher_resource_unresolved");
            signals.Holds.UseDispatcher(assignment,
                hold ? "hold-signal" : "release-signal", signal, () =>
                {
                    // Each lease gets one hold owner, opened lazily. Its binding copies the lease
                    // identity and only the hold-signal and release-signal permissions, whose
                    // resource ids must parse as Guids or Guid.Parse throws.
                    if (!npcHolds.TryGetValue(assignment, out var owns))
                    {
                        var binding = assignment.Binding;
                        owns = new NpcHolds(signals.Holds.OpenOwner(new SignalHoldOwnerBinding(
                            binding.PrincipalId, binding.AssignmentId, binding.AssignmentGeneration,
                            binding.TerritoryId, binding.DelegationGeneration, binding.Permissions.Where(
                                p => p.Permission is "hold-signal" or "release-signal").Select(
                                p => Guid.Parse(p.ResourceId)).ToArray())));
                        npcHolds.Add(assignment, owns);
                    }
                    if (hold)
                    {
                        // Holding an already-held signal keeps the existing token, so repeated
                        // holds neither acquire again nor consume capacity.
                        if (!owns.Tokens.ContainsKey(signal))
                        {
                            // Capacity is checked before acquiring, so a refusal leaves no token
                            // recorded.
                            RequireNpcProtectionCapacity(assignment, signal);
                            owns.Tokens.Add(signal, signals.Holds.Acquire(owns.Owner, signal,
                            "simulation_dispatcher_hold", Guid.NewGuid()));
                        }
                    }
                    else if (owns.Tokens.TryGetValue(signal, out var token))
                    { signals.Holds.Release(owns.Owner, token); owns.Tokens.Remove(signal); }
                    // Dirty is set even when a release finds no token to release.
                    dirty = true;
                    return true;
                });
        }
        /// <summary>
        /// Returns null on success or a reason code. An early return leaves the steps already taken
        /// in place: the lease is already withdrawn, and some claims may already be handed over.
        /// </summary>
        internal string? TakeOverDispatcher(DispatcherAssignmentLease assignment)
        {
            lock (gate)
            {
                if (retired || dispatcherAssignments is null ||
                    !ReferenceEquals(assignment.Issuer, dispatcherAssignments))
                    return "dispatcher_assignment_scope_changed";
                // The lease is withdrawn first, so it is no longer current while its claims and
                // holds are moved.
                dispatcherAssignments.Withdraw(assignment);
                // The claims are copied to an array because entries are removed from the
                // dictionary inside the loop.
                foreach (var route in npcClaims.Values.Where(r => ReferenceEquals(r.Assignment, assignment)).ToArray())
                {
                    // Only routes the interlocking still attributes to the dispatcher are taken
                    // over by the virtual operator. Others are simply forgotten locally.
                    if (routes.DispatcherOwned(route.RouteId))
                    {
                        var released = routes.TakeOverDispatcher(epoch, route, virtualOperator);
                        if (!released.Accepted) return released.Reason;
                    }
                    npcClaims.Remove(route.RouteId);
                }
                if (npcHolds.TryGetValue(assignment, out var holds))
                {
                    // The owner is withdrawn before the outstanding tokens are checked. Live holds
                    // then need a human hold owner to inherit them, and without one the takeover
                    // stops with a reason.
                    signals.Holds.WithdrawOwner(holds.Owner);
                    if (holds.Tokens.Count > 0 && holdOwner is null) return "dispatcher_human_takeover_required";
                    else if (holds.Tokens.Count > 0)
                    {
                        // The tokens move to the human hold owner under a fresh transfer id and
                        // are recorded as inherited. The local token map is cleared after the
                        // transfer.
                        RecordInheritedNpcHolds(assignment.Binding,
                            signals.Holds.Transfer(holds.Owner, holdOwner!, Guid.NewGuid()));
                        holds.Tokens.Clear();
                    }
                }
                dirty = true;
                PublishMovement();
                return null;
            }
        }

        /// <summary>
        /// True when a withdrawn dispatcher route either enters at this signal's mast or contains a
        /// block named by one of the signal's Block criteria. The indexers throw if the route or
        /// signal is unknown.
        /// </summary>
        private bool DispatcherHoldsSignal(Guid signal, InterlockingRouteSnapshot snapshot) =>
            snapshot.WithdrawnDispatcherRoutes.Any(id =>
                plans[id].EntranceMastId == bindings[signal].MastId ||
                bindings[signal].Relations.Any(relation => relation.Criteria.Any(criterion =>
                    criterion.Kind == "Block" && Guid.TryParse(criterion.TargetId, out var block) &&
                    plans[id].Blocks.Contains(block))));

        /// <summary>
        /// Ticks signals against a route snapshot. An authority change during the tick is retried
        /// with a newer snapshot through the observer.
        /// </summary>
        private void CalculateDispatcherSignals(SimulationTickContext context)
            => ObserveDispatcherRoutes(snapshot =>
            {
                var direction = CurrentDirectionContext(snapshot, null, null);
                // The evidence carries empty collections and nulls apart from the epoch, scope,
                // tick, rule automation, snapshot and direction context.
                signals.Tick(context, new SignalPhaseEvidence(epoch, scope, context.TickSequence.Value,
                    [], [], [], [], null, ruleAutomation, null, snapshot, null, direction));
                return true;
            });

        /// <summary>
        /// Makes up to 258 attempts. A retry happens only when the exception comes from this route
        /// owner and issuer, matches the snapshot's revision, and reports a newer one: observed 3
        /// with current 5 retries, while current 3 propagates.
        /// </summary>
        private T ObserveDispatcherRoutes<T>(Func<InterlockingRouteSnapshot, T> observation)
        {
            for (var retry = 0; retry <= 257; retry++)
            {
                var snapshot = routes.Snapshot();
                try { return observation(snapshot); }
                catch (DispatcherAuthorityChangedException exception)
                    when (ReferenceEquals(exception.Owner, routes) &&
                        ReferenceEquals(exception.Issuer, dispatcherAssignments) &&
                        ReferenceEquals(snapshot.DispatcherIssuer, exception.Issuer) &&
                        exception.ObservedRevision == snapshot.DispatcherRevision &&
                        exception.CurrentRevision > exception.ObservedRevision)
                { continue; }
            }
            // Reached only when every attempt raced with an authority change.
            throw new InvalidOperationException("dispatcher_assignment_reconciliation_limit");
        }
        /// <summary>
        /// Judged block states override simulated ones for the same block id, except that a block
        /// holding a train stays occupied (a judgement not yet refreshed since a placement, or never
        /// again once the runtime is retired, lags it). The sensor projection still uses the raw
        /// simulated values. Occupancy is refreshed only while the runtime is not retired.
        /// </summary>
        internal SimulationOccupancySnapshot Judge(SimulationOccupancySnapshot simulated)
        {
            // The lock covers only the refresh and the capture of judged states. The projection is
            // built outside it from the caller's immutable snapshot.
            ArgumentNullException.ThrowIfNull(simulated);
            ImmutableDictionary<Guid, BlockOccupancyState> judged;
            lock (gate)
            {
                if (!retired) RefreshOccupancy(time.GetUtcNow());
                judged = JudgedBlocks();
            }
            // Sensors take the raw simulated values. ToDictionary throws if the snapshot repeats a
            // block id.
            var sensors = simulated.Blocks.ToDictionary(row => row.BlockId,
                row => (row.OccupancyKnown, row.Occupied));
            // For example, if the judged state is known and free but the row lists a train, the
            // block is reported occupied. Blocks without a judged state keep their simulated row.
            return simulated with
            {
                Blocks = [.. simulated.Blocks.Select(row =>
                    !judged.TryGetValue(row.BlockId, out var state) ? row
                    : row with { OccupancyKnown = state.Known, Occupied = state.Occupied || !row.TrainIds.IsEmpty })],
                Sensors = FeedbackSensorProjection.Simulation(source, sensors)
            };
        }
        /// <summary>
        /// Judged states come from the occupancy tracker's stationary snapshot.
        /// </summary>
        private ImmutableDictionary<Guid, BlockOccupancyState> JudgedBlocks() =>
            occupancy.CaptureStationarySnapshot().States;

        /// <summary>
        /// A stale tick is fenced off first. A change that alters nothing returns "no-change" with
        /// its reason and macros, without marking the runtime dirty. Cancellation, data and
        /// operation failures all become refused outcomes rather than exceptions.
        /// </summary>
        internal NativeAutomationRuleActionOutcome SetAutomationLocoFunction(
            NativeAutomationRuleAction action, SimulationTickContext context)
        {
            ArgumentNullException.ThrowIfNull(action);
            ArgumentNullException.ThrowIfNull(context);
            lock (gate)
            {
                try
                {
                    var stale = FenceAutomationTick(context);
                    if (stale is not null) return stale;
                    var change = trains.SetLocoFunction(action);
                    if (change.Refusal is { } reason) return RefusedAutomation(reason);
                    if (!change.Changed)
                        return new NativeAutomationRuleActionOutcome(
                            "no-change", change.NoChange) { FunctionMacros = change.FunctionMacros };
                    dirty = true;
                    PublishMovement();
                    CaptureCore();
                    return new NativeAutomationRuleActionOutcome(
                        "committed") { FunctionMacros = change.FunctionMacros };
                }
                catch (OperationCanceledException)
                { return RefusedAutomation("automation_rule_action_interrupted"); }
                catch (InvalidDataException exception) { return RefusedAutomation(exception.Message); }
                catch (InvalidOperationException exception) { return RefusedAutomation(exception.Message); }
            }
        }

        internal NativeAutomationRuleActionOutcome SetAutomationLocoFunctionOnAll(
            NativeAutomationRuleAction action, SimulationTickContext context)
        {
            ArgumentNullException.ThrowIfNull(action);
            ArgumentNullException.ThrowIfNull(context);
            lock (gate)
            {
                try
                {
                    var stale = FenceAutomationTick(context);
                    if (stale is not null) return stale;
                    // Targets are resolved from the roster for the layout, and the resolution may
                    // itself refuse or report that nothing would change.
                    var resolution = NativeLocoFunctionResolution.OnAll(
                        definition.Roster, definition.LayoutId, action);
                    if (resolution.Refusal is { } refusal) return RefusedAutomation(refusal);
                    NativeLocoFunctionResolution.TraceOnAll(resolution, action);
                    if (resolution.NoChange is { } steady)
                        return new NativeAutomationRuleActionOutcome("no-change", steady);
                    // The requested value is resolved without a current state. Toggle is refused
                    // here even when that resolution succeeds, so only explicit modes reach the
                    // trains.
                    var (set, fail) = NativeLocoFunctionResolution.Requested(
                        action.LocoFunctionMode, null);
                    if (fail is not null || action.LocoFunctionMode == "Toggle")
                        return RefusedAutomation(fail ?? "automation_loco_function_mode_invalid");
                    var change = trains.SetLocoFunctionOnAll(resolution.Targets!, set);
                    if (!change.Changed)
                        return new NativeAutomationRuleActionOutcome(
                            "no-change") { FunctionMacros = change.FunctionMacros };
                    dirty = true;
                    PublishMovement();
                    CaptureCore();
                    return new NativeAutomationRuleActionOutcome(
                        "committed") { FunctionMacros = change.FunctionMacros };
                }
                catch (OperationCanceledException)
                { return RefusedAutomation("automation_rule_action_interrupted"); }
                catch (InvalidDataException exception) { return RefusedAutomation(exception.Message); }
                catch (InvalidOperationException exception) { return RefusedAutomation(exception.Message); }
            }
        }

        /// <summary>
        /// Only sets dirty. Movement is not published, and core state is not captured.
        /// </summary>
        internal void MarkLocoFunctionsChanged()
        {
            lock (gate) dirty = true;
        }

        /// <summary>Mirror source-owned train detectors into logical block indications. A route or map
        /// does not become occupied until its actual train reaches the block.</summary>
        private void RefreshLogicalOccupancy(SimulationTickContext context)
        {
            // With no logical blocks there is nothing to derive, so the detectors are not even
            // captured.
            if (logicalBlockIds.Count == 0) return;
            var simulated = trains.CaptureSimulatedDetectors();
            var facts = new OrganizationSimulationAutomationFacts();
            foreach (var row in simulated.Blocks)
            {
                // An unknown block reads as a null sensor, not as free.
                facts.Blocks[row.BlockId] = (row.OccupancyKnown, row.Occupied);
                facts.Sensors[row.BlockId] = row.OccupancyKnown ? row.Occupied : null;
            }
            // The field is read once, so the flagmen, counters and schedules all come from the
            // same rule-automation snapshot.
            var snapshot = ruleAutomation;
            if (snapshot is not null)
            {
                foreach (var flagman in snapshot.Flagmen) facts.Flagmen[flagman.Key] = flagman.Value;
                foreach (var counter in snapshot.Counters)
                    facts.Counters[counter.Key] = (counter.Value.Value, counter.Value.IsOn);
                foreach (var schedule in snapshot.Schedules) facts.Schedules[schedule.Key] = schedule.Value;
            }
            // The logical context carries only these facts, with an empty physical sensor map.
            occupancy.ApplyLogical(context.TickSequence.Value, context.UtcNow,
                OrganizationSimulationAutomationRuntime.CreateContext(facts),
                new Dictionary<SensorAddress, SensorReading>());
        }

        /// <summary>
        /// Falls back to real time, a ratio of 1.0, when no provider is configured. The delegate is
        /// called on each read.
        /// </summary>
        private double ManualClockRatio => manualRatio?.Invoke() ?? 1.0;

        internal void ConfigureManualClock(Func<double> ratio)
        {
            lock (gate) manualRatio = ratio;
        }

    /// <summary>
    /// Any turnout that is not authored, or whose ControlType is not Powered, counts as manual.
    /// </summary>
    private bool IsAuthoredManual(TurnoutIdentity id) =>
        authoredTurnouts.GetValueOrDefault(id) is not { ControlType: TurnoutControlType.Powered };

    /// <summary>
    /// Returns the current history as is. Its request list is an immutable array, so callers cannot
    /// change it in place.
    /// </summary>
    private SimulationManualSwitchState CaptureManualState() => manualHistory;

    /// <summary>
    /// A null history restores as empty. Pending and timed-out requests become Cancelled, so
    /// restored state never carries open requests.
    /// </summary>
    private void RestoreManualHistory(SimulationManualSwitchState? history) =>
        manualHistory = history is null
            ? new([], [])
            : history with
            {
                Requests =
                [
                    .. history.Requests.Select(row => row.State is "Pending" or "TimedOut"
                        ? row with { State = "Cancelled" }
                        : row)
                ]
            };

    /// <summary>
    /// Copies request states from the manual subsystem into history, covering requests for any
    /// turnout that is not powered. Each request is matched by RequestId with a linear search. A
    /// known request updates its state, and an unknown one is appended.
    /// </summary>
    private void SyncManualRequests()
    {
        var requests = manualHistory.Requests.ToBuilder();
        var changed = false;
        foreach (var request in manual.Snapshot().Requests.Where(request =>
                     IsAuthoredManual(request.TurnoutId)))
        {
            var index = -1;
            for (var i = 0; i < requests.Count; i++)
                if (requests[i].RequestId == request.RequestId) { index = i; break; }
            if (index >= 0)
            {
                if (requests[index].State != request.State.ToString())
                {
                    requests[index] = requests[index] with { State = request.State.ToString() };
                    changed = true;
                }

                continue;
            }
            // A new entry is stamped with the sync time, and its expiry is that time plus the
            // request's time to live. DirectedBy must parse as a Guid.
            var now = time.GetUtcNow();
            requests.Add(new SimulationManualSwitchRequest(scope.SessionId, request.RequestId,
                request.TurnoutId.ToString(), request.TargetPosition.ToString(), request.RouteId,
                Guid.Parse(request.DirectedBy), now, now + request.TimeToLive, request.State.ToString())
            { SourceKind = request.SourceKind, RuleId = request.AutomationRuleId, ClaimKey = request.AutomationClaimKey });
            changed = true;
        }
        // The history is replaced and dirty set only when something changed.
        if (changed)
        {
            manualHistory = manualHistory with { Requests = requests.ToImmutable() };
            dirty = true;
        }
    }

    /// <summary>
    /// Counts the manual turnouts on the plan that are not confirmed in their target position. For
    /// example, with three manual turnouts and one confirmed, needed is 2, and a history of 127
    /// requests gives 129, which exceeds 128 and is refused.
    /// </summary>
    private string? ManualDirectionCapacity(SignalRoutePlan plan, Guid? automationRuleId = null,
        string? automationClaimKey = null)
    {
        var positions = manual.Snapshot().Positions;
        var needed = plan.Turnouts.Count(row => IsAuthoredManual(row.Key) &&
            (!positions.TryGetValue(row.Key, out var position) || !position.Confirmed ||
                position.Position.ToString() != row.Value));
        if (needed == 0) return null;
        if (manualHistory.Requests.Length + needed > 128) return "simulation_manual_history_capacity";
        // The actor is the automation rule when one is given, otherwise the virtual operator's
        // subject id.
        var actor = automationRuleId ?? Guid.Parse(virtualOperator.SubjectId);
        var candidate = manualHistory;
        var now = time.GetUtcNow();
        // A trial copy of the history gets needed pending requests with a 16-minute expiry for
        // sizing. The copy is only measured here and never stored.
        foreach (var (id, target) in plan.Turnouts.Where(row => IsAuthoredManual(row.Key)).Take(needed))
            candidate = candidate with
            {
                Requests = candidate.Requests.Add(new SimulationManualSwitchRequest(scope.SessionId,
                    Guid.NewGuid(), id.ToString(), target, plan.Id, actor, now,
                    now.AddMinutes(16), "Pending")
                { SourceKind = automationRuleId is null ? null : "Automation",
                    RuleId = automationRuleId, ClaimKey = automationClaimKey })
            };
        // Another 512 bytes per new request are reserved on top of the serialized size.
        return ManualCapacity(candidate, 512 * needed);
    }

    /// <summary>
    /// Limits are at most 128 requests, reports plus open requests at most 256, and a size budget
    /// of 262,144 bytes. For example, 10 open requests reserve 15,360 bytes, so with extraBytes of
    /// 1,024 the serialized proposed state may take up to 245,760 bytes.
    /// </summary>
    private string? ManualCapacity(SimulationManualSwitchState candidate, int extraBytes = 0)
    {
        var pending = candidate.Requests.Count(row => row.State is "Pending" or "TimedOut");
        if (candidate.Requests.Length > 128 || candidate.Reports.Length + pending > 256)
            return "simulation_manual_history_capacity";
        return (JsonSerializer.SerializeToUtf8Bytes(ProposedDispatchState(manual: candidate),
        AccountProtocol.Json).Length + (pending * 1536L) + extraBytes <= 262_144L)
            ? null : "simulation_manual_history_capacity";
    }
    }
