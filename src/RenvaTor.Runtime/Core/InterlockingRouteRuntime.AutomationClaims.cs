/*
 * Keeps two kinds of route authority in the interlocking runtime: movable-approach reservations
 * over blocks, and routes claimed on behalf of automation calls. The approach half builds a
 * block-to-route index once, checks owner and group leases by reference identity against the
 * current immutable `approachState`, and projects each new state into a snapshot whose revision is
 * kept under `approachLimits`. The automation half binds one live `activeAutomationCall` at a
 * time. It checks each receipt against `automationClaims` and `claims`, then moves claims between
 * Locked, Active, HeldPendingManual and ReleasePending. Public entry points take the `gate` lock;
 * the private helpers rely on the caller already holding it, and `RequireApproachGuard` and
 * `AutomationRoutePointReason` check this explicitly.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// Maps each layout block to the routes whose plans pass through it. For example, if routes R1
    /// and R2 both cross block A, the result holds A -&gt; [R1, R2], in `plans.Values` order. An
    /// empty or duplicate block id, or a route naming a block missing from the layout, throws
    /// `InvalidDataException`. Every layout block gets an entry, even with no routes, so later
    /// lookups fail only on blocks outside the layout.
    /// </summary>
    private static FrozenDictionary<Guid, ImmutableArray<Guid>> BuildApproachBlockRoutes(
        LayoutRuntimeDefinition captured,
        IReadOnlyDictionary<Guid, SignalRoutePlan> plans)
    {
        var result = new Dictionary<Guid, List<Guid>>();
        foreach (var block in captured.Blocks)
        {
            // `TryAdd` fails on a repeated id, so duplicates are rejected here rather than
            // silently merged.
            if (block.BlockId == Guid.Empty ||
                !result.TryAdd(block.BlockId, []))
            {
                throw new InvalidDataException("movable_approach_input_invalid");
            }
        }

        foreach (var route in plans.Values)
        {
            foreach (var block in route.Blocks)
            {
                if (!result.TryGetValue(block, out var routes))
                    throw new InvalidDataException("movable_approach_input_invalid");

                routes.Add(route.Id);
            }
        }

        return result.ToFrozenDictionary(
            static pair => pair.Key,
            static pair => pair.Value.ToImmutableArray());
    }

    /// <summary>
    /// Starting state: revision 0, route active, with no owners, groups or reservations. The last
    /// snapshot argument 1 matches the retired-unit formula in `ProjectApproaches`: zero held
    /// groups plus zero active owners plus one for the active route.
    /// </summary>
    private ApproachState EmptyApproachState()
    {
        var reserved = ImmutableDictionary<Guid, Guid>.Empty;
        var snapshot = new MovableApproachSnapshot(
            this,
            RuntimeEpoch,
            LayoutId,
            approachScope,
            0,
            true,
            ImmutableArray<MovableApproachOwnerObservation>.Empty,
            [],
            reserved,
            0,
            1);
        return new(
            ImmutableDictionary<Guid, ApproachOwnerAccount>.Empty,
            ImmutableDictionary<(Guid RouteId, long Token), Guid>.Empty,
            [],
            ImmutableDictionary<Guid, ApproachGroupAccount>.Empty,
            ImmutableDictionary<(Guid OwnerId, Guid GroupId), Guid>.Empty,
            [],
            ImmutableDictionary<Guid, MovableApproachTransferReceipt>.Empty,
            reserved,
            0,
            0,
            0,
            snapshot);
    }

    /// <summary>
    /// Builds the observable snapshot for a prospective state and returns that state with the
    /// snapshot attached. The input's own maps are left untouched, so callers can discard the
    /// result if a later check fails.
    /// </summary>
    private ApproachState ProjectApproaches(
        ApproachState next,
        long revision,
        bool routeActive,
        MovableApproachWork work)
    {
        // Charges the work budget for roughly everything the snapshot touches. The sum is widened
        // to long so large counts cannot overflow int.
        work.Scan((long)next.RetainedUnits + next.Reserved.Count + next.Owners.Count + 1L);
        // Capacity equals the order length, and `MoveToImmutable` requires the count to match
        // exactly. Every id in `OwnerOrder` must therefore exist in `Owners`, which the indexer
        // enforces.
        var owners = ImmutableArray.CreateBuilder<MovableApproachOwnerObservation>(
            next.OwnerOrder.Length);
        foreach (var owner in next.OwnerOrder)
        {
            var account = next.Owners[owner];
            owners.Add(new(
                owner,
                account.Lease.Binding,
                account.WithdrawnRevision));
        }
        var groups = ImmutableArray.CreateBuilder<MovableApproachGroupObservation>(
            next.GroupOrder.Length);
        foreach (var group in next.GroupOrder)
        {
            var account = next.Groups[group];
            var lease = account.Receipt;
            groups.Add(new(
                group,
                lease.Owner.OwnerId,
                lease.AcquiredRevision,
                lease.BlockIds,
                lease.Reason,
                account.Phase,
                account.Release?.ReleasedRevision ?? account.TransferredRevision,
                account.Successor?.GroupId));
        }
        // Units still reserved above the snapshot revision: one per held group, plus, while the
        // route is active, one per active owner and one for the route itself. For example, with 2
        // held groups and 3 active owners on an active route, the value is 6, so the revision may
        // be at most `MaximumRevision` - 6.
        var retired = next.HeldGroups + (routeActive ? next.ActiveOwners + 1L : 0);
        // Written as a subtraction from the maximum so the comparison itself cannot overflow.
        if (revision > approachLimits.MaximumRevision - retired)
            throw new InvalidOperationException("movable_approach_revision_capacity");

        var snapshot = new MovableApproachSnapshot(
            this,
            RuntimeEpoch,
            LayoutId,
            approachScope,
            revision,
            routeActive,
            owners.MoveToImmutable(),
            groups.MoveToImmutable(),
            next.Reserved,
            next.RetainedUnits,
            retired);
        return next with { Snapshot = snapshot };
    }

    /// <summary>
    /// Returns the next revision, keeping room for the future revisions that `units` may still
    /// consume. For example, with `heldGroups` 2, `activeOwners` 3, the route active and
    /// `MaximumRevision` 100, units is 6. The current revision must be below 94, and the result is
    /// current + 1.
    /// </summary>
    private long ApproachRevision(
        int heldGroups,
        int activeOwners,
        bool routeActive = true)
    {
        var units = heldGroups + (routeActive ? activeOwners + 1L : 0);
        // The first test rejects `units` that exceed the maximum outright, so the subtraction in
        // the second test cannot go negative.
        if (units > approachLimits.MaximumRevision ||
            approachState.Snapshot.Revision >=
                approachLimits.MaximumRevision - units)
        {
            throw new InvalidOperationException("movable_approach_revision_capacity");
        }
        return approachState.Snapshot.Revision + 1;
    }

    /// <summary>
    /// Returns the retained-unit total after adding `additional`, without storing it. For example,
    /// with 7 retained and a maximum of 10, `additional` 3 gives 10, while 4 or a negative value
    /// throws.
    /// </summary>
    private int ApproachReceiptUsage(int additional)
    {
        if (additional < 0 ||
            additional > approachLimits.MaximumRetainedUnits -
                approachState.RetainedUnits)
        {
            throw new InvalidOperationException("movable_approach_receipt_capacity");
        }
        return approachState.RetainedUnits + additional;
    }

    private void RequireApproachAdmission()
    {
        // Approach operations need both the runtime and the current snapshot to be active. A
        // closed snapshot refuses new work even while `active` is still true.
        if (!active || !approachState.Snapshot.RouteActive)
            throw new InvalidOperationException("movable_approach_runtime_stale");
        if (approachScope == null)
            throw new InvalidOperationException("movable_approach_disabled");
    }

    /// <summary>
    /// Resolves a caller's owner lease to its account. With `afterRetirement` the usual rule is
    /// inverted, and the runtime must already be fully retired, which allows cleanup after close.
    /// </summary>
    private ApproachOwnerAccount RequireApproachOwner(
        MovableApproachOwnerLease? owner,
        bool ownerActive,
        bool afterRetirement = false)
    {
        if (afterRetirement)
        {
            if (active || approachState.Snapshot.RouteActive)
                throw new InvalidOperationException("movable_approach_retirement_required");
        }
        else
        {
            RequireApproachAdmission();
        }
        // The lease must be the very object stored in the account, not just one with a matching
        // id. A lease from another runtime, scope or earlier state is therefore refused.
        if (owner == null ||
            !ReferenceEquals(owner.Source, this) ||
            owner.Scope != approachScope ||
            !approachState.Owners.TryGetValue(owner.OwnerId, out var account) ||
            !ReferenceEquals(account.Lease, owner))
        {
            throw new InvalidOperationException("movable_approach_owner_invalid");
        }
        // Withdrawn owners can still be resolved for read or cleanup paths, but not when the
        // caller needs an active owner.
        if (ownerActive && account.WithdrawnRevision != null)
            throw new InvalidOperationException("movable_approach_owner_withdrawn");
        return account;
    }

    /// <summary>
    /// Resolves a reservation receipt to its group account. The receipt must be the stored object
    /// and must belong, by reference, to the given owner lease.
    /// </summary>
    private ApproachGroupAccount RequireApproachGroup(
        MovableApproachOwnerLease owner,
        MovableApproachReservation? group)
    {
        if (group == null ||
            !ReferenceEquals(group.Source, this) ||
            !ReferenceEquals(group.Owner, owner) ||
            !approachState.Groups.TryGetValue(group.GroupId, out var account) ||
            !ReferenceEquals(account.Receipt, group))
        {
            throw new InvalidOperationException("movable_approach_group_invalid");
        }
        return account;
    }

    /// <summary>
    /// Each requested block must lie within the owner's permitted blocks. The membership test is
    /// charged to `work`.
    /// </summary>
    private void RequireApproachTargets(
        MovableApproachOwnerLease owner,
        ImmutableArray<Guid> blocks,
        MovableApproachWork work)
    {
        foreach (var block in blocks)
        {
            if (!MovableApproachInput.Contains(
                    owner.Binding.PermittedBlockIds,
                    block,
                    work))
            {
                throw new InvalidOperationException("movable_approach_target_outside_owner");
            }
        }
    }

    /// <summary>
    /// Checks a prospective state, not the current one, so a caller can confirm a group is still
    /// Held with every block reserved to it before committing.
    /// </summary>
    private void RequireApproachesHeld(
        ApproachState prospective,
        MovableApproachReservation group,
        MovableApproachWork work)
    {
        work.Scan(1 + group.BlockIds.Length);
        if (!prospective.Groups.TryGetValue(group.GroupId, out var account) ||
            !ReferenceEquals(account.Receipt, group) ||
            account.Phase != MovableApproachGroupPhase.Held)
        {
            throw new InvalidOperationException("movable_approach_group_not_held");
        }
        foreach (var block in group.BlockIds)
        {
            if (prospective.Reserved.GetValueOrDefault(block) != group.GroupId)
                throw new InvalidOperationException("movable_approach_group_not_held");
        }
    }

    /// <summary>
    /// Collects routes whose native write reservation has not completed yet. Approaches may not
    /// reserve blocks under those routes.
    /// </summary>
    private HashSet<Guid> CaptureApproachNativeRoutes(MovableApproachWork work)
    {
        work.Scan(writeReservations.Count);
        var result = new HashSet<Guid>();
        foreach (var entry in writeReservations)
        {
            if (!entry.Key.Completion.IsCompleted)
                result.Add(entry.Value.RouteId);
        }
        return result;
    }

    /// <summary>
    /// Throws if any block is unknown, is reserved by a different group, or lies on a route that is
    /// claimed, has a direction admission or has a native write in progress. `existingGroup` lets a
    /// group re-check blocks it already holds. `capturedNativeRoutes` lets a caller reuse one
    /// capture across several checks.
    /// </summary>
    private void CheckApproachConflicts(
        ImmutableArray<Guid> blocks,
        MovableApproachWork work,
        Guid? existingGroup = null,
        HashSet<Guid>? capturedNativeRoutes = null)
    {
        var nativeRoutes = capturedNativeRoutes ?? CaptureApproachNativeRoutes(work);
        work.Scan(blocks.Length);
        foreach (var block in blocks)
        {
            if (!approachBlockRoutes.TryGetValue(block, out var overlaps))
                throw new InvalidDataException("movable_approach_input_invalid");
            // A reservation held by `existingGroup` itself is not a conflict; when `existingGroup`
            // is null, any reservation is.
            if (approachState.Reserved.TryGetValue(block, out var current) &&
                current != existingGroup)
            {
                throw new InvalidOperationException("movable_approach_blocks_claimed");
            }
            work.Scan(overlaps.Length);
            foreach (var route in overlaps)
            {
                if (RouteClaimPolicy.ClaimsResources(claims[route].Phase) ||
                    directionAdmissions.ContainsKey(route))
                {
                    throw new InvalidOperationException(
                        "movable_approach_route_claimed");
                }
                if (nativeRoutes.Contains(route))
                {
                    throw new InvalidOperationException(
                        "movable_approach_native_write_in_progress");
                }
            }
        }
    }

    /// <summary>
    /// The opposite direction: a route request is refused when any of its blocks carries an
    /// approach reservation.
    /// </summary>
    private string? ApproachConflict(SignalRoutePlan route)
        => route.Blocks.Any(approachState.Reserved.ContainsKey)
            ? "route_movable_approach_reserved"
            : null;

    /// <summary>
    /// Drops prepared-but-uncommitted approach work so it is rebuilt against fresh state rather
    /// than committed stale.
    /// </summary>
    private void InvalidateApproachPreparation()
    {
        pendingApproaches = null;
        pendingHeldRetirement = null;
    }

    /// <summary>
    /// Commits a new approach state and clears preparations made against the old one in the same
    /// step.
    /// </summary>
    private void AssignApproaches(ApproachState next)
    {
        approachState = next;
        pendingApproaches = null;
        pendingHeldRetirement = null;
    }

    private void RequireApproachGuard()
    {
        if (!Monitor.IsEntered(gate))
            throw new InvalidOperationException("movable_approach_guard_required");
    }

    /// <summary>
    /// Approach state may only be replaced when no direction admission is running and no owner,
    /// held group or pending preparation remains. Direction is checked first, so its reason takes
    /// precedence.
    /// </summary>
    private void RequireApproachesReplaceable()
    {
        if (directionAdmissions.Count != 0)
            throw new InvalidOperationException("route_direction_in_progress");
        if (approachState.ActiveOwners != 0 ||
            approachState.HeldGroups != 0 ||
            pendingApproaches != null)
        {
            throw new InvalidOperationException(
                "route_world_movable_approaches_retained");
        }
    }

    /// <summary>
    /// Computes the closing approach state without committing it. If the route is already inactive,
    /// the current state is returned unchanged. Otherwise the revision is reserved counting held
    /// groups only, since no owners or route remain active. The work uses the terminal budget.
    /// </summary>
    private ApproachState PrepareApproachClose()
    {
        RequireApproachGuard();
        if (!approachState.Snapshot.RouteActive)
            return approachState;
        return ProjectApproaches(
            approachState,
            ApproachRevision(approachState.HeldGroups, 0, false),
            false,
            new(approachLimits.TerminalWork));
    }

    internal bool AutomationOwned(Guid routeId)
    {
        lock (gate) return automationClaims.ContainsKey(routeId);
    }

    /// <summary>
    /// Makes `call` the single active automation call. It returns null on success or a refusal
    /// reason. Binding the same call again is accepted, while a different call is refused until the
    /// first is cleared.
    /// </summary>
    internal string? BindAutomationCall(NativeAutomationRouteCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (!call.IsLive ||
                !ReferenceEquals(call.Interlocking, this) ||
                call.Manual != manual ||
                call.RuntimeEpoch != RuntimeEpoch ||
                call.LayoutId != LayoutId)
            {
                return "automation_route_authority_invalid";
            }

            if (activeAutomationCall != null && !ReferenceEquals(activeAutomationCall, call))
                return "simulation_dispatch_changing";
            activeAutomationCall = call;
            return null;
        }
    }

    internal void ClearAutomationCall(NativeAutomationRouteCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Clears only when the same call is bound, so a late clear from an old call cannot unbind
        // a newer one.
        lock (gate)
            if (ReferenceEquals(activeAutomationCall, call)) activeAutomationCall = null;
    }

    /// <summary>
    /// Requests the call's route for its train through the normal request path. The call object is
    /// passed through so the request is recorded as automation-owned.
    /// </summary>
    internal RouteRuntimeResult RequestAutomation(
        Guid epoch,
        NativeAutomationRouteCall call,
        Guid? origin,
        double fastClockMinutes,
        double timeRatio)
    {
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (!ReferenceEquals(activeAutomationCall, call))
                return RouteRuntimeResult.Refuse("automation_route_call_changed");
            if (AutomationCallReason(call, call.RouteId, call.TrainId) is { } reason)
                return RouteRuntimeResult.Refuse(reason);
            return RequestCore(
                epoch,
                call.RouteId,
                call.TrainId,
                origin,
                call.Actor,
                fastClockMinutes,
                timeRatio,
                null,
                call);
        }
    }

    /// <summary>
    /// Moves an automation-held route from Locked to Active, after the receipt and call pass the
    /// full tenure check.
    /// </summary>
    internal RouteRuntimeResult ActivateAutomation(
        Guid epoch,
        NativeAutomationRouteClaim receipt,
        NativeAutomationRouteCall call)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (AutomationTenureReason(receipt, call) is { } reason)
                return RouteRuntimeResult.Refuse(reason);
            return AdvanceClaim(
                epoch,
                receipt.RouteId,
                receipt.TrainId,
                SignalRoutePhase.Locked,
                SignalRoutePhase.Active,
                null,
                receipt);
        }
    }

    /// <summary>
    /// Brings an automation claim forward from whatever phase it is in. ReleasePending finishes the
    /// release, Active is confirmed, HeldPendingManual is relocked when possible, and Locked is
    /// activated. Any other phase is refused.
    /// </summary>
    internal RouteRuntimeResult ReconcileAutomation(
        Guid epoch,
        NativeAutomationRouteClaim receipt,
        NativeAutomationRouteCall call)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (!Current(epoch))
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            if (AutomationTenureReason(receipt, call) is { } ownership)
                return RouteRuntimeResult.Refuse(ownership);
            var claim = claims[receipt.RouteId];
            if (claim.Phase == SignalRoutePhase.ReleasePending)
                return ReleaseAutomationCore(epoch, receipt, call);
            if (claim.Phase == SignalRoutePhase.Active)
            {
                return ConfirmLiveClaim(epoch, receipt.RouteId, claim) with
                {
                    AutomationClaim = receipt
                };
            }
            if (claim.Phase == SignalRoutePhase.HeldPendingManual)
            {
                if (HoldReason is { } authority)
                    return RouteRuntimeResult.Refuse(authority);
                // The relock runs inside the manual-switch exclusive section with the current
                // occupancy view. Tenure is checked again inside it, so a change while waiting for
                // that section is refused.
                return manual.ExecuteExclusive(epoch, () =>
                    occupancy.UseCurrentRouteView(view =>
                {
                    if (AutomationTenureReason(receipt, call) is { } detail)
                        return RouteRuntimeResult.Refuse(detail);
                    var plan = definitions[receipt.RouteId];
                    var positions = manual.Snapshot().Positions;
                    // The route stays held if its plan has a refusal reason, its blocks are
                    // blocked, it conflicts with another train, or any turnout is not a manual
                    // turnout confirmed in the required position.
                    var blocked = plan.RefusalReason != null ||
                        BlockedClaim(
                            receipt.RouteId,
                            plan,
                            view,
                            claim) ||
                        Conflict(plan, claim.TrainId) != null ||
                        !plan.Turnouts.All(pair => turnouts.TryGetValue(
                                pair.Key, out var definition) &&
                            definition.ControlType ==
                                    TurnoutControlType.Manual &&
                                Confirmed(positions, pair.Key, pair.Value));
                    if (blocked)
                    {
                        // Being blocked is not a refusal: the result is accepted with no
                        // transitions, so the claim simply remains held.
                        return new(
                            true,
                            null,
                            Array.Empty<RouteTransition>(),
                            Array.Empty<ManualSwitchRequest>(),
                            Array.Empty<RouteReleaseDispatch>())
                        {
                            AutomationClaim = receipt
                        };
                    }
                    var transitions = new List<RouteTransition>();
                    Change(
                        receipt.RouteId,
                        RouteClaimState.Live(
                            SignalRoutePhase.Locked,
                            claim.TrainId,
                            claim.AllowedOccupiedBlock),
                        transitions);
                    // The Locked transition is passed on so it is reported even if activation is
                    // then refused.
                    return AdvanceLocked(epoch, receipt, call, transitions);
                }));
            }
            // `ActivateAutomation` takes `gate` again, which works because Monitor locks are
            // reentrant on the same thread.
            return claim.Phase == SignalRoutePhase.Locked
                ? ActivateAutomation(epoch, receipt, call)
                : RouteRuntimeResult.Refuse("route_claim_mismatch");
        }
    }

    internal RouteRuntimeResult ReleaseAutomation(
        Guid epoch,
        NativeAutomationRouteClaim receipt,
        NativeAutomationRouteCall call)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (!Current(epoch))
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            if (AutomationTenureReason(receipt, call) is { } reason)
                return RouteRuntimeResult.Refuse(reason);
            return ReleaseAutomationCore(epoch, receipt, call);
        }
    }

    /// <summary>
    /// Hands an automation-held route to a human. The actor must direct directly, not through a
    /// dispatcher, and must not be automation-sourced or tied to an automation rule. A null or
    /// mismatched receipt is refused by `ExactAutomationClaim`.
    /// </summary>
    internal RouteRuntimeResult TakeOverAutomation(
        Guid epoch,
        NativeAutomationRouteClaim receipt,
        ManualSwitchActor human)
    {
        lock (gate)
        {
            if (!Current(epoch))
                return RouteRuntimeResult.Refuse("route_runtime_stale");
            if (human == null || human.Dispatcher != null || !human.MayDirect ||
                string.IsNullOrWhiteSpace(human.SubjectId) ||
                human.SourceKind == "Automation" ||
                human.AutomationRuleId != null)
            {
                return RouteRuntimeResult.Refuse("automation_human_takeover_required");
            }
            if (!ExactAutomationClaim(receipt))
                return RouteRuntimeResult.Refuse("automation_route_claim_changed");
            var transitions = new List<RouteTransition>();
            var current = claims[receipt.RouteId];
            // A release already in progress becomes HeldPendingManual, so it waits for the human
            // instead of completing automatically.
            if (current.Phase == SignalRoutePhase.ReleasePending)
            {
                Change(
                    receipt.RouteId,
                    RouteClaimState.Live(
                        SignalRoutePhase.HeldPendingManual,
                        current.TrainId,
                        current.AllowedOccupiedBlock),
                    transitions);
            }
            else
            {
                // No phase changes here, so the live version is advanced and approach preparations
                // are dropped, making them reflect the ownership change.
                version = NextLiveVersion();
                InvalidateApproachPreparation();
            }
            automationClaims.Remove(receipt.RouteId);
            return new(
                true,
                null,
                transitions.AsReadOnly(),
                Array.Empty<ManualSwitchRequest>(),
                Array.Empty<RouteReleaseDispatch>());
        }
    }

    /// <summary>
    /// Checks that one manual switch request still matches the bound automation call and its
    /// claimed route. It must run with `gate` already held, and it returns a reason instead of
    /// throwing.
    /// </summary>
    internal string? AutomationRoutePointReason(
        NativeAutomationRouteCall call,
        ManualSwitchRequest request)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(request);
        if (!Monitor.IsEntered(gate))
            return "automation_route_authority_invalid";
        if (AutomationCallReason(call, call.RouteId, call.TrainId) is { } callReason)
            return callReason;
        if (!automationClaims.TryGetValue(
                call.RouteId,
                out var receipt) ||
            receipt.TrainId != call.TrainId ||
            receipt.ClaimKey != call.ClaimKey ||
            (call.Receipt != null && !ReferenceEquals(call.Receipt, receipt)))
        {
            return "automation_route_claim_changed";
        }
        return definitions.TryGetValue(
                call.RouteId,
                out var plan) &&
            plan.Turnouts.TryGetValue(
                request.TurnoutId,
                out var target) &&
            target == request.TargetPosition.ToString() &&
            request.RouteId == call.RouteId
            ? null
            : "automation_route_request_changed";
    }

    /// <summary>
    /// Releases an automation route under the manual exclusive section. If the route is still
    /// blocked or a switch is held, the claim moves to ReleasePending once and the result is
    /// accepted with no dispatches. Otherwise the release runs and returns its transitions and
    /// dispatches.
    /// </summary>
    private RouteRuntimeResult ReleaseAutomationCore(
        Guid epoch,
        NativeAutomationRouteClaim receipt,
        NativeAutomationRouteCall call)
        => manual.ExecuteExclusive(epoch, () =>
            occupancy.UseCurrentRouteView(view =>
        {
            if (AutomationTenureReason(receipt, call) is { } reason)
                return RouteRuntimeResult.Refuse(reason);
            var plan = definitions[receipt.RouteId];
            if (Blocked(plan, view, "", null) || SwitchHeld(
                    definitions[receipt.RouteId],
                    view) != null)
            {
                var transitions = new List<RouteTransition>();
                var current = claims[receipt.RouteId];
                // Repeated calls while pending add no duplicate transition.
                if (current.Phase != SignalRoutePhase.ReleasePending)
                {
                    Change(
                        receipt.RouteId,
                        RouteClaimState.Pending(
                            current.TrainId,
                            current.AllowedOccupiedBlock,
                            null,
                            Array.Empty<string>()),
                        transitions);
                }
                return new(
                    true,
                    null,
                    transitions.AsReadOnly(),
                    Array.Empty<ManualSwitchRequest>(),
                    Array.Empty<RouteReleaseDispatch>())
                {
                    AutomationClaim = receipt
                };
            }
            var completed = new List<RouteTransition>();
            var dispatches = new List<RouteReleaseDispatch>();
            Release(
                receipt.RouteId,
                completed,
                dispatches);
            return new(
                true,
                null,
                completed.AsReadOnly(),
                Array.Empty<ManualSwitchRequest>(),
                dispatches.AsReadOnly())
            {
                AutomationClaim = receipt
            };
        }));

    /// <summary>
    /// Tries Locked to Active after a relock. If activation is refused, the result is still
    /// accepted, carrying only the prior transitions, so the relock is not lost.
    /// </summary>
    private RouteRuntimeResult AdvanceLocked(
        Guid epoch,
        NativeAutomationRouteClaim receipt,
        NativeAutomationRouteCall call,
        List<RouteTransition> prior)
    {
        if (AutomationTenureReason(receipt, call) is { } reason)
            return RouteRuntimeResult.Refuse(reason);
        var advanced = AdvanceClaim(
            epoch,
            receipt.RouteId,
            receipt.TrainId,
            SignalRoutePhase.Locked,
            SignalRoutePhase.Active,
            null,
            receipt);
        if (!advanced.Accepted)
            return new(
                true,
                null,
                prior.AsReadOnly(),
                Array.Empty<ManualSwitchRequest>(),
                Array.Empty<RouteReleaseDispatch>())
            {
                AutomationClaim = receipt
            };
        var transitions = prior.Concat(advanced.Transitions).ToArray();
        return new(
            true,
            null,
            Array.AsReadOnly(transitions),
            Array.Empty<ManualSwitchRequest>(),
            Array.Empty<RouteReleaseDispatch>())
        {
            AutomationClaim = receipt,
            Completed = advanced.Completed
        };
    }

    /// <summary>
    /// Confirms the receipt is the current claim and the call is the bound live call for the same
    /// issuer, route and train. It then asks the issuer to confirm. Both checks repeat after the
    /// issuer call, so a claim or call that changed during it is refused.
    /// </summary>
    private string? AutomationTenureReason(NativeAutomationRouteClaim receipt, NativeAutomationRouteCall call)
    {
        if (!ExactAutomationClaim(receipt))
            return "automation_route_claim_changed";
        if (!ReferenceEquals(receipt.Issuer, call.Issuer))
            return "automation_route_claim_changed";
        if (AutomationCallReason(call, receipt.RouteId, receipt.TrainId) is { } reason)
            return reason;
        if (call.Issuer.ConfirmAutomationRouteCurrent(call) is { } owner)
            return owner;
        if (!ExactAutomationClaim(receipt))
            return "automation_route_claim_changed";
        if (AutomationCallReason(call, receipt.RouteId, receipt.TrainId) is { } after)
            return after;
        return call.ClaimKey != receipt.ClaimKey ||
            call.TrainId != receipt.TrainId ||
            (call.Receipt != null && !ReferenceEquals(call.Receipt, receipt))
            ? "automation_route_claim_changed"
            : null;
    }

    /// <summary>
    /// A receipt is exact only if this runtime issued it, it is the object stored for its route,
    /// the route claim is not None, and the claim holds the same train.
    /// </summary>
    private bool ExactAutomationClaim(NativeAutomationRouteClaim? receipt)
        => receipt != null &&
           ReferenceEquals(receipt.Owner, this) &&
           ReferenceEquals(
               automationClaims.GetValueOrDefault(
                   receipt.RouteId),
               receipt) &&
           claims[receipt.RouteId].Phase != SignalRoutePhase.None &&
           claims[receipt.RouteId].TrainId == receipt.TrainId;

    /// <summary>
    /// The call must be the bound, live call for this runtime, manual controller, epoch, layout,
    /// route and train. Only then does the issuer get the final say, and its non-null result
    /// becomes the reason.
    /// </summary>
    private string? AutomationCallReason(
        NativeAutomationRouteCall? call,
        Guid routeId,
        string trainId)
        => call == null ||
           !ReferenceEquals(activeAutomationCall, call) ||
           !call.IsLive ||
           !ReferenceEquals(call.Interlocking, this) ||
           call.Manual != manual || call.RuntimeEpoch != RuntimeEpoch ||
           call.LayoutId != LayoutId || call.RouteId != routeId ||
           call.TrainId != trainId
            ? "automation_route_call_changed"
            : call.Issuer.RequireActiveAutomationRouteCall(call);

    internal void UseBlockEndLocks(
        BlockEndLockRegistry registry,
        LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(layout);
        // Registry and layout are set together under the lock, so readers holding `gate` never see
        // one without the other.
        lock (gate)
        {
            blockEndLocks = registry;
            blockEndLockLayout = BlockEndLockLayout.For(layout);
        }
    }
}
