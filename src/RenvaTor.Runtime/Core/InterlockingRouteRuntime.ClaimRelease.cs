/*
 * Manages route claim teardown and recovery: operator and schedule-driven release, periodic
 * sweeping of pending and held routes, planner handback with later restoration, snapshot
 * validation, and world replacement or retirement. Each entry point takes `gate`, checks the
 * epoch, then mutates inside `manual.ExecuteExclusive`, often also within
 * `occupancy.UseCurrentRouteView`. Claim state lives in `claims`, with side tables for dispatcher
 * and automation claims, tenure restrictions and dark permissive routes. Most phase changes go
 * through `Change`, which bumps `version` and invalidates approach preparation. `Release` reports
 * a route's teardown as two transitions, one into Releasing and one into Idle.
 */
using System.IO;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Owns aggregate route state and the atomic approach-to-turnout hold interval.</summary>
internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// Refuses, with reason codes, a stale epoch, an unknown route, or a route under a dispatcher
    /// or automation claim, which must be taken over first. An already Idle route still returns
    /// success, with no transitions.
    /// </summary>
    internal RouteRuntimeResult ReleaseByOperator(Guid epoch, Guid routeId)
    {
        lock (gate)
        {
            if (!Current(epoch)) return RouteRuntimeResult.Refuse("route_runtime_stale");
            if (!claims.ContainsKey(routeId)) return RouteRuntimeResult.Refuse("route_definition_invalid");
            if (dispatcherClaims.ContainsKey(routeId)) return RouteRuntimeResult.Refuse("dispatcher_route_takeover_required");
            if (automationClaims.ContainsKey(routeId)) return RouteRuntimeResult.Refuse("automation_route_takeover_required");
            return manual.ExecuteExclusive(epoch, () =>
            {
                var changes = new List<RouteTransition>();
                var releases = new List<RouteReleaseDispatch>();
                // No prior phase is passed, so the first transition starts from the claim's own
                // current phase.
                Release(routeId, changes, releases);
                return WithWriteDrain(new(true, null, changes.AsReadOnly(), Array.Empty<ManualSwitchRequest>(), releases.AsReadOnly()), CaptureWriteDrain(routeId));
            });
        }
    }

    /// <summary>
    /// Either completes a release now or stores it as pending with merged schedule members,
    /// depending on whether the route is clear of this train's traffic.
    /// </summary>
    internal RouteRuntimeResult ReleaseForSchedule(Guid epoch, Guid routeId, string trainId, Guid scheduleId,
        IEnumerable<string> releaseMembers)
    {
        lock (gate)
        {
            if (!Current(epoch)) return RouteRuntimeResult.Refuse("route_runtime_stale");
            // Needs a claim whose phase permits a scheduled release, the same train, and a
            // non-empty schedule id.
            if (!claims.TryGetValue(routeId, out var claim) || !RouteClaimPolicy.MayScheduleRelease(claim.Phase)
                || claim.TrainId != trainId || scheduleId == Guid.Empty)
                return RouteRuntimeResult.Refuse("route_claim_mismatch");
            if (dispatcherClaims.ContainsKey(routeId))
                return RouteRuntimeResult.Refuse("dispatcher_route_takeover_required");
            if (automationClaims.ContainsKey(routeId))
                return RouteRuntimeResult.Refuse("automation_route_takeover_required");
            var prior = claim.DeferredRelease;
            // A deferred release bound to another schedule refuses. With no prior schedule, or the
            // same one, members are appended: prior [x] plus call [y] gives x, y.
            if (prior?.ScheduleId is { } previous && previous != scheduleId)
                return RouteRuntimeResult.Refuse("route_release_schedule_mismatch");
            var pending = RouteClaimState.Pending(
                trainId, claim.AllowedOccupiedBlock, scheduleId, (prior?.MemberIds ?? Array.Empty<string>()).Concat(releaseMembers));
            // The pending state must carry the tenure because the direct store below bypasses
            // `Change`. When `Release` later idles the route, `Change` removes restrictions only
            // for the tenure it finds on the stored claim.
            if (claim.TenureId is { } tenureId) pending = pending.WithTenure(tenureId);
            return manual.ExecuteExclusive(epoch, () =>
            {
                return occupancy.UseCurrentRouteView(view =>
                {
                    var changes = new List<RouteTransition>();
                    var releases = new List<RouteReleaseDispatch>();
                    var route = definitions[routeId];
                    // Occupancy by this train alone does not hold the release. Other trains,
                    // unknown blocks, overlays or a held switch store the pending state instead.
                    if (ForeignOccupancy(routeId, route, view, trainId) || SwitchHeld(route, view) is not null)
                        Change(routeId, pending, changes);
                    else
                    {
                        // The pending state is stored directly so that `Release` sees the merged
                        // deferred members and emits a dispatch. The original phase is passed as
                        // prior, so the Releasing transition starts from that phase, not from
                        // pending.
                        claims[routeId] = pending;
                        InvalidateApproachPreparation();
                        Release(routeId, changes, releases, claim.Phase);
                    }
                    return WithWriteDrain(new(true, null, changes.AsReadOnly(), Array.Empty<ManualSwitchRequest>(), releases.AsReadOnly()), CaptureWriteDrain(routeId));
                });
            });
        }
    }

    /// <summary>
    /// Unlike the other entry points, a stale epoch throws here instead of returning a refusal.
    /// </summary>
    internal RouteRuntimeResult Sweep(Guid epoch)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            return SweepCore();
        }
    }

    /// <summary>
    /// Releases the route and returns a token holding the pre-release state, the Idle state stored
    /// after release, and the tenure's operating restriction, so `RestoreRetained` can put the
    /// route back.
    /// </summary>
    internal RouteHandbackResult HandBackForPlanner(Guid epoch, Guid routeId, string trainId)
    {
        lock (gate)
        {
            if (!Current(epoch)) return new(RouteRuntimeResult.Refuse("route_runtime_stale"), null);
            if (!claims.TryGetValue(routeId, out var state) || state.TrainId != trainId
                || !RouteClaimPolicy.MayHandBackToPlanner(state.Phase))
                return new(RouteRuntimeResult.Refuse("route_not_adoptable"), null);
            if (dispatcherClaims.ContainsKey(routeId))
                return new(RouteRuntimeResult.Refuse("dispatcher_route_takeover_required"), null);
            if (automationClaims.ContainsKey(routeId))
                return new(RouteRuntimeResult.Refuse("automation_route_takeover_required"), null);
            return manual.ExecuteExclusive(epoch, () =>
            {
                var changes = new List<RouteTransition>();
                var releases = new List<RouteReleaseDispatch>();
                // Must be read before `Release`, because idling through `Change` removes the
                // restriction for this tenure.
                var restriction = state.TenureId is { } tenure
                    && operatingRuleRestrictions.TryGetValue(tenure, out var held) ? held : null;
                Release(routeId, changes, releases, state.Phase);
                // `claims[routeId]` is now the fresh Idle object. Its reference identity is what
                // `RestoreRetained` later uses to prove nothing touched the route in between.
                return new RouteHandbackResult(WithWriteDrain(new(true, null, changes.AsReadOnly(), Array.Empty<ManualSwitchRequest>(), releases.AsReadOnly()), CaptureWriteDrain(routeId)),
                    new(this, routeId, state, claims[routeId], restriction));
            });
        }
    }

    /// <summary>
    /// Restores a handed-back Retained claim only if the token came from this runtime and the route
    /// still holds the exact Idle object left by the handback. Any later `Change` stores a new
    /// object and makes the token stale.
    /// </summary>
    internal RouteRuntimeResult RestoreRetained(Guid epoch, RetainedRouteHandback token, Guid? currentOrigin = null)
    {
        lock (gate)
        {
            if (!Current(epoch)) return RouteRuntimeResult.Refuse("route_runtime_stale");
            if (!ReferenceEquals(token.Source, this) || token.Saved.Phase != SignalRoutePhase.Retained
                || !claims.TryGetValue(token.RouteId, out var current)
                || current.Phase != SignalRoutePhase.Idle || !ReferenceEquals(current, token.ReleasedState))
                return RouteRuntimeResult.Refuse("route_handback_stale");
            // Retirement, a hard stop, or a movement hold refuses before any occupancy is
            // examined.
            if (HoldReason is { } holdReason) return RouteRuntimeResult.Refuse(holdReason);
            return manual.ExecuteExclusive(epoch, () =>
            {
                return occupancy.UseCurrentRouteView(view =>
                {
                    var route = definitions[token.RouteId];
                    // The reservation belongs to the physical origin block.  Recheck
                    // that the granted engine still owns it before restoring power.
                    if (currentOrigin is Guid origin
                        && (!route.Blocks.Contains(origin) || token.Saved.TrainId.Length == 0
                            || !view.Blocks.TryGetValue(origin, out var originState) || !originState.Known
                            || !BlockTrains.Holds(view.OccupyingTrains.GetValueOrDefault(origin), token.Saved.TrainId)))
                        return RouteRuntimeResult.Refuse("route_origin_identity_invalid");
                    // With an origin given, that block may be occupied, but only by no other
                    // train. Every other route block must be known and clear.
                    if (Blocked(route, view, token.Saved.TrainId, currentOrigin))
                        return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
                    if (Conflict(route, token.Saved.TrainId) is { } conflict)
                        return RouteRuntimeResult.Refuse(conflict);
                    // The saved state is validated before any store, so a bad token throws without
                    // changing state.
                    token.Saved.CheckInvariant();
                    var previous = claims[token.RouteId];
                    // The next version is taken before the restriction and claim stores, and
                    // `version` is assigned just ahead of the claim store.
                    var oldVersion = NextLiveVersion();
                    // The saved restriction returns only when it names both the saved tenure and
                    // this route.
                    if (token.Restriction is { } savedRestriction && token.Saved.TenureId is { } savedTenure
                        && savedRestriction.TenureId == savedTenure && savedRestriction.RouteId == token.RouteId)
                        operatingRuleRestrictions[savedTenure] = savedRestriction;
                    version = oldVersion;
                    // Stored directly rather than via `Change`. Since the previous state is Idle,
                    // `Change` would mint a new tenure, and the restored restriction would no
                    // longer match it.
                    claims[token.RouteId] = token.Saved;
                    InvalidateApproachPreparation();
                    var changes = new List<RouteTransition>();
                    if (previous.Phase != token.Saved.Phase)
                        changes.Add(new(token.RouteId, previous.Phase, token.Saved.Phase, token.Saved.TrainId));
                    return new(true, null, changes.AsReadOnly(), Array.Empty<ManualSwitchRequest>(),
                        Array.Empty<RouteReleaseDispatch>());
                });
            });
        }
    }

    /// <summary>
    /// Sweep finishes pending releases once the route is clear. It confirms held manual routes once
    /// every turnout is a manual turnout confirmed in the desired position. Routes under
    /// automation claims are skipped entirely.
    /// </summary>
    private RouteRuntimeResult SweepCore()
    {
        // Runs under the runtime's own current epoch, and reads manual positions once for every
        // route checked in this pass.
        return manual.ExecuteExclusive(RuntimeEpoch, () =>
        {
            return occupancy.UseCurrentRouteView(view =>
            {
                var changes = new List<RouteTransition>();
                var releases = new List<RouteReleaseDispatch>();
                var drains = new List<HardwareWriteDrain>();
                var positions = manual.Snapshot().Positions;
                // When dark holds change, the version advances and approach preparation is
                // invalidated before any route is examined.
                if (RefreshDarkHolds(view))
                {
                    version = NextLiveVersion();
                    InvalidateApproachPreparation();
                }
                // Keys are sorted and copied to an array, giving a fixed order and a stable list
                // while `Change` and `Release` write to `claims` inside the loop.
                foreach (var id in claims.Keys.Order().ToArray())
                {
                    var state = claims[id];
                    state.CheckInvariant();
                    var route = definitions[id];
                    // Invariants are checked even for automation-claimed routes, which are then
                    // left untouched.
                    if (automationClaims.ContainsKey(id)) continue;
                    // A pending release finishes once no foreign occupancy remains and no route
                    // switch is occupied or unknown. Each release also captures its own write
                    // drain.
                    if (state.Phase == SignalRoutePhase.ReleasePending
                        && !ForeignOccupancy(id, route, view, state.TrainId)
                        && SwitchHeld(route, view) is null)
                    {
                        Release(id, changes, releases);
                        drains.Add(CaptureWriteDrain(id));
                    }
                    else if (state.Phase == SignalRoutePhase.HeldPendingManual && HoldReason is null
                        && route.RefusalReason is null && !BlockedClaim(id, route, view, state)
                        && Conflict(route, state.TrainId) is null)
                    {
                        // When physical admission is required, an operating restriction recorded
                        // for this route's tenure keeps it held.
                        if (physicalRouteAdmissionRequired && state.TenureId is { } tenureId
                            && operatingRuleRestrictions.TryGetValue(tenureId, out var restriction)
                            && restriction.RouteId == id)
                            continue;
                        // Every turnout must be a known manual turnout confirmed in its target
                        // position, so any powered turnout keeps the route held. A route with no
                        // turnouts passes at once.
                        if (route.Turnouts.All(p =>
                            turnouts.TryGetValue(p.Key, out var definition)
                            && definition.ControlType == TurnoutControlType.Manual
                            && Confirmed(positions, p.Key, p.Value)))
                        {
                            // The Locked state keeps the train, the allowed occupied block and the
                            // tenure from the held state.
                            var confirmed = RouteClaimState.Live(
                                SignalRoutePhase.Locked, state.TrainId, state.AllowedOccupiedBlock, state.TenureId);
                            // With a dispatcher claim, the change is made only inside the stored
                            // assignment's `Publish` callback.
                            if (dispatcherClaims.TryGetValue(id, out var storedClaim))
                                storedClaim.Assignment.Publish(() =>
                                {
                                    Change(id, confirmed, changes);
                                    return true;
                                }, () => false);
                            else
                                Change(id, confirmed, changes);
                        }
                    }
                }
                // Write drains travel in the init property, one per release completed in this
                // sweep.
                return new RouteRuntimeResult(true, null, changes.AsReadOnly(), Array.Empty<ManualSwitchRequest>(), releases.AsReadOnly())
                    { WriteDrains = drains.AsReadOnly() };
            });
        });
    }

    /// <summary>
    /// Checks every claim, syncs output holds, and captures manual and powered snapshots under
    /// `gate`. The build runs inside the dispatcher issuer's `Observe` when there is one.
    /// </summary>
    internal InterlockingRouteSnapshot Snapshot()
    {
        lock (gate)
        {
            foreach (var claim in claims.Values) claim.CheckInvariant();
            SyncOutputHolds();
            var manualSnapshot = manual.Snapshot();
            var poweredSnapshot = powered?.Snapshot();
            return dispatcherIssuer is null
                ? Bind()
                : dispatcherIssuer.Observe(Bind);
            InterlockingRouteSnapshot Bind() => new SnapshotCapture
            {
                runtime = this,
                manualSnapshot = manualSnapshot,
                poweredSnapshot = poweredSnapshot,
            }.Build();
        }
    }

    /// <summary>
    /// The action runs under the same lock as the staleness check, so state cannot move between the
    /// two. Monitor locks are reentrant, so the nested lock in `RequireSnapshotCurrent` is
    /// harmless.
    /// </summary>
    internal T UseCurrentSnapshot<T>(InterlockingRouteSnapshot snapshot, Func<T> action)
    {
        lock (gate)
        {
            RequireSnapshotCurrent(snapshot);
            return action();
        }
    }

    /// <summary>
    /// Throws `InvalidDataException` if the runtime or snapshot is inactive, or if the source,
    /// version, epoch, layout, issuer, approach snapshot identity or scope differ. A changed
    /// dispatcher revision throws `DispatcherAuthorityChangedException` instead.
    /// </summary>
    internal void RequireSnapshotCurrent(InterlockingRouteSnapshot snapshot)
    {
        lock (gate)
        {
            SyncOutputHolds();
            if (!active || !snapshot.Active || !ReferenceEquals(snapshot.Source, this)
                || snapshot.Version != version || snapshot.RuntimeEpoch != RuntimeEpoch
                || snapshot.LayoutId != LayoutId || !ReferenceEquals(snapshot.DispatcherIssuer, dispatcherIssuer)
                || !ReferenceEquals(snapshot.Approaches, approachState.Snapshot)
                || !approachState.Snapshot.RouteActive
                || snapshot.Approaches.Scope != approachScope)
                throw new InvalidDataException("Interlocking route evidence is stale.");
            if (dispatcherIssuer is not null
                && snapshot.DispatcherRevision != dispatcherIssuer.Revision)
                throw new DispatcherAuthorityChangedException(this, dispatcherIssuer,
                    snapshot.DispatcherRevision, dispatcherIssuer.Revision);
        }
    }

    /// <summary>Creates the exact successor world while the observed owner admits mutations.</summary>
    internal InterlockingRouteRuntime ReplaceWorld(
        LayoutRuntimeDefinition layout,
        Guid epoch,
        ManualTurnoutRuntime nextManual,
        BlockOccupancyEngine nextOccupancy,
        IEnumerable<AdoptedRouteState>? adopted = null,
        PoweredTurnoutRuntime? nextPowered = null,
        SimulationExecutionScope? approachScope = null,
        MovableApproachLimits? approachLimits = null)
    {
        // The first check rejects a retired runtime, a reused epoch and reused owner instances
        // before any construction work starts.
        lock (gate)
        {
            if (!active || epoch == RuntimeEpoch || ReferenceEquals(nextManual, manual)
                || ReferenceEquals(nextOccupancy, occupancy)
                || (nextPowered is not null && ReferenceEquals(nextPowered, powered)))
                throw new InvalidDataException("Route world replacement must have fresh owners and epoch.");
            RequireApproachesReplaceable();
        }
        // Built outside the gate, carrying the current `maximumVersion` and the dark-hold proof
        // flag.
        var replacement = new InterlockingRouteRuntime(layout, epoch, nextManual, nextOccupancy,
            adopted, nextPowered, approachScope, approachLimits, maximumVersion)
        { DarkHoldsProvedByOwner = DarkHoldsProvedByOwner };
        // Optional collaborators are read with `Volatile.Read` and handed to the replacement only
        // when present.
        if (Volatile.Read(ref blockEndLocks) is { } observedBlockLocks)
            replacement.UseBlockEndLocks(observedBlockLocks, layout);
        if (Volatile.Read(ref conditionFacts) is { } observedConditionFacts)
            replacement.UseConditionFacts(observedConditionFacts);
        if (Volatile.Read(ref blockSharing) is { } observedBlockSharing)
            replacement.UseBlockSharing(observedBlockSharing);
        lock (gate)
        {
            // Recheck under the predecessor gate before taking dependency gates.
            // This prevents a stale caller from inverting their normal order.
            if (!active || epoch == RuntimeEpoch || ReferenceEquals(nextManual, manual)
                || ReferenceEquals(nextOccupancy, occupancy)
                || (nextPowered is not null && ReferenceEquals(nextPowered, powered)))
                throw new InvalidDataException("Route world replacement must have fresh owners and epoch.");
            RequireApproachesReplaceable();
            // Guards are taken in order, manual first and then powered when one exists.
            // `ReplaceHeld` then commits retirement and hands back the prepared successor.
            return manual.UseHeldWorldGuard(() => powered is null
                ? ReplaceHeld(replacement)
                : powered.UseHeldWorldGuard(() => ReplaceHeld(replacement)));
        }
    }

    /// <summary>
    /// Retires under the same guard order as replacement, without the in-progress write check, and
    /// returns the hardware drain to wait on.
    /// </summary>
    internal HardwareWriteDrain Retire()
    {
        lock (gate)
            return manual.UseHeldWorldGuard(() => powered is null
                ? RetireHeld() : powered.UseHeldWorldGuard(RetireHeld));
    }

    /// <summary>
    /// Replacement refuses while route or powered writes are pending, or alignments or direction
    /// admissions remain. Prepared retirement is abandoned before the throw, so the runtime stays
    /// as it was.
    /// </summary>
    private InterlockingRouteRuntime ReplaceHeld(InterlockingRouteRuntime replacement)
    {
        var held = PrepareCommonHeldRetirement();
        if (held.Route.RouteWrites.PendingWrites != 0 || (held.Powered?.Drain.PendingWrites ?? 0) != 0
            || alignments.Count != 0 || directionAdmissions.Count != 0)
        {
            AbandonHeldRetirement(held.Route);
            throw new InvalidOperationException("route_world_hardware_writes_in_progress");
        }
        CommitCommonHeldRetirement(held);
        return replacement;
    }

    private HardwareWriteDrain RetireHeld()
    {
        var held = PrepareCommonHeldRetirement();
        CommitCommonHeldRetirement(held);
        return held.Drain;
    }

    /// <summary>
    /// Retirement outranks a hard stop, and a hard stop outranks `movementHold`. A null result
    /// means no hold.
    /// </summary>
    private string? HoldReason => active
        ? (hardStop ? "hard_stop_active" : movementHold)
        : "route_runtime_retired";

    /// <summary>
    /// The stable reason a route definition is definitively impossible, rather than
    /// merely unsafe at this instant.
    /// </summary>
    private static string? DefinitionRefusal(SignalRoutePlan? route) => route?.RefusalReason switch
    {
        MovableAlignmentUnavailable => MovableAlignmentUnavailable,
        MovableProtectionUnavailable => MovableProtectionUnavailable,
        _ => "route_definition_invalid"
    };

    /// <summary>
    /// A runtime is current only when it is active and the epoch matches.
    /// </summary>
    private bool Current(Guid epoch) => active && epoch == RuntimeEpoch;
    private void RequireCurrent(Guid epoch) { if (!Current(epoch)) throw new InvalidOperationException("route_runtime_stale"); }

    /// <summary>
    /// Tenure rule: leaving Idle mints a new tenure, and non-Idle to non-Idle keeps the previous
    /// one. For example, Idle to Locked gets T, Locked to pending keeps T, and then Idle drops T's
    /// restriction and held completion.
    /// </summary>
    private void Change(Guid id, RouteClaimState next, List<RouteTransition> changes)
    {
        var previous = claims[id];
        RouteClaimState stored;
        if (next.Phase == SignalRoutePhase.Idle) stored = RouteClaimState.Idle();
        else stored = next.WithTenure(previous.Phase == SignalRoutePhase.Idle || previous.TenureId is not { } tenureId
            ? Guid.NewGuid() : tenureId);
        stored.CheckInvariant();
        // The version is taken before the tenure cleanup and assigned just ahead of the claim
        // store.
        var oldVersion = NextLiveVersion();
        if (next.Phase == SignalRoutePhase.Idle && previous.TenureId is { } expiredTenure)
        {
            operatingRuleRestrictions.Remove(expiredTenure);
            ForgetHeldCompletion(expiredTenure);
        }
        version = oldVersion;
        claims[id] = stored;
        InvalidateApproachPreparation();
        // Going Idle clears this route's native schedule occupancy, dark permission and both claim
        // kinds, so each must be granted again.
        if (stored.Phase == SignalRoutePhase.Idle)
        {
            nativeScheduleOccupancy.Remove(id);
            darkPermissiveRoutes.Remove(id);
            // A released exception must be granted route-by-route again.
            dispatcherClaims.Remove(id);
            automationClaims.Remove(id);
        }
        // Only a real phase change is reported.
        if (previous.Phase != stored.Phase) changes.Add(new RouteTransition(id, previous.Phase, stored.Phase, stored.TrainId));
    }

    /// <summary>
    /// Direction admission is cancelled even when the route turns out to be Idle already.
    /// </summary>
    private void Release(
        Guid id, List<RouteTransition> changes, List<RouteReleaseDispatch> releases,
        SignalRoutePhase? prior = null)
    {
        CancelDirectionAdmission(id);
        var claim = claims[id];
        if (claim.Phase == SignalRoutePhase.Idle) return;
        // A dispatch is emitted only for a deferred release with a schedule and at least one
        // member.
        if (claim.DeferredRelease is { ScheduleId: { } schedule, MemberIds.Count: > 0 } release)
            releases.Add(new(id, claim.TrainId, schedule, release.MemberIds));
        manual.CancelRoute(RuntimeEpoch, id);
        changes.Add(new(id, prior ?? claim.Phase, SignalRoutePhase.Releasing, claim.TrainId));
        // A throwaway list is passed so the direct phase-to-Idle step is not recorded beside the
        // Releasing pair added here.
        Change(id, RouteClaimState.Idle(), []);
        changes.Add(new(id, SignalRoutePhase.Releasing, SignalRoutePhase.Idle, ""));
    }

    /// <summary>
    /// The first conflict found wins, checked in this order: approaches, direction, path holds,
    /// dark holds, other resource-claiming routes in key order, then reservations.
    /// </summary>
    private string? Conflict(SignalRoutePlan route, string trainId)
    {
        if (ApproachConflict(route) is { } approaches) return approaches;
        if (DirectionConflict(route, trainId) is { } directional) return directional;
        if (PathHoldConflict(route, trainId) is { } pathHold) return pathHold;
        if (DarkHoldConflict(route.Blocks, trainId) is { } dark) return dark;
        foreach (var (otherId, other) in claims.OrderBy(static p => p.Key))
        {
            if (otherId == route.Id || !RouteClaimPolicy.ClaimsResources(other.Phase)) continue;
            if (ConflictWith(route, trainId, definitions[otherId], other.TrainId) is { } conflict) return conflict;
        }
        return ReservationConflict(route, trainId);
    }

    /// <summary>
    /// Freight or track-work protection covering the route blocks it, whatever the occupancy.
    /// </summary>
    private static bool RestrictiveOverlay(SignalRoutePlan route, RouteOccupancyView view)
        => view.FreightProtection.Restricts(route) || view.TrackWorkProtection.Restricts(route);

    /// <summary>
    /// A missing or unknown block blocks unless dark permission applies and the dark block is
    /// grantable to this train. A known occupied block blocks unless it is the origin and no other
    /// train is there.
    /// </summary>
    private bool Blocked(SignalRoutePlan route, RouteOccupancyView view, string trainId,
        Guid? origin, bool darkPermissive = false)
        => RestrictiveOverlay(route, view) || route.Blocks.Any(id =>
        {
            if (!view.Blocks.TryGetValue(id, out var s) || !s.Known && !(
                darkPermissive && darkBlocks.Contains(id) && DarkGrantable(id, view, trainId)))
                return true;
            return s.Known && s.Occupied && (id != origin
                || BlockTrains.Other(view.OccupyingTrains.GetValueOrDefault(id), trainId));
        });

    /// <summary>
    /// Same as `Blocked`, except dark permission comes from the route's entry in
    /// `darkPermissiveRoutes`. An occupied block counts as foreign unless this train is alone in
    /// it, and an empty train id treats any occupancy as foreign.
    /// </summary>
    private bool ForeignOccupancy(Guid routeId, SignalRoutePlan route, RouteOccupancyView view,
        string trainId) => RestrictiveOverlay(route, view) || route.Blocks.Any(id =>
    {
        if (!view.Blocks.TryGetValue(id, out var s) || !s.Known && !(
            darkPermissiveRoutes.Contains(routeId) && darkBlocks.Contains(id)
            && DarkGrantable(id, view, trainId))) return true;
        return s.Known && s.Occupied
            && (trainId.Length == 0 || !BlockTrains.Alone(view.OccupyingTrains.GetValueOrDefault(id), trainId));
    });
    /// <summary>
    /// Switches absent from the view are skipped. Occupied returns at once, while unknown is only
    /// remembered, so with turnouts A unknown and B occupied the result is "route_switch_occupied".
    /// </summary>
    private static string? SwitchHeld(SignalRoutePlan route, RouteOccupancyView view)
    {
        string? result = null;
        foreach (var (id, _) in route.Turnouts)
        {
            // A rail joint is energized at the junction but its switch occupancy is
            // unobservable: an unknown reading is a failsafe hold, not an absent one.
            if (!view.Switches.TryGetValue(id.NodeId, out var state)) continue;
            if (state.Known && state.Occupied) return "route_switch_occupied";
            if (!state.Known) result = "route_switch_occupancy_unknown";
        }
        return result;
    }
    /// <summary>
    /// Reads live switch occupancy from the engine instead of a route view.
    /// </summary>
    private string? SwitchHeld(SignalRoutePlan route) => SwitchHeld(route, occupancy.ReadSwitch);

    /// <summary>
    /// Only fail-safe-occupied readings count. A known one means occupied, otherwise the reading is
    /// treated as unknown, and occupied again wins.
    /// </summary>
    internal static string? SwitchHeld(SignalRoutePlan route, Func<Guid, SwitchOccupancy> read)
    {
        string? result = null;
        foreach (var (id, _) in route.Turnouts)
        {
            var state = read(id.NodeId);
            if (!state.FailSafeOccupied) continue;
            if (state.OccupancyKnown) return "route_switch_occupied";
            result = "route_switch_occupancy_unknown";
        }
        return result;
    }

    /// <summary>
    /// Authored decoder drift observed on a route this authority commanded.
    /// A fresh proof only: a silent or undecodable pair stays silence, never a
    /// manufactured refusal, and warning data cannot change the interlocking.
    /// </summary>
    private string? MovedByAnotherDeviceOf(Guid routeId)
    {
        // There is no result without a powered runtime or a known route.
        if (powered is null || !definitions.TryGetValue(routeId, out var route)) return null;
        var snapshot = powered.Snapshot();
        foreach (var (id, targetWord) in route.Turnouts)
        {
            // Only turnouts with an address whose feedback reports a command from another device
            // are compared.
            if (snapshot.Positions.GetValueOrDefault(id) is not { Address: { } address } position
                || snapshot.Feedback.GetValueOrDefault(address) is not { CommandedByAnotherDevice: true })
                continue;
            // The position's string form is compared with the route's target word, so any mismatch
            // reports the point as moved.
            if (position.Position.ToString() != targetWord) return RoutePointMovedByAnotherDevice;
        }
        return null;
    }

    /// <summary>
    /// Takes `gate` and checks against live manual and powered snapshots.
    /// </summary>
    internal bool RoutePointsConfirmed(Guid routeId)
    {
        lock (gate) return PointsConfirmedCore(routeId);
    }

    /// <summary>
    /// Lock-free; it uses the positions captured in the snapshot and returns false for a snapshot
    /// taken from another runtime.
    /// </summary>
    internal bool RoutePointsConfirmed(InterlockingRouteSnapshot snapshot, Guid routeId)
        => ReferenceEquals(snapshot.Source, this)
            && PointsConfirmed(routeId, snapshot.ManualTurnouts.Positions, snapshot.PoweredTurnouts?.Positions);

    private bool PointsConfirmedCore(Guid routeId) => PointsConfirmed(routeId, manual.Snapshot().Positions,
        powered?.Snapshot().Positions);

    /// <summary>
    /// Returns false for an unknown route or turnout. Manual turnouts need a confirmed matching
    /// position, and powered ones need a present, confirmed, matching position. A route with no
    /// turnouts is confirmed.
    /// </summary>
    private bool PointsConfirmed(Guid routeId,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> manualPositions,
        IReadOnlyDictionary<TurnoutIdentity, PoweredTurnoutPosition>? poweredPositions)
    {
        if (!definitions.TryGetValue(routeId, out var route)) return false;
        foreach (var (id, target) in route.Turnouts)
        {
            if (!turnouts.TryGetValue(id, out var definition)) return false;
            if (definition.ControlType == TurnoutControlType.Manual)
            {
                if (!Confirmed(manualPositions, id, target)) return false;
                continue;
            }
            var actual = poweredPositions?.GetValueOrDefault(id);
            if (actual is null || !actual.Confirmed || actual.Position.ToString() != target)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The match compares the position's string form with the target string.
    /// </summary>
    private static bool Confirmed(IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> positions, TurnoutIdentity id, string target)
        => positions.TryGetValue(id, out var p) && p.Confirmed && p.Position.ToString() == target;
}
