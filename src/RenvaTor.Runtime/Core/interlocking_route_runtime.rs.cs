/*
 * Keeps an interlocking route runtime's dark-block holds, direct turnout reservations, direction
 * admissions and dispatcher-owned route claims, with the entry points that read or change this
 * state taking the shared gate lock. Changes follow one pattern: check the epoch and the request,
 * reserve the next version with NextLiveVersion before touching state, apply the change, then
 * store the version and call InvalidateApproachPreparation. A dark hold is granted, marked entered
 * and committed, and is removed either by explicit calls or by RefreshDarkHolds from observed
 * block occupancy. A direction admission is registered per route and rechecked before and after
 * publication. It becomes invalid when cancelled, when its route's claim is replaced or when the
 * movement version moves. Dispatcher claims are activated, reconciled, released or taken over by a
 * human only while the exact receipt object still matches.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// Reserves the next version number without storing it, so a caller can call this before
    /// mutating and a capacity failure throws while state is untouched; callers assign version =
    /// next only after their change. With maximumVersion 10, version 7 yields 8, while version 8 or
    /// 9 throws route_revision_capacity.
    /// </summary>
    private long NextLiveVersion()
    {
        if (version >= maximumVersion - 1)
        {
            throw new InvalidOperationException("route_revision_capacity");
        }

        return version + 1;
    }

    /// <summary>
    /// When set at construction, RefreshDarkHolds switches to the owner-proved rule: holds are
    /// never marked entered from observation and, short of a known empty block, are released only
    /// when neither entered, committed nor covered by another claim or path hold of the train.
    /// </summary>
    internal bool DarkHoldsProvedByOwner { get; init; }
    /// <summary>
    /// Copies the hold table into a frozen dictionary under the gate, so the caller gets a snapshot
    /// that later grants, commits or releases do not change.
    /// </summary>
    internal IReadOnlyDictionary<Guid, InterlockingDarkHold> CaptureDarkHolds()
    {
        lock (gate)
        {
            return darkHolds.ToFrozenDictionary();
        }
    }

    /// <summary>
    /// Returns DarkBlockHeld when any of <paramref name="blocks"/> is
    /// held for another train, else null.
    /// </summary>
    private string DarkHoldConflict(IEnumerable<Guid> blocks, string trainId)
    {
        // Empty input yields null; a block held by the same train is not a conflict, so a train
        // may ask again for its own blocks.
        return blocks.Any(id => darkHolds.TryGetValue(id, out var h) && h.TrainId != trainId)
            ? DarkBlockHeld
            : null;
    }

    // operations.protocol.train_structure_truth: a dark block is grantable
    // to a train only while no other train occupies it.
    private static bool DarkGrantable(
        Guid blockId,
        RouteOccupancyView view,
        string trainId)
        => !BlockTrains.Other(
            view.OccupyingTrains.GetValueOrDefault(blockId), trainId);

    /// <summary>
    /// Only blocks listed in darkBlocks are considered, and a block already held by the same train
    /// keeps its existing hold with its entered and committed flags. A new hold starts entered when
    /// BlockTrains.Holds finds the train among the block's occupying trains. Neither the gate nor
    /// the version is handled here, so the caller must take care of both.
    /// </summary>
    private void GrantDarkHolds(
        IEnumerable<Guid> blocks,
        string trainId,
        RouteOccupancyView view)
    {
        foreach (var blockId in blocks.Where(darkBlocks.Contains))
        {
            if (darkHolds.TryGetValue(blockId, out var existing) &&
                existing.TrainId == trainId)
            {
                continue;
            }

            darkHolds[blockId] = new InterlockingDarkHold(
                blockId,
                trainId,
                BlockTrains.Holds(
                    view.OccupyingTrains.GetValueOrDefault(blockId),
                    trainId));
        }
    }

    /// <summary>
    /// Enters/releases dark holds from observed block membership.
    /// operations.protocol.stale_hold_determinism
    /// operations.protocol.train_structure_truth
    /// </summary>
    private bool RefreshDarkHolds(RouteOccupancyView view)
    {
        // Returns false at once when nothing is held, so a refresh with no dark holds never
        // reports a change.
        if (darkHolds.Count == 0)
        {
            return false;
        }

        var changed = false;
        // The holds are sorted by block id and copied to an array first: sorting fixes the order
        // in which holds are processed, and the copy lets the loop replace and remove entries of
        // darkHolds without breaking the enumeration.
        foreach (var hold in darkHolds.Values.OrderBy(row => row.BlockId).ToArray())
        {
            // A block missing from the view leaves observed null, which fails both pattern checks
            // below and is handled like an unknown block.
            view.Blocks.TryGetValue(hold.BlockId, out var observed);
            // heldHere needs a known, occupied block in which the hold's own train is recorded; an
            // occupied block carrying only another train does not count.
            var heldHere = observed is { Known: true, Occupied: true } &&
                BlockTrains.Holds(
                    view.OccupyingTrains.GetValueOrDefault(hold.BlockId),
                    hold.TrainId);
            bool releaseHold;
            // A block known to be empty releases the hold in every mode, even one that is
            // committed or entered.
            if (observed is { Known: true, Occupied: false })
            {
                releaseHold = true;
            }
            else if (DarkHoldsProvedByOwner)
            {
                // With owner-proved holds, a hold is released only when it
                // was neither entered nor committed and no other layer of
                // the same train covers the block.
                releaseHold = !hold.Entered && !hold.Committed &&
                    !DarkHoldCovered(hold);
            }
            else if (heldHere)
            {
                // Already entered: nothing changes, and this hold does not set changed.
                if (hold.Entered)
                {
                    continue;
                }

                // The first observation of the train on the block marks the hold entered without
                // releasing it.
                darkHolds[hold.BlockId] = hold with { Entered = true };
                changed = true;
                continue;
            }
            else if (hold.Entered)
            {
                // Observed absence after the train has genuinely occupied
                // the structure: release once the same train is known to
                // occupy another block.
                releaseHold = view.OccupyingTrains.Any(row =>
                    row.Key != hold.BlockId &&
                    BlockTrains.Holds(row.Value, hold.TrainId) &&
                    view.Blocks.TryGetValue(row.Key, out var route) && route.Known);
            }
            else
            {
                // Never entered: kept while a route or path hold of the
                // same train still covers the block.
                releaseHold = !DarkHoldCovered(hold);
            }

            // Removals and the entered marks above both set changed, which tells the caller the
            // hold table differs; this method itself does not move the version.
            if (releaseHold)
            {
                darkHolds.Remove(hold.BlockId);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// operations.protocol.issued_route_hold
    /// Commits the uncommitted dark holds of the train on the given blocks.
    /// </summary>
    internal bool CommitDarkHolds(
        Guid epoch,
        string trainId,
        IReadOnlyCollection<Guid> blocks)
    {
        lock (gate)
        {
            if (!Current(epoch))
            {
                return false;
            }

            // Picks only uncommitted holds of this train on the listed blocks, so committed holds
            // and holds of other trains are left alone; listed blocks without a hold are ignored
            // rather than created.
            var covered = darkHolds.Values
                .Where(row => row.TrainId == trainId &&
                              !row.Committed &&
                              blocks.Contains(row.BlockId))
                .ToArray();
            // With nothing to commit the call returns false and the version stays put, so
            // repeating a commit changes nothing.
            if (covered.Length == 0)
            {
                return false;
            }

            // Reserved before the loop so a capacity exception leaves every hold uncommitted.
            var next = NextLiveVersion();
            foreach (var hold in covered)
            {
                darkHolds[hold.BlockId] = hold with { Committed = true };
            }

            version = next;
            InvalidateApproachPreparation();
            return true;
        }
    }

    /// <summary>
    /// operations.protocol.recorded_occupant_continuity
    /// Holds and commits every given dark block for the train at once.
    /// Refused while any of the blocks is held for or occupied by another
    /// train; blocks the train already occupies count as entered.
    /// </summary>
    internal string HoldDarkCommitted(
        Guid epoch,
        IReadOnlyCollection<Guid> blocks,
        string trainId)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        lock (gate)
        {
            if (!Current(epoch))
            {
                return "route_runtime_stale";
            }

            // Every block must be a configured dark block; a single unknown id refuses the whole
            // request before any hold is touched.
            if (blocks.Any(id => !darkBlocks.Contains(id)))
            {
                return "route_request_invalid";
            }

            // A refusal only; the version is not moved so the actor can
            // retry the same grant instruction.
            var conflict = DarkHoldConflict(blocks, trainId);
            if (conflict != null)
            {
                return conflict;
            }

            // placedIn collects the requested blocks where the train is already recorded; it is
            // filled inside the occupancy callback and read afterwards to set each hold's entered
            // flag.
            var placedIn = new HashSet<Guid>();
            bool refused = occupancy.UseCurrentRouteView(view =>
            {
                // Only another train in a block refuses the hold.
                placedIn.UnionWith(blocks.Where(id => BlockTrains.Holds(
                    view.OccupyingTrains.GetValueOrDefault(id), trainId)));
                // Example: for blocks A and B, where A carries this train and B carries another
                // train, placedIn becomes {A}, DarkGrantable fails for B, and the whole request
                // returns route_path_block_occupied with nothing held.
                return blocks.Any(id => !DarkGrantable(id, view, trainId));
            });
            if (refused)
            {
                return "route_path_block_occupied";
            }

            var next = NextLiveVersion();
            foreach (var blockId in blocks)
            {
                // Any existing hold here belongs to this train, since DarkHoldConflict passed; it
                // becomes committed, keeps an earlier entered flag, and also becomes entered when
                // the train now occupies the block.
                if (darkHolds.TryGetValue(blockId, out var existing))
                {
                    darkHolds[blockId] = existing with
                    {
                        Committed = true,
                        Entered = existing.Entered || placedIn.Contains(blockId)
                    };
                }
                else
                {
                    // A new hold commits at once; it counts as entered when
                    // the train already occupies the block.
                    darkHolds[blockId] = new InterlockingDarkHold(
                        blockId, trainId, placedIn.Contains(blockId))
                    {
                        Committed = true
                    };
                }
            }

            version = next;
            InvalidateApproachPreparation();
            return null;
        }
    }

    /// <summary>
    /// operations.protocol.illegal_traversal_prevention
    /// Marks the train's existing dark hold on the block as entered. This
    /// does not create the hold.
    /// </summary>
    internal bool EnterDarkHold(Guid epoch, Guid blockId, string trainId)
    {
        lock (gate)
        {
            // A stale epoch, a missing hold, a hold of another train or an already entered hold
            // each refuse without moving the version, so repeating the call is harmless.
            if (!Current(epoch) ||
                !darkHolds.TryGetValue(blockId, out var hold) ||
                hold.TrainId != trainId ||
                hold.Entered)
            {
                return false;
            }

            var next = NextLiveVersion();
            darkHolds[blockId] = hold with { Entered = true };
            version = next;
            InvalidateApproachPreparation();
            return true;
        }
    }

    /// <summary>
    /// operations.protocol.illegal_traversal_prevention
    /// Removes the train's dark hold on the block.
    /// </summary>
    internal bool ReleaseDarkHold(Guid epoch, Guid blockId, string trainId)
    {
        lock (gate)
        {
            // The train must match; unlike ClearDarkBlock, this also removes a hold that was
            // neither entered nor committed.
            if (!Current(epoch) ||
                !darkHolds.TryGetValue(blockId, out var hold) ||
                hold.TrainId != trainId)
            {
                return false;
            }

            var next = NextLiveVersion();
            darkHolds.Remove(blockId);
            version = next;
            InvalidateApproachPreparation();
            return true;
        }
    }

    /// <summary>
    /// clear_delivery_validation: clears the dark hold of a block.
    /// Admissible only once the train has been observed ON the block
    /// (entered) or the hold was committed; a hold on a block the train
    /// has not reached is refused.
    /// </summary>
    internal string ClearDarkBlock(Guid epoch, Guid blockId, out string trainId)
    {
        // trainId is cleared first so every refusal leaves it null; only success reports the train
        // whose hold was removed.
        trainId = null;
        lock (gate)
        {
            if (!Current(epoch))
            {
                return "route_runtime_stale";
            }

            // No train is passed in: the hold is cleared for whichever train owns it, and that
            // owner is returned through trainId.
            if (!darkHolds.TryGetValue(blockId, out var hold))
            {
                return "dark_block_clear_not_held";
            }

            // A granted hold that is neither entered nor committed is refused, so clearing cannot
            // drop the hold ahead of a train still on its way to the block.
            if (!hold.Entered && !hold.Committed)
            {
                return "dark_block_clear_on_route";
            }

            var next = NextLiveVersion();
            darkHolds.Remove(blockId);
            version = next;
            InvalidateApproachPreparation();
            trainId = hold.TrainId;
            return null;
        }
    }

    /// <summary>
    /// Any route claim or path hold of the same train still covers the
    /// held block.
    /// </summary>
    private bool DarkHoldCovered(InterlockingDarkHold hold)
    {
        // Only claims whose phase RouteClaimPolicy.ClaimsResources accepts are counted, and the
        // definitions indexer expects every such route to have a definition; path holds match on
        // train and block membership alone.
        return claims.Any(row =>
                   RouteClaimPolicy.ClaimsResources(row.Value.Phase) &&
                   row.Value.TrainId == hold.TrainId &&
                   definitions[row.Key].Blocks.Contains(hold.BlockId))
               || pathHolds.Values.Any(row =>
                   row.TrainId == hold.TrainId && row.Blocks.Contains(hold.BlockId));
    }

    /// <summary>
    /// Reports the point's current lock facts under the gate, so a caller can pass them back in an
    /// admission for TryReserveDirectPoint to compare.
    /// </summary>
    internal NativeTurnoutMovementFacts CapturePointLock(
        TurnoutIdentity point,
        TurnoutPosition requested)
    {
        lock (gate)
        {
            return PointLockCore(point, requested);
        }
    }

    /// <summary>Reserves a fixed-capacity direct write for one point when no route, reservation or path hold conflicts.</summary>
    internal HardwareWriteUse TryReserveDirectPoint(
        NativeDirectTurnoutAdmission admission,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(admission);
        lock (gate)
        {
            // The admission must have been built against this runtime instance and its current
            // epoch, and the runtime must be active.
            if (!active || !ReferenceEquals(admission.Routes, this) ||
                admission.RuntimeEpoch != RuntimeEpoch)
            {
                reason = "route_runtime_stale";
                return null;
            }
            // An automation invocation must still be current for this
            // runtime, session and source.
            var invocation = admission.AutomationInvocation;
            // Without an automation invocation this step is skipped; with one, the invocation must
            // report no refusal and must name this runtime, the admission's session and the same
            // source object.
            if (invocation is not null &&
                (invocation.Refusal() is not null ||
                    invocation.RuntimeId != RuntimeEpoch ||
                    invocation.SessionId != admission.SessionId ||
                    !ReferenceEquals(invocation.Source, admission.Source)))
            {
                reason = "physical_automation_invocation_stale";
                return null;
            }
            // Recomputes the lock facts and compares them with those captured in the admission, so
            // the write is refused when the resource-claiming routes on this point's machine
            // differ from what the caller saw.
            var live = PointLockCore(admission.Point, admission.Position);
            if (!live.SameLock(admission.Facts))
            {
                reason = "turnout_direct_route_changed";
                return null;
            }

            // Reservations are pruned before the scan; every remaining write reservation whose
            // route uses this point's machine refuses the direct write.
            PruneWriteReservations();
            foreach (var reservation in writeReservations.Values)
            {
                if (definitions.TryGetValue(reservation.RouteId, out var route) &&
                    UsesMachine(route, admission.Point))
                {
                    reason = "route_turnout_conflict";
                    return null;
                }
            }
            // Allows only one direct reservation per machine at a time; machines.Same matches
            // different identities that share a machine as well as equal ones.
            foreach (var identity in directPointReservations.Values)
            {
                if (machines.Same(identity, admission.Point))
                {
                    reason = "route_turnout_conflict";
                    return null;
                }
            }
            // When a path hold owns the point, the write is admitted only if the admission carries
            // that hold's id and asks for the position the hold fixed; without a path hold this
            // step passes.
            var hold = PathHoldOwner(admission.Point);
            if (hold is not null &&
                (admission.PathHoldId != hold.HoldId ||
                HeldPosition(hold, admission.Point) != admission.Position))
            {
                reason = "route_path_point_held";
                return null;
            }
            // A write slot is taken only after every conflict check has passed; when none is free,
            // TryEnter returns null and the request is refused.
            var use = writes.TryEnter();
            if (use is null)
            {
                reason = "route_write_capacity_exceeded";
                return null;
            }

            // The reservation is keyed by the write use handed to the caller and blocks other
            // direct writes to the same machine until it is removed.
            directPointReservations.Add(use, admission.Point);
            InvalidateApproachPreparation();
            reason = null;
            return use;
        }
    }

    /// <summary>
    /// Counts claims in a resource-claiming phase whose plan uses the point's machine. Zero claims
    /// give (false, true, no route), one gives (true, true, that route id), and two or more give
    /// (true, false, no route). For example, when routes R1 and R2 both claim the machine, count
    /// reaches 2 and no route id is reported, even though route last held R2. The caller must hold
    /// the gate.
    /// </summary>
    private NativeTurnoutMovementFacts PointLockCore(
        TurnoutIdentity point,
        TurnoutPosition requested)
    {
        Guid? route = null;
        var count = 0;
        foreach (var active in claims)
        {
            if (RouteClaimPolicy.ClaimsResources(active.Value.Phase) &&
                definitions.TryGetValue(active.Key, out var plan) &&
                UsesMachine(plan, point))
            {
                count++;
                route = active.Key;
            }
        }

        // The switch state is read for the point's node and attached in each of the three cases.
        var switchState = occupancy.ReadSwitch(point.NodeId);
        return count == 0
            ? new NativeTurnoutMovementFacts(point, requested, false, true, null)
            {
                Switch = switchState
            }
            : count == 1
                ? new NativeTurnoutMovementFacts(point, requested, true, true, route)
                {
                    Switch = switchState
                }
                : new NativeTurnoutMovementFacts(
                    point,
                    requested,
                    true,
                    false,
                    null)
                {
                    Switch = switchState
                };
    }

    /// <summary>
    /// A route uses the point when it lists that identity itself, or when the point is on a shared
    /// machine and one of the route's turnouts is the same machine; because &amp;&amp; binds before
    /// ||, the machine comparison runs only for shared machines.
    /// </summary>
    private bool UsesMachine(SignalRoutePlan route, TurnoutIdentity point)
        => route.Turnouts.ContainsKey(point) ||
            machines.IsShared(point) && machines.AnySame(route.Turnouts.Keys, point);

    /// <summary>
    /// Prefers the exact identity in the hold; otherwise takes the position of the first held point
    /// on the same machine.
    /// </summary>
    private TurnoutPosition HeldPosition(InterlockingPathHold hold, TurnoutIdentity point)
        => hold.Points.TryGetValue(point, out var position)
            ? position
            : hold.Points.First(row => machines.Same(row.Key, point)).Value;

    private DirectionAdmission BeginDirectionAdmission(
        Guid routeId,
        string trainId,
        Guid? origin,
        out string refusal,
        RouteAlignment alignment = null,
        FrozenSet<Guid> nativeOccupiedBlocks = null,
        DispatcherAssignmentLease dispatcher = null,
        NativeAutomationRouteCall automation = null,
        bool darkPermissive = false)
    {
        RequireApproachGuard();
        // One admission per route: a second admission for the same route is refused until the
        // first one ends.
        if (directionAdmissions.ContainsKey(routeId))
        {
            refusal = "route_direction_in_progress";
            return null;
        }

        // At most 1024 admissions may be pending across all routes.
        if (directionAdmissions.Count >= 1024)
        {
            refusal = "route_direction_capacity";
            return null;
        }

        // The admission captures the current claim object and movementVersion;
        // DirectionAdmissionReason later compares them to detect a replaced claim or a movement
        // version change.
        var admission = new DirectionAdmission(
            routeId,
            trainId,
            origin,
            claims[routeId],
            movementVersion,
            alignment,
            nativeOccupiedBlocks,
            dispatcher,
            automation)
        {
            DarkPermissive = darkPermissive
        };
        directionAdmissions.Add(routeId, admission);
        InvalidateApproachPreparation();
        refusal = null;
        return admission;
    }

    private string DirectionAdmissionReason(DirectionAdmission frame)
    {
        if (!active)
        {
            return "route_runtime_stale";
        }
        // The frame must still be the registered admission object for its route, must not be
        // cancelled, and must rest on the same claim object and movement version; any difference
        // reports route_direction_cancelled.
        if (!ReferenceEquals(directionAdmissions.GetValueOrDefault(frame.RouteId), frame) ||
            frame.Cancelled ||
            !ReferenceEquals(claims[frame.RouteId], frame.Claim) ||
            frame.MovementVersion != movementVersion)
        {
            return "route_direction_cancelled";
        }
        var invocation = frame.Automation;
        if (invocation is not null)
        {
            var exact = AutomationCallReason(
                invocation, frame.RouteId, frame.TrainId);
            if (exact is not null)
            {
                return exact;
            }
            // The issuer confirmation runs between two checks of the call, so a confirmation that
            // alters the route's claim state is still caught.
            var reservation = invocation.Issuer.ConfirmAutomationRouteCurrent(
                invocation);
            if (reservation is not null)
            {
                return reservation;
            }
            // The call must still be this route's live claim after the
            // confirmation.
            exact = AutomationCallReason(
                invocation, frame.RouteId, frame.TrainId);
            if (exact is not null)
            {
                return exact;
            }
        }
        // With no dispatcher, or a current one, the result is HoldReason, which admits when it is
        // null.
        return frame.Dispatcher is null || frame.Dispatcher.IsCurrent
            ? HoldReason
            : "dispatcher_assignment_changed";
    }

    internal void RequireDirectionAdmission(
        DirectionAdmission frame,
        ManualTurnoutRuntime expectedManual,
        Guid epoch,
        Guid routeId)
    {
        RequireApproachGuard();
        // A null frame, a different manual runtime, another epoch or a frame for another route are
        // all refused as a cancelled direction.
        if (frame is null ||
            !ReferenceEquals(expectedManual, manual) ||
            epoch != RuntimeEpoch ||
            frame.RouteId != routeId)
        {
            throw new RouteDirectionRefusedException("route_direction_cancelled");
        }

        var reason = DirectionAdmissionReason(frame);
        if (reason is not null)
        {
            throw new RouteDirectionRefusedException(reason);
        }
    }

    internal void RequireDirectionPublication(
        DirectionAdmission frame,
        ManualTurnoutRuntime expectedManual,
        Guid epoch,
        Guid routeId)
    {
        // The admission is checked both before and after the publication tests, so the tests are
        // bracketed by an admission that is still valid.
        RequireDirectionAdmission(frame, expectedManual, epoch, routeId);
        var alignment = frame.Alignment;
        // Without an alignment only the native clear reason is checked. With one, the tests run
        // inside the powered batch and the occupancy view, in this order: device snapshot active
        // and at the batch's device version, alignment reason, current route inputs, and finally
        // ClearReason for the route.
        var publicationRefusal = alignment is null
            ? occupancy.UseCurrentRouteView(view =>
                NativeDirectionClearReason(frame, view))
            : powered.UseBatchCurrent(alignment.Batch, () =>
                occupancy.UseCurrentRouteView(view =>
                {
                    var observed = powered.Snapshot();
                    if (!observed.Active || observed.Version != alignment.Batch.DeviceVersion)
                    {
                        return "turnout_batch_stale";
                    }

                    var alignmentRefusal = AlignmentReason(alignment);
                    if (alignmentRefusal is not null)
                    {
                        return alignmentRefusal;
                    }

                    if (!powered.RouteInputsCurrent(alignment))
                    {
                        return "route_hardware_input_stale";
                    }

                    return ClearReason(
                        definitions[routeId], view, frame.TrainId, frame.Origin,
                        false);
                }),
                static refusal => refusal);
        if (publicationRefusal is not null)
        {
            throw new RouteDirectionRefusedException(publicationRefusal);
        }

        // Checked again after the views have been used, so a cancellation or claim change while
        // the tests ran still refuses the publication.
        RequireDirectionAdmission(frame, expectedManual, epoch, routeId);
    }

    private void EndDirectionAdmission(DirectionAdmission frame)
    {
        // Removes the entry only when the registered admission is this exact frame, so ending an
        // old frame leaves a newer admission for the same route in place.
        if (ReferenceEquals(directionAdmissions.GetValueOrDefault(frame.RouteId), frame))
        {
            directionAdmissions.Remove(frame.RouteId);
            InvalidateApproachPreparation();
        }
    }

    private void CancelDirectionAdmission(Guid routeId)
    {
        // The admission stays registered and keeps the route's slot busy until
        // EndDirectionAdmission; the flag makes DirectionAdmissionReason refuse it.
        if (directionAdmissions.TryGetValue(routeId, out var admission))
        {
            admission.Cancelled = true;
            InvalidateApproachPreparation();
        }
    }

    private string DirectionConflict(SignalRoutePlan route, string trainId)
    {
        // Each other pending admission is tested with ConflictWith against its own route and
        // train; the route's own admission is skipped, and the first overlap reason found is
        // returned.
        foreach (var pending in directionAdmissions.Values)
        {
            if (pending.RouteId == route.Id)
            {
                continue;
            }

            var overlapReason = ConflictWith(
                route, trainId, definitions[pending.RouteId], pending.TrainId);
            if (overlapReason is not null)
            {
                return overlapReason;
            }
        }

        return null;
    }

    internal void BindPhysicalDispatcherIssuer(DispatcherAssignmentIssuer issuer)
    {
        ArgumentNullException.ThrowIfNull(issuer);
        lock (gate)
        {
            // Binding needs an active runtime with powered output composed.
            if (!active || powered is null)
            {
                throw new InvalidOperationException("dispatcher_powered_output_not_composed");
            }

            // Once either issuer field is set, only that same issuer may be bound; a different one
            // throws.
            if (dispatcherIssuer is not null && !ReferenceEquals(dispatcherIssuer, issuer) ||
                physicalDispatcherIssuer is not null && !ReferenceEquals(physicalDispatcherIssuer, issuer))
            {
                throw new InvalidOperationException("dispatcher_assignment_scope_changed");
            }
            // Binding the already bound issuer again returns without moving the version.
            if (ReferenceEquals(physicalDispatcherIssuer, issuer))
            {
                return;
            }
            // Binding waits until no alignment or direction admission is pending, then sets both
            // issuer fields to the same object under a new version.
            if (alignments.Count != 0 || directionAdmissions.Count != 0)
            {
                throw new InvalidOperationException("route_alignment_in_progress");
            }

            version = NextLiveVersion();
            dispatcherIssuer = issuer;
            physicalDispatcherIssuer = issuer;
            InvalidateApproachPreparation();
        }
    }

    private string PhysicalDispatcherReason(DispatcherAssignmentLease assignment, SignalRoutePlan route)
    {
        // No assignment means no dispatcher rule applies, so null admits.
        if (assignment is null)
        {
            return null;
        }
        if (physicalDispatcherIssuer is null)
        {
            return "dispatcher_powered_output_not_composed";
        }
        // The assignment must come from the issuer bound to this runtime.
        if (!ReferenceEquals(physicalDispatcherIssuer, assignment.Issuer))
        {
            return "dispatcher_assignment_scope_changed";
        }

        return DispatcherRequestReason(assignment.Actor, RuntimeEpoch, route);
    }

    internal HardwareWriteResult WriteDispatcherTurnoutWhileCurrent(
        RouteAlignment alignment,
        Func<HardwareWriteResult> write)
    {
        var assignment = alignment.Dispatcher;
        if (assignment is null)
        {
            // Alignments without a dispatcher write directly.
            return write();
        }
        if (!ReferenceEquals(alignment.Source, this) ||
            !ReferenceEquals(physicalDispatcherIssuer, assignment.Issuer))
        {
            return HardwareWriteResult.Refuse("dispatcher_assignment_scope_changed");
        }

        // The write runs through the assignment's Publish, with a dispatcher_assignment_changed
        // refusal as the alternative result.
        return assignment.Publish(write,
            () => HardwareWriteResult.Refuse("dispatcher_assignment_changed"));
    }

    // ================================================================
    // state.protocol.single_controller_authority: dispatcher activation,
    // reconciliation, release and human takeover.
    // ================================================================
    internal RouteRuntimeResult RequestDispatcher(
        Guid epoch,
        Guid routeId,
        string trainId,
        Guid? origin,
        DispatcherAssignmentLease assignment)
    {
        // Delegates to the general Request with the assignment's actor and two fixed numeric
        // arguments.
        return Request(epoch, routeId, trainId, origin,
            assignment.Actor,
            5d,
            1d);
    }

    /// <summary>
    /// Promotes the exact dispatcher-owned Locked claim to Active under
    /// the runtime lock.
    /// </summary>
    internal RouteRuntimeResult ActivateDispatcher(
        Guid epoch,
        DispatcherRouteClaim receipt)
    {
        lock (gate)
        {
            if (!ExactDispatcherClaim(receipt))
            {
                return RouteRuntimeResult.Refuse("dispatcher_route_claim_changed");
            }

            // Only a Locked claim advances to Active; AdvanceClaim receives the receipt so the
            // dispatcher claim travels with the result.
            return AdvanceClaim(epoch, receipt.RouteId, receipt.TrainId,
                SignalRoutePhase.Locked, SignalRoutePhase.Active, receipt);
        }
    }

    /// <summary>
    /// Re-reads and confirms an existing claim of the expected tenure
    /// without granting or withdrawing dispatcher authority: a Locked claim
    /// with confirmed points activates, an Active claim is confirmed.
    /// </summary>
    internal RouteRuntimeResult ReconcileOwnedClaim(
        Guid epoch,
        Guid routeId,
        string trainId,
        Guid expectedTenure,
        DispatcherRouteClaim receipt = null)
    {
        lock (gate)
        {
            if (!Current(epoch))
            {
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            }

            // The claim must exist, must be in a phase other than None, and must match both train
            // and tenure; a claim replaced under a new tenure is refused.
            if (!claims.TryGetValue(routeId, out var existing) ||
                existing.Phase == SignalRoutePhase.None ||
                existing.TrainId != trainId ||
                existing.TenureId != expectedTenure)
            {
                return RouteRuntimeResult.Refuse("route_claim_mismatch");
            }

            // Automation-owned claims are never reconciled here.
            if (automationClaims.ContainsKey(routeId))
            {
                return RouteRuntimeResult.Refuse("automation_route_takeover_required");
            }

            // A dispatcher-owned route needs the exact receipt and an assignment that still admits
            // the "route" action on this route id; a receipt offered for a route without a
            // dispatcher claim is refused.
            if (dispatcherClaims.ContainsKey(routeId))
            {
                if (!ExactDispatcherClaim(receipt) ||
                    receipt.Assignment.Refusal(epoch, LayoutId, "route", routeId.ToString("D")) is not null)
                {
                    return RouteRuntimeResult.Refuse("dispatcher_route_claim_changed");
                }
            }
            else if (receipt is not null)
            {
                return RouteRuntimeResult.Refuse("dispatcher_route_claim_changed");
            }

            var refusal = IncompleteOutputOf(routeId);
            if (refusal is not null)
            {
                return RouteRuntimeResult.Refuse(refusal);
            }

            // A Locked claim whose points are not yet confirmed succeeds without advancing, so
            // reconciliation can be run again later.
            if (existing.Phase == SignalRoutePhase.Locked)
            {
                if (!PointsConfirmedCore(routeId))
                {
                    return new RouteRuntimeResult(true) { DispatcherClaim = receipt };
                }

                return receipt is null
                    ? AdvanceClaim(epoch, routeId, trainId, SignalRoutePhase.Locked, SignalRoutePhase.Active, null)
                    : AdvanceClaim(epoch, routeId, trainId, SignalRoutePhase.Locked, SignalRoutePhase.Active, receipt);
            }

            if (existing.Phase == SignalRoutePhase.Active)
            {
                // An Active claim is confirmed through ConfirmLiveClaim, and the receipt is
                // attached to that result whether it succeeded or refused.
                var confirmed = ConfirmLiveClaim(epoch, routeId, existing);
                return receipt is null ? confirmed : confirmed with { DispatcherClaim = receipt };
            }

            // Any other phase succeeds without change.
            return new RouteRuntimeResult(true) { DispatcherClaim = receipt };
        }
    }

    /// <summary>
    /// Releases a dispatcher-owned claim while its assignment is still
    /// current and its blocks and switches are clear.
    /// </summary>
    internal RouteRuntimeResult ReleaseDispatcher(
        Guid epoch,
        DispatcherRouteClaim receipt)
    {
        lock (gate)
        {
            if (!Current(epoch))
            {
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            }

            if (!ExactDispatcherClaim(receipt))
            {
                return RouteRuntimeResult.Refuse("dispatcher_route_claim_changed");
            }

            // The assignment must still admit the "release-route" action for this route.
            var refusal = receipt.Assignment.Refusal(epoch, LayoutId, "release-route", receipt.RouteId.ToString("D"));
            if (refusal is not null)
            {
                return RouteRuntimeResult.Refuse(refusal);
            }

            // The occupancy checks and the release run together inside manual.ExecuteExclusive and
            // one current route view.
            return manual.ExecuteExclusive(epoch, () =>
                occupancy.UseCurrentRouteView(view =>
                {
                    var route = definitions[receipt.RouteId];
                    if (Blocked(route, view, "", null, false))
                    {
                        return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
                    }

                    var held = SwitchHeld(route, view);
                    if (held is not null)
                    {
                        return RouteRuntimeResult.Refuse(held);
                    }

                    // The release happens only inside the assignment's Publish, with
                    // dispatcher_assignment_changed as the alternative result; no manual switch
                    // requests are produced.
                    return receipt.Assignment.Publish(() =>
                    {
                        var transitions = new List<RouteTransition>();
                        var releases = new List<RouteReleaseDispatch>();
                        Release(receipt.RouteId, transitions, releases);
                        return new RouteRuntimeResult(
                            true, null,
                            transitions.AsReadOnly(),
                            Array.Empty<ManualSwitchRequest>(),
                            releases.AsReadOnly());
                    },
                    () => RouteRuntimeResult.Refuse("dispatcher_assignment_changed"));
                }));
        }
    }

    /// <summary>
    /// Human takeover: after the exact dispatcher assignment stopped being
    /// current, the verified human owns the claim afresh. The prior
    /// dispatcher ownership is removed. No hardware is touched.
    /// </summary>
    internal RouteRuntimeResult TakeOverDispatcher(
        Guid epoch,
        DispatcherRouteClaim receipt,
        ManualSwitchActor human)
    {
        lock (gate)
        {
            if (!Current(epoch))
            {
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            }

            // The taker must be a human actor: not acting for a dispatcher, allowed to direct, and
            // with a non-blank subject id.
            if (human is null || human.Dispatcher is not null || !human.MayDirect || string.IsNullOrWhiteSpace(human.SubjectId))
            {
                return RouteRuntimeResult.Refuse("dispatcher_human_takeover_required");
            }

            if (!ExactDispatcherClaim(receipt))
            {
                return RouteRuntimeResult.Refuse("dispatcher_route_claim_changed");
            }

            // Takeover applies only to a lapsed assignment; while the assignment is current the
            // dispatcher keeps ownership.
            if (receipt.Assignment.IsCurrent)
            {
                return RouteRuntimeResult.Refuse("dispatcher_assignment_still_current");
            }

            // Only the dispatcher ownership entry is removed; the claim itself stays in claims
            // with its train, phase and tenure unchanged.
            version = NextLiveVersion();
            dispatcherClaims.Remove(receipt.RouteId);
            InvalidateApproachPreparation();
            return new RouteRuntimeResult(true);
        }
    }

    internal bool DispatcherOwned(Guid routeId)
    {
        lock (gate)
        {
            return dispatcherClaims.ContainsKey(routeId);
        }
    }

    /// <summary>
    /// A receipt is exact only when this runtime issued it, it is still the registered object for
    /// its route, and the route's claim is live and for the same train; the claims indexer expects
    /// the route to have a claim entry.
    /// </summary>
    private bool ExactDispatcherClaim(DispatcherRouteClaim receipt)
        => receipt is not null &&
            ReferenceEquals(receipt.Owner, this) &&
            ReferenceEquals(dispatcherClaims.GetValueOrDefault(receipt.RouteId), receipt) &&
            claims[receipt.RouteId].Phase != SignalRoutePhase.None &&
            claims[receipt.RouteId].TrainId == receipt.TrainId;
}
