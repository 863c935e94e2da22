/*
 * Turns interlocking route claims, signal states and manual turnout positions into two outputs: an
 * observation snapshot for display and a movement model for trains. PrepareSignalMovement must run
 * first, because it fills signalPlans and signalDepartures, and both paths index them by signal id
 * with no fallback. Both paths share the same signal gating: a signal shows stop when its gate is
 * held, when its indication is stop, or when no claim protects it. Capture hands back the
 * previously published snapshot when nothing observable changed, and movement restrictions are
 * keyed by the signal's node and each departure edge.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    private void PrepareSignalMovement()
    {
        // ToDictionary throws on duplicate keys, so the definition must carry unique edge ids.
        var edges = definition.Edges.ToDictionary(edge => edge.Id);
        // Each edge is listed under both endpoints, so an edge from A to B appears in incident[A]
        // and incident[B]; a self-loop appears twice under one node.
        var incident = definition.Edges.SelectMany(edge => new[] { (Node: edge.SourceNodeId, EdgeId: edge.Id), (Node: edge.TargetNodeId, EdgeId: edge.Id) }).ToLookup(row => row.Node, row => row.EdgeId);
        var planLookup = plans.Values.ToLookup(plan => plan.EntranceMastId);
        var identities = SignalIdentities.For(definition);
        foreach (var id in signalIds)
        {
            var node = identities.NodeOf(id);
            var binding = bindings.GetValueOrDefault(id);
            // A signal's plans are the routes entered at its bound mast; with no binding or no
            // mast it gets none, which later counts as protected by claim.
            signalPlans[id] = binding?.MastId is { } mastId ? [.. planLookup[mastId]] : [];
            // A binding is usable only if it exists, has no issues and has at least one relation.
            var unusable = binding is null || binding.Issues.Count > 0 || binding.Relations.Count == 0;
            var retained = new HashSet<Guid>();
            if (!unusable)
                foreach (var relation in binding!.Relations)
                {
                    // Only the first via edge of each relation is read; it must parse as a Guid,
                    // exist in the definition and touch the signal's node, otherwise the whole
                    // binding is rejected, not just that relation.
                    if (relation.ViaGraphEdgeIds.Count == 0 || !Guid.TryParse(relation.ViaGraphEdgeIds[0], out var edgeId)
                        || !edges.TryGetValue(edgeId, out var edge) || (edge.SourceNodeId != node && edge.TargetNodeId != node))
                    {
                        unusable = true;
                        break;
                    }
                    retained.Add(edgeId);
                }
            // Fallback: an unresolved signal departs over every edge at its node, so a node with
            // edges E1, E2 and E3 gets all three, where a binding through E2 alone gives only E2.
            // Edges kept before a rejection are discarded.
            if (unusable || retained.Count == 0)
            {
                unresolvedSignals.Add(id);
                retained = [.. incident[node]];
            }
            // Sorted so the departure order is deterministic between runs.
            signalDepartures[id] = [.. retained.Order()];
        }
    }

    private (bool Unresolved, ImmutableArray<Guid> Departures) SignalMovementEdges(Guid id, NativeSignalDirectionContext? context)
    {
        // Signals that are not directional masts, and any call without a direction context, use
        // the result precomputed by PrepareSignalMovement.
        if (context?.DirectionalMasts.Contains(id) != true)
            return (unresolvedSignals.Contains(id), signalDepartures[id]);
        // The alternate result is stored by signal id alone, so later calls return the first
        // computed value whatever context they pass.
        if (alternateSignalMovement.TryGetValue(id, out var published))
            return published;
        // Same validation as PrepareSignalMovement, but with the binding resolved for this
        // direction context and edges checked by scanning the definition.
        var binding = signals.BindingFor(id, context);
        var node = SignalIdentities.For(definition).NodeOf(id);
        var unusable = binding.Issues.Count > 0 || binding.Relations.Count == 0;
        var edges = new HashSet<Guid>();
        foreach (var relation in binding.Relations)
        {
            if (relation.ViaGraphEdgeIds.Count == 0 || !Guid.TryParse(relation.ViaGraphEdgeIds[0], out var edgeId)
                || !definition.Edges.Any(edge => edge.Id == edgeId && (edge.SourceNodeId == node || edge.TargetNodeId == node)))
            {
                unusable = true;
                break;
            }
            edges.Add(edgeId);
        }
        if (unusable || edges.Count == 0)
        {
            // Forces the unresolved flag when no edge survived, matching PrepareSignalMovement,
            // which marks such signals unresolved.
            unusable = true;
            edges = [.. definition.Edges.Where(edge => edge.SourceNodeId == node || edge.TargetNodeId == node).Select(edge => edge.Id)];
        }
        var value = (unusable, edges.Order().ToImmutableArray());
        alternateSignalMovement.Add(id, value);
        return value;
    }

    private SimulationDispatchSnapshot CaptureCore()
    {
        // Manual requests are synced first so the turnout positions read during capture reflect
        // them.
        SyncManualRequests();
        return ObserveDispatcherRoutes(CaptureCoreSnapshot);
    }

    private SimulationDispatchSnapshot CaptureCoreSnapshot(InterlockingRouteSnapshot routeSnapshot)
    {
        var holdsSnapshot = signals.Holds.Snapshot();
        var claims = routeSnapshot.Claims;
        // A schedule protection hold counts only while its route is still the current schedule
        // route and that route's claim is not released.
        var protectionHolds = scheduleProtectionHolds
            .Where(row => scheduleRoutes.GetValueOrDefault(row.Key) == row.Value
                && claims[row.Key].Phase != SignalRoutePhase.Released)
            .Select(row => row.Key).ToHashSet();
        var restricted = routeSnapshot.OperatingRuleRestrictedRoutes;
        // Each route reports its claim phase by name and the train holding it; an operating-rule
        // restriction is reported as the route's reason.
        var routeItems = ImmutableArray.ToImmutableArray(plans.Values.OrderBy(row => row.Id).Select(row =>
        {
            var claim = claims[row.Id];
            var automation = routeSnapshot.AutomationClaims.GetValueOrDefault(row.Id);
            var ends = routeSignals.GetValueOrDefault(row.Id);
            return new SimulationRouteObservation(
                row.Id,
                routeNames.GetValueOrDefault(row.Id) ?? "Route",
                claim.Phase.ToString(),
                Guid.TryParse(claim.TrainId, out var holder) ? holder : null,
                restricted.Contains(row.Id)
                    ? routeSnapshot.OperatingRuleRestrictionReasons.GetValueOrDefault(row.Id) ?? "route_operating_rule_restricted"
                    : row.RefusalReason)
            {
                EntranceSignalId = ends.first,
                ExitSignalId = ends.second,
                AutomationRuleId = automation is null ? null : automation.RuleId,
                AutomationClaimKey = automation?.ClaimKey,
                AutomationReleasePending = automation is not null && claim.Phase == SignalRoutePhase.ReleasePending,
                AutomationSuspended = automationRouteSuspensions.ContainsKey(row.Id)
            };
        }));
        // Ordered by key text with an ordinal comparer, like routes ordered by id, so the sequence
        // comparisons in the reuse check see a stable order.
        var turnoutRows = ImmutableArray.ToImmutableArray(manual.Snapshot().Positions
            .OrderBy(row => row.Key.ToString(), StringComparer.Ordinal)
            .Select(row =>
            {
                var authored = authoredTurnouts.GetValueOrDefault(row.Key);
                return new SimulationTurnoutObservation(
                    row.Key.ToString(),
                    names.GetValueOrDefault(row.Key.NodeId) ?? row.Key.ToString(),
                    row.Value.Position.ToString(),
                    !IsAuthoredManual(row.Key))
                {
                    ControlType = authored?.ControlType.ToString(),
                    Ownership = authored?.Ownership.ToString(),
                    Confirmed = row.Value.Confirmed
                };
            }));
        var signalStates = signals.Snapshot();
        var directions = CurrentDirectionContext(routeSnapshot);
        var signalItems = ImmutableArray.ToImmutableArray(signalIds.Select(id =>
        {
            var state = signalStates.GetValueOrDefault(id);
            // Protected when the signal has no plans, is an automatic block signal, has a plan
            // reserved or in conflict, is route-controlled, or is protected by its directional
            // source.
            var protectedByClaim = signalPlans[id].Length == 0 || signals.IsAutomaticBlockSignal(id)
                || signalPlans[id].Any(plan => claims[plan.Id].Phase is SignalRoutePhase.Reserved or SignalRoutePhase.Conflict)
                || state?.RouteControlled == true || DirectionalSourceProtects(id, directions);
            var movement = SignalMovementEdges(id, directions);
            // Unlike CreateMovementSnapshot, the dirty flag here always holds the gate.
            var protectedByPlan = movement.Unresolved || dirty;
            var gateHeld = protectedByPlan || signalPlans[id].Any(plan => protectionHolds.Contains(plan.Id) || restricted.Contains(plan.Id))
                || state is null || state.Indication.IsHeld || state.Indication.IsDark || operatorHolds.ContainsKey(id)
                || AutomationHoldsSignal(id) || !DirectionalGateAllowed(id, directions);
            // state! is reached only for a non-null state, since a null state already makes
            // gateHeld true and the || stops evaluating there.
            var stop = gateHeld || state!.Indication.Result.IsStop || !protectedByClaim;
            var result = state?.Indication.Result;
            return new SimulationSignalObservation(
                id,
                names.GetValueOrDefault(id) ?? "Signal",
                state?.Indication.SystemCode ?? "",
                stop ? nameof(SignalCoarseAspect.Stop) : state!.Indication.CoarseAspect.ToString(),
                gateHeld,
                operatorHolds.ContainsKey(id),
                state?.HoldReasons.FirstOrDefault())
            {
                AspectCode = stop ? null : result?.AspectCode,
                AspectName = stop ? null : result?.AspectName,
                MaximumSpeedMph = stop ? 0 : result?.MaxSpeedMph
            };
        }));
        // A retired runtime reports its state as the snapshot reason.
        var readiness = retired ? "simulation_dispatch_retired" : null;
        var localLocks = BlockEndLockRows();
        var localClearances = ClearanceRows();
        // Reuse: with no dispatcher assignments only content is compared; with them, the route
        // version, hold revision and dispatcher revision must also match the last publication.
        // Clearances are compared through ClearanceKey. On a full match the same instance and
        // revision return, so observers see no change.
        if (published is not null && (dispatcherAssignments is null || (publishedNpcRouteVersion == routeSnapshot.Version
            && publishedNpcHoldRevision == holdsSnapshot.Revision
            && publishedNpcAssignmentRevision == routeSnapshot.DispatcherRevision))
            && published.Routes.SequenceEqual(routeItems) && published.Turnouts.SequenceEqual(turnoutRows)
            && published.Signals.SequenceEqual(signalItems) && published.Reason == readiness
            && published.ManualSwitches == manualHistory
            && published.BlockEndLocks.SequenceEqual(localLocks)
            && published.Clearances.Select(ClearanceKey).SequenceEqual(localClearances.Select(ClearanceKey)))
            return published;
        // Each new snapshot increments the revision; the first one is revision 1.
        published = new SimulationDispatchSnapshot(
            (published?.Revision ?? 0) + 1,
            routeItems,
            turnoutRows,
            signalItems.ToImmutableArray(),
            readiness)
        {
            ManualSwitches = manualHistory,
            BlockEndLocks = localLocks,
            Clearances = localClearances,
            YardRoutes = ImmutableCollectionsMarshal.AsImmutableArray(definition.YardRoutes.Select(row =>
                new YardRouteObservation(row.Id, row.Name, row.OriginId, row.DestinationId)).ToArray())
        };
        // The dispatcher revisions this snapshot was published at, which the reuse check above compares.
        publishedNpcRouteVersion = routeSnapshot.Version;
        publishedNpcHoldRevision = holdsSnapshot.Revision;
        publishedNpcAssignmentRevision = routeSnapshot.DispatcherRevision;
        // With a dispatcher issuer and a live runtime, the result goes through
        // routes.UseCurrentSnapshot with a factory for the published snapshot instead of being
        // returned directly.
        return routeSnapshot.DispatcherIssuer is not null && !retired
            ? routes.UseCurrentSnapshot(routeSnapshot, () => published!)
            : published;
    }

    private void PublishMovement()
    {
        // A retired runtime publishes a held movement instead of evaluating signals.
        if (retired)
        {
            trains.SetDispatchMovement(OrganizationSimulationDispatchMovement.Held("simulation_dispatch_retired"));
            return;
        }
        trains.SetDispatchMovement(CreateMovement());
    }

    private OrganizationSimulationDispatchMovement CreateMovement(
        IReadOnlyDictionary<Guid, SignalEvaluationState>? prospectiveStates = null,
        NativeSignalDirectionContext? directions = null, bool ignoreDirty = false)
    {
        // With a supplied direction context the route snapshot is read directly; without one it
        // comes through ObserveDispatcherRoutes, and the context is derived from it later.
        if (directions is not null)
            return CreateMovementSnapshot(routes.Snapshot(), prospectiveStates, directions, ignoreDirty);
        return ObserveDispatcherRoutes(snapshot => CreateMovementSnapshot(snapshot, prospectiveStates, null, ignoreDirty));
    }

    private OrganizationSimulationDispatchMovement CreateMovementSnapshot(
        InterlockingRouteSnapshot snapshot,
        IReadOnlyDictionary<Guid, SignalEvaluationState>? prospectiveStates,
        NativeSignalDirectionContext? directions, bool ignoreDirty)
    {
        // prospectiveStates lets callers evaluate movement against signal states that have not yet
        // been applied.
        var signalStates = prospectiveStates ?? signals.Snapshot();
        var claims = snapshot.Claims;
        directions ??= CurrentDirectionContext(snapshot);
        var protectionHolds = scheduleProtectionHolds
            .Where(row => scheduleRoutes.GetValueOrDefault(row.Key) == row.Value && claims[row.Key].Phase != SignalRoutePhase.Released)
            .Select(row => row.Key).ToHashSet();
        var restricted = snapshot.OperatingRuleRestrictedRoutes;
        var result = new Dictionary<(Guid From, Guid To), OrganizationSimulationDispatchRestriction>();
        // One budget of 1,000,000 is shared by every signal and edge in this call, and it exists
        // only when signal speed rules are present.
        var budget = signalSpeedRules is null ? null : new NativeRuleEvaluationBudget(1_000_000);
        foreach (var id in signalIds)
        {
            var state = signalStates.GetValueOrDefault(id);
            var plansForSignal = signalPlans[id];
            var protectedByClaim = plansForSignal.Length == 0 || signals.IsAutomaticBlockSignal(id)
                || plansForSignal.Any(plan =>
                {
                    var phase = claims[plan.Id].Phase;
                    return phase is SignalRoutePhase.Reserved or SignalRoutePhase.Conflict;
                })
                || state?.RouteControlled == true || DirectionalSourceProtects(id, directions);
            var movement = SignalMovementEdges(id, directions);
            // Parsed as (!ignoreDirty && dirty) || Unresolved: with dirty set and ignoreDirty
            // true, only an unresolved movement holds the gate.
            var protectedByPlan = !ignoreDirty && dirty || movement.Unresolved;
            var gateHeld = protectedByPlan || plansForSignal.Any(plan => protectionHolds.Contains(plan.Id) || restricted.Contains(plan.Id))
                || state is null || state.Indication.IsHeld || state.Indication.IsDark
                || operatorHolds.ContainsKey(id) || AutomationHoldsSignal(id) || !DirectionalGateAllowed(id, directions);
            var stop = gateHeld || state!.Indication.Result.IsStop || !protectedByClaim;
            // Call-on blocks are computed only when the stop comes from the indication itself, not
            // from a gate hold or missing protection.
            var restriction = new OrganizationSimulationDispatchRestriction(stop, stop ? 0 : state!.Indication.Result.MaxSpeedMph,
                stop ? "simulation_signal_stop" : null,
                null,
                gateHeld,
                !protectedByClaim)
            {
                CallOnBlocks = stop && !gateHeld && protectedByClaim ? NativeCouplingCallOn.Blocks(state!, signals.IsAutomaticBlockSignal(id)) : []
            };
            // An unresolved signal is replaced by a flat stop marked gate-held and not lacking
            // protection, dropping speed and call-on blocks.
            if (movement.Unresolved)
                restriction = new OrganizationSimulationDispatchRestriction(true, 0, "simulation_signal_unresolved", null, true, false);
            var node = SignalIdentities.For(definition).NodeOf(id);
            foreach (var edgeId in movement.Departures)
            {
                var observed = budget is null ? restriction : WithSignalSpeedObservation(id, edgeId, restriction, state, budget);
                // When several signals share a node and departure edge, a stop wins: stop then
                // clear keeps stop, clear then stop becomes stop, and clear then clear keeps the
                // later one.
                if (!result.TryGetValue((node, edgeId), out var previous) || !previous.Stop || observed.Stop)
                    result[(node, edgeId)] = observed;
            }
        }
        // Maps each block to the trains holding it through resource-claiming route claims and path
        // holds; a claim whose train id does not parse still registers the block with no train.
        var holds = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var (id, claim) in claims.Where(row => RouteClaimPolicy.ClaimsResources(row.Value.Phase)))
            foreach (var cell in plans[id].Blocks)
            {
                if (!holds.TryGetValue(cell, out var trains)) holds.Add(cell, trains = []);
                if (Guid.TryParse(claim.TrainId, out var trainId)) trains.Add(trainId);
            }
        foreach (var hold in snapshot.PathHolds.Values)
            foreach (var cell in hold.Blocks)
            {
                if (!holds.TryGetValue(cell, out var trains)) holds.Add(cell, trains = []);
                if (Guid.TryParse(hold.TrainId, out var trainId)) trains.Add(trainId);
            }
        // Runs last so protection-held, withdrawn and restricted routes replace their blocks'
        // train sets with empty sets, discarding the trains recorded above.
        foreach (var id in protectionHolds.Concat(snapshot.WithdrawnDispatcherRoutes).Concat(restricted))
            foreach (var cell in plans[id].Blocks)
                holds[cell] = [];
        return new OrganizationSimulationDispatchMovement(result.ToFrozenDictionary(),
            holds.ToFrozenDictionary(row => row.Key, row => (IReadOnlySet<Guid>)row.Value.ToFrozenSet()))
        {
            // Dispatcher fields come from the same route snapshot as the restrictions, so
            // protection and withdrawn blocks agree with them.
            DispatcherIssuer = snapshot.DispatcherIssuer,
            DispatcherRevision = snapshot.DispatcherRevision,
            DispatcherProtection = [.. snapshot.DispatcherClaims.Select(row => new OrganizationDispatcherMovementProtection(row.Value.Assignment, plans[row.Key].Blocks))],
            WithdrawnDispatcherBlocks = snapshot.WithdrawnDispatcherRoutes.SelectMany(id => plans[id].Blocks).ToFrozenSet()
        };
    }

    /// <summary>
    /// Builds a comparable key from the Guids in N format (32 hex digits without hyphens), the
    /// kind, and route and held block ids joined in order, so two clearances match only when every
    /// field and the list order agree.
    /// </summary>
    private static string ClearanceKey(DispatcherClearanceObservation row)
        => $"{row.ClearanceId:N}|{row.OriginId:N}|{row.DestinationId:N}|{row.Kind}|{string.Join(',', row.RouteIds)}|{string.Join(',', row.HeldBlockIds)}";
    /// <summary>
    /// Delegates to ScheduleReservationHold.BlockHoldId for the given run.
    /// </summary>
    internal static Guid ScheduleBlockHoldId(Guid runId) => ScheduleReservationHold.BlockHoldId(runId);
}
