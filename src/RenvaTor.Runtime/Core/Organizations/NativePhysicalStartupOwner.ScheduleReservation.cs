/*
 * Reserves routes and blocks for automatic schedule runs, finishes completed legs, and saves the
 * observed world as a checkpoint. Reservation and finishing check the run's state under gate,
 * await the route calls outside it, then check the state again, since the run may have moved on or
 * been cancelled meanwhile. A route being reserved is added to run.AheadRoutes before the await,
 * so ReleaseAheadReservationsAsync can undo it. Saving prepares a checkpoint, writes it through
 * files, then accepts it into the world and sets phase, reason and revision; a failure discards a
 * checkpoint that was never written.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Reserves the routes of the legs after the current one, up to the schedule's look-ahead
    /// window. One attempt is made per leg: AheadTried is set first, and a refused route ends the
    /// attempt while the routes already taken stay with the run, which moves either way.
    /// </summary>
    private async Task ReservePhysicalAheadAsync(PhysicalAutomaticRun run)
    {
        // The scope is disposed only when the method returns, so it covers every await below.
        using var _ = NativePhysicalPassScope.Live("a look-ahead reservation holds its way as a dispatcher's request does");
        Guid[] routes;
        lock (gate)
        {
            run.AheadTried = true;
            if (run.Status != "waiting-route" || run.Stop.IsCancellationRequested || controlHold != null || dispatchRoutes == null)
            {
                return;
            }
            // For example, with Index 2 and a window of 3, legs 3 to 5 are looked at. Legs without
            // a RouteId are dropped, and a route shared by two of them is reserved once.
            var window = ScheduleSource(run)?.LookAheadWindow ?? AuthoredScheduleDefinition.SmartLookAheadLegs;
            routes = run.Plan.Legs.Skip(run.Index + 1).Take(window)
                .Select(leg => leg.RouteId).OfType<Guid>().Distinct().ToArray();
        }
        foreach (var routeId in routes)
        {
            lock (gate)
            {
                // Only status and cancellation are checked again here, because the previous
                // reservation may have been awaited since the first check.
                if (run.Status != "waiting-route" || run.Stop.IsCancellationRequested)
                {
                    return;
                }
                // Routes the run already holds, current or reserved earlier, need no second
                // reservation.
                if (run.HoldsRoute(routeId))
                {
                    continue;
                }
                // Recorded before the await, so a later release also covers a reservation still
                // in progress when a refusal came back.
                run.AheadRoutes.Add(routeId);
            }
            // A non-null result is a refusal; any later routes are not tried.
            if (await ReserveAheadRouteAsync(run, routeId).ConfigureAwait(false) != null)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Finishes a leg the train has completed: the leg's route is released, and the run then dwells
    /// before its next leg, or completes after its last one. A release still pending leaves the run
    /// completing, and the tick queues the finish again.
    /// </summary>
    private async Task FinishScheduleLegAsync(PhysicalAutomaticRun run)
    {
        lock (gate)
        {
            // Checked first so that a run no longer completing does not release its route.
            if (run.Status != "completing" || run.Stop.IsCancellationRequested)
            {
                return;
            }
        }
        await ReleaseScheduleRouteAsync(run).ConfigureAwait(false);
        lock (gate)
        {
            // The await may have let the run change. A non-null OwnedRoute means the release is
            // still pending, so the run stays completing.
            if (run.Status != "completing" || run.Stop.IsCancellationRequested || run.OwnedRoute is not null)
            {
                return;
            }
            // For example, with 4 legs, Index 3 gives 4 >= 4 and completes; Index 2 dwells for the
            // current leg's WaitingTimeMs.
            if (run.Index + 1 >= run.Plan.Legs.Length)
            {
                run.Status = "completed";
                run.Reason = null;
                NotePhysicalFinish(run);
            }
            else
            {
                run.Status = "dwell";
                run.DelayMs = run.Leg.WaitingTimeMs;
            }
            // The revision bump and dirty flag mark the schedule as changed for whatever publishes
            // it.
            scheduleRevision++;
            scheduleDirty = true;
        }
    }

    /// <summary>
    /// The start reservation is refused before anything is reserved when a block it would take is
    /// already closed to this consist: held by another train or another consist's claim or hold,
    /// protected for freight or track work, or unknown outside dark territory. The blocks are the
    /// destinations of the reserved legs and, for a complete path, the blocks of its found legs.
    /// </summary>
    private string? StartReservationBlocked(NativePhysicalSchedulePlan plan, AuthoredScheduleDefinition source,
        NativePhysicalWorldSnapshot state, ImmutableArray<RunToPath> foundLegs, Guid runId)
    {
        // A train with no control entry is never reported as blocked here.
        if (!controls.TryGetValue(plan.TrainId, out var train)) return null;
        var closed = SpontaneousPhysicalClosedBlocks(train.Definition, state);
        // Blocks this run already holds for its start are its own, whatever the closure says.
        if (dispatchRoutes?.CapturePathHolds().GetValueOrDefault(ScheduleReservationHold.BlockHoldId(runId)) is { } own)
            closed.ExceptWith(own.Blocks);
        // A single closed block among these is enough to refuse, and the reason depends only on
        // ReserveCompletePath.
        var blocks = StartReservationLegs(plan, source).Select(leg => leg.DestinationBlockId);
        if (source.ReserveCompletePath && !foundLegs.IsDefaultOrEmpty)
            blocks = blocks.Concat(foundLegs.SelectMany(leg => leg.Blocks));
        return blocks.Any(closed.Contains)
            ? source.ReserveCompletePath ? PhysicalCompletePathUnavailable : PhysicalDestinationUnavailable
            : null;
    }

    /// <summary>
    /// Reserves what a run needs before it starts: the routes of its start legs, then one block
    /// hold over the destinations of legs without a route, and the found legs of those legs. Any
    /// refusal releases all ahead reservations and records a reason; success sets StartReserved and
    /// clears the reason.
    /// </summary>
    private async Task ReservePhysicalStartAsync(PhysicalAutomaticRun run)
    {
        using var _ = NativePhysicalPassScope.Live("a start reservation holds its way as a dispatcher's request does");
        string unavailable;
        NativePhysicalScheduleLeg[] legs;
        lock (gate)
        {
            if (run.Status != "waiting-route" || run.Stop.IsCancellationRequested || controlHold != null || dispatchRoutes == null)
            {
                return;
            }
            var source = ScheduleSource(run);
            // A run with no source, or one that needs no start reservation, is marked reserved at
            // once.
            if (source == null || !NeedsStartReservation(source))
            {
                run.StartReserved = true;
                return;
            }
            var completePath = source.ReserveCompletePath;
            unavailable = completePath ? PhysicalCompletePathUnavailable : PhysicalDestinationUnavailable;
            // Checked before anything is reserved. Reason and the dirty flag change only when the
            // reason is new, so repeated attempts stay quiet.
            var earlyBlocked = StartReservationBlocked(run.Plan, source, world.Capture(), run.FoundLegs, run.Id);
            if (earlyBlocked != null)
            {
                if (run.Reason != earlyBlocked)
                {
                    run.Reason = earlyBlocked;
                    scheduleDirty = true;
                }
                return;
            }
            legs = StartReservationLegs(run.Plan, source);
        }
        foreach (var routeId in legs.Select(leg => leg.RouteId).OfType<Guid>().Distinct())
        {
            lock (gate)
            {
                if (run.Status != "waiting-route" || run.Stop.IsCancellationRequested)
                {
                    return;
                }
                // Together with the next check, this means the current leg's route is never
                // reserved by this loop.
                if (!run.HoldsRoute(routeId) && routeId == run.Leg.RouteId)
                {
                    continue;
                }
                if (run.HoldsRoute(routeId))
                {
                    continue;
                }
                // Recorded before the await, for the same reason as in the look-ahead.
                run.AheadRoutes.Add(routeId);
            }
            var refusal = await ReserveAheadRouteAsync(run, routeId).ConfigureAwait(false);
            if (refusal != null)
            {
                // Unlike the look-ahead, one refusal undoes every ahead reservation, so a start is
                // all or nothing for routes.
                await ReleaseAheadReservationsAsync(run).ConfigureAwait(false);
                lock (gate)
                {
                    run.Reason = unavailable;
                    scheduleDirty = true;
                }
                return;
            }
        }
        var failed = false;
        string? blockReason = null;
        lock (gate)
        {
            if (run.Status != "waiting-route" || run.Stop.IsCancellationRequested)
            {
                return;
            }
            // Legs without a route id are covered by a block hold on their destination blocks.
            var blockedDestinations = legs.Where(leg => !leg.RouteId.HasValue)
                .Select(leg => leg.DestinationBlockId).Distinct().ToArray();
            // The hold is skipped when the run already holds one under its block hold id, so a
            // retry does not acquire it twice.
            if (blockedDestinations.Length > 0 && !dispatchRoutes.CapturePathHolds().ContainsKey(ScheduleReservationHold.BlockHoldId(run.Id)))
            {
                // Dark-territory blocks go in as the reserved set. The train's occupied blocks
                // come from the snapshot and are empty when the train is absent.
                var reserved = input.Definition.Blocks.Where(row => row.IsDarkTerritory).Select(row => row.BlockId).ToHashSet();
                var occupied = world.Capture().Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement.OccupiedBlockIds.ToHashSet()
                    ?? [];
                // A coupling refusal is checked first; when one is found, no hold is attempted.
                var refusal = world.CouplingRouteRefusal(run.Plan.TrainId, blockedDestinations, out var contracts);
                if (refusal != null)
                {
                    blockReason = refusal;
                    failed = true;
                }
                var hold = failed ? null : dispatchRoutes.AcquirePathHold(
                    Scope.RuntimeId, ScheduleReservationHold.BlockHoldId(run.Id), run.Plan.ConsistId.ToString("D"),
                    blockedDestinations, [], reserved, occupied, false,
                    contracts);
                if (hold != null)
                {
                    // A non-null result is treated as a conflict. A conflict with a physical block
                    // condition gets a specific wait reason; otherwise the generic unavailable
                    // reason is used.
                    blockReason = BlockConditionProtocol.Physical(hold) != null ? WaitReason(run, hold) : unavailable;
                    failed = true;
                }
            }
            // A found leg pointing behind the train ends the loop without failing; any other
            // non-null result fails the start.
            foreach (var leg in legs.Where(leg => !failed && !leg.RouteId.HasValue))
            {
                var held = HoldFoundLeg(run, leg.Index);
                if (held == null)
                {
                    continue;
                }
                if (held == "schedule_found_leg_points_behind_train")
                {
                    break;
                }
                failed = true;
                break;
            }
            if (!failed)
            {
                run.StartReserved = true;
                run.Reason = null;
                scheduleDirty = true;
            }
        }
        if (!failed)
        {
            return;
        }
        // When HoldFoundLeg failed, blockReason is still null and the generic reason is used.
        await ReleaseAheadReservationsAsync(run).ConfigureAwait(false);
        lock (gate)
        {
            run.Reason = blockReason ?? unavailable;
            scheduleDirty = true;
        }
    }

    /// <summary>
    /// Writes the world, with its rule notifications and accepted calibration, as a checkpoint. For
    /// an attestation it also confirms the power is off, then updates phase and reason from the
    /// outcome. It throws when the save or acceptance fails, except that a final session whose
    /// state changed is returned to prepared.
    /// </summary>
    private async Task SaveObservedWorldAsync(
        OrganizationFinalSession? finalSession = null,
        Guid? attestingOperatorId = null,
        ImmutableArray<NativePhysicalCabIntention>? proposedCabIntentions = null,
        OrganizationCloudSaveRequest? cloudSave = null,
        bool notificationOnly = false,
        NativePhysicalPowerAdmission? attestationPower = null)
    {
        // Power passed in for an attestation takes precedence over the stored admission.
        var power = attestationPower ?? powerAdmission;
        NativePhysicalWorldCheckpoint? checkpoint = null;
        var savedNow = false;
        long? calibrationRevision = null;
        NativeRuleNotificationCheckpoint? notificationCheckpoint = null;
        try
        {
            RequireSource();
            // Without a final session, a save is refused while an uncommitted physical final
            // exists.
            if (finalSession == null && UncommittedPhysicalFinal())
            {
                throw Invalid("native_physical_control_ending");
            }
            lock (gate)
            {
                RecordRestrictedHistory();
                world.RecordPoweredTurnouts(controlPoints?.Snapshot());
                // Calibration is written only when it has accepted unsaved changes. Its revision
                // is kept so it can be acknowledged once the checkpoint is accepted.
                if (controlCalibration?.HasUnsavedAccepted == true && (finalSession != null || !UncommittedPhysicalFinal()))
                {
                    var state = controlCalibration.Capture(input.Definition.LayoutId, world.Capture().Revision);
                    world.WriteDynamicCalibration(state);
                    calibrationRevision = state.Revision;
                }
            }
            lock (gate)
            {
                // Taken under gate and encoded into the world before the checkpoint is prepared,
                // so it is saved with it.
                notificationCheckpoint = Notifications.Checkpoint();
            }
            world.RecordRuleNotifications(NativeRuleNotificationState.Encode(notificationCheckpoint));
            checkpoint = world.PrepareCheckpoint(Guid.NewGuid(), finalSession != null ? "Physical session close"
                : attestingOperatorId.HasValue ? "Native physical state attestation" : "Native physical preparation",
                OwnerNow(), attestingOperatorId, finalSession, proposedCabIntentions,
                new(power, powerConfirmation));
            if (WorldSaveSeam is { } beforeCapture)
            {
                await beforeCapture().ConfigureAwait(false);
            }
            long savedRevision;
            // CancellationToken.None keeps the write from being cancelled partway. The expected
            // revision is passed through with the checkpoint.
            savedRevision = await files.SaveStateAsync(Scope.MountId, checkpoint.Checkpoint,
                checkpoint.ExpectedSavedRevision, cloudSave, CancellationToken.None,
                checkpoint.Accumulators?.Commit).ConfigureAwait(false);
            // From here on the checkpoint is on disk, so the catch no longer discards it.
            savedNow = true;
            if (finalSession != null)
            {
                lock (gate)
                {
                    // A recorded live session save also stops the catch from marking the save
                    // failed.
                    liveSessionSave = new(finalSession.Session.OpsSessionId, savedRevision,
                        "pending-upload", cloudSave?.ExpectedRemoteRevision, null);
                }
            }
            var finalWorld = true;
            if (attestingOperatorId.HasValue)
            {
                // Any failure to confirm power off marks the world as not final instead of
                // throwing here.
                try { await RequireOffAsync(CancellationToken.None, power).ConfigureAwait(false); }
                catch { finalWorld = false; }
            }
            var accepted = world.AcceptSavedCheckpoint(checkpoint, savedRevision, finalWorld);
            // Desktop trains are synced only for an accepted, final world.
            if (accepted && finalWorld && saveDesktopTrains != null)
            {
                await saveDesktopTrains(world.CaptureDesktopTrainSync(), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            lock (gate)
            {
                // Notifications and calibration are acknowledged only for an accepted checkpoint.
                // calibrationDirty is recomputed because more calibration may have been accepted
                // since the capture.
                if (accepted && notificationCheckpoint != null) Notifications.Saved(notificationCheckpoint);
                if (accepted && calibrationRevision is { } savedCalibration)
                {
                    controlCalibration?.AcknowledgeSaved(savedCalibration);
                    calibrationDirty = controlCalibration?.HasUnsavedAccepted == true;
                }
                if (!notificationOnly)
                {
                    // Accepted and final keeps "resetting", or becomes "awaiting_power" when
                    // automatic start is pending, else "prepared"; anything else is
                    // "state_save_failed". The reason reports a power change ahead of a state
                    // change.
                    phase = accepted && finalWorld ? phase == "resetting" ? phase :
                        automaticPending ? "awaiting_power" : "prepared" : "state_save_failed";
                    reason = !finalWorld ? "native_physical_attestation_power_changed"
                        : !accepted ? "native_physical_state_changed" : null;
                    revision++;
                }
            }
            if (finalSession != null)
            {
                lock (gate)
                {
                    // A final session whose checkpoint was rejected for a state change returns to
                    // prepared without throwing.
                    if (reason == "native_physical_state_changed")
                    {
                        phase = "prepared";
                        reason = null;
                    }
                }
            }
            else if (!accepted || !finalWorld)
            {
                throw Invalid(!finalWorld ? "native_physical_attestation_power_changed"
                    : "native_physical_state_changed");
            }
        }
        catch
        {
            // Only a checkpoint that was prepared but never written is discarded.
            if (checkpoint != null && !savedNow) world.DiscardCheckpoint(checkpoint);
            lock (gate) ruleNotifications?.SaveFailed();
            lock (gate)
            {
                // Phase is left alone for a notification-only save or once a live session save is
                // recorded.
                if (!notificationOnly && liveSessionSave == null)
                {
                    phase = "state_save_failed";
                    reason = "native_physical_state_save_failed";
                    revision++;
                }
            }
            throw;
        }
    }
}
