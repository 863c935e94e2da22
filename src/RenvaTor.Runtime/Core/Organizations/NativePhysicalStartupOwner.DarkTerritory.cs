/*
 * Runs the background device reset, serializes saves of the observed world, checks that this
 * startup still matches the current file source, and tracks trains through dark blocks that
 * detectors cannot see. A reset writes its progress, phase, reason and revision under gate, and it
 * consults ResetRefusal between turnouts so that a released owner, a changed source or running
 * manual control stops it. The saves shown here all hold the worldObservation semaphore while they
 * run. Dark-territory bookkeeping keeps the local darkPassages map paired with the dispatcher's
 * dark holds. ProveDarkTerritory drops passages whose hold is gone, takes holds for trains moving
 * in dark blocks and commits holds a moving train has reached. For stopped trains it marks entry
 * and release from dead reckoning, then places a train that has stopped inside a dead-end dark
 * block.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Sends one reset step to its turnout decoder under this owner's hardware lease; the hardware
    /// owner refuses a step whose lease, connection or definition no longer stands.
    /// </summary>
    private Task<LocoNetPulseDispatch> DispatchResetTurnoutAsync(
        NativePhysicalDeviceResetTurnout step, CancellationToken cancellation) =>
        hardware.DispatchDeviceResetTurnoutAsync(lease, step, cancellation);

    /// <summary>
    /// Executes the plan, records its result into the world, saves when appropriate, then publishes
    /// the final phase. The catch takes every exception, cancellation included, and turns it into
    /// reset_failed, so the task completes without faulting.
    /// </summary>
    private async Task RunResetAsync(
        NativePhysicalDeviceResetPlan plan,
        Guid resetId,
        string trigger,
        CancellationToken cancellation)
    {
        // Makes the method return an incomplete task to its caller before any turnout is
        // dispatched.
        await Task.Yield();
        try
        {
            var result = await NativePhysicalDeviceReset.ExecuteAsync(
                plan,
                lease,
                resetId,
                trigger,
                DispatchResetTurnoutAsync,
                ResetRefusal,
                progress =>
                {
                    // Progress and revision change together under gate, so a reader never sees new
                    // progress without a new revision.
                    lock(gate)
                    {
                        resetProgress = progress;
                        revision++;
                    }
                },
                cancellation,
                hardware.ConnectionLive,
                world.UntrustedResetTurnouts()).ConfigureAwait(false);
            ObservationWaitSeam?.Invoke();
            // Waits without a cancellation token: once turnouts may have moved, the result is
            // still recorded after the reset is cancelled.
            await worldObservation.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                world.RecordDeviceReset(result);
                lock(gate) ApplyUntrustedResetPoints();
                var observed = world.Capture();
                // A save needs a requested reset, no restore failure and no startup hold; for
                // example, a not_requested result leaves the stored world unsaved.
                if (result.Progress.Phase != "not_requested" && observed.RestoreFailure is null &&
                    observed.StartupHoldReasons.IsEmpty)
                    await SaveObservedWorldAsync(null).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a failing record or save still frees the semaphore for
                // later saves.
                worldObservation.Release();
            }
            lock(gate)
            {
                // completed gives reset_completed, not_requested returns to prepared, and every
                // other phase gives reset_failed.
                phase = result.Progress.Phase is "completed" ? "reset_completed" :
                    result.Progress.Phase is "not_requested" ? "prepared" : "reset_failed";
                // Takes the first recorded failure's reason, or null when there is none, so a
                // clean run clears an earlier reason.
                reason = result.Progress.Failures.FirstOrDefault()?.Reason;
                revision++;
            }
        }
        catch
        {
            lock(gate)
            {
                phase = "reset_failed";
                reason = "device_reset_execution_interrupted";
                revision++;
            }
        }
    }
    /// <summary>
    /// Cancels the running reset and waits for it to end; RunResetAsync catches its own exceptions,
    /// so this await does not rethrow them. With no reset task it returns after the cancel.
    /// </summary>
    private async Task StopResetCoreAsync()
    {
        resetStop?.Cancel();
        if (resetTask is Task task)
        {
            await task.ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Saves only when calibration changed (dirty flag or unsaved accepted control calibration) and
    /// control is not ending without a live session save. UncommittedPhysicalFinal takes gate
    /// again, which Monitor allows on the same thread.
    /// </summary>
    private async Task SaveDynamicCalibrationAsync(CancellationToken cancellation)
    {
        lock (gate)
            if ((calibrationDirty || controlCalibration?.HasUnsavedAccepted == true) && !UncommittedPhysicalFinal())
            {
            }
            else
            {
                return;
            }

        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await SaveObservedWorldAsync(null).ConfigureAwait(false);
        }
        catch
        {
            // Marks calibration dirty again so a later call retries, while the error still reaches
            // the caller.
            lock (gate) calibrationDirty = true;

            throw;
        }
        finally
        {
            worldObservation.Release();
        }
    }
    private async Task SaveWorldAsync(
        Guid? attestingOperatorId,
        CancellationToken cancellation,
        NativePhysicalPowerAdmission? attestationPower = null)
    {
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await SaveObservedWorldAsync(attestingOperatorId: attestingOperatorId, attestationPower: attestationPower)
                .ConfigureAwait(false);
        }
        finally
        {
            worldObservation.Release();
        }
    }
    internal Func<Task>? WorldSaveSeam { get; set; }
    /// <summary>
    /// Binds the operating session with the given admission, or powerAdmission when none is given,
    /// and throws unless the hardware accepts the bind.
    /// </summary>
    private async Task RequireOffAsync(
        CancellationToken cancellation,
        NativePhysicalPowerAdmission? admission = null)
    {
        var bound =
            await hardware.BindOperatingSessionAsync(
                    lease,
                    SessionId,
                    activationExpectedGeneration,
                    activationRequest,
                    cancellation,
                    admission ?? powerAdmission)
                .ConfigureAwait(false);
        // The drain is awaited even when the bind is refused, so writes it queued finish before
        // the error is thrown.
        await bound.WriteDrain.Completion.ConfigureAwait(false);
        if (!bound.Accepted)
            throw Invalid(bound.Reason ?? "native_physical_power_off_required");
    }
    private void RequireSource()
    {
        var snapshot = files.Snapshot;
        // Any drift from Scope invalidates the startup: files stopping or changing, another mount,
        // organization or selected layout, a new catalog revision, or a new definition revision. A
        // missing layout row gives a null revision and counts as changed.
        if (snapshot.IsStopping || snapshot.IsChanging || snapshot.MountId != Scope.MountId ||
            snapshot.OrganizationId != Scope.OrganizationId || snapshot.SelectedLayoutId != Scope.LayoutId ||
            snapshot.CatalogRevision != Scope.CatalogRevision || snapshot.Layouts.SingleOrDefault(row =>
                row.LayoutId == Scope.LayoutId)?.DefinitionRevision != Scope.DefinitionRevision)
        {
            throw Invalid("native_physical_source_changed");
        }
    }
    private void RequireAvailable()
    {
        if (released) throw Invalid("native_physical_startup_released");
    }
    private void RequireResetStopped()
    {
        // Only an unfinished reset blocks; a completed task lets the caller proceed.
        if (resetTask is Task task && !task.IsCompleted)
            throw Invalid("device_reset_in_progress");
    }
    /// <summary>
    /// The reason a device reset may not run now, or null: the same checks a reset request makes
    /// (availability, an unchanged source, no manual control), read again between turnouts so a
    /// running reset stops when any of them fails. A reset already running is no refusal here.
    /// </summary>
    private string? ResetRefusal()
    {
        // Only InvalidDataException becomes a reason string; any other exception from these checks
        // propagates to the caller.
        try
        {
            RequireAvailable();
            RequireSource();
            RequireControlStopped();
            return null;
        }
        catch (InvalidDataException error)
        {
            return error.Message;
        }
    }
    private bool UncommittedPhysicalFinal()
    {
        lock(gate)
            return controlEnding && liveSessionSave is null;
    }
    /// <summary>
    /// Truncates to whole milliseconds at offset zero: 10:00:00.1234567 +02:00 becomes 08:00:00.123
    /// +00:00, the same instant.
    /// </summary>
    private static DateTimeOffset Stamp(DateTimeOffset value) =>
        DateTimeOffset.FromUnixTimeMilliseconds(value.ToUnixTimeMilliseconds());
    private static InvalidDataException Invalid(string value) => new(value);
    /// <summary>
    /// Built once from the definition's blocks flagged dark and cached in darkTerritory.
    /// </summary>
    private FrozenSet<Guid> DarkTerritory => darkTerritory ??= input.Definition.Blocks
        .Where(row => row.IsDarkTerritory).Select(row => row.BlockId).ToFrozenSet();
    /// <summary>
    /// Takes a committed hold on the dark stretch starting at darkBlockId for the run's consist and
    /// records each block as a dead-end passage watched from the train's current block. It does
    /// nothing without dispatch routes or a placement, or when the dispatcher returns a refusal.
    /// </summary>
    private void HoldDarkForCrew(PhysicalAutomaticRun run, Guid darkBlockId)
    {
        var placed = dispatchRoutes is not null &&
            world.Capture().Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement is { } owned
                ? owned
                : null;
        if (placed is null) return;
        var consist = run.Plan.ConsistId.ToString("D");
        var blocks = AuthoredScheduleDarkTail.Stretch(input.Definition, darkBlockId).ToArray();
        if (dispatchRoutes!.HoldDarkCommitted(
                Scope.RuntimeId,
                blocks,
                consist) is not null) return;
        // The indexer overwrites any passage already recorded for these blocks.
        foreach (var block in blocks)
            darkPassages[block] = new DarkPassage(consist, placed.CurrentBlockId)
            {
                DeadEnd = true,
                Watch = placed.CurrentBlockId,
                WatchFrom = placed.CurrentBlockId
            };
    }

    /// <summary>
    /// Requires dispatchRoutes, which ProveDarkTerritory checks before calling. Returns true when
    /// any new committed hold was granted, so the caller knows to capture holds again.
    /// </summary>
    private bool HoldDarkForDeparture(NativePhysicalWorldSnapshot state)
    {
        var changed = false;
        var holds = dispatchRoutes!.CaptureDarkHolds();
        foreach (var train in controls.Values)
        {
            if (state.Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement is not { } placed) continue;
            if (!DarkTerritory.Contains(placed.CurrentBlockId) ||
                !DarkMoving(train))
            {
                continue;
            }
            var consist = train.Definition.ConsistId.ToString("D");
            var blocks = AuthoredScheduleDarkTail.Stretch(input.Definition, placed.CurrentBlockId).ToArray();
            // Skips a train whose whole stretch is already committed to its consist; one block
            // missing, uncommitted or held by another consist triggers a new request.
            if (blocks.All(block => holds.GetValueOrDefault(block) is { Committed: true, TrainId: var held } &&
                    held == consist))
            {
                continue;
            }
            if (dispatchRoutes!.HoldDarkCommitted(Scope.RuntimeId, blocks, consist) is not null) continue;
            foreach (var block in blocks)
                darkPassages.TryAdd(block, new DarkPassage(consist, placed.CurrentBlockId));
            changed = true;
            scheduleDirty = true;
        }
        return changed;
    }
    private bool OriginConfirmed(NativePhysicalWorldSnapshot state, Guid block, Guid consistId)
    {
        // A dark block passes without an occupied detector reading, but the consist must still be
        // among the block's physical occupants.
        return
            state.Blocks.TryGetValue(block, out var occupancy) &&
            (occupancy.DetectorReadsOccupied || DarkTerritory.Contains(block)) &&
            BlockTrains.Holds(state.PhysicalOccupants.GetValueOrDefault(block), consistId);
    }

    private void ProveDarkTerritory(NativePhysicalWorldSnapshot state)
    {
        if (dispatchRoutes is null) return;
        var holds = dispatchRoutes.CaptureDarkHolds();
        // Drops passages whose hold vanished, changed consist or is uncommitted, so the map
        // matches the dispatcher before new holds are taken.
        foreach (var block in darkPassages.Keys.ToArray())
            if (!holds.TryGetValue(block, out var row) || row.TrainId != darkPassages[block].TrainId ||
                !row.Committed)
            {
                darkPassages.Remove(block);
            }
        if (HoldDarkForDeparture(state)) holds = dispatchRoutes.CaptureDarkHolds();
        if (holds.Count == 0) return;
        foreach (var train in controls.Values)
        {
            string consist = train.Definition.ConsistId.ToString("D");
            var mine = holds.Values.Where(row => row.TrainId == consist).ToArray();
            if (mine.Length == 0 || state.Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement is not { } placed)
                continue;
            // A moving train lands on an uncommitted hold when its current block appears among
            // that held block's borders; a stopped train lands on none.
            InterlockingDarkHold[] landed = DarkMoving(train)
                ? mine.Where(row => !row.Committed && DarkBorders(row.BlockId)
                        .ContainsKey(placed.CurrentBlockId))
                    .ToArray()
                : [];
            if (landed.Length > 0)
            {
                foreach (var row in landed)
                    darkPassages[row.BlockId] = new DarkPassage(consist, placed.CurrentBlockId);
                dispatchRoutes.CommitDarkHolds(Scope.RuntimeId, consist,
                    landed.Select(row => row.BlockId).ToArray());
                scheduleDirty = true;
            }
            else
            {
                // With no landing this pass, committed holds are marked entered when the estimate
                // crosses in and released once the rear is judged out.
                var points = ControlPointPositions();
                foreach (var row in mine.Where(row => row.Committed))
                {
                    if (!row.Entered && EstimateEntered(train, row.BlockId, points) &&
                        dispatchRoutes.EnterDarkHold(Scope.RuntimeId, row.BlockId, consist))
                        scheduleDirty = true;
                    if (darkPassages.TryGetValue(row.BlockId, out var passage) &&
                        DarkRearOut(train, placed, row.BlockId, passage, state) &&
                        dispatchRoutes.ReleaseDarkHold(Scope.RuntimeId, row.BlockId, consist))
                    {
                        darkPassages.Remove(row.BlockId);
                        scheduleDirty = true;
                        // The world leaves the dark block only after the dispatcher accepts the
                        // release.
                        world.LeaveDarkBlock(train.Definition.TrainId, row.BlockId, OwnerNow());
                    }
                }
                PlaceDrivenIn(train, placed, mine);
            }
        }
    }
    /// <summary>
    /// Whether the train's estimated front has entered the block: it stands in it, or its resolved
    /// estimate has crossed into it. An unresolved estimate never counts as entered.
    /// </summary>
    private bool EstimateEntered(PhysicalTrainControl train, Guid blockId,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        var position = train.Position;
        if (position.Reason is not null) return false;
        return position.BlockId == blockId
            || controlEstimator?.DistancePastEntry(position, blockId, points) is not null;
    }
    /// <summary>
    /// Places a stopped train inside a dead-end dark block it drove into. This runs only when the
    /// train is at rest with a resolved position and no unresolved travel. It also needs an entered
    /// hold whose passage is a cleared dead-end watch from the train's current block with no exit.
    /// </summary>
    private void PlaceDrivenIn(PhysicalTrainControl train,
        RestoredTrainPlacement placed,
        IReadOnlyCollection<InterlockingDarkHold> mine)
    {
        if (DarkMoving(train) || train.Position.Reason is not null ||
            train.Position.UnresolvedTravelMm != 0d) return;
        var entered = mine.Where(row => row.Entered).Select(row => darkPassages.GetValueOrDefault(row.BlockId))
            .Where(row => row is { DeadEnd: true, WatchCleared: true, ExitBlockId: null } &&
                row.Watch == placed.CurrentBlockId)
            .ToArray();
        if (entered.Length == 0) return;
        var seen = mine.Select(row => row.BlockId).ToHashSet();
        var points = ControlPointPositions();
        var passed = seen.Where(block => EstimateEntered(train, block, points)).ToArray();
        // Picks the block: the current block if the estimate has passed it; with no current block,
        // the last crossing into a passed block; otherwise the passed block with the smallest
        // distance past its entry. For example, 40 mm into one block and 900 mm past another picks
        // the first.
        var last = train.Position.BlockId is { } current && passed.Contains(current) ? current :
            train.Position.BlockId is null
                ? train.Position.Crossings.LastOrDefault(row => passed.Contains(row.NodeId))?.NodeId
                : passed.OrderBy(block => controlEstimator.DistancePastEntry(
                        train.Position,
                        block,
                        points) ??
                    double.MaxValue)
                    .Select(block => (Guid?)block).FirstOrDefault();
        if (last is not { } block) return;
        // A null anchor or a refusal from the world leaves the train unchanged.
        var position = controlEstimator.AnchorInEntered(train.Position, block, points, OwnerNow());
        if (position is null || !world.EnterDarkBlock(train.Definition.TrainId, placed.CurrentBlockId, block,
                OwnerNow())) return;
        // The old anchor proof is retired and a fresh one starts together with the dead-reckoning
        // position.
        train.AnchorProof.Retire();
        train.AnchorProof = new SourceTenureProof();
        train.Position = position;
        train.AnchorSource = "dead-reckoning-estimate";
        RuntimeTrace.Write($"physical train {train.Definition.TrainId:D} placed in dead-end dark block {block:D}, " +
                           $"driven in from {placed.CurrentBlockId:D}");
        scheduleDirty = true;
    }
    /// <summary>
    /// Handles the Dispatcher's clear request. Guid.Parse throws on a malformed ResourceId before
    /// any check. The refusals come in order: block not dark, a train still placed there, no
    /// dispatch routes, then the dispatcher's own result.
    /// </summary>
    private string? ClearPhysicalDarkBlock(PhysicalDispatchRequest request)
    {
        var block = Guid.Parse(request.ResourceId);
        lock (gate)
        {
            var state = world.Capture();
            if (!DarkTerritory.Contains(block)) return "dark_block_clear_not_dark";
            if (state.Trains.Values.Any(row => row.Placement.CurrentBlockId == block))
                return "dark_block_clear_train_present";
            if (dispatchRoutes is null) return "dark_block_clear_unavailable";
            var result = dispatchRoutes.ClearDarkBlock(Scope.RuntimeId, block, out var train);
            if (result is not null) return result;
            darkPassages.Remove(block);
            // The hold's owner is found by consist string; with no match only the hold and the
            // passage are cleared.
            if (world.Capture().Trains.Values.FirstOrDefault(row =>
                    row.ConsistId.ToString("D") == train) is { } owner)
            {
                world.LeaveDarkBlock(owner.Placement.TrainId, block, OwnerNow());
            }
            RuntimeTrace.Write($"physical dark block {block:D} marked clear by the Dispatcher, held by train {train}" +
                (string.IsNullOrEmpty(request.Reason) ? "" : ": " + RuntimeTrace.Bounded(request.Reason)));
            // Bumps dispatchRevision and schedules work so the cleared hold is taken up.
            dispatchRevision++;
            scheduleDirty = true;
            return null;
        }
    }

    private ImmutableArray<DarkBlockHoldObservation> DarkHoldRows(NativePhysicalWorldSnapshot state)
    {
        if (dispatchRoutes is null) return [];
        var holds = dispatchRoutes.CaptureDarkHolds();
        if (holds.Count == 0) return [];
        // Grouping by consist keeps ToDictionary from failing when trains share a consist; the
        // first train's name is used. Rows are sorted by block id.
        var names = state.Trains.Values.GroupBy(row => row.ConsistId.ToString("D"))
            .ToDictionary(group => group.Key, group => group.First().Placement.DisplayName);
        return [.. holds.Values.OrderBy(row => row.BlockId).Select(row => new DarkBlockHoldObservation(
            row.BlockId, row.TrainId, names.GetValueOrDefault(row.TrainId), row.Entered, row.Committed))];
    }

    /// <summary>
    /// Unions the blocks held for the train's consist with the dark blocks it occupies now. It
    /// returns an empty set without dispatch routes or when the train is not under control here.
    /// </summary>
    private FrozenSet<Guid> OwnDarkBlocks(Guid trainId, NativePhysicalWorldSnapshot? state = null)
    {
        if (dispatchRoutes is null ||
            !controls.TryGetValue(trainId, out var control))
        {
            return FrozenSet<Guid>.Empty;
        }
        var consist = control.Definition.ConsistId.ToString("D");
        var current = (state ?? world.Capture()).Trains.GetValueOrDefault(trainId)?.Placement.OccupiedBlockIds ??
            ImmutableArray<Guid>.Empty;
        return dispatchRoutes.CaptureDarkHolds().Values.Where(row => row.TrainId == consist)
            .Select(row => row.BlockId).Concat(current.Where(DarkTerritory.Contains))
            .ToFrozenSet();
    }

    /// <summary>
    /// An applied value above 1 or uncertain motion counts as moving even when the observed
    /// position reads at rest.
    /// </summary>
    private static bool DarkMoving(PhysicalTrainControl train) =>
        train.Applied > 1 || train.MotionUncertain ||
        !NativeObservedMotion.AtRest(train.Applied, train.Position);
}
