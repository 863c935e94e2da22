/*
 * Reserves and frees clearances and routes the simulated dispatcher hands to trains, and takes
 * operator commands. SetClearance turns a resolved plan into segments: either a chain of route
 * requests, or one path hold plus the turnout moves it needs. Those segments are kept in the
 * clearances dictionary under one train. PruneClearances drops segments whose route claim or path
 * hold no longer belongs to that train, and ReleasePassedClearances frees path holds the train has
 * passed. Command and ScheduleBranchRefusal take the gate lock themselves. Command checks the
 * session and revision, dispatches on the action string, and always republishes afterwards.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>
    /// Picks the one train that may take a clearance from the trains standing in the given approach
    /// blocks. A block with no placement counts as empty.
    /// </summary>
    internal static Guid? ClearanceTrain(
        IEnumerable<Guid> where,
        ImmutableDictionary<Guid, RestoredBlockPlacement> placement,
        Func<Guid, string?> driveRefusal,
        out string? refusal)
    {
        ImmutableArray<Guid>[] trains = where.Distinct().Select(
            block => placement.GetValueOrDefault(
                block)?.OccupyingTrainIds ?? []).ToArray();
        // The candidate list is the union of occupants across all approach blocks, each listed
        // once, and driveRefusal judges each of them.
        var chosen = BlockTrains.Single(
            trains.SelectMany(trains => trains).Distinct().ToImmutableArray(),
            driveRefusal,
            out refusal);
        // An ambiguous result is narrowed when drivable trains sit in more than one approach
        // block. For example, one drivable train in A and one in B gives a count of 2 and the
        // approach refusal. Two trains both in A give a count of 1 and the plain ambiguous
        // refusal.
        if (refusal == "block_trains_ambiguous" &&
            trains.Count(trains => trains.Any(
                id => driveRefusal(id) is null)) > 1)
            refusal = "block_trains_ambiguous_approach";
        return chosen;
    }

    /// <summary>
    /// Returns the train's current block as the route entry only when the train itself may drive,
    /// that block lies on the route, and the train is the single drivable occupant there.
    /// </summary>
    internal static Guid? OccupiedOrigin(
        Guid currentBlock,
        Guid trainId,
        IReadOnlySet<Guid> routeBlocks,
        ImmutableDictionary<Guid, RestoredBlockPlacement> placement,
        Func<Guid, string?> driveRefusal,
        out string? refusal)
    {
        refusal = driveRefusal(trainId);
        // A train outside the route yields a null entry with no refusal, so the route is requested
        // without an occupied origin.
        if (refusal is not null || !routeBlocks.Contains(currentBlock))
            return null;
        var train = BlockTrains.Single(
            placement.GetValueOrDefault(
                currentBlock)?.OccupyingTrainIds ?? [],
            id => driveRefusal(id) is null,
            out refusal);
        // If another drivable train was chosen for the block, there is no entry, and the refusal
        // stays whatever the selection set.
        return train == trainId ? currentBlock : null;
    }

    /// <summary>
    /// Checks whether a schedule branch may use a route and block: the dispatcher must not be
    /// retired, the route must be known and not held by another run, and no other train's path hold
    /// may cover the block.
    /// </summary>
    internal string? ScheduleBranchRefusal(
        Guid? runId,
        Guid trainId,
        Guid? routeId,
        Guid blockId)
    {
        lock (gate)
        {
            if (retired)
                return "simulation_dispatch_retired";
            if (routeId is { } unknown && !plans.ContainsKey(unknown))
                return "simulation_route_unknown";
            // A route that is not idle is refused unless a run id is given and scheduleRoutes
            // records that same run as the route's owner.
            if (routeId is { } guid &&
                routes.Snapshot().Claims[guid].Phase != SignalRoutePhase.Idle &&
                (runId is not { } owner ||
                !scheduleRoutes.TryGetValue(guid, out var route) ||
                route.RunId != owner))
                return "simulation_schedule_route_owned";
            // Path holds store the train as a "D"-formatted string, so the id is formatted the
            // same way before comparing.
            string train = trainId.ToString("D");
            return routes.CapturePathHolds().Values.Any(
                hold => hold.TrainId != train && hold.Blocks.Contains(blockId))
                ? "route_path_hold_exists"
                : null;
        }
    }

    /// <summary>
    /// Built once on first use and cached. Dark-territory block ids are computed from the
    /// definition at that moment.
    /// </summary>
    private DispatcherClearanceResolver ClearanceResolver =>
        clearanceResolver ??= new(
            definition,
            plans,
            definition.Blocks.Where(block => block.IsDarkTerritory)
                .Select(block => block.BlockId).ToHashSet());

    /// <summary>
    /// Pruning first means stale clearances neither count toward the capacity limit nor get picked
    /// as the existing clearance to extend.
    /// </summary>
    private string? SetClearance(Guid origin, Guid destination)
    {
        PruneClearances();
        var plan = ClearanceResolver.Resolve(origin, destination);
        if (plan.Refusal is { } structural)
            return structural;
        // The resolver may return a different origin and destination from those requested. The
        // rest of the method uses the resolved ones.
        origin = plan.OriginId;
        destination = plan.DestinationId;
        // A clearance that already starts at this origin is extended rather than duplicated. If
        // several match, the lowest id wins.
        var existing = clearances.Values
            .OrderBy(clearance => clearance.Id)
            .FirstOrDefault(clearance => clearance.Origin == origin);
        string? refusal = null;
        // An extension keeps its clearance's train. Only a new clearance looks for a train in the
        // approach.
        var train = existing?.TrainId ?? ClearanceTrain(plan, out refusal);
        if (refusal is not null)
            return refusal;
        if (train is not { } owner)
            return "clearance_train_required";
        // The limit of 64 applies only to new clearances, so existing ones can still be extended
        // when the dictionary is full.
        if (existing is null && clearances.Count >= 64)
            return "clearance_capacity";
        var created = new List<ClearanceSegment>();
        string? failure = null;
        if (plan.IsRouteChain)
        {
            foreach (var routeId in plan.RouteIds)
            {
                // Routes are requested one by one. On the first failure the loop stops, and the
                // routes already in created, with one this request claimed before failing, are
                // undone below.
                var wasClear = routes.Snapshot().Claims.TryGetValue(routeId, out var before) &&
                    before.Phase == SignalRoutePhase.Idle;
                failure = RequestRoute(routeId, owner, "Human", new(1000000), null);
                // A route that was already claimed before this request is left out of created when
                // its request fails, so undoing never releases a claim this request did not take.
                if (failure is null || wasClear)
                    created.Add(new(routeId, null, plans[routeId].OrderedBlocks.ToArray()
                        .ToImmutableArray()));
                if (failure is not null) break;
            }
        }
        else
        {
            var path = plan.Path!;
            var holdId = Guid.NewGuid();
            string trainValue = owner.ToString("D");
            // Blocks already covered by route segments of the extended clearance are left out of
            // the new hold.
            ISet<Guid> claimed = existing?.Segments
                .Where(segment => segment.RouteId is not null)
                .SelectMany(segment => segment.Blocks).ToHashSet() ?? [];
            Guid[] requested = path.Blocks.Where(block => !
                    claimed.Contains(block)).ToArray();
            // The train's own reserved footprint is passed as ownBlocks for the hold acquisition.
            var reservedBlocks = trains.CaptureRunToFootprint(owner)?.Blocks;
            // Nothing new to hold gives clearance_no_way. Otherwise a coupling refusal is checked
            // first, and only without one is the path hold acquired.
            failure = requested.Length == 0
                ? "clearance_no_way"
                : trains.CouplingRouteRefusal(
                    owner,
                    requested,
                    out var couplingCells) ??
                routes.AcquirePathHold(
                    epoch,
                    holdId,
                    trainValue,
                    requested,
                    path.Turnouts,
                    new HashSet<Guid>(),
                    ownBlocks: reservedBlocks,
                    dispatched: false,
                    beside: couplingCells);
            if (failure is null)
            {
                // The hold is recorded before any turnout moves, so a failed move below also
                // releases the hold.
                created.Add(new(null, holdId, requested.ToImmutableArray()));
                dirty = true;
                var turnouts = trains.CaptureTurnouts();
                // Turnouts are visited in ordinal order of their identity text, so moves happen in
                // the same order every time. Turnouts already at their target are skipped.
                foreach (var (identity, target) in path.Turnouts.OrderBy(
                    pair => pair.Item1.ToString(), StringComparer.Ordinal))
                    if (turnouts.GetValueOrDefault(identity) != target)
                    {
                        // A turnout authored as manual is never driven here. The clearance fails
                        // and asks for a manual report instead.
                        if (IsAuthoredManual(identity))
                        {
                            failure = "simulation_manual_report_required";
                            break;
                        }
                        PublishMovement();
                        failure = trains.SetDispatchTurnout(
                            identity,
                            target,
                            manual,
                            epoch,
                            virtualOperator,
                            approaching: owner);
                        if (failure is not null) break;
                    }
            }
        }
        // On any failure, every segment made by this call is undone, and no clearance is stored or
        // changed.
        if (failure is not null)
        {
            UndoClearanceSegments(created);
            return failure;
        }
        // A new clearance gets a fresh id. An extended one keeps its id and train, and its
        // destination moves to the new one.
        var impact = existing ?? new SimulationClearance(
            Guid.NewGuid(), origin, owner);
        impact.Segments.AddRange(created);
        impact.Destination = destination;
        clearances[impact.Id] = impact;
        dirty = true;
        routes.Sweep(epoch);
        return null;
    }

    /// <summary>
    /// Chooses the blocks whose occupants may take the clearance: the origin itself when it is a
    /// block, otherwise the approach of the first route in a chain, otherwise nothing.
    /// </summary>
    private Guid? ClearanceTrain(
        DispatcherClearancePlan plan,
        out string? refusal)
    {
        IEnumerable<Guid> approach = definition.Blocks.Any(block => block.BlockId == plan.OriginId)
            ? [plan.OriginId]
            : plan.IsRouteChain
                ? ClearanceResolver.ApproachOf(plan.RouteIds[0])
                : [];
        return ClearanceTrain(
            approach, placement, DriveRefusal, out refusal);
    }

    /// <summary>
    /// The release is refused while any block of the clearance, other than its origin, is not known
    /// clear. It is removed from the dictionary before its segments are undone.
    /// </summary>
    private string? ReleaseClearance(Guid id)
    {
        PruneClearances();
        if (!clearances.TryGetValue(id, out var clearance))
            return "clearance_not_found";
        var judged = JudgedBlocks();
        if (clearance.Segments.SelectMany(row => row.Blocks)
            .Where(block => block != clearance.Origin)
            .Distinct().Any(block =>
                !BlockOccupancyJudgment.KnownClear(judged, block)))
            return "clearance_release_occupied_or_unknown";
        clearances.Remove(id);
        UndoClearanceSegments(clearance.Segments);
        dirty = true;
        return null;
    }

    /// <summary>
    /// Segments are undone newest first. Holds are released directly, and routes are released only
    /// while their claim phase still claims resources.
    /// </summary>
    private void UndoClearanceSegments(
        IReadOnlyList<ClearanceSegment> segments)
    {
        foreach (var segment in Enumerable.Reverse(segments))
        {
            if (segment.HoldId is { } holdId) routes.ReleasePathHold(holdId);
            if (segment.RouteId is { } routeId &&
                routes.Snapshot().Claims.TryGetValue(routeId, out var claim) &&
                RouteClaimPolicy.ClaimsResources(claim.Phase))
                routes.ReleaseByOperator(epoch, routeId);
        }
        // Manual requests are resynced after any releases so they reflect the freed routes.
        SyncManualRequests();
        dirty = true;
    }

    /// <summary>
    /// A path-hold segment is released once a block of it was vacated on this tick and every block
    /// of it except the clearance's destination reads known clear; a clearance left with no
    /// segments is removed.
    /// </summary>
    private void ReleasePassedClearances(BlockOccupancyTick tick)
    {
        if (clearances.Count == 0) return;
        PruneClearances();
        // Only blocks that went from occupied to known clear on this tick count as vacated, so a
        // tick without such a change releases nothing.
        var vacated = tick.Changes.Where(change => change.Before.Occupied && change.After.Known && !change.After.Occupied)
            .Select(change => change.After.BlockId).ToHashSet();
        if (vacated.Count == 0) return;
        var blocks = occupancy.Snapshot().ToDictionary(state => state.BlockId);
        List<ClearanceSegment> passed = [];
        foreach (var clearance in clearances.Values.ToArray())
        {
            // Route segments are never released here, only path holds. The destination is exempt
            // from the clear check. For example, with a hold over A, B and destination C, a train
            // moving from B into C frees B, and the hold is released while C is still occupied.
            var done = clearance.Segments.Where(segment => segment.HoldId is not null
                    && segment.Blocks.Any(vacated.Contains)
                    && segment.Blocks.Where(block => block != clearance.Destination)
                        .All(block => blocks.TryGetValue(block, out var state) && state.Known && !state.Occupied))
                .ToArray();
            if (done.Length == 0) continue;
            // This is safe while the loop walks a copy of the values.
            foreach (var segment in done) clearance.Segments.Remove(segment);
            passed.AddRange(done);
            if (clearance.Segments.Count == 0) clearances.Remove(clearance.Id);
        }
        // Every passed segment is undone in one call, so manual requests are resynced once.
        if (passed.Count != 0) UndoClearanceSegments(passed);
    }

    /// <summary>
    /// A route segment is dropped when its claim is gone, no longer claims resources, or belongs to
    /// another train. A hold segment is dropped when its hold is gone or belongs to another train.
    /// A clearance left with no segments is removed.
    /// </summary>
    private void PruneClearances()
    {
        if (clearances.Count == 0)
            return;
        var claims = routes.Snapshot().Claims;
        var holds = routes.CapturePathHolds();
        foreach (var clearance in clearances.Values.ToArray())
        {
            string owner = clearance.TrainId.ToString("D");
            clearance.Segments.RemoveAll(segment => segment.RouteId is { } route
                ? !claims.TryGetValue(route, out var claim) ||
                  !RouteClaimPolicy.ClaimsResources(claim.Phase) ||
                  claim.TrainId != owner
                : !holds.TryGetValue(segment.HoldId!.Value, out var hold) ||
                  hold.TrainId != owner);
            if (clearance.Segments.Count == 0)
                clearances.Remove(clearance.Id);
        }
    }

    /// <summary>
    /// Rows come out ordered by clearance id, after pruning, so they describe only live segments.
    /// </summary>
    private ImmutableArray<DispatcherClearanceObservation> ClearanceRows()
    {
        PruneClearances();
        // Route segments name their routes; path holds contribute their held blocks. The kind says
        // which of the two the clearance holds.
        return [.. clearances.Values.OrderBy(clearance => clearance.Id).Select(clearance =>
        {
            var routeIds = clearance.Segments.Where(segment => segment.RouteId is not null)
                .Select(segment => segment.RouteId!.Value).ToImmutableArray();
            var held = clearance.Segments.Where(segment => segment.RouteId is null)
                .SelectMany(segment => segment.Blocks).Distinct().ToImmutableArray();
            // For example, two route segments and no hold give "routes", one hold alone gives
            // "path", and a route plus a hold give "mixed".
            var kind = routeIds.IsEmpty ? "path" : held.IsEmpty ? "routes" : "mixed";
            return new DispatcherClearanceObservation(
                clearance.Id, clearance.Origin, clearance.Destination, kind, routeIds, held);
        })];
    }

    /// <summary>
    /// Each command runs under the gate lock. A manual report is allowed only with attest-turnout,
    /// and a reason only with block-end-lock.
    /// </summary>
    internal string? Command(
        SimulationDispatchCommand command,
        ManualSwitchActor? reportActor = null,
        string? actorRefusal = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (gate)
        {
            if (retired)
                return "simulation_dispatch_retired";
            if (command.Action != "attest-turnout" && command.ManualReport is not null)
                return "simulation_dispatch_command_invalid";
            if (command.Reason is not null && command.Action != "block-end-lock")
                return "simulation_dispatch_command_invalid";
            if (command.SessionId != scope.SessionId)
                return "simulation_session_changed";
            // Occupancy is refreshed before the revision check, so the expected revision is
            // compared against current state.
            RefreshOccupancy(time.GetUtcNow());
            if (command.ExpectedRevision != CaptureCore().Revision)
                return "simulation_dispatch_changed";
            try
            {
                // Each action also requires its own shape of ResourceId, TrainId and Position. Any
                // other combination falls through to the invalid refusal.
                return command.Action switch
                {
                    "attest-turnout" => ReportManualPoint(command, reportActor, actorRefusal),
                    "route" when Guid.TryParse(
                        command.ResourceId, out var route) &&
                        command.TrainId is { } train &&
                        command.Position is null =>
                            RequestRoute(route, train, "Human", new(1000000)),
                    "release-route" when Guid.TryParse(
                        command.ResourceId, out var route) &&
                        command.TrainId is null && command.Position is null =>
                            ReleaseRoute(route),
                    "takeover-automation-route" when Guid.TryParse(
                        command.ResourceId, out var route) &&
                        command.TrainId is null && command.Position is null =>
                            TakeOverAutomationRoute(route),
                    "resume-route-automation" when Guid.TryParse(
                        command.ResourceId, out var route) &&
                        command.TrainId is null && command.Position is null =>
                            ResumeRouteAutomation(route),
                    "turnout" when TurnoutIdentity.TryParse(
                        command.ResourceId, out var turnout) &&
                        ThreeWayTurnout.Command(command.Position) is { } manual &&
                        command.TrainId is null =>
                            SetTurnout(turnout, manual),
                    "release-signal" or "hold-signal" when Guid.TryParse(
                        command.ResourceId, out var mast) &&
                        command.TrainId is null && command.Position is null =>
                            SetHold(mast, command.Action == "hold-signal"),
                    "signal-aspect" when Guid.TryParse(
                        command.ResourceId, out var mast) &&
                        command.TrainId is null &&
                        SignalAspectProtocol.ValidAspect(command.Position) =>
                            SetManualAspect(mast, command.Position),
                    "block-end-lock" or "block-end-unlock" when
                        Guid.TryParse(command.ResourceId, out var mast) &&
                        command.TrainId is null =>
                            CommandBlockEndLock(
                                mast,
                                command.Position,
                                command.Reason,
                                command.Action == "block-end-lock"),
                    "clearance" when Guid.TryParse(
                        command.ResourceId, out var origin) &&
                        Guid.TryParse(command.Position, out var destination) &&
                        command.TrainId is null =>
                            SetClearance(origin, destination),
                    "release-clearance" when Guid.TryParse(
                        command.ResourceId, out var id) &&
                        command.TrainId is null && command.Position is null =>
                            ReleaseClearance(id),
                    _ => "simulation_dispatch_command_invalid",
                };
            }
            finally
            {
                // This runs after every command, refused or thrown included: the dispatcher
                // retires once manual control, routes or signal holds report inactive, and
                // movement and core state are republished.
                if (!manual.Snapshot().Active ||
                    !routes.Snapshot().Active || !signals.Holds.Snapshot().Active)
                    Retire();
                PublishMovement();
                CaptureCore();
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order before the route is requested: plan, automation ownership,
    /// dispatcher lease, train existence, ownership of a busy route, direction capacity, manual
    /// points, operating rules, coupling, then the occupied entry.
    /// </summary>
    private string? RequestRoute(
        Guid routeId,
        Guid trainId,
        string origin,
        NativeRuleEvaluationBudget budget,
        NativeSimulationScheduleProtectionProof? protection = null,
        Guid runId = default,
        DispatcherAssignmentLease? dispatcher = null)
    {
        if (!plans.TryGetValue(routeId, out var plan)) return "simulation_route_unknown";
        if (routes.AutomationOwned(routeId))
            return "automation_route_takeover_required";
        var authority = dispatcher?.Refusal(
            epoch,
            definition.LayoutId,
            "route",
            routeId.ToString("D"));
        if (authority is not null)
            return authority;
        var actor = dispatcher?.Actor ?? virtualOperator;
        if (trains.Capture().Trains.SingleOrDefault(
                row => row.TrainId == trainId) is null)
            return "simulation_train_unknown";
        // A route that is not idle is not requested again. It goes to ContinueOwnedRoute to
        // continue or refuse.
        var claim = routes.Snapshot().Claims[routeId];
        if (claim.Phase != SignalRoutePhase.Idle)
            return ContinueOwnedRoute(
                routeId, trainId, origin, budget, plan, dispatcher, claim);
        if (ManualDirectionCapacity(plan) is { } occupied)
            return occupied;
        // A turnout refuses the route only when its manual position differs from the target and
        // PointReason gives a reason.
        foreach (var (identity, target) in plan.Turnouts)
            if (manual.Snapshot().Positions.GetValueOrDefault(identity)
                    ?.Position.ToString() != target &&
                PointReason(identity) is { } reason)
                return reason;
        var operating = RouteOperatingRuleRefusal(
            routeId, trainId, origin, budget, out _);
        if (operating is not null)
            return operating;
        if (trains.CouplingRouteRefusal(trainId, plan.Blocks) is { } superelevation)
            return superelevation;
        var entry = OccupiedOrigin(
            trains.CaptureCurrentBlock(trainId),
            trainId,
            plan.Blocks,
            placement,
            DriveRefusal,
            out var entryRefusal);
        if (entryRefusal is not null)
            return entryRefusal;
        RegisterForwardSignalRoute(routeId);
        // Directional permissions for the route are cleared only on the unprotected paths.
        if (protection is null)
            directionalPermissions.Remove(routeId);
        dirty = true;
        PublishMovement();
        // Without protection, a schedule origin uses the automatic request and anything else uses
        // the operator request. With protection, the native schedule request runs under the
        // virtual operator with the proof's allowed occupied blocks.
        var result = protection is null && origin == "Schedule"
            ? routes.RequestAutomatic(
                epoch, routeId, trainId.ToString("D"),
                entry, actor, 4, ManualClockRatio)
            : protection is null ? routes.Request(
                epoch,
                routeId,
                trainId.ToString("D"),
                entry,
                actor,
                4,
                ManualClockRatio)
            : routes.RequestNativeSchedule(
                epoch, routeId, trainId.ToString("D"),
                protection.AllowedOccupiedBlocks, virtualOperator,
                4, ManualClockRatio);
        SyncManualRequests();
        if (!result.Accepted) return result.Reason;
        // A dispatcher claim returned by the request is remembered under the route id.
        if (result.DispatcherClaim is { } dispatched)
            npcClaims[routeId] = dispatched;
        dirty = true;
        PublishMovement();
        // Manual turnouts are left for a person. Each driven turnout can end the request with its
        // own refusal, and protection is checked again after each drive.
        foreach (var request in result.SwitchRequests.Where(
            request => !IsAuthoredManual(request.TurnoutId)))
        {
            var drive = trains.SetDispatchTurnout(
                request.TurnoutId,
                request.TargetPosition,
                manual,
                epoch,
                actor,
                request.RequestId);
            if (drive is not null)
                return drive;
            if (protection is not null &&
                !ScheduleProtectionCurrent(
                    protection, runId, trainId, routeId))
                return "simulation_schedule_protection_changed";
        }
        // Protection is checked once more here, so a request with no turnouts to drive is still
        // checked.
        if (protection is not null &&
            !ScheduleProtectionCurrent(protection, runId, trainId, routeId))
            return "simulation_schedule_protection_changed";
        routes.Sweep(epoch);
        return CompleteOwnedRouteActivation(
            routeId, trainId, dispatcher, result.DispatcherClaim);
    }
}
