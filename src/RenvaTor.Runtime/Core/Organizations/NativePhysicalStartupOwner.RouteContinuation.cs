using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private async Task<string?> ContinueOwnedPhysicalRouteAsync(
        Guid routeId,
        Guid trainId,
        Guid consistId,
        string origin,
        DispatcherAssignmentLease? dispatcher,
        RouteClaimState claim,
        CancellationToken cancellation,
        PhysicalAutomaticRun? scheduleRun = null,
        NativePhysicalAutomationInvocation? automationInvocation = null)
        => await ContinueOwnedPhysicalRouteAsync(
                routeId,
                NativePhysicalRouteSubject.Bound(trainId, consistId),
                consistId.ToString("D"),
                trainId,
                origin,
                dispatcher,
                claim,
                cancellation,
                scheduleRun,
                automationInvocation)
            .ConfigureAwait(false);

    // Guard a continuation run exactly as its first module selection was guarded.
    private async Task<string?> ContinueOwnedPhysicalRouteAsync(
        Guid routeId,
        NativePhysicalRouteSubject subject,
        string consistTrain,
        Guid? boundTrainId,
        string origin,
        DispatcherAssignmentLease? dispatcher,
        RouteClaimState claim,
        CancellationToken cancellation,
        PhysicalAutomaticRun? scheduleRun = null,
        NativePhysicalAutomationInvocation? automationInvocation = null)
    {
        // A claim that another consist has taken over, or that carries no tenure, cannot be
        // continued; the tenure read here is what every later owner check compares against.
        if (claim.TrainId != consistTrain || claim.TenureId is not { } tenure)
        {
            return "route_already_claimed";
        }
        // Dispatcher and schedule continuations need a placed train because both later compare
        // against a bound train id; only an unbound automation subject may go on without one.
        if ((dispatcher is not null || scheduleRun is not null) && !subject.IsBound)
        {
            return "native_physical_train_placement_required";
        }

        NativePhysicalRouteAdmission? admission = null;
        try
        {
            // One acquisition passes the admission-to-signal window: a human reservation
            // claiming the route between the two would otherwise be handed a clear signal
            // that never lined and corrupted the fleeting route.
            string? drainedRefusal;
            // Everything from the ownership re-checks to creating the admission happens under one
            // hold of the gate, so no other claimant can slip in between the checks and the signal
            // request.
            lock (gate)
            {
                // A live, unsuspended automation owner blocks this run unless it is the same
                // invocation object under the same tenure. A suspended owner does not block.
                if (automationRoutes.TryGetValue(routeId, out var automationOwner)
                    && !automationOwner.Suspended
                    && (!ReferenceEquals(automationOwner.Issuer, automationInvocation)
                        || automationOwner.Tenure != tenure))
                {
                    return "automation_route_claim_changed";
                }
                if (dispatcher is not null)
                {
                    // Every field of the dispatcher claim is compared against this call's
                    // arguments, and the lease is compared by reference, so a re-issued or expired
                    // assignment refuses even when its ids match.
                    var snapshot = dispatchRoutes!.Snapshot();
                    if (!snapshot.DispatcherClaims.TryGetValue(routeId, out var owned)
                        || owned.Owner != dispatchRoutes
                        || owned.RouteId != routeId
                        || owned.TrainId != consistTrain
                        || !ReferenceEquals(owned.Assignment, dispatcher)
                        || !dispatcher.IsCurrent
                        || boundTrainId is null)
                    {
                        return "dispatcher_route_claim_changed";
                    }
                    // A relogon refusal also restricts the route under this tenure before
                    // returning, so the refusal stays recorded against the route rather than
                    // living only in the return value.
                    var relogon = dispatcher.Refusal(Scope.RuntimeId, Scope.LayoutId, "route", routeId.ToString("D"));
                    if (relogon is not null)
                    {
                        RestrictPhysicalRoute(routeId, tenure, relogon, null);
                        return relogon;
                    }
                    // The command is built from the current dispatch revision, and the rules see
                    // the manual turnout snapshot with the live control-point positions laid over
                    // it, so they judge the layout as it stands now.
                    var command = new SimulationDispatchCommand(SessionId, DispatchSnapshot().Revision, "route", routeId.ToString("D"), boundTrainId.Value);
                    var manual = world.ManualTurnouts.Snapshot() with { Positions = ControlPointPositions() };
                    var dispatcherRefusal = physicalDispatcherRules!.Evaluate(
                        dispatcher, command, world.Capture(), ControlSnapshot(), manual, snapshot, controlSignals!.Holds.Snapshot(), PhysicalOperatingTime(OwnerNow()));
                    if (dispatcherRefusal is not null)
                    {
                        RestrictPhysicalRoute(routeId, tenure, dispatcherRefusal, null);
                        return dispatcherRefusal;
                    }
                }
                else
                {
                    // Dispatcher module wins over a prior schedule claim — the Dispatcher's
                    // reservation is the higher authority, so a scheduled train stops and
                    // comes under live Dispatcher control at the next ordinal the Dispatcher
                    // picks (see HumanIssue for how that hand-off reaches a running schedule).
                    if (dispatchRoutes!.DispatcherOwned(routeId))
                    {
                        return "dispatcher_human_takeover_required";
                    }
                    if (dispatchRoutes.AutomationOwned(routeId))
                    {
                        return "automation_route_takeover_required";
                    }
                    // A human turnout control in the same Route module wins; the very next pass is a
                    // fresh base reservation the schedule can then claim, so the train follows.
                    if (scheduleRun is not null)
                    {
                        // A schedule run may continue only if it is still the registered instance,
                        // meaning the same object and not one with the same id, still holds this
                        // route, and its plan names the same train and consist as this subject.
                        if (!(scheduleRuns.TryGetValue(scheduleRun.Id, out var live)
                              && ReferenceEquals(live, scheduleRun)
                              && scheduleRun.HoldsRoute(routeId)
                              && boundTrainId is not null
                              && scheduleRun.Plan.TrainId == boundTrainId.Value
                              && scheduleRun.Plan.ConsistId == subject.ConsistId))
                        {
                            // Only a re-derived, rolstock-validated, owned route may continue.
                            return "native_physical_schedule_route_owned";
                        }
                    }
                    else if (scheduleRuns.Values.Any(run => run.HoldsRoute(routeId)))
                    {
                        return "native_physical_schedule_route_owned";
                    }
                }

                // Every selection facts-captures twice, not once: the Dispatcher-comes-and-goes
                // A-B race applies to continuation too, so the capture repeats at commitment
                // and binds the attempt originally admitted.
                var restrictionState = world.Capture();
                var signalRows = BeingSet(claim.Phase);
                var continuationRefusal = PhysicalRouteRuleRefusal(
                    routeId, subject, origin, restrictionState, signalRows, out var continuationRule);
                if (continuationRefusal is not null)
                {
                    RestrictPhysicalRoute(routeId, tenure, continuationRefusal, continuationRule);
                    return continuationRefusal;
                }
                // The origin is recorded only after the rules accept, so a refused continuation
                // leaves no origin behind; PrunePhysicalRouteOrigins later drops the stale ones.
                RememberPhysicalRouteOrigin(routeId, tenure, subject, origin);
                // An admission is needed only when the route is held pending manual action. In
                // every other phase the run goes straight to reconciling ownership, and nothing is
                // awaited.
                if (claim.Phase == SignalRoutePhase.HeldPendingManual)
                {
                    admission = TryCreatePhysicalRouteAdmission(
                        routeId, subject, origin, restrictionState, out var admitRefusal, tenure, true);
                    if (admission is null)
                    {
                        return admitRefusal;
                    }
                }
            }

            // This await runs outside the gate, so state may change before the second lock. That
            // is why ownership is reconciled again afterwards instead of trusting the first
            // checks.
            if (claim.Phase == SignalRoutePhase.HeldPendingManual && admission is not null)
            {
                var continued = await dispatchRoutes!.ContinueOwnedRouteAsync(Scope.RuntimeId, routeId, admission, cancellation).ConfigureAwait(false);
                drainedRefusal = await DrainPhysicalRouteAsync(continued).ConfigureAwait(false);
                // A finished request stays in the ledger waiting for a next module, so its
                // restricted verdict is remembered here — otherwise nothing re-validates a
                // focused phase the Dispatcher might flip for `switch` to mean reserve.
                ApplyPhysicalRouteFinalDenial(admission);
            }
            else
            {
                drainedRefusal = null;
            }

            lock (gate)
            {
                // A drained refusal still resynchronises requests and prunes origins, so the
                // ledger does not keep stale entries for an attempt that did not go through.
                if (drainedRefusal is not null)
                {
                    SyncDispatchRequests();
                    PrunePhysicalRouteOrigins();
                    return drainedRefusal;
                }
                // Authorized ownership. A third mover between the re-check and this attempt is
                // bounced, otherwise its bind would steal this route and leak the reservation.
                var dispatcherClaim = dispatcher is not null
                    ? dispatchRoutes!.Snapshot().DispatcherClaims.GetValueOrDefault(routeId)
                    : null;
                // A dispatcher claim is passed only on the dispatcher path; for schedule and
                // automation runs a null claim is passed.
                var result = dispatchRoutes!.ReconcileOwnedClaim(Scope.RuntimeId, routeId, consistTrain, tenure, dispatcherClaim);
                // Clearing the restriction needs both an accepted reconcile and a current claim
                // under this same tenure, so a claim that changed hands keeps its restriction.
                if (result.Accepted && dispatchRoutes.Snapshot().Claims.TryGetValue(routeId, out var current)
                    && current.TenureId == tenure)
                {
                    // Reconcile reports the Signal-side trip as complete (unmodeled level
                    // crossings, including the both-directions over one) even when its own
                    // condition stopped it short of placement: authority exists exactly
                    // when the points are confirmed in position, so that - and nothing
                    // narrower - is what clears the restriction.
                    if ((result.Completed && current.Phase == SignalRoutePhase.Active)
                        || (current.Phase == SignalRoutePhase.Locked
                            && dispatchRoutes.RoutePointsConfirmed(routeId)))
                    {
                        ClearReconciledPhysicalRouteRestriction(routeId, tenure);
                    }
                }
                // A queued coupling may have lost its last claimed lead when this attempt drained.
                ActivateReadyPhysicalRoutes();
                SyncDispatchRequests();
                PrunePhysicalRouteOrigins();
                // A null return means success; any refusal is returned as its reason string.
                return result.Accepted ? null : result.Reason;
            }
        }
        finally
        {
            // The attempt is retired on every exit, including early returns and exceptions.
            // Admission is null on every path that never created one.
            admission?.RetireAttempt();
        }
    }

    /// <summary>
    /// The notification state is built lazily on first use from the operational data captured at
    /// that moment, and is reused afterwards.
    /// </summary>
    private NativeRuleNotificationState Notifications
        => ruleNotifications ??= new NativeRuleNotificationState(Scope.LayoutId, SessionId, world.Capture().OperationalDataJson);

    // The phone's one-at-a-time speed warning (see NativeSpeedWarningRules): fixed
    // placement truth for every train this pass, so observation proof and dwell
    // start are the pass instant rather than whenever this runs. Reentrant
    // monitor entry under SettleAfterPassAsync's capture — documented.
    private void ObserveSpeedWarnings(DateTimeOffset observedAt, BlockOccupancyTick pass)
    {
        // Built from the input already captured at construction — rebuilding printed-speed
        // rows from a fresh capture would be six file reads for nothing.
        speedWarningRules ??= new NativeSpeedWarningRules(input);
        // One capture and one observation number serve every train in this pass, so every row in
        // the pass shares the same placement and instant.
        var state = CaptureWorld(pass);
        var now = PhysicalOperatingTime(observedAt);
        // The evaluation budget is shared by every row in this pass, not granted per row.
        var budget = new NativeRuleEvaluationBudget(1_000_000);
        var rows = new List<(NativeSpeedWarningDecision Decision, string Train, string Block)>();
        // checked makes an overflowing counter throw instead of wrapping to a value that earlier
        // observations already used.
        var observation = checked(++warningObservation);
        foreach (var world in state.Trains.Values)
        {
            controls.TryGetValue(world.Placement.TrainId, out var control);
            // A train with no control entry gets a null speed and a null source, and is still
            // evaluated for every block it occupies.
            var speed = control is null ? null : CurrentCivilModelSpeed(control, state);
            // The current block is added to the occupied blocks, the empty Guid is dropped, and
            // duplicates are removed, so each real block is evaluated once per train.
            var blocks = world.Placement.OccupiedBlockIds
                .Append(world.Placement.CurrentBlockId)
                .Where(id => id != Guid.Empty)
                .Distinct();
            foreach (var block in blocks)
            {
                var node = input.Definition.Nodes.FirstOrDefault(row => row.Id == block);
                var limit = BlockDesignations.For(input.Definition).SpeedLimit(block).Mph;
                var facts = new NativeSpeedWarningFacts(
                    world.Placement.TrainId,
                    block,
                    speed,
                    speed is null ? null : "physical-model",
                    limit,
                    observedAt,
                    observation);
                rows.Add((speedWarningRules!.Evaluate(facts, now, RestrictedScope(block, now), budget),
                    PhysicalTrainName(facts.TrainId, pass),
                    node?.Name ?? block.ToString("D")));
            }
        }
        // All rows are handed over in one call, after every train has been evaluated.
        Notifications.Observe(rows, now);
    }

    // Capture rides the snapshot every GetState returns (any connection may triage);
    // the Triage command alone refuses these with presence_required — IssueAuthorized
    // does the truthful gating.
    internal PhysicalControlSnapshot ProjectNotificationRecipient(
        PhysicalControlSnapshot snapshot,
        Guid? actor)
    {
        // The capture reads the lazily built notification state, so it is taken under the gate
        // like every other access to that state.
        lock (gate)
        {
            return snapshot with
            {
                RuleNotifications = Notifications.Capture(Scope.MountId, Scope.OrganizationId, actor),
            };
        }
    }

    // Shapes validate BEFORE the persisted-identity compare — the exact doctrine
    // every other path keeps — so a wrong client cannot poke an error into another
    // phone's notice. The catch's "unavailable" is broader than the failure mode it
    // names: a disabled bootstrap logger refuses this route even with the durable
    // store intact (authenticate-but-don't-persist) — that breadth is accepted and
    // recorded in the triage impl note.
    internal async Task<RuleNotificationTriageResult> TriageNotificationsAsync(
        RuleNotificationTriageRequest? request,
        Guid actor,
        Func<string?> authorization,
        CancellationToken cancellation)
    {
        // Shape and scope checks come before any write: a request for another mount, organization,
        // layout or session, or from a changed account, is refused without touching the state.
        if (request is null)
        {
            return new RuleNotificationTriageResult(false, null, null, "rule_notification_scope_changed");
        }
        var scope = new NotificationTriageScope { owner = this, actor = actor, request = request };
        long changedRevision;
        lock (gate)
        {
            if (request.MountId != Scope.MountId || request.OrganizationId != Scope.OrganizationId
                || request.LayoutId != Scope.LayoutId || request.SessionId != SessionId
                || authorization() is not null)
            {
                return new RuleNotificationTriageResult(false, null, null, "rule_notification_scope_changed");
            }
            var failure = Notifications.Triage(request, actor, PhysicalOperatingTime(OwnerNow()));
            if (failure is not null)
            {
                return new RuleNotificationTriageResult(false, scope.Capture(), null, failure);
            }
            changedRevision = Notifications.Revision;
        }
        // The monitor is NOT held across the await: the save runs outside the gate, and the
        // outcome is read under it again when the write completes.
        string? saveFailure = null;
        try
        {
            await SaveRuleNotificationsAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the catch-all below does not report it as a save
            // failure.
            throw;
        }
        catch (Exception)
        {
            saveFailure = "rule_notification_save_failed";
        }
        lock (gate)
        {
            var snapshot = scope.Capture();
            // Authorization is checked again after the save because the account may have changed
            // while the gate was released.
            if (saveFailure is not null || authorization() is not null)
            {
                return new RuleNotificationTriageResult(false, snapshot, null, saveFailure ?? "auth_account_changed");
            }
            var latest = snapshot.Triage.LastOrDefault(scope.IsRequestedTriage);
            // Success needs the saved revision to have caught up with the revision this triage
            // produced and a matching triage row to be present.
            return latest is null || snapshot.SavedRevision < changedRevision
                ? new RuleNotificationTriageResult(false, snapshot, null, "rule_notification_occurrence_changed")
                : new RuleNotificationTriageResult(true, snapshot, new RuleNotificationTriageReceipt(Scope.MountId,
                    Scope.OrganizationId, Scope.LayoutId, SessionId, request.OccurrenceId,
                    request.ExpectedRevision, request.Action, actor, changedRevision, snapshot.SavedRevision,
                    latest.AtUtc), null);
        }
    }

    private async Task SaveRuleNotificationsAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only a notification state with unsaved changes is written, and not while a physical final
        // is uncommitted; the checkpoint is taken and acknowledged by the world save itself, inside
        // worldObservation as the other saves, so it never meets a command's pending checkpoint.
        lock (gate)
        {
            if (ruleNotifications is not { Dirty: true } || UncommittedPhysicalFinal()) return;
        }
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                if (ruleNotifications is not { Dirty: true } || UncommittedPhysicalFinal()) return;
            }
            await SaveObservedWorldAsync(notificationOnly: true).ConfigureAwait(false);
        }
        finally
        {
            worldObservation.Release();
        }
    }

    internal ImmutableArray<NativePhoneRuleNotice> CaptureHostedRuleNotices(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        HostedCabCustodyToken token)
    {
        lock (gate)
        {
            // Any gate refusal, client refusal, unknown address or mismatched token gives an empty
            // list rather than an error.
            if (HostedOwnerGateRefusal() is not null
                || HostedClientRefusal(source, client, requireLiveProofs: true) is not null
                || !hostedAddresses.TryGetValue(token.VirtualAddress, out var row)
                || row.Token != token)
            {
                return ImmutableArray<NativePhoneRuleNotice>.Empty;
            }
            // Plain dwell-classified, undispatched, unacknowledged facts for this train
            // (NativeRuleNotificationState property block): the connected duplicate-drain
            // floor this piece promised. SpeedRestrictionNotices is the literal ancestor
            // shape (NativeWsif.cs) - presentation-safe here too: it carries rule
            // vocabulary, facts, occurrence identity, and which recipients the row is
            // deliverable to, never accounts, password, custody offset, or provenance.
            return Notifications.Deliverable(token.TrainId)
                .Select(NativeRuleNotificationDelivery.Project)
                .ToImmutableArray();
        }
    }

    /// <summary>
    /// A point counts as reported only when it is confirmed and in the asked position; an
    /// unconfirmed report in the right position does not count.
    /// </summary>
    private bool PointReported(TurnoutIdentity point, TurnoutPosition position)
        => ControlPointPositions().TryGetValue(point, out var reported)
            && reported.Confirmed
            && reported.Position == position;

    // Anything standing or held on the path ahead is a wait, not a failure of the run.
    private static string DirectPathWaitReason(string refusal)
        => refusal is "route_path_block_occupied"
            or "route_path_block_held"
            or "route_path_point_held"
            or "route_dark_block_held"
            or "route_path_block_claimed"
            or "route_path_point_claimed"
            or "native_physical_turnout_route_claimed"
            or "native_physical_turnout_path_held"
            or "native_physical_freight_point_fouled"
            or "simulation_track_work_protected"
            or TurnoutOccupied
            or TurnoutUnconfirmedUnderTrain
            or "turnout_occupied"
            ? "native_physical_schedule_run_to_blocked_ahead"
            : refusal;

    /// <summary>
    /// Refusals that map to a block condition also record the blocking block on the run; any other
    /// refusal falls back to the direct-path wait mapping.
    /// </summary>
    private string WaitReason(PhysicalAutomaticRun run, string refusal)
    {
        var condition = BlockConditionProtocol.Physical(refusal);
        if (condition is null)
        {
            return DirectPathWaitReason(refusal);
        }
        // ConditionBlock is set to null when there is no dispatch service or no reservation
        // refusal.
        run.ConditionBlock = dispatchRoutes?.ReservationRefusal(run.Plan.ConsistId.ToString("D"))?.BlockId;
        return condition;
    }

    // Releases the part of a direct-path hold the train has already left behind.
    private void ShrinkDirectPathHold(PhysicalAutomaticRun run, RunToPath path, NativePhysicalWorldSnapshot state)
    {
        // A hold is not shrunk without dispatch routes or a placed train.
        if (dispatchRoutes is null
            || state.Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement is not { } placement)
        {
            return;
        }
        var index = path.Blocks.IndexOf(placement.CurrentBlockId);
        // If the current block is off the path, the whole path is kept. For example, with path
        // A,B,C,D and the train in B, B, C and D are kept, along with every block the train
        // occupies.
        IEnumerable<Guid> ahead = index >= 0 ? path.Blocks.Skip(index) : path.Blocks;
        var kept = placement.OccupiedBlockIds.Union(ahead).ToHashSet();
        // Nothing is shrunk when every held block is still kept; schedule state is marked dirty
        // only when the shrink actually changed the hold.
        if (!dispatchRoutes.CapturePathHolds().TryGetValue(run.Id, out var hold)
            || hold.Blocks.All(kept.Contains))
        {
            return;
        }
        // Held points are passed through whole, so only blocks are released here.
        if (dispatchRoutes.ShrinkPathHold(Scope.RuntimeId, run.Id, kept, hold.Points.Keys.ToArray()))
        {
            scheduleDirty = true;
        }
    }

    private RunToReversalAllowance PhysicalReversalAllowance(
        SoftwareConsistDefinition train,
        NativePhysicalWorldSnapshot state,
        string kind = "pathFound")
    {
        // Without a resolvable formed-car list no reversal is allowed.
        if (!NativePhysicalOperatingEquipment.TryFormedCarIds(input.Definition, state, train.TrainId, out var formedCars))
        {
            return RunToReversalAllowance.None;
        }
        var locomotives = train.PowerUnits.Select(unit => unit.LocoId).ToArray();
        var consist = input.Definition.Roster.Consists
            .FirstOrDefault(row => row.TrainId != Guid.Empty && row.TrainId == train.TrainId);
        // A sole locomotive means there is no roster consist and exactly one power unit whose loco
        // id equals the train id.
        var soleLocomotive = consist is null
            && locomotives.Length == 1
            && locomotives[0] == train.TrainId;
        // DistinctBy keeps the first item for each id, so duplicate inventory ids do not make
        // ToDictionary throw.
        var inventory = input.Definition.Roster.Inventory
            .DistinctBy(item => item.Id)
            .ToDictionary(item => item.Id);
        var facts = RuntimeTrainComposition.ReversalFacts(
            kind,
            train.TrainId,
            PhysicalComposition(train, state).Item1.Type,
            consist,
            inventory,
            locomotives,
            soleLocomotive,
            formedCars);
        return trainReversalRules.Decide(facts, OwnerNow(), null).Allowance(facts.LengthMm);
    }

    // A run that reached its reversal point turns around only once standing, placed
    // wholly in the destination block, and clear of its own dark passages.
    private void TurnPhysicalRunTo(PhysicalAutomaticRun run, BlockOccupancyTick pass)
    {
        var state = world.Capture(pass);
        var train = run.Train;
        var placement = state.Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement;
        string? notReady = null;
        // Any applied step, uncertain motion, or observed movement is a not-ready wait rather than
        // a failure.
        if (train.Applied != 0
            || train.MotionUncertain
            || !NativeObservedMotion.AtRest(train.Applied, train.Position))
        {
            notReady = "native_physical_schedule_run_to_reversing";
        }
        else if (placement is null
                 || placement.CurrentBlockId != run.Leg.DestinationBlockId
                 || placement.OccupiedBlockIds.Any(block => block != run.Leg.DestinationBlockId)
                 || OwnDarkBlocks(run.Plan.TrainId, state).Any(darkPassages.ContainsKey))
        {
            notReady = "native_physical_schedule_run_to_reverse_not_clear";
        }
        if (notReady is not null)
        {
            // The reason and the dirty flag change only when the reason actually changes, so
            // repeated passes in the same state do not mark the schedule dirty.
            if (run.Reason != notReady)
            {
                run.Reason = notReady;
                scheduleDirty = true;
            }
            return;
        }

        // A refused reversal pauses every schedule of this train and does not leave a waiting
        // reason.
        var allowance = PhysicalReversalAllowance(train.Definition, state);
        if (!allowance.MayReverse)
        {
            PausePhysicalSchedules(run.Plan.TrainId, allowance.Refusal ?? "native_physical_schedule_run_to_reverse_required", true);
            return;
        }
        // Only the estimated direction is flipped; the rest of the position is kept.
        var turned = train.Position with { EstimatedForward = !train.Position.EstimatedForward };
        // At most four reversals in total. With Reversals at 3, 3+1 reaches 4, so the new path may
        // not reverse again; earlier, it may reverse but not at its start.
        var further = run.Reversals + 1 >= 4
            ? RunToReversalAllowance.None
            : allowance with { AtStart = false };
        var planned = NativePhysicalSchedulePlanner.PrepareDirect(
            input.Definition,
            train.Definition,
            turned,
            placement!.CurrentBlockId,
            run.DirectPath.RequestedDestinationBlockId,
            further,
            out var path,
            out var pathResult);
        if (!planned.Success || path is null)
        {
            PausePhysicalSchedules(run.Plan.TrainId, planned.Reason ?? "native_physical_schedule_run_to_no_path", true);
            return;
        }

        // Every per-path progress field is reset, so the new path starts from index 0 with no
        // thrown points, detector or zero-speed state carried over from the old path.
        run.Plan = planned.Plan;
        run.DirectPath = path;
        run.Index = 0;
        run.PathAligned = false;
        run.ThrownPoints.Clear();
        run.AheadTried = false;
        run.AheadBusySince = null;
        run.Detector = null;
        run.ZeroAt = null;
        run.ZeroReceipt = null;
        train.Position = turned;
        train.Forward = run.Plan.Forward;
        run.Braking = new NativePhysicalScheduleBraking(controlSpeeds, run.Leg, run.Plan.TrainId, turned.LocomotiveId);
        run.Turning = false;
        run.Reversals++;
        run.ReversesAtEnd = pathResult is not null && !pathResult.ReversalBlocks.IsDefaultOrEmpty;
        run.Reason = null;
        // The revision is bumped so that observers see a replanned run.
        scheduleRevision++;
        scheduleDirty = true;
    }

    private NativeSafetyStopDecision ClassifySafetyStopLocked(
        PhysicalTrainControl train,
        string cause,
        string origin,
        bool emergencyRequested,
        int allowedStep,
        Guid? placedBlock = null,
        BlockOccupancyTick? pass = null)
    {
        var name = PhysicalTrainName(train.Definition.TrainId, pass);
        var location = SafetyLocationLocked(train, placedBlock, pass);
        var facts = new NativeSafetyStopFacts(
            train.Definition.TrainId,
            name,
            cause,
            emergencyRequested,
            origin,
            train.Applied,
            allowedStep,
            NativeObservedMotion.NotStanding(train.Applied, train.Position),
            NativeObservedMotion.Known(train.Applied, train.Position))
        {
            CurrentBlockId = location,
            CurrentBlockName = location is { } block ? PhysicalBlockName(block) : null,
        };
        return safetyRules.ClassifyStop(facts, PhysicalOperatingTime(OwnerNow()), null);
    }

    private Guid? SafetyLocationLocked(PhysicalTrainControl train, Guid? placedBlock, BlockOccupancyTick? pass = null)
    {
        // An explicitly placed block takes precedence. Without a placement, the last retained
        // block is used.
        if (placedBlock is { } placed)
        {
            return placed;
        }
        var placement = CaptureWorld(pass).Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement;
        return placement is null ? train.RetainedCurrentBlockId : placement.CurrentBlockId;
    }

    internal Guid? SafetyStopBlockForTest(Guid trainId)
    {
        lock (gate)
        {
            return controls.TryGetValue(trainId, out var control) ? control.SafetyStopBlockId : null;
        }
    }

    private void PublishSafetyStopNoticeLocked(
        PhysicalTrainControl train,
        NativeSafetyStopDecision decision,
        string cause,
        Guid? placedBlock = null,
        BlockOccupancyTick? pass = null)
    {
        var name = PhysicalTrainName(train.Definition.TrainId, pass);
        var location = SafetyLocationLocked(train, placedBlock, pass);
        var blockName = location is { } block ? PhysicalBlockName(block) : null;
        var stopKind = decision.Kind == NativeSafetyStopKind.Service ? "service" : "emergency";
        // A stall is reported as a lost-position stop; a lapse of phone control gets its own
        // notice kind.
        var stall = !decision.LostPosition && IsStall(cause);
        var facts = new NativeSafetyNoticeFacts(
            train.Definition.TrainId,
            name,
            decision.LostPosition || stall
                ? "lost-position-stop"
                : cause == "phone_control_lapsed" ? "control-lapse-stop" : "safety-stop",
            cause,
            stopKind)
        {
            LastBlockName = blockName,
            LastBlockId = location,
        };
        var announcement = safetyRules.Announce(facts, PhysicalOperatingTime(OwnerNow()), null);
        // The stop block is recorded even when no notice is announced.
        train.SafetyStopBlockId = location;
        if (!announcement.Anywhere)
        {
            // A stop announced nowhere clears any earlier notice and still bumps the control
            // revision.
            train.SafetyNotice = null;
            controlRevision++;
            return;
        }
        var message = NativeSafetyStopNotice.Compose(
            name, cause, decision.LostPosition, decision.Kind, blockName, stall ? StallBlockName(train) : null);
        train.SafetyNotice = new NativeSafetyStopNotice(
            train.Definition.TrainId,
            name,
            cause,
            message,
            announcement.Severity,
            announcement.Throttle,
            announcement.Dispatcher,
            decision.LostPosition,
            stopKind,
            OwnerNow(),
            ++safetyNoticeSequence);
        controlRevision++;
    }

    private void ClearSafetyStopNoticeLocked(PhysicalTrainControl train)
    {
        // The revision is bumped only when a notice was actually removed.
        if (train.SafetyNotice is null)
        {
            return;
        }
        train.SafetyNotice = null;
        controlRevision++;
    }

    private bool AdmitMeasuredBraking(NativeMeasuredBrakingCandidate candidate)
    {
        var now = OwnerNow();
        var age = now - candidate.CompletedAtUtc;
        // A negative age, as from a completion time in the future, or an absurdly large age counts
        // as unknown, and its days are reported as 0.
        var ageKnown = age >= TimeSpan.Zero && age < TimeSpan.FromDays(1_000_000);
        var facts = new NativeMeasuredBrakingFacts(
            candidate.SpeedStepMatches,
            candidate.DirectionMatches,
            candidate.FormationMatches,
            candidate.GradeMatches,
            candidate.SourceCalibrationMatches,
            ageKnown,
            ageKnown ? age.TotalDays : 0d);
        return safetyRules.AllowMeasuredBraking(facts, now, Scope.LayoutId, null).Allowed;
    }

    private static string SafetyStopStatus(NativeSafetyStopKind kind)
        => kind == NativeSafetyStopKind.Service ? "safety-stop-service" : "safety-stop-emergency";

    private string PhysicalTrainName(Guid trainId, BlockOccupancyTick? pass = null)
    {
        var name = CaptureWorld(pass).Consists.Values
            .FirstOrDefault(row => row.Binding.Definition.TrainId == trainId)?
            .Binding.Definition.Name;
        if (!string.IsNullOrWhiteSpace(name))
        {
            // Names are capped at 240 characters, so a 300-character name keeps its first 240.
            return name.Length <= 240 ? name : name.Substring(0, 240);
        }
        // Without a name, the fallback is "train " followed by the first eight characters of the
        // Guid in D form.
        return "train " + trainId.ToString("D").Substring(0, 8);
    }

    private string? PhysicalBlockName(Guid blockId)
    {
        var node = input.Definition.Nodes.FirstOrDefault(row => row.Id == blockId);
        // A null, empty or whitespace block name returns null rather than a placeholder.
        if (string.IsNullOrWhiteSpace(node?.Name))
        {
            return null;
        }
        return node.Name.Length <= 240 ? node.Name : node.Name.Substring(0, 240);
    }
}
