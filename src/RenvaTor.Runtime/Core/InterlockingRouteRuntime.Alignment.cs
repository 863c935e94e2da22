/*
 * Turns a route request into a live claim and drives the powered-point alignment that completes
 * one. RequestLocked checks the route, files unconfirmed manual points and publishes the claim as
 * Locked or HeldPendingManual. AlignAsync admits and commits a start under gate, where
 * PoweredCommit.Apply registers a RouteAlignment against the claim object then current. It then
 * dispatches pulses outside the lock and hands the outcome to FinishAlignment, which calls
 * CompleteCurrentAlignmentFinish for a held route. The claims, alignments and dispatcherClaims
 * tables are shared under gate, and later checks compare the alignment's captured claim by
 * reference, so the commit must precede every pulse.
 */
using System.Collections.Frozen;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// The request itself, run inside the manual exclusive section under the gate once RequestCore's
    /// checks passed. The route must be clear (a native schedule's proven blocks aside) and free of
    /// conflicts; its unconfirmed manual points are filed as switch requests under a direction
    /// admission. A route whose points all stand confirmed locks at once; any other waits held
    /// pending manual, where the sweep completes it (powered points through their alignment).
    /// </summary>
    private RouteRuntimeResult RequestLocked(
        Guid epoch, Guid routeId, SignalRoutePlan definition, string trainId, Guid? allowedOccupiedBlock,
        ManualSwitchActor actor, double minutes, double ratio, FrozenSet<Guid>? nativeOccupiedBlocks,
        NativeAutomationRouteCall? automation, bool darkPermissive)
    {
        // One undefined turnout id refuses the whole request before occupancy is read.
        if (definition.Turnouts.Keys.Any(id => !turnouts.ContainsKey(id)))
            return RouteRuntimeResult.Refuse("route_turnout_unknown");
        return occupancy.UseCurrentRouteView(view =>
        {
            // A native schedule request is judged against its own proven occupied blocks, without
            // the origin or dark-permissive flag, and then still checked for conflicts. Any other
            // request goes through ClearReason.
            string? refusal = nativeOccupiedBlocks is not null
                ? NativeScheduleBlocked(definition, view, trainId, nativeOccupiedBlocks)
                    ? "route_blocks_occupied_or_unknown"
                    : Conflict(definition, trainId)
                : ClearReason(definition, view, trainId, allowedOccupiedBlock, darkPermissive);
            if (refusal is not null) return RouteRuntimeResult.Refuse(refusal);
            if (SwitchHeld(definition, view) is { } held) return RouteRuntimeResult.Refuse(held);
            KeyValuePair<TurnoutIdentity, TurnoutPosition>[] pending = PendingManual(definition);
            // A route with no pending manual point can still be held when PointsConfirmedCore is
            // false; it is then published HeldPendingManual with an empty request list.
            bool settled = pending.Length == 0 && PointsConfirmedCore(routeId);
            DirectionAdmission? direction = null;
            // A direction admission is taken only when manual requests must be filed; it brackets
            // filing and publishing and is ended in the finally below.
            if (pending.Length != 0)
            {
                direction = BeginDirectionAdmission(routeId, trainId, allowedOccupiedBlock,
                    out var admissionFailure, null, nativeOccupiedBlocks, actor.Dispatcher, automation,
                    darkPermissive);
                if (direction is null) return RouteRuntimeResult.Refuse(admissionFailure!);
            }
            try
            {
                // With no pending points nothing is filed, and the empty list keeps both later
                // cancellations from running.
                IReadOnlyList<ManualSwitchRequest> requests = direction is null
                    ? []
                    : manual.DirectRouteMany(epoch, pending, actor, routeId, minutes, ratio, this, direction);
                // The direction may have been lost while the requests were filed; they are then
                // cancelled so they do not outlive the refusal.
                if (direction is not null && DirectionAdmissionReason(direction) is { } late)
                {
                    if (requests.Count != 0 && manual.Snapshot().Active) manual.CancelRoute(epoch, routeId);
                    return RouteRuntimeResult.Refuse(late);
                }
                RouteRuntimeResult Publish()
                {
                    var changes = new List<RouteTransition>();
                    // The claim goes Live as Locked only when settled; otherwise it waits as
                    // HeldPendingManual for the same train and origin. The transitions gathered in
                    // changes are the ones the result carries.
                    Change(routeId, RouteClaimState.Live(
                        settled ? SignalRoutePhase.Locked : SignalRoutePhase.HeldPendingManual,
                        trainId, allowedOccupiedBlock), changes);
                    // Dark-permissive and native-schedule facts are recorded only once publishing
                    // runs, so a refused request leaves neither behind.
                    if (darkPermissive) darkPermissiveRoutes.Add(routeId);
                    if (nativeOccupiedBlocks is not null)
                        nativeScheduleOccupancy[routeId] = new NativeScheduleOccupancy(trainId, nativeOccupiedBlocks);
                    DispatcherRouteClaim? dispatcherClaim = null;
                    NativeAutomationRouteClaim? automationClaim = null;
                    if (actor.Dispatcher is { } lease)
                        dispatcherClaims[routeId] = dispatcherClaim = new(this, lease, routeId, trainId);
                    // An automation receipt already owned by this runtime is reused as the claim;
                    // any other receipt, or none, yields a fresh claim with a newly generated Guid
                    // that carries the rule id.
                    if (automation is not null)
                        automationClaims[routeId] = automationClaim =
                            automation.Receipt is { } receipt && ReferenceEquals(receipt.Owner, this)
                                ? receipt
                                : new(this, automation.Issuer, routeId, trainId, automation.ClaimKey, Guid.NewGuid())
                                {
                                    RuleId = automation.RuleId
                                };
                    return new RouteRuntimeResult(true, null, changes.AsReadOnly(), requests, [])
                    {
                        DispatcherClaim = dispatcherClaim,
                        AutomationClaim = automationClaim,
                    };
                }
                // A dispatcher actor's assignment is handed Publish and a refusal to use instead;
                // only Publish touches the claim tables.
                RouteRuntimeResult result = actor.Dispatcher is { } assignment
                    ? assignment.Publish(Publish, () => RouteRuntimeResult.Refuse("dispatcher_assignment_changed"))
                    : Publish();
                // A refused publish withdraws the requests filed above so they do not outlast the
                // refusal.
                if (!result.Accepted && requests.Count != 0) manual.CancelRoute(epoch, routeId);
                return result;
            }
            finally
            {
                if (direction is not null) EndDirectionAdmission(direction);
            }
        });
    }

    /// <summary>Locks a held route without powered points once its manual points are confirmed.</summary>
    private RouteRuntimeResult ContinueHeldManualOwned(Guid epoch, Guid routeId, NativePhysicalRouteAdmission admission)
        => manual.ExecuteExclusive(epoch,
            new ManualCompletion { runtime = this, epoch = epoch, routeId = routeId, admission = admission }.Run);

    /// <summary>
    /// Aligns a route's powered points. The start is admitted and committed under the gate (the
    /// alignment registered, its writes reserved), the point pulses are dispatched outside it, and
    /// FinishAlignment then claims the route, or, completing a held route, locks it. A held
    /// completion already running for the same claim is joined instead of started twice.
    /// </summary>
    private async Task<RouteRuntimeResult> AlignAsync(
        Guid epoch, Guid routeId, string trainId, Guid? allowedOccupiedBlock, ManualSwitchActor? actor,
        double minutes, double ratio, bool completing, CancellationToken cancellation,
        HeldCompletionSelection? selection, NativePhysicalRouteAdmission? admission, bool automatic = false)
    {
        List<RouteTransition> changes = [];
        List<RouteHardwareWrite> writes = [];
        HeldCompletion? share = null;
        HeldCompletion? joined = null;
        RouteStart start;
        RouteAlignment alignment;
        DispatcherRouteClaim? registered = null;
        lock (gate)
        {
            if (completing)
            {
                // A completion proceeds only for a selection of this very route whose held claim
                // is still current.
                if (selection is not { } held || held.RouteId != routeId || !IsSelectedClaimCurrent(held))
                    return RouteRuntimeResult.Refuse("route_alignment_stale");
                // Joining leaves the gate without touching any table and awaits the running
                // completion's outcome at Join.
                if (TryJoinHeldCompletion(held, out joined) && joined is not null)
                    goto Join;
                // Later joiners await this share, so every completing exit below goes through
                // PublishHeldCompletion or faults it. Train and origin are taken from the held
                // claim, replacing the empty train and null origin SweepAsync passes.
                share = RegisterHeldCompletion(held.Claim, held.TenureId, held.MovementVersion);
                trainId = held.Claim.TrainId;
                allowedOccupiedBlock = held.Claim.AllowedOccupiedBlock;
            }
            try
            {
                if (StartReason(epoch, routeId, completing, trainId, admission) is { } refused)
                    return PublishHeldCompletion(share, RouteRuntimeResult.Refuse(refused));
                var route = definitions[routeId];
                // A fresh request needs a train and an origin that is null or one of the route's
                // blocks; Guid.Empty is refused outright.
                if (!completing && (trainId is null || allowedOccupiedBlock == Guid.Empty
                        || allowedOccupiedBlock is { } stood && !route.Blocks.Contains(stood)))
                    return RouteRuntimeResult.Refuse("route_request_invalid");
                if (!completing && actor is not null && DispatcherRequestReason(actor, epoch, route) is { } authority)
                    return RouteRuntimeResult.Refuse(authority);
                // A completion inherits the dispatcher lease bound to the route's existing claim,
                // while a fresh start takes the actor's. previous keeps the claim as it stood
                // before any change.
                start = new RouteStart
                {
                    runtime = this,
                    route = route,
                    train = trainId,
                    origin = allowedOccupiedBlock,
                    darkPermissive = automatic || darkPermissiveRoutes.Contains(routeId),
                    completing = completing,
                    epoch = epoch,
                    actor = actor!,
                    routeId = routeId,
                    minutes = minutes,
                    ratio = ratio,
                    admission = admission!,
                    previous = claims[routeId],
                    admittedMovement = movementVersion,
                    cancellation = cancellation,
                    dispatcher = completing
                        ? dispatcherClaims.GetValueOrDefault(routeId)?.Assignment
                        : actor?.Dispatcher,
                    completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
                };
                if (route.Turnouts.Keys.Any(start.IsUnknownTurnout))
                    return PublishHeldCompletion(share, RouteRuntimeResult.Refuse("route_turnout_unknown"));
                // Alignment needs the powered service and at least one powered point, so a route
                // of manual points only is refused here.
                if (powered is null || !route.Turnouts.Any(start.IsPowered))
                    return PublishHeldCompletion(share, RouteRuntimeResult.Refuse("route_powered_points_missing"));
                if (start.CheckPreconditions() is { } precondition)
                    return PublishHeldCompletion(share, RouteRuntimeResult.Refuse(precondition));
                // Only powered points become targets. Enum.Parse throws on an unknown position
                // name, which, for a completion, faults the share below.
                var targets = route.Turnouts.Where(start.IsPowered)
                    .Select(p => new KeyValuePair<TurnoutIdentity, TurnoutPosition>(p.Key, Enum.Parse<TurnoutPosition>(p.Value)))
                    .ToArray();
                // A null batch refuses with the service's reason, or turnout_batch_stale when it
                // gives none.
                var batch = powered.PrepareBatch(epoch, targets, out var batchFailure);
                if (batch is null)
                    return PublishHeldCompletion(share, RouteRuntimeResult.Refuse(batchFailure ?? "turnout_batch_stale"));
                // Running the commit is what sets start.alignment; an accepted result without one
                // is still treated as stale.
                var committed = new PoweredAlignment { batch = batch, changes = changes, start = start }.Run();
                if (!committed.Accepted || start.alignment is null)
                    return PublishHeldCompletion(share, committed.Accepted
                        ? RouteRuntimeResult.Refuse("route_alignment_stale") : committed);
                alignment = start.alignment;
                // registered stays null for completions, whose dispatcher claim predates this call
                // and must survive it.
                registered = completing ? null : dispatcherClaims.GetValueOrDefault(routeId);
            }
            catch (Exception error) when (share is not null)
            {
                // Faulting the share hands the same exception to joined completions before it
                // propagates.
                FaultHeldCompletion(share, error);
                throw;
            }
        }
        try
        {
            string? failure = null;
            List<KeyValuePair<TurnoutIdentity, TurnoutPosition>> mirrors = [];
            // Every unbound point is tried in ordinal id order; only the first failure is kept,
            // and only successful mirrors are reported.
            foreach (var (id, position) in alignment.Batch.Unbound.OrderBy(p => p.Key.ToString(), StringComparer.Ordinal))
            {
                if (ApplyUnboundMirror(alignment, id, position) is { } mirrorFailure) failure ??= mirrorFailure;
                else mirrors.Add(new(id, position));
            }
            // Any mirror failure skips every pulse, yet the alignment still reaches
            // FinishAlignment, which refuses with that failure.
            if (failure is null)
                foreach (var item in alignment.Batch.Items)
                    writes.Add(new RouteHardwareWrite(item.Device.Id,
                        powered!.DispatchBatchItemAsync(alignment.Batch, item, alignment, cancellation)));
            // The seam, when set, runs after every write has started and before any is awaited.
            if (AlignmentDispatchedSeam is { } seam) await seam().ConfigureAwait(false);
            // Every pulse ON is awaited; the first refused one fails the alignment.
            foreach (var write in writes)
            {
                var pulse = await write.Dispatch.ConfigureAwait(false);
                if (!pulse.PulseOn.Accepted) failure ??= pulse.PulseOn.Reason ?? "route_turnout_write_refused";
            }
            // FinishAlignment receives the first failure, from a mirror or a pulse. The mirrors
            // are attached afterwards, so they are reported whether the result is accepted or
            // refused.
            var result = FinishAlignment(alignment, actor, minutes, ratio, failure, changes, writes)
                with { UnboundMirrors = mirrors.AsReadOnly() };
            return PublishHeldCompletion(share, result);
        }
        catch (Exception error) when (share is not null)
        {
            FaultHeldCompletion(share, error);
            throw;
        }
        finally
        {
            lock (gate)
            {
                // The identity check keeps a newer alignment for the route from being removed;
                // each removal invalidates approach preparation.
                if (ReferenceEquals(alignments.GetValueOrDefault(routeId), alignment))
                {
                    alignments.Remove(routeId);
                    InvalidateApproachPreparation();
                }
                // A fresh start that never claimed the route leaves no dispatcher claim behind.
                if (registered is not null && claims[routeId].Phase == SignalRoutePhase.Idle
                    && ReferenceEquals(dispatcherClaims.GetValueOrDefault(routeId), registered))
                    dispatcherClaims.Remove(routeId);
            }
            // Reached only after a committed alignment left the gate; settling last tells waiters
            // on the alignment's completion task that its writes are over.
            start.completion.TrySetResult();
        }
    // Reached only by the goto above; the joined completion's outcome, or its fault, becomes this
    // call's result.
    Join:
        return await joined!.Outcome.ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes a held route's alignment: with every manual point confirmed, the route clear and
    /// conflict-free and the alignment's inputs current, the claim locks (through the dispatcher
    /// assignment when one owns it).
    /// </summary>
    private RouteRuntimeResult CompleteCurrentAlignmentFinish(
        RouteAlignment alignment, ManualSwitchActor? actor, double minutes, double ratio,
        List<RouteTransition> changes)
        => powered.UseBatchCurrent(alignment.Batch, () => occupancy.UseCurrentRouteView(view =>
        {
            // Checks run in a fixed order (stale alignment, unconfirmed manual points, occupancy,
            // conflicts, hardware inputs), so the reason reported is the first that applies.
            var route = definitions[alignment.RouteId];
            var claim = alignment.Claim;
            if (AlignmentReason(alignment) is { } stale) return RouteRuntimeResult.Refuse(stale);
            if (PendingManual(route).Length != 0) return RouteRuntimeResult.Refuse("route_manual_unconfirmed");
            if (BlockedClaim(alignment.RouteId, route, view, claim))
                return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
            if (Conflict(route, claim.TrainId) is { } conflict) return RouteRuntimeResult.Refuse(conflict);
            if (!powered.RouteInputsCurrent(alignment)) return RouteRuntimeResult.Refuse("route_hardware_input_stale");
            RouteRuntimeResult Lock()
            {
                // Locking keeps the claim's train, origin and tenure id, so the locked claim
                // continues the held one's tenure.
                Change(alignment.RouteId, RouteClaimState.Live(
                    SignalRoutePhase.Locked, claim.TrainId, claim.AllowedOccupiedBlock, claim.TenureId), changes);
                return new RouteRuntimeResult(true)
                {
                    DispatcherClaim = dispatcherClaims.GetValueOrDefault(alignment.RouteId)
                };
            }
            // The trailing RouteRuntimeResult.Refuse is UseBatchCurrent's failure path, turning
            // its reason into a refusal.
            return alignment.Dispatcher is { } lease
                ? lease.Publish(Lock, () => RouteRuntimeResult.Refuse("dispatcher_assignment_changed"))
                : Lock();
        }), RouteRuntimeResult.Refuse);

    private sealed partial class RouteStart
    {
        /// <summary>Settles when the alignment this start registers has ended its writes.</summary>
        public TaskCompletionSource completion;
    }

    private sealed partial class PoweredCommit
    {
        /// <summary>
        /// Registers the alignment for the checked batch, the input epochs it was cleared against
        /// and the admitted movement; a fresh dispatcher start records its claim. A fresh start
        /// claims the route as Requesting for its train and origin until the alignment finishes.
        /// </summary>
        internal RouteRuntimeResult Apply()
        {
            var start = alignment.start;
            var runtime = start.runtime;
            // A fresh start claims the route as Requesting before the alignment is built, so the
            // alignment captures that new claim object; a completion keeps the held claim.
            if (!start.completing)
                runtime.Change(start.routeId, RouteClaimState.Live(SignalRoutePhase.Requesting, start.train, start.origin),
                    alignment.changes);
            // Inputs are sorted by connection id, then protocol and node id ordinally, so the same
            // inputs give the same captured order.
            var created = new RouteAlignment(
                runtime, start.routeId, Guid.NewGuid(), runtime.claims[start.routeId], alignment.batch,
                inputs.OrderBy(p => p.Key.ConnectionId).ThenBy(p => p.Key.Protocol, StringComparer.Ordinal)
                    .ThenBy(p => p.Key.NodeId, StringComparer.Ordinal).ToArray(),
                start.admittedMovement, start.completing, start.dispatcher, start.admission,
                start.completion.Task, start.cancellation);
            // Add throws on a second alignment for the route; StartReason refuses with
            // route_alignment_in_progress under the same gate first.
            runtime.alignments.Add(start.routeId, created);
            if (start.darkPermissive) runtime.darkPermissiveRoutes.Add(start.routeId);
            // Only a fresh start with a lease records a dispatcher claim; AlignAsync's finally
            // drops it if the route stays Idle.
            if (!start.completing && start.dispatcher is { } lease)
                runtime.dispatcherClaims[start.routeId] = new DispatcherRouteClaim(runtime, lease, start.routeId, start.train);
            runtime.InvalidateApproachPreparation();
            // Setting start.alignment tells AlignAsync that the commit happened.
            start.alignment = created;
            return new RouteRuntimeResult(true);
        }
    }
}
