/*
 * Builds civil speed observations for a train, manages dispatcher clearances (path holds and route
 * chains from an origin to a destination), applies simulation clock commands and checks freight
 * composition requests. The clearance methods share the `clearances` map, `dispatchRoutes` and
 * `dispatchRevision` under the `gate` lock, and each one calls PruneClearances before reading the
 * map so that segments whose route claim or path hold is gone are dropped first. Setting and
 * releasing a clearance do their slow work (route requests, point moves, route drains) outside the
 * lock. They re-check shared state afterwards, and any failure undoes acquired segments in reverse
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Starts from the recorded civil events evaluated at the current operating time. A supplied
    /// evaluation replaces that result with its own CivilSpeed, or else its Safety.CivilSpeed, and
    /// only when both are null is the event result kept. Without an evaluation, an admission is
    /// evaluated for each occupied block and intersected into the result. Returns null when no
    /// decision exists.
    /// </summary>
    private CivilSpeedObservation? CaptureCivilObservation(PhysicalTrainControl train, NativePhysicalWorldSnapshot state, NativePhysicalControlEvaluation? evaluation)
    {
        var now = PhysicalOperatingTime(OwnerNow());
        var civil = CaptureCivilEvents(train, state);
        // The same budget instance is passed to the event evaluation and to every block admission
        // below, so all evaluations in one call draw on it.
        var budget = new NativeRuleEvaluationBudget(1_000_000);
        var decision = civil.Evaluate(now, budget);
        if (evaluation is not null)
            decision = evaluation.CivilSpeed ?? evaluation.Safety.CivilSpeed ?? decision;
        else if (state.Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement is { } placement)
        {
            var designations = BlockDesignations.For(input.Definition);
            var (classification, topSpeed, _) = PhysicalComposition(train.Definition, state);
            foreach (var block in placement.OccupiedBlockIds)
            {
                // The block the train is currently in is evaluated as Current; its other occupied
                // blocks are Anticipated.
                var current = placement.CurrentBlockId == block;
                // A limit is taken only for blocks that appear among the definition's nodes; other
                // blocks are evaluated with a null limit.
                decimal? limit = input.Definition.Nodes.Any(row => row.Id == block) ? designations.SpeedLimit(block).Mph : null;
                // The first admission seeds the decision when none exists; each later one is
                // intersected with it. With no event decision and two occupied blocks, the first
                // block's admission becomes the decision and the second's is intersected into it.
                decision = decision is null
                    ? CivilRules.EvaluateAdmission(new(train.Definition.TrainId, block, NativeCivilSpeedElementKind.Block,
                        current ? NativeCivilSpeedScopeRelation.Current : NativeCivilSpeedScopeRelation.Anticipated,
                        limit, null, null, NativeCivilProjectionPhase.Retained, designations.FraClass(block),
                        classification.Type, designations.TrackSpeedUnavailable(block, NativeCivilSpeedElementKind.Block),
                        topSpeed.Mph, topSpeed.Vehicle), now,
                        RestrictedScope(block, now), budget)
                    : NativeCivilSpeedDecision.Intersect(decision, CivilRules.EvaluateAdmission(new(train.Definition.TrainId, block, NativeCivilSpeedElementKind.Block,
                        current ? NativeCivilSpeedScopeRelation.Current : NativeCivilSpeedScopeRelation.Anticipated,
                        limit, null, null, NativeCivilProjectionPhase.Retained, designations.FraClass(block),
                        classification.Type, designations.TrackSpeedUnavailable(block, NativeCivilSpeedElementKind.Block),
                        topSpeed.Mph, topSpeed.Vehicle), now,
                        RestrictedScope(block, now), budget));
            }
        }
        if (decision is null) return null;
        // The action that sorts first by MaximumSpeedMph supplies the target and limiting vehicle;
        // with no actions both stay null.
        var action = decision.Actions.OrderBy(row => row.MaximumSpeedMph).FirstOrDefault();
        var target = action?.Evidence.TargetId;
        // The target name is looked up among the definition's nodes and passed through CivilLabel
        // with a 512-character cap.
        var targetName = target is Guid targetId
            ? input.Definition.Nodes.FirstOrDefault(row => row.Id == targetId)?.Name is string value ? CivilLabel(value, 512) : null
            : null;
        // A name that is empty after sanitising is reported as null rather than blank.
        if (string.IsNullOrWhiteSpace(targetName)) targetName = null;
        var modelSpeed = CurrentCivilModelSpeed(train, state);
        // Each action becomes "rule: name; citation", capped at 4096 characters. Empty labels are
        // dropped, duplicates are removed by ordinal comparison and at most 256 are kept.
        return new(decision.Matched, decision.MaximumSpeedMph, decision.Reason, decision.Provenance.Kind, decision.Provenance.SelectedCatalogDigest, target, targetName,
            modelSpeed, modelSpeed is null ? null : "physical-model",
            decision.Actions.Select(row => CivilLabel($"{row.RuleNumber}: {row.Name}; {row.Citation}", 4096)).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).Take(256).ToImmutableArray())
        { LimitingVehicle = action?.Vehicle is null ? null : CivilLabel(action.Vehicle, 512) };
    }

    /// <summary>
    /// Replaces control characters with spaces, truncates to the maximum and then trims. For
    /// example, "A\tB " with maximum 3 becomes "A B".
    /// </summary>
    private static string CivilLabel(string value, int maximum) => new string(value.Select(character => char.IsControl(character) ? ' ' : character).Take(maximum).ToArray()).Trim();

    /// <summary>
    /// Gathers the recorded civil events for one train and marks each with a refusal when block
    /// occupancy no longer matches the event's input epoch. It also reports a pending generation
    /// while an occupancy change on the train's blocks has not yet been recorded.
    /// </summary>
    private NativePhysicalCivilAdmission CaptureCivilEvents(PhysicalTrainControl train, NativePhysicalWorldSnapshot state)
    {
        LoadCivilEvents();
        // When pruning removed anything, the event set is flagged as not yet recorded.
        if (PruneCivilEvents(state)) civilEventsUnrecorded = true;
        var now = PhysicalOperatingTime(OwnerNow());
        var events = ImmutableArray.CreateBuilder<NativePhysicalCivilEvent>();
        // Event keys are tuples whose first item is the train id; only this train's entries are
        // used.
        foreach (var pair in civilEvents.Where(row => row.Key.Item1 == train.Definition.TrainId))
        {
            var entry = pair.Value;
            var current = entry.State.Facts;
            // The last additional event, when there is one, gives the epoch to compare; otherwise
            // the base facts do.
            var effective = entry.State.AdditionalEvents is { IsEmpty: false } extra ? extra[^1] : current;
            var occupancy = state.Blocks.GetValueOrDefault(current.BlockId);
            // No refusal only when occupancy of the facts' block is known and its InputEpoch
            // equals the effective event's epoch.
            var refusal = occupancy?.Known == true && occupancy.InputEpoch == effective.InputEpoch
                ? null : "civil_speed_event_observation_changed";
            // When the refusal state changes, the old proof is retired, a fresh one replaces it
            // and the train's event generation is retired, so earlier evaluations are not reused.
            if (entry.Refusal != refusal)
            {
                entry.Proof.Retire();
                entry.Proof = new();
                entry.Refusal = refusal;
                RetireCivilEventGeneration(train.Definition.TrainId);
            }
            // The base facts come first, followed by the additional events. All share the
            // restricted scope of the facts' block, the same proof and the same refusal.
            foreach (var row in entry.State.AdditionalEvents.Insert(0, current))
                events.Add(new(row, RestrictedScope(current.BlockId, now), entry.Proof, refusal));
        }
        var occupancyChanges = world.OccupancyChanges;
        // A change counts only when the occupancy tick differs from the last recorded tick and the
        // train occupies one of the changed blocks.
        var changed = occupancyChanges.Tick != civilRecordedTick &&
            state.Trains.GetValueOrDefault(train.Definition.TrainId) is { } positioned &&
            positioned.Placement.OccupiedBlockIds.Any(occupancyChanges.Blocks.Contains);
        var refreshPending = changed;
        return new(CivilRules, ImmutableArray<NativePhysicalCivilScope>.Empty,
            events.ToImmutable()) { EventGeneration = refreshPending ? CivilFactsPending : CivilEventGeneration(train.Definition.TrainId) };
    }

    /// <summary>
    /// Created on first use and cached in clearanceResolver.
    /// </summary>
    private DispatcherClearanceResolver ClearanceResolver => clearanceResolver ??= new DispatcherClearanceResolver(input.Definition, DispatchPlans, null);

    /// <summary>
    /// Resolves a plan under the lock and either extends the clearance that ends at the origin or
    /// starts a new one. It then acquires routes or a path hold with its points outside the lock
    /// and commits the new segments only if every step succeeded. Returns null on success or a
    /// refusal code.
    /// </summary>
    private async Task<string?> SetDispatcherClearanceAsync(PhysicalDispatchRequest request, Guid actor, CancellationToken cancellation)
    {
        // ParseExact with "D" accepts only the hyphenated 32-digit form; any other text throws.
        var origin = Guid.ParseExact(request.ResourceId, "D");
        var destination = Guid.ParseExact(request.Position, "D");
        DispatcherClearancePlan plan;
        DispatcherClearance clearance;
        bool joining;
        lock (gate)
        {
            if (dispatchRoutes is null) return "clearance_unavailable";
            PruneClearances();
            var resolver = ClearanceResolver;
            plan = resolver.Resolve(origin, destination);
            if (plan.Refusal is { } refusal) return refusal;
            // The resolver's plan supplies the origin and destination that are used from here on.
            origin = plan.OriginId;
            destination = plan.DestinationId;

            // When several clearances end at this origin, the one with the lowest Id is extended.
            var active = clearances.Values.OrderBy(row => row.Id)
                .FirstOrDefault(row => row.Destination == origin);
            joining = active is not null;
            // The limit of 64 applies only to new clearances; joining an existing one is always
            // allowed.
            if (!joining && clearances.Count >= 64) return "clearance_capacity";
            clearance = active ?? new(Guid.NewGuid(), origin);
        }
        var added = new List<ClearanceSegment>();
        string? failure = null;
        if (plan.IsRouteChain)
        {
            foreach (var route in plan.RouteIds)
            {
                failure = await RequestPhysicalRouteAsync(new(request.Startup, request.ExpectedRevision, route.ToString("D")),
                    actor, cancellation, null).ConfigureAwait(false);
                // Routes requested before a failure remain in added and are undone below.
                if (failure is not null) break;
                lock (gate)
                    added.Add(new(route, null,
                        [.. DispatchPlans[route].OrderedBlocks]));
            }
        }
        else
        {
            var path = plan.Path!;
            var route = Guid.NewGuid();
            lock (gate)
            {
                // Blocks already held by this clearance's path segments are skipped so a joined
                // clearance does not hold them twice.
                var claimed = clearance.Segments.Where(row => row.RouteId is null).SelectMany(row => row.Blocks).ToHashSet();
                var blocks = path.Blocks.Where(block => !claimed.Contains(block)).ToArray();
                // An empty remainder is refused. Otherwise a coupling refusal takes precedence,
                // and only then is a path hold acquired under the new route id.
                failure = blocks.Length == 0
                    ? "clearance_no_way"
                    : world.CouplingRouteRefusal(Guid.Empty, blocks) ?? dispatchRoutes!.AcquirePathHold(
                        Scope.RuntimeId, route, clearance.Holder, blocks, path.Turnouts,
                        new HashSet<Guid>(), new HashSet<Guid> { origin }, false);
                if (failure is null) added.Add(new(null, route, [.. blocks]));
            }
            if (failure is null)
            {
                // Points are set in ordinal order of their id text, skipping any already reported
                // at the wanted position.
                foreach (var (id, position) in path.Turnouts.OrderBy(row => row.Item1.ToString(), StringComparer.Ordinal))
                {
                    lock (gate)
                        if (PointReported(id, position)) continue;
                    failure = await SetPhysicalPointAsync(new(request.Startup, request.ExpectedRevision,
                        id.ToString(), null, position.ToString()), cancellation, null, null, null, route,
                        null).ConfigureAwait(false);
                    if (failure is not null) break;
                }
            }
        }
        // Undo runs in reverse, so on failure nothing acquired in this call stays held.
        if (failure is not null)
        {
            await UndoClearanceSegmentsAsync(added).ConfigureAwait(false);
            return failure;
        }
        lock (gate)
        {
            // The lock was released during the awaits. If the joined clearance was removed,
            // replaced or redirected meanwhile, the segments go to a new clearance from the same
            // origin instead.
            if (joining &&
                (!clearances.TryGetValue(clearance.Id, out var existing) || !ReferenceEquals(existing, clearance) ||
                 clearance.Destination != origin))
            {
                clearance = new(Guid.NewGuid(), origin);
            }
            clearance.Segments.AddRange(added);
            clearance.Destination = destination;
            clearances[clearance.Id] = clearance;
            dispatchRevision++;
        }
        return null;
    }

    /// <summary>
    /// Refuses while any block of the clearance other than its origin is not known clear; otherwise
    /// removes the clearance and undoes its segments.
    /// </summary>
    private async Task<string?> ReleaseDispatcherClearanceAsync(PhysicalDispatchRequest request)
    {
        // Unlike setting, any Guid format is accepted here.
        var id = Guid.Parse(request.ResourceId);
        List<ClearanceSegment> released;
        lock (gate)
        {
            if (dispatchRoutes is null) return "clearance_unavailable";
            PruneClearances();
            if (!clearances.TryGetValue(id, out var clearance)) return "clearance_not_found";
            var blocks = world.Capture().Blocks;
            if (clearance.Segments.SelectMany(row => row.Blocks).Where(block => block != clearance.Origin).Distinct()
                .Any(block => !BlockOccupancyJudgment.KnownClear(blocks, block))) return "clearance_release_occupied_or_unknown";
            // The segments are copied and the clearance removed under the lock; undo then runs
            // outside it.
            released = clearance.Segments.ToList();
            clearances.Remove(id);
            dispatchRevision++;
        }
        return await UndoClearanceSegmentsAsync(released).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases the path-hold segments of dispatcher clearances a train has passed: on this tick
    /// one of the segment's blocks went from occupied to clear, and every block of the segment
    /// except the clearance's destination is now known clear. Route segments are left to their
    /// route, which the train has taken. A clearance left without segments is dropped.
    /// </summary>
    private async Task ReleasePassedClearancesAsync(BlockOccupancyTick tick)
    {
        List<ClearanceSegment> passed = [];
        lock (gate)
        {
            if (clearances.Count == 0 || dispatchRoutes is null) return;
            PruneClearances();
            // A block counts as vacated only when it was occupied before and is known unoccupied
            // after.
            var vacated = tick.Changes.Where(change => change.Before.Occupied && change.After.Known && !change.After.Occupied)
                .Select(change => change.After.BlockId).ToHashSet();
            if (vacated.Count == 0) return;
            var blocks = world.Capture().Blocks;
            foreach (var clearance in clearances.Values.ToArray())
            {
                // Only path-hold segments qualify; segments with a route are never released here.
                var done = clearance.Segments.Where(segment => segment.HoldId is not null &&
                        segment.Blocks.Any(vacated.Contains) &&
                        segment.Blocks.Where(block => block != clearance.Destination)
                            .All(block => BlockOccupancyJudgment.KnownClear(blocks, block)))
                    .ToArray();
                if (done.Length == 0) continue;
                foreach (var segment in done) clearance.Segments.Remove(segment);
                passed.AddRange(done);
                if (clearance.Segments.Count == 0) clearances.Remove(clearance.Id);
                dispatchRevision++;
            }
        }
        if (passed.Count == 0) return;
        // An undo failure is kept in dispatchReason because there is no caller to return it to.
        if (await UndoClearanceSegmentsAsync(passed).ConfigureAwait(false) is { } failure)
            lock (gate) dispatchReason = failure;
    }

    private async Task<string?> UndoClearanceSegmentsAsync(IReadOnlyList<ClearanceSegment> segments)
    {
        string? result = null;
        // Segments are undone last-acquired first.
        foreach (var segment in segments.AsEnumerable().Reverse())
        {
            RouteRuntimeResult? released = null;
            lock (gate)
            {
                // If dispatch routes have gone, the result gathered so far is returned and the
                // remaining segments are left untouched.
                if (dispatchRoutes is null)
                    return result;
                if (segment.HoldId is { } hold)
                    dispatchRoutes.ReleasePathHold(hold);
                // A route is released by operator only while its claim still claims resources and
                // has no train id, so a route a train has taken is left in place.
                if (segment.RouteId is { } routeId &&
                    dispatchRoutes.Snapshot().Claims.TryGetValue(routeId, out var claim) &&
                    RouteClaimPolicy.ClaimsResources(claim.Phase) &&
                    claim.TrainId.Length == 0)
                    released = dispatchRoutes.ReleaseByOperator(Scope.RuntimeId, routeId);
            }
            // Every released route is drained; only the first drain result is kept and later
            // results are discarded.
            if (released is not null)
            {
                var drained = await DrainPhysicalRouteAsync(released).ConfigureAwait(false);
                result ??= drained;
            }
        }
        return result;
    }

    /// <summary>
    /// Removes dispatcher footprints whose protected route or path hold
    /// was retired.
    /// </summary>
    private void PruneClearances()
    {
        // Without dispatch routes, every clearance is discarded.
        if (clearances.Count == 0) return;
        if (dispatchRoutes is null) { clearances.Clear(); return; }
        var claims = dispatchRoutes.Snapshot().Claims;
        var holds = dispatchRoutes.CapturePathHolds();
        foreach (var clearance in clearances.Values.ToArray())
        {
            // A route segment is dropped when its claim is missing, no longer claims resources or
            // has a train. A path segment is dropped when its hold is no longer captured.
            clearance.Segments.RemoveAll(segment =>
                segment.RouteId is { } routeId
                    ? !claims.TryGetValue(routeId, out var claim) || !RouteClaimPolicy.ClaimsResources(claim.Phase) || claim.TrainId.Length != 0
                    : !holds.ContainsKey(segment.HoldId!.Value));
            if (clearance.Segments.Count == 0) clearances.Remove(clearance.Id);
        }
    }

    private ImmutableArray<DispatcherClearanceObservation> ClearanceRows()
    {
        PruneClearances();
        // Route segments name their routes; path holds contribute their held blocks. The kind says
        // which of the two the clearance holds.
        return [.. clearances.Values.OrderBy(row => row.Id).Select(row =>
        {
            var routes = row.Segments.Where(segment => segment.RouteId is not null)
                .Select(segment => segment.RouteId!.Value).ToImmutableArray();
            var held = row.Segments.Where(segment => segment.RouteId is null)
                .SelectMany(segment => segment.Blocks).Distinct().ToImmutableArray();
            // Only route segments gives "routes", only path segments gives "path", and both give
            // "mixed".
            var kind = routes.IsEmpty ? "path" : held.IsEmpty ? "routes" : "mixed";
            return new DispatcherClearanceObservation(row.Id, row.Origin, row.Destination, kind, routes, held);
        })];
    }

    /// <summary>
    /// Takes the mutation lock, then the world-observation lock, then gate, releasing them in
    /// reverse order. After a failed observation, only the "stop" action is accepted.
    /// </summary>
    internal async Task<NativePhysicalStartupSnapshot> CommandClockAsync(SimulationClockCommand command, CancellationToken cancellation)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            RequireSource();
            RequireResetStopped();
            if (command.SessionId != SessionId) throw Invalid("physical_startup_changed");
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                RequireSource();
                // The session's authority must renew before the world clock is touched.
                if (!authority.Renew(SessionId, generation).Accepted) throw Invalid("native_physical_authority_changed");
                lock (gate)
                {
                    if (physicalObservationFailed && command.Action != "stop") throw Invalid("native_physical_observation_failed");
                    world.CommandClock(command);
                    ObserveSpeedWarnings(OwnerNow(), null);
                }
                try
                {
                    await SaveObservedWorldAsync(null, null, null, null, false, null).ConfigureAwait(false);
                }
                catch
                {
                    // If saving fails, the clock is suspended before the exception propagates.
                    world.SuspendClock();
                    throw;
                }
                lock (gate)
                {
                    // The failed-observation check is repeated after the save before the snapshot
                    // is returned.
                    if (physicalObservationFailed && command.Action != "stop") throw Invalid("native_physical_observation_failed");
                    return Snapshot();
                }
            }
            finally
            {
                worldObservation.Release();
            }
        }
        finally
        {
            mutation.Release();
        }
    }

    /// <summary>
    /// Returns the first refusal found, in this order: a freight mutation refusal, then a control
    /// revision mismatch, then a moving secondary train. A secondary train id absent from controls
    /// is not refused.
    /// </summary>
    private string? CompositionRefusal(PhysicalCompositionRequest request, Guid actor)
    {
        var mutationRefusal = FreightMutationRefusal(request.TrainId, actor);
        if (mutationRefusal is not null) return mutationRefusal;
        if (request.ExpectedControlRevision != FreightAdmissionRevision(request.TrainId))
            return "native_physical_freight_control_changed";
        if (request.Change.SecondaryTrainId is { } secondaryId &&
            controls.TryGetValue(secondaryId, out var secondary) && !PhysicalTrainStopped(secondary))
            return "native_physical_freight_trains_moving";
        return null;
    }
}
