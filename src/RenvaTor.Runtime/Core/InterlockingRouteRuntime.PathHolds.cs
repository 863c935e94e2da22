/*
 * Manages path holds: train-owned reservations of blocks and turnout positions kept in pathHolds,
 * with every change made under the gate lock. Acquire and extend check the request's shape, run
 * PathHoldRefusal against other holds, route claims, write reservations and direct point
 * reservations, then test the current occupancy view. Only after that do they grant dark blocks
 * and publish a version reserved through NextLiveVersion. Release and shrink remove or narrow
 * holds and publish a new version only while the runtime is active. firstAsks keeps each hold's
 * stood-in block set, and firstAskOrder is a FIFO of ids that is trimmed lazily. PathHoldConflict
 * and PathHoldOwner expose holds to route alignment.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;
internal sealed partial class InterlockingRouteRuntime
{
    internal string? AcquirePathHold(Guid epoch, Guid holdId, string trainId,
        IReadOnlyCollection<Guid> blocks, IReadOnlyCollection<(TurnoutIdentity Point,
            TurnoutPosition Position)> points, IReadOnlySet<Guid> permissiveBlocks,
        IReadOnlySet<Guid>? ownBlocks = null, bool dispatched = false,
        IReadOnlySet<string>? beside = null)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(permissiveBlocks);
        // Taking one row past the 4096 limit copies the caller's rows once, before the lock, and
        // still detects an oversized request without reading all of it; 10,000 blocks yield 4097
        // rows and are refused as invalid.
        var blockRows = blocks.Take(4097).ToArray();
        var pointRows = points.Take(4097).ToArray();
        lock (gate)
        {
            // Refusals are checked in a fixed order (stale epoch, capacity, shape, duplicate id,
            // hold capacity, resource conflicts, occupancy), and the first one that applies is
            // returned.
            if (!Current(epoch)) return "route_runtime_stale";
            if (HoldReason is { } capacity) return capacity;
            if (holdId == Guid.Empty || string.IsNullOrWhiteSpace(trainId)
                || blockRows.Length > 4096 || blockRows.Length == 0 && pointRows.Length == 0
                || pointRows.Length > 4096
                // A protocol-valid but unordered identity can never match a
                // canonical dictionary key; malformed, unknown, or backwards
                // reservations are refused instead of normalized.
                || blockRows.Distinct().Count() != blockRows.Length
                || pointRows.Select(row => row.Point).Distinct().Count() != pointRows.Length
                || pointRows.Any(row => !row.Point.IsValid
                    || row.Position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse)
                    || !turnouts.ContainsKey(row.Point)))
                return "route_path_hold_invalid";
            // An id already in use is refused rather than replaced; growing an existing hold goes
            // through ExtendPathHold.
            if (pathHolds.ContainsKey(holdId)) return "route_path_hold_exists";
            if (pathHolds.Count >= MaximumPathHolds) return "route_path_hold_capacity";
            var blockSet = blockRows.ToFrozenSet();
            var pointMap = pointRows.ToFrozenDictionary(row => row.Point, row => row.Position);
            // When a stood-in set is already recorded for this id, it is passed to the refusal
            // check and reused for the new hold instead of being recomputed.
            var firstAsk = firstAsks.GetValueOrDefault(holdId);
            // A genuine first ask observes safety before it may claim or latch;
            // a replay must recognize its own completed/displayed/scanned hold
            // rather than turn the new trap terminal against its prior grant.
            if (PathHoldRefusal(blockRows, pointMap, trainId, ownBlocks, firstAsk, beside)
                is { } holdRefusal) return holdRefusal;
            // A dark block is grantable only where it is permissive and still
            // grantable to this train; protected blocks and fouled points refuse.
            if (occupancy.UseCurrentRouteView(view => blockSet.Any(id =>
                    !view.Blocks.TryGetValue(id, out var state)
                    || (!state.Known && (!permissiveBlocks.Contains(id)
                        || !DarkGrantable(id, view, trainId))))
                || view.FreightProtection.ProtectedBlockIds.Overlaps(blockSet)
                || pointMap.Keys.Any(point => view.FreightProtection.FouledTurnoutNodeIds.Contains(point.NodeId))
                || view.TrackWorkProtection.ProtectedBlockIds.Overlaps(blockSet)))
                return "route_path_block_occupied";
            // The version is reserved before anything changes and assigned only once the hold and
            // its dark grants are in place.
            var reservedVersion = NextLiveVersion();
            // The first hold for an ask installs its replayable stood-in
            // result atomically with that hold.
            if (firstAsk is null)
            {
                // Oldest ids are dequeued until the map drops below 4096 entries; an id whose hold
                // is still live goes back to the tail, so only released ids lose their record.
                while (firstAsks.Count >= 4096 && firstAskOrder.TryDequeue(out var releasedHold))
                {
                    if (pathHolds.ContainsKey(releasedHold)) firstAskOrder.Enqueue(releasedHold);
                    else firstAsks.Remove(releasedHold);
                }
                // The stood-in set is stored both in firstAsks and, below, as the hold's StoodIn,
                // so a later extension checks against the same set.
                firstAsks[holdId] = firstAsk = StandingBlocks(blockRows, trainId, ownBlocks, beside).ToFrozenSet();
                firstAskOrder.Enqueue(holdId);
                // Trimming rebuilds one key per live row once the queue holds
                // mostly stale ids, so releases stay amortized O(1).
                TrimFirstAskOrder();
            }
            pathHolds.Add(holdId, new(holdId, trainId, blockSet, pointMap)
            {
                Dispatched = dispatched,
                StoodIn = firstAsk
            });
            // Only dark blocks that passed the occupancy check reach this grant; the lambda
            // returns true just to give UseCurrentRouteView a result.
            occupancy.UseCurrentRouteView(view => { GrantDarkHolds(blockSet, trainId, view); return true; });
            version = reservedVersion;
            InvalidateApproachPreparation();
            return null;
        }
    }

    internal string? ExtendPathHold(Guid epoch, Guid holdId, string trainId,
        IReadOnlyCollection<Guid> blocks, IReadOnlyCollection<(TurnoutIdentity Point,
            TurnoutPosition Position)> points, IReadOnlySet<Guid> permissiveBlocks,
        IReadOnlySet<Guid>? ownBlocks = null, IReadOnlySet<string>? beside = null)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(permissiveBlocks);
        var blockRows = blocks.Take(4097).ToArray();
        var pointRows = points.Take(4097).ToArray();
        lock (gate)
        {
            if (!Current(epoch)) return "route_runtime_stale";
            if (HoldReason is { } capacity) return capacity;
            // Only an existing hold can be extended, and a hold belonging to another train gets
            // the same "exists" reason as an id clash in AcquirePathHold.
            if (!pathHolds.TryGetValue(holdId, out var existing))
                return "route_path_hold_unknown";
            if (existing.TrainId != trainId) return "route_path_hold_exists";
            // Unlike acquisition, empty or repeated rows are not refused: repeated blocks collapse
            // in the frozen set, and an empty request ends as a no-op success.
            if (blockRows.Length > 4096 || pointRows.Length > 4096
                || pointRows.Any(row => !row.Point.IsValid
                    || row.Position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse)
                    || !turnouts.ContainsKey(row.Point)))
                return "route_path_hold_invalid";
            var newBlocks = blockRows.Where(id => !existing.Blocks.Contains(id)).ToFrozenSet();
            var newPoints = new Dictionary<TurnoutIdentity, TurnoutPosition>();
            // With A held Normal, asking A Reverse refuses as point_held, asking A Normal again is
            // skipped, and asking B Normal and B Reverse together refuses as invalid.
            foreach (var (point, position) in pointRows)
            {
                if (existing.Points.TryGetValue(point, out var held))
                {
                    if (held != position) return "route_path_point_held";
                    continue;
                }
                if (newPoints.TryGetValue(point, out var staged) && staged != position)
                    return "route_path_hold_invalid";
                newPoints[point] = position;
            }
            // A request that adds nothing succeeds without consuming a version or invalidating
            // approach preparation.
            if (newBlocks.Count == 0 && newPoints.Count == 0) return null;
            var newPointMap = newPoints.ToFrozenDictionary();
            // Only the new blocks, in request order, and the new points are rechecked; resources
            // already held are not re-tested, and the hold's original StoodIn set is reused.
            if (PathHoldRefusal(blockRows.Where(newBlocks.Contains).ToArray(),
                    newPointMap, trainId, ownBlocks, existing.StoodIn, beside)
                is { } extensionRefusal) return extensionRefusal;
            if (occupancy.UseCurrentRouteView(view => newBlocks.Any(id =>
                    !view.Blocks.TryGetValue(id, out var state)
                    || (!state.Known && (!permissiveBlocks.Contains(id)
                        || !DarkGrantable(id, view, trainId))))
                || view.FreightProtection.ProtectedBlockIds.Overlaps(newBlocks)
                || newPointMap.Keys.Any(point => view.FreightProtection.FouledTurnoutNodeIds.Contains(point.NodeId))
                || view.TrackWorkProtection.ProtectedBlockIds.Overlaps(newBlocks)))
                return "route_path_block_occupied";
            var reservedVersion = NextLiveVersion();
            // The dark grants and the replacement of the hold record both happen under the same
            // lock, so no reader sees one without the other.
            occupancy.UseCurrentRouteView(view => { GrantDarkHolds(newBlocks, trainId, view); return true; });
            // A path hold may advance within its own train's leader lifetime;
            // foreign resources and every covered turnout still refuse.
            pathHolds[holdId] = existing with
            {
                Blocks = existing.Blocks.Concat(newBlocks).ToFrozenSet(),
                Points = existing.Points.Concat(newPointMap).ToFrozenDictionary(row => row.Key, row => row.Value)
            };
            version = reservedVersion;
            InvalidateApproachPreparation();
            return null;
        }
    }

    private void TrimFirstAskOrder()
    {
        // Trimming runs only when the queue is longer than 2 × live entries + 16; with 10 recorded
        // asks it waits until the queue exceeds 36 ids.
        if (firstAskOrder.Count <= 2 * firstAsks.Count + 16) return;
        // Distinct keeps each id's first occurrence, so retained ids stay in their original
        // oldest-first order.
        var rows = firstAskOrder.Where(firstAsks.ContainsKey).Distinct().ToArray();
        firstAskOrder.Clear();
        foreach (var row in rows) firstAskOrder.Enqueue(row);
    }

    internal int FirstAskOrderCountForTest { get { lock (gate) return firstAskOrder.Count; } }

    internal void ReleasePathHold(Guid holdId)
    {
        lock (gate)
        {
        // The first-ask record is dropped even when no hold exists; after that, an unknown id has
        // nothing else to release.
        if (firstAsks.Remove(holdId)) TrimFirstAskOrder();
        if (!pathHolds.ContainsKey(holdId)) return;
        // An active hold's exit changes bounded claim admission atomically
        // with its block/point reservations.
        if (active)
        {
            // The version is reserved first so the removal and the published version change
            // together under the lock.
            var reservedVersion = NextLiveVersion();
            pathHolds.Remove(holdId);
            version = reservedVersion;
            InvalidateApproachPreparation();
            return;
        }
        // An inactive runtime removes the hold without publishing a version.
        pathHolds.Remove(holdId);
        }
    }

    /// <summary>
    /// Keeps only the listed blocks and points of a hold; a hold left with neither is released.
    /// False when the runtime is stale or the hold is unknown.
    /// </summary>
    internal bool ShrinkPathHold(Guid epoch, Guid holdId, IReadOnlyCollection<Guid> keepBlocks,
        IReadOnlyCollection<TurnoutIdentity> keepPoints)
    {
        ArgumentNullException.ThrowIfNull(keepBlocks);
        ArgumentNullException.ThrowIfNull(keepPoints);
        lock (gate)
        {
            if (!Current(epoch) || !pathHolds.TryGetValue(holdId, out var existing)) return false;
            // The keep lists only filter, so ids not in the hold are ignored and a shrink can
            // never grow a hold; holding {A,B} and keeping {B,C} leaves {B}.
            var blocks = existing.Blocks.Where(keepBlocks.Contains).ToFrozenSet();
            var points = existing.Points.Where(row => keepPoints.Contains(row.Key))
                .ToFrozenDictionary(row => row.Key, row => row.Value);
            // Keeping everything returns true without touching the version.
            if (blocks.Count == existing.Blocks.Count && points.Count == existing.Points.Count) return true;
            // While inactive, the current version is reused and the assignment below is skipped.
            var reservedVersion = active ? NextLiveVersion() : version;
            if (blocks.Count == 0 && points.Count == 0)
            {
                pathHolds.Remove(holdId);
                // A hold emptied by shrinking also loses its first-ask record, the same as on
                // release.
                if (firstAsks.Remove(holdId)) TrimFirstAskOrder();
            }
            else
            {
                pathHolds[holdId] = existing with { Blocks = blocks, Points = points };
            }
            if (active)
            {
                version = reservedVersion;
                InvalidateApproachPreparation();
            }
            return true;
        }
    }

    /// <summary>
    /// The frozen copy is taken under the lock, so callers can read it afterwards without holding
    /// gate.
    /// </summary>
    internal IReadOnlyDictionary<Guid, InterlockingPathHold> CapturePathHolds()
    { lock (gate) return pathHolds.ToFrozenDictionary(); }
    internal string? PathHoldTrain(TurnoutIdentity point)
    { lock (gate) return PathHoldOwner(point)?.TrainId; }
    /// <summary>
    /// Ordering by HoldId makes the owner deterministic when several holds touch one machine; a
    /// shared turnout matches any hold that has a point on the same machine.
    /// </summary>
    private InterlockingPathHold? PathHoldOwner(TurnoutIdentity point) =>
        pathHolds.Values.OrderBy(row => row.HoldId).FirstOrDefault(row =>
            row.Points.ContainsKey(point) || (machines.IsShared(point)
                && machines.AnySame(row.Points.Keys, point)));

    private string? PathHoldRefusal(IReadOnlyList<Guid> blocks, IReadOnlyDictionary<TurnoutIdentity, TurnoutPosition> points,
        string trainId, IReadOnlySet<Guid>? ownBlocks, IReadOnlySet<Guid>? stoodIn, IReadOnlySet<string>? beside)
    {
        // Block refusal comes first, then the point checks in the order below; the first reason
        // found is returned.
        if (BlockReservationRefusal(blocks, trainId, ownBlocks, stoodIn, beside) is { } claimRefusal)
            return claimRefusal;
        // Holds belonging to the same train never block its own points.
        foreach (var hold in pathHolds.Values.OrderBy(row => row.HoldId))
            if (hold.TrainId != trainId && hold.Points.Keys.Any(held => machines.AnySame(points.Keys, held)))
                return "route_path_point_held";
        // A claim of the same train is tolerated only if its route commands the same position,
        // compared by the enum's name against the route's string value with ordinal comparison.
        foreach (var (routeId, claim) in claims.OrderBy(row => row.Key))
            if (RouteClaimPolicy.ClaimsResources(claim.Phase)
                && definitions[routeId].Turnouts.Any(row => points.Any(wanted =>
                    machines.Same(wanted.Key, row.Key)
                    && (claim.TrainId != trainId
                        || !string.Equals(row.Value, wanted.Value.ToString(), StringComparison.Ordinal)))))
                return "route_path_point_claimed";
        // Pruning before the scan keeps lapsed write reservations from refusing; a live one
        // refuses regardless of its train or position.
        PruneWriteReservations();
        foreach (var reservation in writeReservations.Values)
            if (definitions.TryGetValue(reservation.RouteId, out var route)
                && route.Turnouts.Keys.Any(point => machines.AnySame(points.Keys, point)))
                return "route_path_point_claimed";
        // Standalone turnout publishers fold their held position
        // into the same set, so a train cannot take a point that any
        // sender has telegraphed.
        if (directPointReservations.Values.Any(point => machines.AnySame(points.Keys, point)))
            return "route_path_point_claimed";
        return null;
    }

    private string? PathHoldConflict(SignalRoutePlan route, string trainId)
    {
        foreach (var hold in pathHolds.Values.OrderBy(row => row.HoldId))
        {
            // An empty trainId skips no hold, so every hold can conflict; block overlap is
            // reported before turnout overlap.
            if (trainId.Length != 0 && hold.TrainId == trainId) continue;
            if (hold.Blocks.Overlaps(route.Blocks)) return "route_path_block_held";
            // (re)aligning one turnout would move a held train's machine
            // under it; a shared turnout folds the other traffic's
            // commanded position into the same conflict.
            if (route.Turnouts.Keys.Any(point =>
                    machines.AnySame(hold.Points.Keys, point)))
                return "route_path_point_held";
        }
        return null;
    }

    /// <summary>
    /// Plain requests forward to AlignAsync with the flag false and no held selection.
    /// </summary>
    internal Task<RouteRuntimeResult> RequestAsync(Guid epoch, Guid routeId, string trainId,
        Guid? allowedOccupiedBlock, ManualSwitchActor actor, double fastClockMinutes = 5,
        double timeRatio = 1, CancellationToken cancellation = default,
        NativePhysicalRouteAdmission? admission = null, bool automatic = false) =>
        AlignAsync(epoch, routeId, trainId, allowedOccupiedBlock, actor, fastClockMinutes, timeRatio,
            false, cancellation, null, admission, automatic);

    internal async Task<RouteRuntimeResult> ContinueOwnedRouteAsync(Guid epoch, Guid routeId,
        NativePhysicalRouteAdmission admission, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(admission);
        // The selection is captured under the lock and used after it, because the awaited
        // alignment cannot run inside a lock statement.
        HeldCompletionSelection? selection = null;
        lock (gate)
        {
            if (!Current(epoch)) return RouteRuntimeResult.Refuse("route_runtime_stale");
            // The admission must reconcile an owned claim, the claim must exist with a tenure
            // equal to the admission's, and the admission must match this runtime, route and
            // train.
            if (!admission.ReconcilesOwnedClaim || !claims.TryGetValue(routeId, out var claim)
                || claim.TenureId is not { } tenure || admission.ClaimTenure != tenure
                || !admission.Matches(this, routeId, claim.TrainId))
                return RouteRuntimeResult.Refuse("route_operating_admission_invalid");
            if (PhysicalAdmissionReason(routeId, claim.TrainId,
                    claim.Phase == SignalRoutePhase.HeldPendingManual, admission) is { } admissionRefusal)
                return RouteRuntimeResult.Refuse(admissionRefusal);
            // A claim in any other phase needs no continuation, so it reports success with empty
            // result lists.
            if (claim.Phase != SignalRoutePhase.HeldPendingManual)
                return new RouteRuntimeResult(true, null, [], [], []);
            // Without anything powered on the route, ContinueHeldManualOwned finishes the
            // continuation while the lock is still held.
            if (!HasPowered(definitions[routeId]))
                return ContinueHeldManualOwned(epoch, routeId, admission);
            selection = TryCaptureHeldSelection(
                new KeyValuePair<Guid, RouteClaimState>(routeId, claim), true);
            // When no selection can be captured, a route still pending manual action counts as
            // success; otherwise the alignment is treated as stale.
            if (selection is null)
                return PendingManual(definitions[routeId]).Length != 0
                    ? new RouteRuntimeResult(true, null, [], [], [])
                    : RouteRuntimeResult.Refuse("route_alignment_stale");
        }
        // Alignment resumes with an empty train id, the flag true and the captured selection.
        return await AlignAsync(epoch, routeId, "", null, null, 0, 1, true, cancellation,
            selection, admission, false).ConfigureAwait(false);
    }
}
