/*
 * Tracks held route completions, held retirements, movable-protection route refusals, native
 * schedule occupancy checks, operating-rule restrictions and powered output holds for the
 * interlocking route runtime. Held completions are kept in `heldCompletions`, keyed by tenure id;
 * a selection captured from a held claim may join a registered completion only while the epoch,
 * tenure, claim object and movement version still match. Held retirement is a prepare, validate,
 * commit sequence across this runtime and its manual and powered child runtimes, run while `gate`
 * is held. At most one prepared plan is pending at a time, and the newest one replaces any older
 * one. Restriction and output-hold changes advance `version` so that later readers can see them.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Threading;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    internal T PublishDispatcherSnapshot<T>(InterlockingRouteSnapshot snapshot, Func<T> publication)
    {
        // The caller must already hold the approach guard. With no dispatcher issuer, the
        // publication runs directly. Otherwise it runs inside the issuer's observation, and the
        // snapshot is marked visible before the publication runs.
        RequireApproachGuard();
        return dispatcherIssuer is null
            ? publication()
            : dispatcherIssuer.Observe(() =>
            {
                snapshot.MarkEventVisible();
                return publication();
            });
    }

    /// <summary>
    /// Returns null when the actor has no dispatcher. Otherwise the first failing check wins, in
    /// this order: issuer scope, actor, route refusal, then per-turnout permission.
    /// </summary>
    string? DispatcherRequestReason(ManualSwitchActor actor, Guid epoch, SignalRoutePlan route)
    {
        var dispatcher = actor.Dispatcher;
        if (dispatcher is null)
        {
            return null;
        }
        // The scope check is skipped when this runtime has no issuer. It fails only when the
        // dispatcher's issuer is a different object from this runtime's.
        if (dispatcherIssuer is not null && !ReferenceEquals(dispatcherIssuer, dispatcher.Issuer))
        {
            return "dispatcher_assignment_scope_changed";
        }
        if (dispatcher.ActorReason(actor) is { } actorReason)
        {
            return actorReason;
        }
        if (dispatcher.Refusal(epoch, LayoutId, "route", route.Id.ToString("D")) is { } refusal)
        {
            return refusal;
        }
        // A route with no turnouts passes this check, because Any over an empty set is false.
        return route.Turnouts.Keys
            .Any(id => !dispatcher.Permits("turnout", id.ToString()))
            ? "dispatcher_resource_not_authorized"
            : null;
    }

    /// <summary>
    /// Yields a selection only for a held claim that is awaiting manual completion and has a
    /// non-empty tenure. The route must also have no automation claim, have powered turnouts, have
    /// no pending manual turnouts and no incomplete powered output.
    /// </summary>
    private HeldCompletionSelection? TryCaptureHeldSelection(
        KeyValuePair<Guid, RouteClaimState> row,
        bool allowRestricted = false)
    {
        if (row.Value.Phase != SignalRoutePhase.HeldPendingManual
            || row.Value.TenureId is not { } tenure
            || tenure == Guid.Empty
            || automationClaims.ContainsKey(row.Key)
            || !HasPowered(definitions[row.Key])
            || PendingManual(definitions[row.Key]).Length != 0
            || IncompleteOutputOf(row.Key) is not null)
        {
            return null;
        }
        // A restricted tenure is skipped only when physical admission rules are bound and the
        // restriction names this same route; `allowRestricted` bypasses the skip.
        if (!allowRestricted
            && physicalRouteAdmissionRequired
            && operatingRuleRestrictions.TryGetValue(tenure, out var restricted)
            && restricted.RouteId == row.Key)
        {
            return null;
        }

        // Epoch and movement version are captured here so that IsSelectedClaimCurrent and
        // TryJoinHeldCompletion can later detect any change since capture.
        var selection = new HeldCompletionSelection(
            row.Key,
            row.Value,
            tenure,
            movementVersion,
            RuntimeEpoch);
        // While a hold reason is set, or while the route has an alignment in progress, the
        // selection is returned only if it can join an existing held completion. With neither
        // present, it is returned as is.
        if (HoldReason is not null && !TryJoinHeldCompletion(selection, out _))
        {
            return null;
        }
        return alignments.ContainsKey(row.Key) && !TryJoinHeldCompletion(selection, out _)
            ? null
            : selection;
    }

    /// <summary>
    /// The claim is compared by reference, so a replacement claim record fails the check even when
    /// it carries the same tenure id.
    /// </summary>
    bool IsSelectedClaimCurrent(HeldCompletionSelection selection)
    {
        return selection.RuntimeEpoch == RuntimeEpoch
            && selection.MovementVersion == movementVersion
            && selection.TenureId != Guid.Empty
            && claims.TryGetValue(selection.RouteId, out var owner)
            && ReferenceEquals(owner, selection.Claim)
            && owner.TenureId == selection.TenureId;
    }

    /// <summary>
    /// The registered share must come from this runtime and match the selection's epoch, tenure and
    /// claim object. A published share can be joined only if its result was accepted and no
    /// movement happened since admission and since capture. An unpublished share can be joined
    /// while it is unsettled.
    /// </summary>
    bool TryJoinHeldCompletion(
        HeldCompletionSelection selection,
        out HeldCompletion? share)
    {
        share = null;
        if (selection.TenureId == Guid.Empty
            || selection.RuntimeEpoch != RuntimeEpoch
            || selection.Claim.TenureId != selection.TenureId
            || !heldCompletions.TryGetValue(selection.TenureId, out share)
            || share is null
            || !ReferenceEquals(share.Source, this)
            || share.RuntimeEpoch != selection.RuntimeEpoch
            || share.TenureId != selection.TenureId
            || !ReferenceEquals(share.Claim, selection.Claim))
        {
            share = null;
            return false;
        }
        // When a published share is refused or its movement version is stale, `share` stays set to
        // the registered record even though the method returns false.
        if (share.Published is { } published)
        {
            return published.Accepted
                && share.MovementVersion == selection.MovementVersion
                && selection.MovementVersion == movementVersion;
        }
        return !share.IsSettled;
    }

    /// <summary>
    /// Any earlier share under the same tenure is overwritten. Removal by share object then leaves
    /// this newer entry in place.
    /// </summary>
    HeldCompletion RegisterHeldCompletion(
        RouteClaimState claim,
        Guid tenure,
        long admittedMovement)
    {
        var share = new HeldCompletion(
            this, RuntimeEpoch, admittedMovement, tenure, claim);
        heldCompletions[tenure] = share;
        return share;
    }

    /// <summary>
    /// A null share passes the result through unchanged.
    /// </summary>
    RouteRuntimeResult PublishHeldCompletion(
        HeldCompletion? share,
        RouteRuntimeResult result)
    {
        if (share is null)
        {
            return result;
        }
        lock (gate)
        {
            share.TryPublish(result);
            // A refused result is unregistered so that later selections cannot join it. An
            // accepted result stays registered, so TryJoinHeldCompletion can join it until the
            // movement version changes.
            if (!result.Accepted)
            {
                ForgetHeldCompletion(share);
            }
        }
        return result;
    }

    /// <summary>
    /// A fault always unregisters the share after faulting it.
    /// </summary>
    void FaultHeldCompletion(HeldCompletion share, Exception error)
    {
        lock (gate)
        {
            share.TryFault(error);
            ForgetHeldCompletion(share);
        }
    }

    /// <summary>
    /// Removes the entry only if it is this exact share. A newer share registered under the same
    /// tenure survives.
    /// </summary>
    void ForgetHeldCompletion(HeldCompletion share)
    {
        lock (gate)
        {
            if (heldCompletions.TryGetValue(share.TenureId, out var registered)
                && ReferenceEquals(registered, share))
            {
                heldCompletions.Remove(share.TenureId);
            }
        }
    }

    /// <summary>
    /// Unlike the share overload, this removes by tenure whatever share is registered, and takes no
    /// lock here.
    /// </summary>
    void ForgetHeldCompletion(Guid tenure)
    {
        heldCompletions.Remove(tenure);
    }

    void RetireHeldCompletions()
    {
        heldCompletions.Clear();
    }

    /// <summary>
    /// Runs the action while holding `gate`, which satisfies RequireHeldGuard for held operations
    /// called inside it.
    /// </summary>
    internal T UseHeldWorldGuard<T>(Func<T> action)
    {
        lock (gate)
        {
            return action();
        }
    }

    /// <summary>
    /// Child plans must come from this runtime's own children and pass their own validation before
    /// the route plan is built. The new plan becomes the only pending one, which makes any earlier
    /// plan stale.
    /// </summary>
    internal HeldRetirement PrepareHeldRetirement(
        ManualTurnoutRuntime.HeldRetirement manualPlan,
        PoweredTurnoutRuntime.HeldRetirement? poweredPlan)
    {
        RequireHeldGuard();
        ValidateChildPlanSources(manualPlan, poweredPlan);
        manual.ValidateHeldRetirement(manualPlan);
        // ValidateChildPlanSources has already ensured that a powered plan exists whenever a
        // powered runtime exists, so the null-forgiving operator holds here.
        powered?.ValidateHeldRetirement(poweredPlan!);
        var routePlan = HeldRetirement.Prepare(this, manualPlan, poweredPlan);
        pendingHeldRetirement = routePlan;
        return routePlan;
    }

    internal void ValidateHeldRetirement(HeldRetirement plan)
    {
        RequireHeldGuard();
        // Only the most recently prepared plan validates. Null, or a plan superseded by a later
        // Prepare, throws `route_retirement_preparation_stale`.
        if (plan is null || !ReferenceEquals(pendingHeldRetirement, plan))
        {
            throw new InvalidOperationException("route_retirement_preparation_stale");
        }
        plan.Validate(this);
    }

    internal void CommitHeldRetirement(HeldRetirement plan)
    {
        plan.Commit(this);
    }

    internal void AbandonHeldRetirement(HeldRetirement plan)
    {
        RequireHeldGuard();
        // Abandoning a plan that was already superseded leaves the newer pending plan in place.
        if (ReferenceEquals(pendingHeldRetirement, plan))
        {
            pendingHeldRetirement = null;
        }
    }

    /// <summary>
    /// PrepareHeldRetirement calls RequireHeldGuard, so this must run with `gate` held. If Prepare
    /// throws, no pending plan was stored, so nothing needs abandoning.
    /// </summary>
    PreparedRetirement PrepareCommonHeldRetirement()
    {
        var manualPlan = manual.PrepareHeldRetirement();
        var poweredPlan = powered?.PrepareHeldRetirement();
        HeldRetirement routePlan = PrepareHeldRetirement(manualPlan, poweredPlan);
        // Any validation failure or overflow below abandons the route plan, so the pending slot
        // does not keep a plan that was never handed out.
        try
        {
            manual.ValidateHeldRetirement(manualPlan);
            powered?.ValidateHeldRetirement(poweredPlan!);
            ValidateHeldRetirement(routePlan);
            // Pending writes are summed under checked arithmetic, so an overflow throws and is
            // caught below. For example, 3 route writes, 2 manual writes and no powered runtime
            // give 5.
            int writes = checked(
                routePlan.RouteWrites.PendingWrites
                + manualPlan.Drain.PendingWrites
                + (poweredPlan?.Drain.PendingWrites ?? 0));
            // A missing powered runtime contributes an already-completed task. The drain completes
            // only when all four tasks complete, and faults if any of them faults.
            var completions = new[]
            {
                routePlan.RouteWrites.Completion,
                manualPlan.Drain.Completion,
                poweredPlan?.Drain.Completion ?? Task.CompletedTask,
                routePlan.AlignmentCompletion
            };
            var drain = new HardwareWriteDrain(
                writes,
                Task.WhenAll(completions));
            return new PreparedRetirement(
                manualPlan, poweredPlan, routePlan, drain);
        }
        catch
        {
            AbandonHeldRetirement(routePlan);
            throw;
        }
    }

    void CommitCommonHeldRetirement(PreparedRetirement prepared)
    {
        // All three plans are re-validated right before commit, because state may have changed
        // since preparation. Failure abandons the route plan and rethrows.
        try
        {
            manual.ValidateHeldRetirement(prepared.Manual);
            powered?.ValidateHeldRetirement(prepared.Powered!);
            ValidateHeldRetirement(prepared.Route);
        }
        catch
        {
            AbandonHeldRetirement(prepared.Route);
            throw;
        }
        // Commits run route first, then manual, then powered. Exceptions thrown from these commits
        // are not caught here.
        CommitHeldRetirement(prepared.Route);
        manual.CommitHeldRetirement(prepared.Manual);
        powered?.CommitHeldRetirement(prepared.Powered!);
    }

    void ValidateChildPlanSources(
        ManualTurnoutRuntime.HeldRetirement manualPlan,
        PoweredTurnoutRuntime.HeldRetirement? poweredPlan)
    {
        // Rejects a null manual plan, a plan from another runtime, or a mismatch where exactly one
        // of the powered runtime and the powered plan is present.
        if (manualPlan is null
            || !ReferenceEquals(manualPlan.Source, manual)
            || (powered is null != poweredPlan is null)
            || powered is not null && !ReferenceEquals(poweredPlan!.Source, powered))
        {
            throw new InvalidOperationException("route_retirement_child_preparation_invalid");
        }
    }

    void RequireHeldGuard()
    {
        // Monitor.IsEntered checks that the current thread holds `gate`.
        if (!Monitor.IsEntered(gate))
        {
            throw new InvalidOperationException("Route held operation requires its owner guard.");
        }
    }

    /// <summary>
    /// Builds each route's refusal reason from the captured layout. Malformed input throws
    /// InvalidDataException, and cancellation is checked inside every loop.
    /// </summary>
    static IReadOnlyDictionary<Guid, SignalRoutePlan> PrepareMovableRouteDefinitions(
        LayoutRuntimeDefinition captured,
        CancellationToken cancellationToken)
    {
        InvalidDataException Invalid() => new("route_movable_protection_input_invalid");

        // Block ids must be unique and non-empty; bridge blocks are collected for the overlap
        // check on routes.
        HashSet<Guid> blockIds = [];
        HashSet<Guid> bridgeIds = [];
        foreach (var block in captured.Blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (block.BlockId == Guid.Empty || !blockIds.Add(block.BlockId))
            {
                throw Invalid();
            }
            if (block.IsBridge)
            {
                bridgeIds.Add(block.BlockId);
            }
        }

        Dictionary<Guid, Guid> mastNodes = [];
        foreach (var mast in captured.SignalMasts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Mast ids must be unique and non-empty. Each mast's node is kept so the topology
            // check can look up signal positions.
            if (mast.MastId == Guid.Empty || !mastNodes.TryAdd(mast.MastId, mast.NodeId))
            {
                throw Invalid();
            }
        }

        Dictionary<Guid, SignalRoutePlan> parsed = [];
        foreach (var ack in captured.SignalInterlockingRoutes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var route = SignalRoutePlan.Read(ack, blockIds);
            if (!mastNodes.ContainsKey(route.EntranceMastId)
                || !mastNodes.ContainsKey(route.ExitMastId))
            {
                route = route with { RefusalReason = "route_mast_unresolved" };
            }
            // Any route whose blocks overlap a bridge block is refused.
            if (route.RefusalReason is null && route.Blocks.Overlaps(bridgeIds))
            {
                route = route with { RefusalReason = MovableAlignmentUnavailable };
            }
            // A duplicate route id rejects the whole layout rather than keeping one of the copies.
            if (!parsed.TryAdd(route.Id, route))
            {
                throw Invalid();
            }
        }
        // With no routes, or with no movable devices and no unattributed cells below, the parsed
        // refusals are returned without any movable checks.
        if (parsed.Count == 0)
        {
            return parsed.ToFrozenDictionary();
        }

        var catalog = CurrentMovableCatalog.Compose(captured, cancellationToken);
        if (catalog.Devices.Count == 0 && catalog.UnattributedCells.IsEmpty)
        {
            return parsed.ToFrozenDictionary();
        }
        var resolution = MovableProtectionResolver.ResolveCaptured(
            captured, catalog, cancellationToken);

        HashSet<Guid> movableRouteIds = [];
        HashSet<Guid> movableNodes = [];
        // Routes that any device declares, or that any of its relations cover, are collected here
        // and later refused as alignment unavailable.
        foreach (var device in resolution.Devices.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            movableRouteIds.UnionWith(device.DeclaredRouteIds);
            movableNodes.Add(device.NodeId);
            foreach (var relation in device.Relations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                movableRouteIds.UnionWith(relation.CoveredRouteIds);
            }
        }
        bool unknownOwner = false;
        // An unattributed issue that names a node adds that node to the movable set. One without a
        // node sets `unknownOwner`, which refuses every otherwise unrefused route that is not
        // declared. Other issue reasons are ignored here.
        foreach (var issue in resolution.Issues)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (issue.Reason == "movable_protection_author_unattributed")
            {
                if (issue.NodeId is { } node
                    && node != Guid.Empty)
                {
                    movableNodes.Add(node);
                    continue;
                }
                unknownOwner = true;
            }
        }

        Dictionary<Guid, int> components = [];
        HashSet<int> movableComponents = [];
        // Components are computed only when there are movable nodes and every owner is known;
        // otherwise `components` stays empty.
        if (movableNodes.Count != 0 && !unknownOwner)
        {
            // Authored edges, not geometric distance, define a protection
            // member's connected component.
            var adjacency = captured.Nodes.ToDictionary(
                node => node.Id, _ => new List<Guid>());
            foreach (var edge in captured.Edges)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Edges are added in both directions. An edge whose endpoint is missing from the
                // captured nodes makes the indexer throw KeyNotFoundException.
                adjacency[edge.SourceNodeId].Add(edge.TargetNodeId);
                adjacency[edge.TargetNodeId].Add(edge.SourceNodeId);
            }
            Queue<Guid> pending = [];
            // Breadth-first labelling gives each unvisited node a new component number. For
            // example, nodes A, B and C with a single edge A–B give A and B component 0 and C
            // component 1.
            int component = 0;
            foreach (var source in captured.Nodes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // TryAdd fails for a node already reached by an earlier search, so it neither
                // starts a component nor advances the counter.
                if (!components.TryAdd(source.Id, component))
                {
                    continue;
                }
                pending.Enqueue(source.Id);
                while (pending.TryDequeue(out var current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var next in adjacency[current])
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (components.TryAdd(next, component))
                        {
                            pending.Enqueue(next);
                        }
                    }
                }
                component++;
            }
            foreach (var node in movableNodes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A movable node that is missing from the layout nodes has no component, and it
                // sets `unknownOwner`.
                if (components.TryGetValue(node, out var movableComponent))
                {
                    movableComponents.Add(movableComponent);
                }
                else
                {
                    unknownOwner = true;
                }
            }
        }

        var nodeKinds = captured.Nodes.ToDictionary(node => node.Id, node => node.Kind);
        // Bundles the layout, movable nodes, components and mast nodes for the touch and admission
        // checks applied to each route below.
        var topology = new MovableTopology
        {
            captured = captured, cancellationToken = cancellationToken, nodeKinds = nodeKinds,
            movableNodes = movableNodes, bridgeIds = bridgeIds, movableComponents = movableComponents,
            components = components, mastNodes = mastNodes,
        };
        var result = new Dictionary<Guid, SignalRoutePlan>();
        // Refusals take precedence in this order: an existing reason, a declared or covered route,
        // an unknown owner, a route running over a movable node, then the topology admission
        // check.
        foreach (var original in parsed.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var route = original;
            if (original.RefusalReason is not null)
            {
                result.Add(original.Id, route);
                continue;
            }
            if (movableRouteIds.Contains(original.Id))
            {
                route = original with { RefusalReason = MovableAlignmentUnavailable };
            }
            else if (unknownOwner)
            {
                route = original with { RefusalReason = MovableProtectionUnavailable };
            }
            else if (route.Turnouts.Keys.Any(id => movableNodes.Contains(id.NodeId))
                || route.Blocks.Any(movableNodes.Contains))
            {
                // The movable restriction applies when the route itself runs over a movable
                // device it does not declare: that device's alignment cannot protect it.
                route = original with { RefusalReason = MovableProtectionUnavailable };
            }
            else if (topology.TouchesMovable(route) && topology.AdmissionReason(route) is { } admission)
            {
                // A route sharing a connected component with a movable node stands only when its
                // signal witnesses avoid that node.
                route = original with { RefusalReason = admission };
            }
            result.Add(original.Id, route);
        }
        return result.ToFrozenDictionary();
    }

    /// <summary>
    /// A null set is refused. Otherwise the proven set is bounded and deduplicated, then frozen and
    /// passed to RequestCore as the native occupancy allowance.
    /// </summary>
    internal RouteRuntimeResult RequestNativeSchedule(
        Guid epoch,
        Guid routeId,
        string trainId,
        IReadOnlySet<Guid> provenOccupiedBlocks,
        ManualSwitchActor actor,
        double fastClockMinutes = 5d,
        double timeRatio = 1d)
    {
        if (provenOccupiedBlocks is null)
        {
            return RouteRuntimeResult.Refuse("route_native_schedule_request_invalid");
        }
        // Reading at most 4097 entries detects an oversize set without enumerating all of it. For
        // example, 5000 entries yield 4097 read, and the request is refused.
        var ids = provenOccupiedBlocks.Take(4097).ToArray();
        if (ids.Length > 4096 || ids.Distinct().Count() != ids.Length)
        {
            return RouteRuntimeResult.Refuse("route_native_schedule_request_invalid");
        }
        return RequestCore(
            epoch, routeId, trainId, null, actor, fastClockMinutes, timeRatio,
            ids.ToFrozenSet(), null, false);
    }

    bool NativeScheduleBlocked(
        SignalRoutePlan route,
        RouteOccupancyView view,
        string trainId,
        FrozenSet<Guid> allowed)
    {
        // A route block blocks the schedule when it is missing from the view, or unknown and not
        // dark. A known occupied block also blocks unless it is proven and occupied by this train
        // alone; an unknown dark block passes.
        return RestrictiveOverlay(route, view)
            || route.Blocks.Any(id =>
                !view.Blocks.TryGetValue(id, out var state)
                || !(state.Known || darkBlocks.Contains(id))
                || state.Known
                    && state.Occupied
                    && (!allowed.Contains(id)
                        || !BlockTrains.Alone(
                            view.OccupyingTrains.GetValueOrDefault(id), trainId)));
    }

    bool BlockedClaim(
        Guid routeId,
        SignalRoutePlan route,
        RouteOccupancyView view,
        RouteClaimState state)
    {
        // Claims without a native schedule use the general Blocked check. A scheduled claim is
        // blocked when its train differs from the schedule's train, or when its blocks fail the
        // native check.
        if (!nativeScheduleOccupancy.TryGetValue(routeId, out var schedule))
        {
            return Blocked(
                route, view, state.TrainId, state.AllowedOccupiedBlock,
                darkPermissiveRoutes.Contains(routeId));
        }
        return schedule.TrainId != state.TrainId
            || NativeScheduleBlocked(route, view, state.TrainId, schedule.Blocks);
    }

    string? NativeDirectionClearReason(
        DirectionAdmission frame,
        RouteOccupancyView view)
    {
        var route = definitions[frame.RouteId];
        // Native frames check proven occupancy first and then route conflicts; other frames use
        // ClearReason.
        return frame.NativeOccupiedBlocks is { } proven
            ? NativeScheduleBlocked(route, view, frame.TrainId, proven)
                ? "route_blocks_occupied_or_unknown"
                : Conflict(route, frame.TrainId)
            : ClearReason(route, view, frame.TrainId, frame.Origin, frame.DarkPermissive);
    }

    internal void BindPhysicalRouteOperatingRules()
    {
        lock (gate)
        {
            // Binding requires a live runtime with no alignment or direction admission in flight.
            // Once set, nothing here clears `physicalRouteAdmissionRequired`.
            if (!active)
            {
                throw new InvalidOperationException("route_runtime_stale");
            }
            if (alignments.Count != 0 || directionAdmissions.Count != 0)
            {
                throw new InvalidOperationException("route_alignment_in_progress");
            }
            physicalRouteAdmissionRequired = true;
        }
    }

    internal string? SetOperatingRuleRestriction(
        Guid epoch,
        Guid routeId,
        Guid expectedTenure,
        string reason,
        NativeRouteOperatingRuleProvenance provenance,
        ImmutableArray<NativeOperatingRuleEvidence> evidence,
        out bool changed)
    {
        changed = false;
        // A null or whitespace reason throws before the lock is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        lock (gate)
        {
            if (!Current(epoch))
            {
                return "route_runtime_stale";
            }
            // Restrictions apply only to a current, non-reserved claim of the expected tenure.
            if (!claims.TryGetValue(routeId, out var state)
                || state.Phase == SignalRoutePhase.Reserved
                || state.TenureId != expectedTenure)
            {
                return "route_operating_rule_tenure_changed";
            }
            // An identical restriction returns without a change, so `version` does not advance.
            if (operatingRuleRestrictions.TryGetValue(expectedTenure, out var existing)
                && existing.RouteId == routeId
                && existing.Reason == reason
                && Equals(existing.Provenance, provenance)
                && existing.Evidence.SequenceEqual(evidence))
            {
                return null;
            }
            long next = NextLiveVersion();
            // Keyed by tenure, so a later tenure of the same route finds no restriction.
            operatingRuleRestrictions[expectedTenure] = new(
                expectedTenure, routeId, reason, provenance, evidence);
            version = next;
            changed = true;
            return null;
        }
    }

    internal string? ClearOperatingRuleRestriction(
        Guid epoch,
        Guid routeId,
        Guid expectedTenure,
        out bool changed)
    {
        changed = false;
        lock (gate)
        {
            if (!Current(epoch))
            {
                return "route_runtime_stale";
            }
            // Unlike setting, clearing also accepts a claim in the Reserved phase.
            if (!claims.TryGetValue(routeId, out var state)
                || state.TenureId != expectedTenure)
            {
                return "route_operating_rule_tenure_changed";
            }
            // Clearing a tenure that has no restriction succeeds with `changed` left false.
            if (!operatingRuleRestrictions.ContainsKey(expectedTenure))
            {
                return null;
            }
            long next = NextLiveVersion();
            operatingRuleRestrictions.Remove(expectedTenure);
            version = next;
            changed = true;
            return null;
        }
    }

    internal bool HasIncompleteOutput(Guid tenure)
    {
        return IncompleteOutputReason(tenure) is not null;
    }

    internal string? IncompleteOutputReason(Guid tenure)
    {
        lock (gate)
        {
            // An empty tenure is never treated as having incomplete output.
            if (tenure == Guid.Empty)
            {
                return null;
            }
            // The first non-reserved claim that holds the tenure decides the result.
            foreach (var (routeId, state) in claims)
            {
                if (state.Phase != SignalRoutePhase.Reserved
                    && state.TenureId == tenure)
                {
                    return IncompleteOutputOf(routeId);
                }
            }
            return null;
        }
    }

    string? IncompleteOutputOf(Guid routeId)
    {
        // With no powered runtime, or an unknown route id, there is no incomplete output.
        return powered is not null
            && definitions.TryGetValue(routeId, out var route)
                ? powered.IncompleteOutputReason(route.Turnouts.Keys)
                : null;
    }

    void SyncOutputHolds()
    {
        if (powered is null)
        {
            return;
        }
        // Acts only when the powered runtime's output version differs from the last one observed.
        // It then advances `version`, records the new output version and invalidates approach
        // preparation.
        long next = powered.IncompleteOutputVersion;
        if (next == observedOutputHolds)
        {
            return;
        }
        version = NextLiveVersion();
        observedOutputHolds = next;
        InvalidateApproachPreparation();
    }
}
