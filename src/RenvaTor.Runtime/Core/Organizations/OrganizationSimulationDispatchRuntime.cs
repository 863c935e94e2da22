/*
 * Lets automation rules hold and release signals and throw turnouts in a running dispatch
 * simulation. Every action runs under the `gate` lock and returns an outcome whose status is
 * "committed", "no-change" or "refused", with a reason on refusal. Each action first checks that
 * the dispatcher is not retired and that the tick is current and not cancelled, and checks again
 * just before it changes anything. Signal holds are kept per (hold key, signal) pair and checked
 * against a proposed dispatch state first. A turnout throw registers an active point call, which
 * the train engine's commit checks back against through the validation methods at the end while
 * the lock is still held. Every successful change sets `dirty`, publishes movement and captures
 * core state.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    private const int MaximumRows = 4096;
    private readonly LayoutRuntimeDefinition definition;
    private readonly OrganizationSimulationTrainEngine trains;
    private readonly SimulationExecutionScope scope;
    private readonly Guid epoch;
    private readonly TimeProvider time;
    private readonly BlockOccupancyEngine occupancy;
    private readonly ManualTurnoutRuntime manual;
    private readonly InterlockingRouteRuntime routes;
    private readonly SignalEvaluationEngine signals;
    private readonly ManualSwitchActor virtualOperator;
    private readonly IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> authoredTurnouts;
    private readonly SignalHoldOwnerLease holdOwner;
    /// <summary>
    /// Stays null until `OpenAutomationOwner` runs. While it is null, hold requests refuse with
    /// "automation_signal_unknown" and restoring persisted holds does nothing.
    /// </summary>
    private SignalHoldOwnerLease? automationHoldOwner;
    private readonly Dictionary<Guid, SignalRoutePlan> plans;
    private readonly Dictionary<Guid, string> names;
    private readonly Dictionary<Guid, string?> routeNames;
    private readonly Dictionary<Guid, (Guid? first, Guid? second)> routeSignals;
    private readonly Dictionary<Guid, SignalTopologyBinding> bindings;
    private readonly ImmutableArray<Guid> signalIds;
    private ImmutableDictionary<Guid, RestoredBlockPlacement> placement;
    private SimulationDispatchSnapshot published;
    private BlockSharingFacts blockSharing = BlockSharingFacts.None;
    private DispatcherAssignmentIssuer? dispatcherAssignments;
    private Func<double>? manualRatio;
    private NativeRouteOperatingRules? routeOperatingRules;
    private Func<DateTimeOffset>? routeOperatingTime;
    private NativeRulebookCatalog? dispatcherRuleCatalog;
    private NativeDispatcherRuleRequestBuilder? dispatcherRuleBuilder;
    private NativeDispatcherRuleEvaluator? dispatcherRuleEvaluator;
    private Func<DateTimeOffset>? dispatcherOperatingTime;
    private string? dispatcherRulesReason;
    private DispatcherClearanceResolver? clearanceResolver;
    private RuleConditionContext? observedConditions;
    private RuleAutomationSnapshot ruleAutomation = default!;
    private NativeSignalSpeedRules? signalSpeedRules;
    private Func<DateTimeOffset>? signalSpeedOperatingTime;
    private Guid signalSpeedOrganizationId = Guid.Empty;
    internal const string TurntableUnknown = "turntable_unknown";
    internal const string TurntableUnresolved = "turntable_configuration_unresolved";
    internal const string TurntablePositionUnknown = "turntable_position_unknown";
    internal const string TurntableExitMapMissing = "turntable_exit_map_missing";
    internal const string TurntableExitUnknown = "turntable_exit_unknown";
    internal const string TurntableExitUnmapped = "turntable_exit_unmapped";
    internal const string TurntableMoveUnknown = "turntable_move_unknown";
    internal const string TurntableExitMissing = "automation_turntable_exit_missing";
    internal const int MaximumTurntableMoves = 4096;
    private Dictionary<Guid, SimulatedTurntable> turntables = [];
    private readonly LayoutRuntimeDefinition source;
    private NativeAutomationVirtualPointCall? activePointCall;
    private NativeAutomationRouteCall? activeRouteCall;
    private readonly Guid operatorId;
    /// <summary>
    /// Once `Retire` sets this, every automation entry point here refuses with
    /// "simulation_dispatch_retired" and does not touch routes, points or holds.
    /// </summary>
    private bool retired;

    /// <summary>
    /// Hold and release share one path; only the `hold` flag differs.
    /// </summary>
    internal NativeAutomationRuleActionOutcome HoldAutomationSignal(
        string holdKey,
        Guid signalId,
        SimulationTickContext context)
        => MutateAutomationHold(holdKey, signalId, context, hold: true);

    internal NativeAutomationRuleActionOutcome ReleaseAutomationSignal(
        string holdKey,
        Guid signalId,
        SimulationTickContext context)
        => MutateAutomationHold(holdKey, signalId, context, hold: false);

    /// <summary>
    /// Resolves the signal, checks it is bound and that the key is valid, then acquires or releases
    /// one hold token for the (holdKey, signalId) pair. Cancellation and the two caught exception
    /// types become refusals rather than escaping the rule engine.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateAutomationHold(
        string holdKey,
        Guid signalId,
        SimulationTickContext context,
        bool hold)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (gate)
        {
            try
            {
                // The first fence runs before signal resolution, so a retired or stale tick never
                // queries the signal engine.
                var fenced = FenceAutomationTick(context);
                if (fenced is not null) return fenced;
                // A resolved id replaces the requested one. A refusal with no id means the signal
                // is ambiguous. If both are null, the original id goes on to the binding check.
                if (signals.ResolveSignalOrRefusal(signalId, out var refusal) is { } resolvedId)
                    signalId = resolvedId;
                else if (refusal is not null)
                    return RefusedAutomation("automation_signal_ambiguous");
                if (automationHoldOwner is null || !bindings.ContainsKey(signalId))
                    return RefusedAutomation("automation_signal_unknown");
                if (!NativeAutomationRuleAction.IsHoldKey(holdKey))
                    return RefusedAutomation("automation_signal_hold_key_invalid");
                // The key pairs the hold key with the signal, so one signal can carry holds under
                // several keys; `AutomationHoldsSignal` asks whether any key holds it.
                var key = (holdKey, signalId);
                if (hold)
                {
                    // Holding an already-held pair is reported as no-change, so no second token is
                    // acquired for it.
                    if (automationHolds.ContainsKey(key))
                        return new("no-change", null, null);
                    // The dispatch state is validated with the new hold included before any token
                    // is taken. If validation throws InvalidDataException or
                    // InvalidOperationException, its message becomes the refusal reason.
                    var holds = CaptureAutomationProtection().Add(new(holdKey, signalId));
                    ValidateDispatchState(ProposedDispatchState(automation: holds));
                    // The fence runs again after validation, so a tick that went stale or was
                    // cancelled meanwhile does not acquire a hold.
                    var currentBeforeChange = FenceAutomationTick(context);
                    if (currentBeforeChange is not null) return currentBeforeChange;
                    automationHolds.Add(key, signals.Holds.Acquire(
                        automationHoldOwner,
                        signalId,
                        "simulation_automation_hold",
                        Guid.NewGuid()));
                }
                else
                {
                    // Releasing a pair that is not held is also no-change.
                    if (!automationHolds.TryGetValue(key, out var token))
                        return new("no-change", null, null);
                    var currentBeforeChange = FenceAutomationTick(context);
                    if (currentBeforeChange is not null) return currentBeforeChange;
                    // The token is released from the registry before the local entry is removed,
                    // so if the release throws, the pair stays recorded with its token.
                    signals.Holds.Release(automationHoldOwner, token);
                    automationHolds.Remove(key);
                }
                dirty = true;
                PublishMovement();
                CaptureCore();
                return new("committed", null, null);
            }
            catch (OperationCanceledException)
            {
                return RefusedAutomation("automation_rule_action_interrupted");
            }
            catch (InvalidDataException ex)
            {
                return RefusedAutomation(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return RefusedAutomation(ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns null when the tick may proceed, otherwise a refusal. Scheduling staleness and
    /// cancellation are raised as exceptions for the caller's catch blocks to handle.
    /// </summary>
    private NativeAutomationRuleActionOutcome? FenceAutomationTick(SimulationTickContext context)
    {
        if (retired)
            return RefusedAutomation("simulation_dispatch_retired");
        // A tick from another execution scope, or with a sequence that is not positive, is treated
        // as stale.
        if (context.ExecutionScope != scope
            || context.TickSequence is not > 0)
            return RefusedAutomation("simulation_dispatch_stale");
        context.ThrowIfSchedulingStale();
        context.CancellationToken.ThrowIfCancellationRequested();
        // An inactive hold registry retires the whole dispatcher, so later calls stop at the
        // `retired` check instead of reaching the registry.
        if (!signals.Holds.Snapshot().Active)
        {
            Retire();
            return RefusedAutomation("simulation_dispatch_retired");
        }
        return null;
    }

    /// <summary>
    /// Opens the hold owner with fresh ids for the layout, scoped to the signal ids in `bindings`.
    /// </summary>
    private void OpenAutomationOwner()
    {
        automationHoldOwner = signals.Holds.OpenOwner(new SignalHoldOwnerBinding(
            Guid.NewGuid(),
            Guid.NewGuid(),
            1L,
            definition.LayoutId,
            1L,
            bindings.Keys));
    }

    /// <summary>
    /// Reacquires each persisted hold with a new token. Dictionary.Add throws if the state lists
    /// the same (key, signal) pair twice.
    /// </summary>
    private void RestoreAutomationProtection(OrganizationSimulationDispatchState? state)
    {
        if (automationHoldOwner is null) return;
        foreach (var reservation in state?.AutomationSignalHolds ?? [])
        {
            automationHolds.Add((reservation.HoldKey, reservation.SignalNodeId), signals.Holds.Acquire(
                automationHoldOwner,
                reservation.SignalNodeId,
                "simulation_automation_hold",
                Guid.NewGuid()));
        }
    }

    /// <summary>
    /// Sorts ordinally by hold key, then by signal id, so captured state does not depend on
    /// dictionary order. For example, holds under keys "b" and "a" capture with "a" first.
    /// </summary>
    private ImmutableArray<OrganizationSimulationDispatchState.AutomationSignalHold>
        CaptureAutomationProtection()
        => automationHolds
            .Select(row => new OrganizationSimulationDispatchState.AutomationSignalHold(
                row.Key.HoldKey,
                row.Key.SignalId))
            .OrderBy(row => row.HoldKey, StringComparer.Ordinal)
            .ThenBy(row => row.SignalNodeId)
            .ToImmutableArray();

    private bool AutomationHoldsSignal(Guid signalId) => automationHolds.Keys.Any(row => row.SignalId == signalId);

    /// <summary>
    /// Builds a candidate state. Each argument that is supplied replaces that one section; every
    /// other section is captured from current state, with operator holds sorted by id.
    /// </summary>
    private OrganizationSimulationDispatchState ProposedDispatchState(
        ImmutableArray<Guid>? operatorHeld = null,
        ImmutableArray<OrganizationSimulationDispatchState.NpcSignalHold>? npc = null,
        ImmutableArray<OrganizationSimulationDispatchState.AutomationSignalHold>? automation = null,
        SimulationManualSwitchState? manual = null,
        ImmutableArray<OrganizationSimulationDispatchState.AutomationRouteTakeover>? takeovers = null)
        => new(
            OrganizationSimulationDispatchState.CurrentSchemaVersion,
            definition.LayoutId,
            operatorHeld ?? ImmutableArray.ToImmutableArray(operatorHolds.Keys.Order()))
        {
            NpcSignalHolds = npc ?? CaptureNpcProtection(),
            ManualSwitches = manual ?? CaptureManualState(),
            AutomationSignalHolds = automation ?? CaptureAutomationProtection(),
            AutomationRouteTakeovers = takeovers ?? CaptureAutomationRouteSuspensions()
        };

    /// <summary>
    /// Ordered by route id, for the same deterministic capture as the hold rows.
    /// </summary>
    private ImmutableArray<OrganizationSimulationDispatchState.AutomationRouteTakeover>
        CaptureAutomationRouteSuspensions()
        => automationRouteSuspensions.Values
            .OrderBy(row => row.RouteId)
            .ToImmutableArray();

    private static NativeAutomationRuleActionOutcome RefusedAutomation(string reason)
        => new("refused", reason, null);

    /// <summary>
    /// Maps a turnout request onto point commands. An ordinary turnout becomes one point throw. A
    /// three-way turnout takes a leg and becomes several point throws.
    /// </summary>
    internal NativeAutomationRuleActionOutcome SetAutomationTurnout(
        Guid ruleId,
        TurnoutIdentity target,
        TurnoutPosition position,
        SimulationTickContext context,
        Func<bool> executionCurrent)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        lock (gate)
        {
            if (!ThreeWayTurnout.IsThreeWay(target, authoredTurnouts.ContainsKey))
            {
                // Only three-way turnouts have Left and Right legs; an ordinary point accepts
                // Normal or Reverse only.
                if (position is TurnoutPosition.Left or TurnoutPosition.Right)
                    return RefusedAutomation("turnout_not_three_way");
                // When the sibling point is authored, the request is refused if it would leave
                // both points of the pair reversed at once.
                var siblingKey = ThreeWayTurnout.Sibling(target);
                if (authoredTurnouts.ContainsKey(siblingKey)
                    && ThreeWayTurnout.BothReversed(
                        target,
                        position,
                        CurrentPoint(siblingKey)))
                    return RefusedAutomation("turnout_three_way_both_points_reverse");
                return SetAutomationPoint(ruleId, target, position, context, executionCurrent);
            }
            // A three-way turnout must be given a leg; plain Reverse is ambiguous there.
            if (position == TurnoutPosition.Reverse)
                return RefusedAutomation("turnout_three_way_leg_required");
            var commands = ThreeWayTurnout.Commands(target.NodeId, position);
            if (commands.Count == 0)
                return RefusedAutomation("simulation_turnout_invalid");
            // Every point is checked before any is thrown, so an unknown or manual point refuses
            // the whole request before any point has moved.
            foreach (var (command, _) in commands)
            {
                if (!authoredTurnouts.ContainsKey(command))
                    return RefusedAutomation("simulation_turnout_invalid");
                if (IsAuthoredManual(command))
                    return RefusedAutomation("simulation_manual_report_required");
            }
            var changed = false;
            // Points are thrown in command order. A refusal on a later point returns at once,
            // without undoing points already committed.
            foreach (var (pointTarget, pointPosition) in commands)
            {
                var outcome = SetAutomationPoint(ruleId, pointTarget, pointPosition, context, executionCurrent);
                if (outcome.Status == "refused")
                    return outcome;
                // The outcome is committed if any point changed. For example, if both points are
                // already in place, each returns no-change and the result is "no-change".
                changed |= outcome.Status == "committed";
            }
            return new(changed ? "committed" : "no-change", null, null);
        }
    }

    /// <summary>
    /// Takes the same lock again. Monitor locks are re-entrant, so this also works when called from
    /// `SetAutomationTurnout`, which already holds `gate`.
    /// </summary>
    private NativeAutomationRuleActionOutcome SetAutomationPoint(
        Guid ruleId,
        TurnoutIdentity target,
        TurnoutPosition position,
        SimulationTickContext context,
        Func<bool> executionCurrent)
    {
        lock (gate)
        {
            // Kept outside the try block so the finally can invalidate whatever call this attempt
            // created.
            NativeAutomationVirtualPointCall? actuation = null;
            try
            {
                if (retired) return RefusedAutomation("simulation_dispatch_retired");
                // Only one point or route call may be in flight. A rule action attempted during an
                // ongoing commit is refused as "simulation_dispatch_changing".
                if (activePointCall is not null || activeRouteCall is not null)
                    return RefusedAutomation("simulation_dispatch_changing");
                if (!executionCurrent())
                    return RefusedAutomation("simulation_dispatch_stale");
                if (context.ExecutionScope != scope
                    || context.TickSequence is not > 0)
                    return RefusedAutomation("simulation_dispatch_stale");
                context.ThrowIfSchedulingStale();
                var interruption = context.CancellationToken;
                interruption.ThrowIfCancellationRequested();
                if (!authoredTurnouts.ContainsKey(target))
                    return RefusedAutomation("simulation_turnout_invalid");
                if (IsAuthoredManual(target))
                    return RefusedAutomation("simulation_manual_report_required");
                if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
                    return RefusedAutomation("simulation_turnout_invalid");
                // The train engine and the route path are consulted in turn; each returns a reason
                // string that becomes the refusal.
                var occupied = trains.CanSetDispatchTurnout(target);
                if (occupied is not null) return RefusedAutomation(occupied);
                var pathHeld = PathHeldPoint(target);
                if (pathHeld is not null) return RefusedAutomation(pathHeld);
                var routeSnapshot = routes.Snapshot();
                // A route whose claim phase holds resources and whose plan includes this turnout
                // blocks the throw.
                if (routeSnapshot.Claims.Any(row => RouteClaimPolicy.ClaimsResources(row.Value.Phase)
                    && plans[row.Key].Turnouts.ContainsKey(target)))
                    return RefusedAutomation("simulation_turnout_route_claimed");
                var before = trains.CaptureTurnouts();
                if (!before.ContainsKey(target)) return RefusedAutomation("simulation_turnout_invalid");
                var manualSnapshot = manual.Snapshot();
                // An inactive route or manual runtime means the dispatcher can no longer act, so
                // the request is reported as retired.
                if (!routeSnapshot.Active || !manualSnapshot.Active)
                    return RefusedAutomation("simulation_dispatch_retired");
                if (!context.IsSchedulingCurrent())
                    return RefusedAutomation("simulation_dispatch_stale");
                // Confirms the route snapshot taken above is still the current one before it is
                // reused for the commit.
                routes.RequireSnapshotCurrent(routeSnapshot);
                // Revalidate execution and cancellation immediately before entering route/manual/train mutation below.
                if (retired)
                    return RefusedAutomation("simulation_dispatch_retired");
                if (!executionCurrent() || context.ExecutionScope != scope
                    || context.TickSequence is not > 0)
                    return RefusedAutomation("simulation_dispatch_stale");
                interruption = context.CancellationToken;
                if (interruption.IsCancellationRequested)
                    return RefusedAutomation("automation_rule_action_interrupted");
                // No-change applies only when the train engine's position matches and the manual
                // runtime holds a confirmed report of that same position. An unconfirmed match
                // still commits.
                var current = manualSnapshot.Positions.GetValueOrDefault(target);
                if (before[target] == position
                    && current is { Confirmed: true }
                    && current.Position == position)
                    return new("no-change", null, null);
                // The actor id is "automation:" followed by the rule id in hyphenated "D" form, so
                // each rule acts under its own id.
                var actor = new ManualSwitchActor(
                    "automation:" + ruleId.ToString("D"),
                    "Native automation",
                    false);
                var call = new NativeAutomationVirtualPointCall(
                    this,
                    manual,
                    trains,
                    epoch,
                    definition.LayoutId,
                    context,
                    routeSnapshot,
                    executionCurrent,
                    target,
                    position,
                    ruleId,
                    actor);
                // The call is published as active before the commit, so the train engine's
                // callbacks can check it through `RequireActiveAutomationPointCall`.
                actuation = call;
                activePointCall = call;
                // Runs the commit against the captured route snapshot. A non-null return is a
                // refusal reason, and the dispatcher is then not marked dirty.
                var failure = routes.UseCurrentSnapshot(
                    routeSnapshot,
                    () => trains.CommitAutomationPoint(call));
                if (failure is not null)
                    return RefusedAutomation(failure);
                dirty = true;
                PublishMovement();
                CaptureCore();
                return new("committed", null, null);
            }
            catch (OperationCanceledException)
            {
                return RefusedAutomation("automation_rule_action_interrupted");
            }
            catch (InvalidDataException ex)
            {
                return RefusedAutomation(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return RefusedAutomation(ex.Message);
            }
            finally
            {
                // Invalidating the call makes any kept reference fail `IsLive`. The active slot is
                // cleared only if it still holds this call. The runtime retires whenever the
                // manual or route runtime has gone inactive, even after a successful commit.
                actuation?.Invalidate();
                if (ReferenceEquals(activePointCall, actuation)) activePointCall = null;
                if (!manual.Snapshot().Active || !routes.Snapshot().Active) Retire();
            }
        }
    }

    /// <summary>
    /// Returns null only when the caller holds `gate` and the call is the one registered and still
    /// live, issued by this dispatcher, and bound to the same points runtime, train engine, epoch,
    /// layout, tick, route snapshot, execution check, target and position.
    /// </summary>
    internal string? RequireActiveAutomationPointCall(NativeAutomationVirtualPointCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (!Monitor.IsEntered(gate))
            return "automation_turnout_authority_invalid";
        var active = activePointCall;
        if (active is null
            || !ReferenceEquals(active, call)
            || !call.IsLive
            || !ReferenceEquals(call.Issuer, this)
            || !ReferenceEquals(call.Points, manual)
            || !ReferenceEquals(call.Trains, trains)
            || call.RuntimeEpoch != epoch
            || call.LayoutId != definition.LayoutId
            || !ReferenceEquals(call.Tick, active.Tick)
            || !ReferenceEquals(call.RouteSnapshot, active.RouteSnapshot)
            || !ReferenceEquals(call.ExecutionCurrent, active.ExecutionCurrent)
            || call.Target != active.Target
            || call.Position != active.Position)
            return "automation_turnout_authority_invalid";
        return null;
    }

    /// <summary>
    /// Adds checks for current scheduling and for the route snapshot, then runs the same execution
    /// checks as `AutomationPointExecutionStale`.
    /// </summary>
    internal string? ConfirmAutomationPointCurrent(NativeAutomationVirtualPointCall call)
    {
        var current = RequireActiveAutomationPointCall(call);
        if (current is not null) return current;
        if (!call.Tick.IsSchedulingCurrent())
            return "simulation_dispatch_stale";
        routes.RequireSnapshotCurrent(call.RouteSnapshot);
        return AutomationPointExecutionStale(call);
    }

    /// <summary>
    /// Null means the call may keep going. Otherwise it returns the first matching reason: invalid
    /// authority, retired, stale execution or tick, or interrupted.
    /// </summary>
    internal string? AutomationPointExecutionStale(NativeAutomationVirtualPointCall call)
    {
        var current = RequireActiveAutomationPointCall(call);
        if (current is not null) return current;
        if (retired)
            return "simulation_dispatch_retired";
        if (!call.ExecutionCurrent()
            || call.Tick.ExecutionScope != scope
            || call.Tick.TickSequence is not > 0)
            return "simulation_dispatch_stale";
        if (call.Tick.CancellationToken.IsCancellationRequested)
            return "automation_rule_action_interrupted";
        return null;
    }
}
