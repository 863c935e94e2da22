/*
 * Keeps per-route directional signal views and schedule direction permissions, admits schedule
 * turnbacks, applies automation and manual signal aspects, saves and restores aspect inputs, and
 * evaluates signal speed rules into dispatch restrictions. The state is shared in
 * directionalViews, directionalPermissions, scheduleRoutes and scheduleProtectionHolds, and the
 * public entry points read or change it under the gate lock. A turnback runs in two steps:
 * PrepareScheduleTurnbackAdmission requests the routes and returns an admission, then
 * CommitScheduleTurnbackAdmission rechecks everything and writes the permissions. DirectionChoices
 * and CurrentDirectionContext turn those permissions into the direction context that signal
 * previews and mast gating read. ConfigureSignalSpeedRules must bind the rule source once before
 * WithSignalSpeedObservation can attach a governing speed.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>
    /// Returns null on success, and also when the plan has no shuttle; any other result is a
    /// refusal code. Every route view is checked for a geometry hash conflict before anything is
    /// registered, so a conflicting plan leaves coverage and directionalViews unchanged.
    /// </summary>
    internal string? RegisterScheduleDirectionalPlan(NativeSimulationSchedulePathPlan plan)
    {
        var shuttle = plan.Shuttle;
        if (shuttle is null) return null;
        lock (gate)
        {
            if (retired || !trains.ValidateScheduleDirectionalPlan(plan)) return "simulation_schedule_protection_changed";
            foreach (var view in shuttle.RouteViews)
                if (directionalViews.TryGetValue(view.Key, out var existing) && existing.GeometrySha256 != view.GeometrySha256) return "simulation_schedule_definition_changed";
            signals.RegisterNativeDirectionalCoverage(shuttle.RouteViews);
            // TryAdd keeps the view already stored under a key, which the check above proved has
            // the same geometry.
            foreach (var view in shuttle.RouteViews) directionalViews.TryAdd(view.Key, view);
            return null;
        }
    }

    /// <summary>
    /// Registers the forward view of a route on demand. It does nothing when the forward key exists
    /// or no view can be captured.
    /// </summary>
    private void RegisterForwardSignalRoute(Guid routeId)
    {
        if (directionalViews.ContainsKey(new SignalRouteViewKey(routeId, false))) return;
        var view = trains.CaptureForwardSignalRoute(routeId);
        if (view is null) return;
        try { signals.RegisterNativeDirectionalCoverage(ImmutableCollectionsMarshal.AsImmutableArray(new[] { view })); }
        catch (InvalidDataException) { return; }
        directionalViews.Add(view.Key, view);
    }
    /// <summary>
    /// Returns null once retired. Routes with a chosen direction go in the selected map; the open
    /// set collects owned Active or Selected routes left unchosen, protection holds still owned and
    /// past Requested that have a forward view, and rule-restricted routes that have a forward
    /// view. Passing permissions lets a commit preview a candidate set without changing
    /// directionalPermissions.
    /// </summary>
    private NativeSignalDirectionContext? CurrentDirectionContext(
        InterlockingRouteSnapshot snapshot,
        IReadOnlyDictionary<Guid, ScheduleDirectionalPermission>? permissions = null,
        NativeSimulationScheduleTurnbackCandidate? candidate = null)
    {
        if (retired) return null;
        var selected = DirectionChoices(snapshot, permissions, candidate);
        var open = (permissions ?? directionalPermissions).Where(row => scheduleRoutes.GetValueOrDefault(row.Key) == row.Value.Owner && snapshot.Claims[row.Key].Phase is SignalRoutePhase.Active or SignalRoutePhase.Selected && !selected.ContainsKey(row.Key)).Select(row => row.Key).ToHashSet();
        open.UnionWith(scheduleProtectionHolds.Where(row => scheduleRoutes.GetValueOrDefault(row.Key) == row.Value && snapshot.Claims[row.Key].Phase != SignalRoutePhase.Requested && directionalViews.ContainsKey(new SignalRouteViewKey(row.Key, false))).Select(row => row.Key));
        open.UnionWith(snapshot.OperatingRuleRestrictedRoutes.Where(id => directionalViews.ContainsKey(new SignalRouteViewKey(id, false))));
        return signals.CreateNativeDirectionContext(snapshot, selected, open);
    }

    /// <summary>
    /// Distinct is needed because one source route can have both a forward and a reversed view key.
    /// A route is chosen only when its claim is Active or Selected, it has no protection hold and
    /// no restriction, its permission owner matches the current schedule owner and the claim's
    /// train, and the permitted view is still registered with the same geometry hash.
    /// </summary>
    private Dictionary<Guid, SignalRouteViewKey> DirectionChoices(
        InterlockingRouteSnapshot snapshot,
        IReadOnlyDictionary<Guid, ScheduleDirectionalPermission>? permissions = null,
        NativeSimulationScheduleTurnbackCandidate? candidate = null)
    {
        var selected = new Dictionary<Guid, SignalRouteViewKey>();
        foreach (var routeId in directionalViews.Keys.Select(row => row.SourceRouteId).Distinct())
            if (snapshot.Claims[routeId].Phase is SignalRoutePhase.Active or SignalRoutePhase.Selected &&
                !scheduleProtectionHolds.ContainsKey(routeId) && RestrictedReason(snapshot, routeId) is null &&
                (permissions ?? directionalPermissions).TryGetValue(routeId, out var permission) &&
                permission.Owner == scheduleRoutes.GetValueOrDefault(routeId) &&
                snapshot.Claims[routeId].TrainId == permission.Owner.TrainId.ToString("D") &&
                directionalViews.TryGetValue(permission.View, out var view) && permission.GeometrySha256 == view.GeometrySha256 &&
                (candidate is not null && candidate.RunId == permission.Owner.RunId &&
                 candidate.TrainId == permission.Owner.TrainId && ReferenceEquals(candidate.Plan, permission.Plan) &&
                 permission.Trip == candidate.After.Shuttle!.CurrentTrip && trains.ValidateScheduleTurnback(candidate) ||
                 trains.ValidateScheduleDirection(permission.Owner.RunId, permission.Owner.TrainId, permission.Plan, permission.Trip)))
            {
                selected.Add(routeId, permission.View);
            }
        return selected;
    }

    /// <summary>
    /// With no context every mast passes; otherwise a mast is blocked only when it is governed and
    /// not permitted.
    /// </summary>
    private static bool DirectionalGateAllowed(Guid node, NativeSignalDirectionContext? context) =>
        context is null || !context.GovernedMasts.Contains(node) || context.PermittedMasts.Contains(node);

    /// <summary>
    /// True only when the mast passes the gate and some Active or Selected route has a relation
    /// whose source mast equals the normalized mast id bound to this node.
    /// </summary>
    private bool DirectionalSourceProtects(Guid node, NativeSignalDirectionContext? context) =>
        context is not null && DirectionalGateAllowed(node, context) &&
        context.Relations.Any(row => context.Interlocking.Claims[row.Key].Phase is SignalRoutePhase.Active or SignalRoutePhase.Selected &&
            row.Value.Any(relation => bindings.ContainsKey(node) && signals.BindingFor(node, context).MastId is { } mastId && relation.SourceMastId == SignalTopologyIdentity.Normalize(mastId.ToString())));

    /// <summary>
    /// Prepares a turnback without committing it. The candidate is validated both before and after
    /// the occupancy refresh, since the refresh can change what it depends on.
    /// </summary>
    internal NativeSimulationScheduleTurnbackAdmissionResult PrepareScheduleTurnbackAdmission(
        Guid runId, Guid scheduleId, Guid trainId, NativeSimulationScheduleTurnbackCandidate candidate)
    {
        lock (gate)
        {
            if (retired || candidate.RunId != runId || candidate.TrainId != trainId || !trains.ValidateScheduleTurnback(candidate))
                return new(false, "simulation_schedule_protection_changed", null);
            RefreshOccupancy(time.GetUtcNow());
            if (!trains.ValidateScheduleTurnback(candidate))
                return new(false, "simulation_schedule_protection_changed", null);
            var routeIds = trains.CaptureTurnbackRouteIds(candidate);
            // Routes are requested in sorted Guid order so the order does not depend on capture
            // order; the loop stops at the first refusal and this method releases no route
            // requested earlier in it.
            foreach (var routeId in routeIds.Order())
            {
                var protection = trains.CaptureTurnbackProtection(candidate, routeId);
                if (protection is null) return new(false, "simulation_schedule_protection_changed", null);
                var answer = RequestScheduleRoute(runId, scheduleId, trainId, routeId, protection);
                if (answer is not null) return new(false, answer, null);
            }
            return new(true, null, new NativeSimulationScheduleTurnbackAdmission(
                this, runId, scheduleId, trainId, candidate, routeIds));
        }
    }

    /// <summary>
    /// Rechecks the whole admission under the lock and changes state only after every check passes.
    /// speedStep must be 2 to 128, and permittedThroughOccurrence must lie from the objective
    /// occurrence after turnback up to but not including the plan's occurrence count; with
    /// objective 3 and count 10, values 3 through 9 are accepted.
    /// </summary>
    internal string? CommitScheduleTurnbackAdmission(NativeSimulationScheduleTurnbackAdmission admission,
        int speedStep, long permittedThroughOccurrence, SimulationTickContext context)
    {
        lock (gate)
        {
            if (admission.Owner != this || retired || admission.Candidate.Plan.Shuttle is null ||
                speedStep is < 2 or > 128 ||
                permittedThroughOccurrence < admission.Candidate.After.ObjectiveOccurrence ||
                permittedThroughOccurrence >= admission.Candidate.Plan.OccurrenceCount)
                return "simulation_schedule_protection_changed";
            var owner = new ScheduleRouteOwner(admission.RunId, admission.ScheduleId, admission.TrainId);
            // The route set captured now must equal the one from preparation, and each route must
            // still be owned by this schedule, Active, unheld and unrestricted.
            if (!admission.Routes.SetEquals(trains.CaptureTurnbackRouteIds(admission.Candidate)))
                return "simulation_schedule_protection_changed";
            if (admission.Routes.Any(id =>
                    scheduleRoutes.GetValueOrDefault(id) != owner ||
                    routes.Snapshot().Claims[id].Phase != SignalRoutePhase.Active ||
                    scheduleProtectionHolds.ContainsKey(id) ||
                    RestrictedReason(routes.Snapshot(), id) is not null))
                return "simulation_schedule_protection_changed";
            var gates = trains.CaptureTurnbackGates(admission.Candidate);
            if (gates is null) return "simulation_schedule_protection_changed";
            // The candidate permissions are built on a copy so a refusal below leaves
            // directionalPermissions untouched.
            var nextPermissions = new Dictionary<Guid, ScheduleDirectionalPermission>(directionalPermissions);
            foreach (var routeId in admission.Routes)
            {
                // The view direction follows the shuttle's Reversed flag after turnback; that view
                // key must already be in directionalViews, as RegisterScheduleDirectionalPlan
                // stores it.
                var view = new SignalRouteViewKey(routeId, admission.Candidate.After.Shuttle!.Reversed);
                nextPermissions[routeId] = new(view, owner, admission.Candidate.After.Shuttle.CurrentTrip,
                    directionalViews[view].GeometrySha256, admission.Candidate.Plan);
            }
            var snapshot = routes.Snapshot();
            var selected = DirectionChoices(snapshot, nextPermissions, admission.Candidate);
            // DirectionChoices must pick exactly the new view for every admitted route, or the
            // commit is refused.
            if (admission.Routes.Any(id => !selected.TryGetValue(id, out var view) || view != nextPermissions[id].View))
                return "simulation_schedule_protection_changed";
            var direction = CurrentDirectionContext(snapshot, nextPermissions, admission.Candidate);
            // The evidence carries no observations, only the route snapshot and candidate
            // direction, so the preview shows signal states under the proposed directions;
            // TickSequence must be present.
            var evidence = new SignalPhaseEvidence(epoch, scope, context.TickSequence!.Value,
                Array.Empty<SignalRouteObservation>(), Array.Empty<SignalDeviceObservation>(),
                Array.Empty<SignalMovableObservation>(), Array.Empty<Guid>(), null, null, null, snapshot, null, direction);
            var preview = signals.PreviewNativeDirections(context, evidence);
            foreach (var gate in gates.Value)
            {
                // A gate whose movement edges report true in their first item, or that has no
                // previewed state, counts as unresolved.
                if (SignalMovementEdges(gate.NodeId, direction).Item1 ||
                    !preview.States.TryGetValue(gate.NodeId, out var state))
                    return "simulation_signal_unresolved";
                // Any operator hold, held, dark or stop indication, or a mast not permitted by the
                // candidate direction refuses with a stop.
                if (operatorHolds.ContainsKey(gate.NodeId) || state.Indication.IsHeld ||
                    state.Indication.IsDark || state.Indication.Result.IsStop ||
                    direction is null || !direction.PermittedMasts.Contains(gate.NodeId))
                    return "simulation_signal_stop";
            }
            // Room is reserved before the commit scope is entered, so the permission writes inside
            // it do not have to grow the dictionary.
            directionalPermissions.EnsureCapacity(nextPermissions.Count);
            var movement = CreateMovement(preview.States, direction, true);
            signals.RequireNativePreviewCurrent(preview, context);
            // A null commit scope refuses; otherwise it is disposed when this method returns,
            // after the permissions are written and the commit is applied.
            using var commit = trains.EnterScheduleTurnbackCommit(admission.Candidate);
            if (commit is null) return "simulation_schedule_protection_changed";
            foreach (var routeId in admission.Routes)
                directionalPermissions[routeId] = nextPermissions[routeId];
            commit.Commit(permittedThroughOccurrence, movement);
            return null;
        }
    }
    internal SignalEvaluationEngine Signals => signals;
    /// <summary>
    /// The tick fence is checked first, and an unchanged aspect returns no-change without marking
    /// the state dirty or publishing. The three caught exception types all become refused outcomes,
    /// with cancellation mapped to an interruption code.
    /// </summary>
    internal NativeAutomationRuleActionOutcome SetAutomationSignalAspect(Guid ruleId, string ruleName, Guid target, string aspect, SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (gate)
        {
            try
            {
                var fence = FenceAutomationTick(context);
                if (fence is not null) return fence;
                if (signals.RuleAspectUnchanged(target, aspect, ruleId, ruleName))
                    return new NativeAutomationRuleActionOutcome("no-change", null, null);
                var refusal = signals.SetRuleAspect(target, aspect, ruleId, ruleName);
                // Engine refusal codes are renamed into the automation vocabulary before being
                // returned.
                if (refusal is not null) return RefusedAutomation(AutomationReason(refusal));
                dirty = true;
                PublishMovement();
                CaptureCore();
                return new NativeAutomationRuleActionOutcome("committed", null, null);
            }
            catch (OperationCanceledException) { return RefusedAutomation("automation_rule_action_interrupted"); }
            catch (InvalidDataException error) { return RefusedAutomation(error.Message); }
            catch (InvalidOperationException error) { return RefusedAutomation(error.Message); }
        }
    }
    /// <summary>
    /// Refuses signals with no binding; on success only marks the state dirty and leaves publishing
    /// to the caller.
    /// </summary>
    private string? SetManualAspect(Guid signal, string aspect)
    {
        if (!bindings.ContainsKey(signal)) return "simulation_signal_unresolved";
        var refusal = signals.SetManualAspect(signal, aspect, operatorId);
        if (refusal is not null) return refusal;
        dirty = true;
        return null;
    }

    internal void RestoreSignalAspects(ImmutableArray<SavedSignalAspectState> saved)
    {
        // Default or empty input returns without taking the lock or marking anything dirty.
        if (saved.IsDefaultOrEmpty) return;
        lock (gate)
        {
            // OfType drops rows whose ToInput result is null.
            signals.RestoreAspectInputs(saved.Select(row => row.ToInput()).OfType<SignalAspectInput>());
            dirty = true;
            PublishMovement();
        }
    }

    /// <summary>
    /// A final save records no aspects at all; any other save captures the current aspect inputs.
    /// </summary>
    internal SavedOperationalState ApplySignalAspects(SavedOperationalState state, bool final)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (gate)
            return state with
            {
                SignalAspects = final
                    ? ImmutableArray<SavedSignalAspectState>.Empty
                    : SavedSignalAspectState.Capture(signals.CaptureAspectInputs())
            };
    }

    /// <summary>
    /// Returns no source, rule name or choices for unbound signals. Choice names are computed once
    /// per signal and cached, kept distinct without regard to case and capped at 32.
    /// </summary>
    private (string? Source, string? RuleDisplayName, ImmutableArray<string> Choices) AspectRow(
        Guid id, SignalEvaluationState? value, InterlockingRouteSnapshot routeSnapshot)
    {
        if (!bindings.ContainsKey(id)) return (null, null, ImmutableArray<string>.Empty);
        if (!aspectChoiceNames.TryGetValue(id, out var choices))
        {
            choices = signals.AspectChoices(id)
                .Select(row => row.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(32).ToImmutableArray();
            aspectChoiceNames[id] = choices;
        }
        // A signal counts as route-selected when its state says so or any plan for it has a claim
        // past Requested.
        var routeSelected = value?.RouteControlled == true || signalPlans[id].Any(plan =>
            routeSnapshot.Claims.TryGetValue(plan.Id, out var claim) && claim.Phase != SignalRoutePhase.Requested);
        // Rule or manual authority wins; "route" is reported only when neither applies and the
        // signal is route-selected.
        var source = value?.Authority switch
        {
            SignalAspectAuthority.Rule => "rule",
            SignalAspectAuthority.Manual => "manual",
            _ => routeSelected ? "route" : null
        };
        var rule = value?.Authority == SignalAspectAuthority.Rule ? value.AspectInput?.RuleName : null;
        return (source, string.IsNullOrEmpty(rule) ? null : rule, choices);
    }
    /// <summary>
    /// Known engine codes map to automation codes; any other value, null included, passes through
    /// unchanged.
    /// </summary>
    private static string? AutomationReason(string? refusal) => refusal switch
    {
        "signal_aspect_signal_unknown" => "automation_signal_unknown",
        "signal_aspect_signal_ambiguous" => "automation_signal_ambiguous",
        "signal_aspect_unknown" => "automation_signal_aspect_unknown",
        "signal_aspect_invalid" => "automation_signal_aspect_invalid",
        "signal_aspect_system_unbound" => "automation_signal_aspect_system_unbound",
        _ => refusal
    };

    /// <summary>
    /// Binds the speed rule source exactly once; a second call throws. The capture must carry an
    /// organization and belong to this layout.
    /// </summary>
    internal void ConfigureSignalSpeedRules(OrganizationRuntimeLayoutCapture capture, Func<DateTimeOffset> operatingTime)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(operatingTime);
        if (capture.OrganizationId == Guid.Empty || capture.Definition.LayoutId != definition.LayoutId)
            throw new InvalidDataException("signal_speed_rule_scope_changed");
        // Cells are grouped by the signal node they are placed on across all panels. The cell is
        // kept only when exactly one cell shows the signal.
        var cellIds = capture.Definition.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells)
            .Where(cell => cell.CellId != Guid.Empty && cell.GraphNodeId is not null).GroupBy(cell => cell.GraphNodeId!.Value)
            .ToFrozenDictionary(group => group.Key, group => group.Select(cell => cell.CellId).Distinct().Take(2).ToArray() is [var only] ? (Guid?)only : null);
        lock (gate)
        {
            if (signalSpeedOperatingTime is not null)
                throw new InvalidOperationException("signal_speed_rule_source_already_bound");
            signalSpeedOperatingTime = operatingTime;
            signalSpeedRules = new NativeSignalSpeedRules(capture);
            signalSpeedOrganizationId = capture.OrganizationId;
            signalSpeedCellIds = cellIds;
        }
    }

    /// <summary>
    /// Returns the restriction unchanged when no rules are bound. Every failure below becomes a
    /// blocking restriction with speed 0 and a reason code; success copies the given restriction
    /// with the governing speed attached, so that restriction is expected to be non-null.
    /// </summary>
    private OrganizationSimulationDispatchRestriction? WithSignalSpeedObservation(Guid signalId, Guid outgoingEdge,
        OrganizationSimulationDispatchRestriction? restriction, SignalEvaluationState? state, NativeRuleEvaluationBudget budget)
    {
        if (signalSpeedRules is null || signalSpeedOperatingTime is null) return restriction;
        var operatingTimeUtc = signalSpeedOperatingTime();
        // True when the outgoing edge starts at this signal's node.
        var enteringLayout = definition.Edges.Any(edge => edge.Id == outgoingEdge && edge.SourceNodeId == signalId);
        if (state is null)
            return new OrganizationSimulationDispatchRestriction(true, 0, "simulation_signal_speed_observation_required", null, true, false);
        NativeSignalRuleFacts facts;
        try
        {
            facts = new NativeSignalRuleFacts(
                signalId, state.Indication.Result.AspectCode, state.Indication.Result.AspectName,
                state.Indication.Result.MaxSpeedMph is { } observedSpeed ? observedSpeed : null, state.Indication.Result.IsStop,
                state.Indication.IsAbsolute, state.Indication.IsHeld, state.Indication.SystemCode);
        }
        catch (InvalidDataException)
        {
            return new OrganizationSimulationDispatchRestriction(true, 0, "signal_speed_facts_invalid", null, true, false);
        }
        NativeSignalSpeedDecision decision;
        try
        {
            decision = signalSpeedRules.Evaluate(facts, operatingTimeUtc, SignalSpeedScope(signalId, operatingTimeUtc), signalId, budget);
        }
        catch (InvalidDataException error) { return new OrganizationSimulationDispatchRestriction(true, 0, error.Message, null, true, false); }
        if (!NativeSimulationGoverningSignalSpeed.TryFromDecision(signalId, outgoingEdge, enteringLayout, decision, out var governingSpeed, out var speedRefusal))
            return new OrganizationSimulationDispatchRestriction(true, 0, speedRefusal ?? "simulation_signal_speed_observation_overflow", null, true, false);
        // A decision that converts but matches no rule still blocks, keeping the converted speed
        // for its reason.
        if (governingSpeed.Matched is null) return new OrganizationSimulationDispatchRestriction(true, 0, governingSpeed.Reason ?? "simulation_signal_speed_unresolved", governingSpeed, true, false);
        return restriction! with { GoverningSpeed = governingSpeed };
    }

    /// <summary>
    /// Division and subdivision are filled only when territory resolution has no refusal, and both
    /// territory flags are set together in that case. The rule date is the UTC calendar date of the
    /// operating time, and the cell is null when the signal has no single cell.
    /// </summary>
    private NativeRuleScope SignalSpeedScope(Guid signalId, DateTimeOffset operatingTimeUtc)
    {
        Guid? division = null, subdivision = null;
        var authoredTerritory = false;
        var operatingTerritoryAvailable = false;
        var operatingTerritories = definition.OperatingTerritories;
        if (operatingTerritories is not null)
        {
            var territory = operatingTerritories.Resolve(signalId, definition.DefaultSignalingSystemCode);
            if (territory.RefusalReason is null)
            {
                division = territory.DivisionId;
                subdivision = territory.SubdivisionId;
                authoredTerritory = true;
                operatingTerritoryAvailable = true;
            }
        }
        return new NativeRuleScope(
            signalSpeedOrganizationId, definition.LayoutId, DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime),
            division, subdivision, null, signalSpeedCellIds.GetValueOrDefault(signalId), signalId, null,
            authoredTerritory, operatingTerritoryAvailable);
    }
}
