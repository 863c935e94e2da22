/*
 * Applies confirmed imported starting positions, builds size-capped industry and inspection
 * snapshots, and keeps per-train lap counters. It also enters layout holds that stop trains.
 * Import placement sorts catalog rows into review, ready, skipped or candidate states, then keeps
 * retrying candidates until a full round places none. Both mutation-refusal methods check release,
 * control state, device reset, safety operations, authorization and the hardware lease in that
 * order, and the first reason found wins. Methods ending in Locked expect the caller to hold gate.
 * Lap changes set lapsDirty, and SaveLapsAsync persists them later under worldObservation.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner {
    /// <summary>
    /// Builds one report row from the shared definition, carrying the live train name, the status
    /// and an optional reason.
    /// </summary>
    private TrainStartingPositionRow Row(TrainStartingPosition row, string? liveName, string status, string? reason = null) =>
        TrainStartingPositionResolver.Describe(input.Definition, row, liveName, status, reason);

    /// <summary>
    /// Returns true only when at least one train was actually placed. importedPlacements becomes
    /// null when no catalog is present, otherwise it becomes a report with one row per catalog
    /// index.
    /// </summary>
    private bool ApplyConfirmedImportedPlacements() {
        var catalog = input.Definition.StartingPositions;
        if(!catalog.Present) {
            importedPlacements = null;
            return false;
        }

        var now = OwnerNow();
        var facing = world.FacingEvidence();
        var applied = world.AppliedImports();
        var trains = world.Capture().Trains;
        // Computed once so that Review can flag each row whose train appears more than once in the
        // catalog.
        var duplicate = TrainStartingPositionResolver.TrainsListedTwice(catalog);
        // Indexed like catalog.Rows, so the report keeps catalog order. Every index is filled
        // either in the first loop or by the placement and refusal passes below.
        var final = new TrainStartingPositionRow[catalog.Rows.Length];
        var candidates = new List<int>();

        for(var index = 0; index < catalog.Rows.Length; index++) {
            var row = catalog.Rows[index];
            var liveName = world.PlaceableTrainName(row.RuntimeTrainId);
            var review = TrainStartingPositionResolver.Review(
                input.Definition, row, liveName is not null, duplicate);
            if(review is not null) {
                final[index] = Row(row, liveName, "needs_review", review);
                continue;
            }
            if(!row.Confirmed) {
                final[index] = Row(row, liveName, "ready");
                continue;
            }

            var slot = row.RuntimeTrainId;
            var runtimePlacement = trains.GetValueOrDefault(slot)?.Placement;
            PhysicalFacingEvidence? currentFacing =
                facing.TryGetValue(slot, out var evidence) ? evidence : null;
            // True when facing evidence places the train in a different block than its runtime
            // placement, meaning it has moved. Both values must be present.
            var changed = runtimePlacement is not null
                && currentFacing is not null
                && currentFacing.Value.BlockId != runtimePlacement.CurrentBlockId;
            // An earlier applied import at least as new as this row means the row was already
            // used. Example: equal timestamps, a placement present, a matching facing block and
            // facing evidence older than AppliedAtUtc give "already_placed". Evidence newer than
            // AppliedAtUtc gives "placed_since_import".
            if(applied.TryGetValue(slot, out var previous)
                    && previous.ImportedAtUtc >= row.ImportedAt) {
                var superseded = previous.Superseded
                    || previous.ImportedAtUtc > row.ImportedAt
                    || runtimePlacement is null
                    || changed
                    || currentFacing is null
                    || currentFacing.Value.AtUtc > previous.AppliedAtUtc;
                final[index] = Row(row, liveName, "skipped", superseded
                    ? "starting_position_train_placed_since_import"
                    : "starting_position_train_already_placed");
            } else if(changed) {
                final[index] = Row(
                    row, liveName, "skipped", "starting_position_train_placed_since_import");
            } else {
                candidates.Add(index);
            }
        }

        var refusals = new Dictionary<int, string>();
        var changedAny = false;
        // One placement can change admission facts for another train, so rounds repeat while any
        // placement succeeds. The loop iterates a ToArray copy because candidates shrinks during
        // the round, and a later round overwrites a row's earlier refusal.
        while(candidates.Count != 0) {
            var made = false;
            foreach(var index in candidates.ToArray()) {
                var row = catalog.Rows[index];
                var fact = PlacementFacts(row.RuntimeTrainId);
                // A non-null decision refuses the row for this round only, and the row stays a
                // candidate for the next round.
                var decision = TrainPlacementAdmission.Decide(fact, Guid.Empty);
                if(decision is not null) {
                    refusals[index] = decision.Reason;
                    continue;
                }
                // FacingEnd 2 maps to the block end. Every other value maps to the block start.
                var facingValue = row.FacingEnd == 2
                    ? TrainFacingOrientation.TowardBlockEnd
                    : TrainFacingOrientation.TowardBlockStart;
                try {
                    world.PlaceImportedTrain(row, facingValue, now);
                } catch(InvalidDataException error) {
                    refusals[index] = error.Message;
                    continue;
                }
                // Reseeds the lap counter at the placed block. The gate is taken because the
                // Locked helper requires it.
                lock(gate) {
                    RelocatedForLapsLocked(
                        row.RuntimeTrainId, row.BlockNodeId!.Value);
                }
                // The train name is read again after placement instead of reusing liveName from
                // before it.
                final[index] = Row(
                    row,
                    world.PlaceableTrainName(row.RuntimeTrainId),
                    "placed");
                candidates.Remove(index);
                made = true;
                changedAny = true;
            }
            if(!made) {
                break;
            }
        }
        // Anything still a candidate failed in the last round. Its recorded reason goes through
        // TrainPlacementProtocol.Reason, and train_placement_unavailable is used when nothing was
        // recorded or the mapping gives null.
        foreach(var index in candidates) {
            var row = catalog.Rows[index];
            final[index] = Row(
                row,
                world.PlaceableTrainName(row.RuntimeTrainId),
                "refused",
                TrainPlacementProtocol.Reason(refusals.GetValueOrDefault(index))
                    ?? "train_placement_unavailable");
        }
        importedPlacements = TrainStartingPositionResolver.Report(
            "physical", catalog, final.Select(row => row));
        return changedAny;
    }

    /// <summary>
    /// Measures the serialized snapshot. Above 4,194,304 bytes the snapshot is dropped and the
    /// caller's error is replaced: physical_industry_unavailable if the call had succeeded,
    /// account_outcome_uncertain if it had failed.
    /// </summary>
    private PhysicalIndustryResult IndustryFrame(
        bool success,
        PhysicalIndustrySnapshot? snapshot,
        string? error) {
        if(JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length
                > 4_194_304) {
            return new(
                false,
                null,
                success ? "physical_industry_unavailable" : "account_outcome_uncertain");
        }
        return new PhysicalIndustryResult(success, snapshot, error);
    }

    private PhysicalIndustrySnapshot IndustrySnapshot(
        PhysicalIndustryRequest request,
        string? outerRefusal = null) {
        var state = world.CaptureIndustry(SessionId);
        var cuts = world.CaptureIndustryCuts();
        // A caller-supplied refusal takes precedence over the owner's own mutation checks.
        var refusal = outerRefusal ?? IndustryMutationRefusal();
        if(!controlActive || controlEnding) {
            refusal ??= "native_physical_control_inactive";
        }
        // CanChange is true exactly when no refusal was found.
        return new PhysicalIndustrySnapshot(
            new PhysicalStartupRequest(
                Scope.MountId,
                Scope.LayoutId,
                Scope.CatalogRevision,
                Scope.DefinitionRevision,
                Scope.RuntimeId,
                SessionId),
            Scope.OrganizationId,
            state,
            cuts,
            CanChange: refusal is null,
            ChangeReason: refusal);
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit is returned. Null means industry changes are
    /// allowed.
    /// </summary>
    private string? IndustryMutationRefusal() {
        if(released) {
            return "native_physical_startup_released";
        }
        if(!controlActive || controlEnding) {
            return "native_physical_control_inactive";
        }
        // Copied to a local so the null test and IsCompleted read the same task.
        var resetTask = this.resetTask;
        if(resetTask is not null && !resetTask.IsCompleted) {
            return "device_reset_in_progress";
        }
        // Any outstanding safety operation is reported as control ending.
        if(controlSafetyOperations != 0) {
            return "native_physical_control_ending";
        }
        var refusal = controlAuthorization?.Invoke();
        if(refusal is not null) {
            return refusal;
        }
        // The last gate is the hardware lease. Its null result means allowed.
        return hardware.CaptureManualControlRefusal(lease);
    }

    /// <summary>
    /// Same capping rule as IndustryFrame, with a limit of 4,456,448 bytes and inspection-specific
    /// error text.
    /// </summary>
    private PhysicalInspectionResult InspectionFrame(
        bool success,
        PhysicalInspectionSnapshot? snapshot,
        string? error) {
        if(JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length
                > 4_456_448) {
            return new(
                false,
                null,
                success ? "physical_inspection_unavailable" : "account_outcome_uncertain");
        }
        return new PhysicalInspectionResult(success, snapshot, error);
    }

    private PhysicalInspectionSnapshot InspectionSnapshot(
        PhysicalInspectionRequest request,
        Guid actor,
        string? outerRefusal = null) {
        // One world capture serves both the requested train's context and the callback for other
        // trains, so all contexts describe the same state.
        var state = world.Capture();
        var context = InspectionTrain(request.TrainId, state);
        var snapshot = world.CaptureInspection(
            SessionId, request.TrainId, actor, context,
            trainId => InspectionTrain(trainId, state));
        // An outer refusal always blocks creation but keeps any existing reasons first. It blocks
        // movement only for actions UnsafeInspectionAction lists.
        if(outerRefusal is not null) {
            snapshot = snapshot with {
                CanCreate = false,
                CreateReason = snapshot.CreateReason ?? outerRefusal,
                MovementRefusal = snapshot.MovementRefusal
                    ?? (UnsafeInspectionAction(request.Command?.Action) ? outerRefusal : null)
            };
        }
        // While control is inactive every work row loses its allowed actions. A default Work array
        // is passed through unchanged because a default ImmutableArray cannot be enumerated.
        if(!controlActive || controlEnding) {
            snapshot = snapshot with {
                CanCreate = false,
                CreateReason = snapshot.CreateReason ?? "native_physical_control_inactive",
                Work = snapshot.Work.IsDefault
                    ? snapshot.Work
                    : [.. snapshot.Work.Select(row => row with {
                        AllowedActions = []
                    })]
            };
        }
        return new PhysicalInspectionSnapshot(ControlSnapshot(), snapshot);
    }

    /// <summary>
    /// A train counts as unknown when it is neither in KnownTrains nor bound in any consist. Placed
    /// needs telemetry with at least one occupied block. Stopped is true when no control record
    /// exists.
    /// </summary>
    private NativeInspectionTrainContext InspectionTrain(
        Guid trainId,
        NativePhysicalWorldSnapshot? state = null) {
        state ??= world.Capture();
        if(!state.KnownTrains.ContainsKey(trainId)
                && !state.Consists.Values.Any(row => row.Binding.Definition.TrainId == trainId)) {
            return new NativeInspectionTrainContext(
                trainId, [], Stopped: true, Placed: false,
                "simulation_train_unknown");
        }
        var equipment = NativePhysicalOperatingEquipment.Capture(input.Definition, state, trainId);
        var placed = state.Trains.TryGetValue(trainId, out var telemetry)
            && !telemetry.Placement.OccupiedBlockIds.IsDefaultOrEmpty;
        var stopped = !controls.TryGetValue(trainId, out var train)
            || InspectionTrainStopped(train);
        return new NativeInspectionTrainContext(
            trainId,
            equipment.Equipment.IsDefault ? [] : equipment.Equipment,
            stopped,
            placed,
            equipment.Reason);
    }

    /// <summary>
    /// Runs the same ordered checks as IndustryMutationRefusal, then adds train-specific checks for
    /// the requested inspection command.
    /// </summary>
    private string? InspectionMutationRefusal(
        Guid trainId,
        SimulationInspectionCommand command) {
        if(released) {
            return "native_physical_startup_released";
        }
        if(!controlActive || controlEnding) {
            return "native_physical_control_inactive";
        }
        if(resetTask is { IsCompleted: false }) {
            return "device_reset_in_progress";
        }
        if(controlSafetyOperations != 0) {
            return "native_physical_control_ending";
        }
        var refusal = controlAuthorization?.Invoke();
        if(refusal is not null) {
            return refusal;
        }
        refusal = hardware.CaptureManualControlRefusal(lease);
        if(refusal is not null) {
            return refusal;
        }
        var context = InspectionTrain(trainId);
        if(context.UnresolvedReason == "simulation_train_unknown") {
            return context.UnresolvedReason;
        }
        // Only listed actions on a train with a control record need it idle and stopped. Pending
        // or stopping gives command pending. Otherwise uncertain motion asks for stop
        // confirmation, and anything else gives train_must_be_stopped.
        if(UnsafeInspectionAction(command.Action)
                && controls.TryGetValue(trainId, out var train)
                && (train.Pending is not null || train.Stopping || train.MotionUncertain
                    || !InspectionTrainStopped(train))) {
            return train.Pending is null && !train.Stopping
                ? !train.MotionUncertain
                    ? "train_must_be_stopped"
                    : "native_physical_stop_confirmation_required"
                : "native_manual_train_command_pending";
        }
        return null;
    }

    /// <summary>
    /// Pushes the inspection, mechanic and industry-held-car projections into controlProtection,
    /// then hostler protection. Does nothing when there is no protection.
    /// </summary>
    private void ApplyLiveInspectionProtection() {
        if(controlProtection is null) {
            return;
        }
        var (protections, findings) = world.InspectionProjection();
        controlProtection.ReplaceInspection(protections, findings);
        var (mechanic, conditions) = world.MechanicProjection();
        controlProtection.ReplaceMechanic(mechanic, conditions);
        controlProtection.ReplaceIndustry(world.IndustryHeldCars());
        ApplyLiveHostlerProtection();
    }

    /// <summary>
    /// Stricter than PhysicalTrainStopped: a Requested value of 0 or 1 passes, while 2 or more
    /// fails.
    /// </summary>
    private static bool InspectionTrainStopped(PhysicalTrainControl train) =>
        PhysicalTrainStopped(train) && !(train.Requested > 1);

    /// <summary>
    /// These actions need a stopped train. Any other action, including null, does not.
    /// </summary>
    private static bool UnsafeInspectionAction(string? action) => action is
        "create" or "protect"
            or "observe" or "focus"
            or "record-resolution"
            or "reinspect" or "complete";

    /// <summary>
    /// Reads and writes go through gate. A null clock is rejected before the lock is taken.
    /// </summary>
    internal TimeProvider LapClock {
        get {
            lock(gate) {
                return lapClock;
            }
        }
        set {
            ArgumentNullException.ThrowIfNull(value);
            lock(gate) {
                lapClock = value;
            }
        }
    }

    /// <summary>
    /// Builds the counter once and caches it in laps, with gate held. Unreadable stored counts
    /// leave state null and the counter starts fresh. Trains come from consists in the captured
    /// world, blocks come from the definition, and both are passed in as Contains predicates.
    /// </summary>
    private TrainLapCounter LapsLocked(BlockOccupancyTick? pass = null) {
        if(laps is not null) {
            return laps;
        }
        TrainLapState? state = null;
        try {
            state = world.ReadLapCounters();
        } catch(InvalidDataException error) {
            // Malformed diagnostic storage never blocks physical control.
            RuntimeTrace.Write("physical lap counts unreadable: " + error.Message);
        }
        var trainIds = CaptureWorld(pass).Consists.Values
            .Select(row => row.Binding.Definition.TrainId)
            .ToHashSet();
        var blockIds = input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
        return laps = new TrainLapCounter(input.Definition.LayoutId, state,
            trainIds.Contains, blockIds.Contains);
    }

    private void ObserveLapEntryLocked(
        Guid trainId, Guid blockId, Guid entryEdgeId, bool forward,
        BlockOccupancyTick pass) {
        // The entry is always remembered. Storage is written only when Observe reports a counted
        // change.
        var counter = LapsLocked(pass);
        counter.RememberEntry(trainId, blockId, entryEdgeId, forward);
        if(counter.Observe(trainId, blockId, entryEdgeId, Stamp(lapClock.GetUtcNow()))) {
            RecordLapsLocked();
        }
    }

    private void RelocatedForLapsLocked(Guid trainId, Guid blockId) {
        if(LapsLocked().Relocated(trainId, blockId)) {
            RecordLapsLocked();
        }
    }

    /// <summary>
    /// Writes the counter's capture into the world and marks it dirty, so SaveLapsAsync persists it
    /// later.
    /// </summary>
    private void RecordLapsLocked() {
        world.RecordLapCounters(LapsLocked().Capture());
        lapsDirty = true;
    }

    /// <summary>
    /// Block names are resolved from definition nodes. An unknown block id yields a null name.
    /// </summary>
    private TrainLapObservation? LapObservationLocked(Guid trainId) => LapsLocked().Observation(
        trainId,
        block => input.Definition.Nodes.FirstOrDefault(row => row.Id == block)?.Name);

    /// <summary>
    /// A resolved live position inside this block wins: its entry edge is returned when its
    /// direction matches the train's Forward, and the block's other end otherwise. Failing that,
    /// the last recorded entry in this block is used, and with no control record its recorded edge
    /// is returned. Otherwise null.
    /// </summary>
    private Guid? LapDirectionLocked(Guid trainId, Guid block) {
        controls.TryGetValue(trainId, out var train);
        var position = train?.Position;
        if(position is { Reason: null, AwaitingBlockEntry: false, BlockId: { } current,
                BlockEntryEdgeId: { } entered } && current == block) {
            return position.ForwardAlongEdge == train!.Forward
                ? entered
                : OtherBlockEnd(block, entered);
        }
        if(LapsLocked().LastEntry(trainId) is { } recorded && recorded.Block == block) {
            return (train?.Forward ?? recorded.Forward) == recorded.Forward
                ? recorded.Edge
                : OtherBlockEnd(block, recorded.Edge);
        }
        return null;
    }

    /// <summary>
    /// Returns an edge only when exactly one edge other than end touches the block. A block with
    /// the given edge plus two others yields null.
    /// </summary>
    private Guid? OtherBlockEnd(Guid block, Guid end) {
        var ends = input.Definition.Edges
            .Where(edge => (edge.SourceNodeId == block || edge.TargetNodeId == block)
                && edge.Id != end)
            .Select(edge => edge.Id)
            .ToArray();
        return ends.Length == 1 ? ends[0] : null;
    }

    /// <summary>
    /// The first check avoids waiting on the semaphore. The recheck after acquiring it catches a
    /// save that already ran. The flag is cleared before saving so changes made during the save are
    /// marked again, and a failed save restores the flag and rethrows.
    /// </summary>
    private async Task SaveLapsAsync(CancellationToken cancellation) {
        lock(gate) {
            if(!lapsDirty || UncommittedPhysicalFinal()) {
                return;
            }
        }
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            lock(gate) {
                if(!lapsDirty || UncommittedPhysicalFinal()) {
                    return;
                }
                lapsDirty = false;
            }
            await SaveObservedWorldAsync().ConfigureAwait(false);
        } catch {
            lock(gate) {
                lapsDirty = true;
            }
            throw;
        } finally {
            worldObservation.Release();
        }
    }

    /// <summary>
    /// Revokes dispatcher, coupling, hostler and turnout grants, sets the hold, bumps
    /// controlGeneration and invalidates phone bindings. An End hold also marks control as ending
    /// and retires cab associations. An Authority hold stops trains without setting Stopping.
    /// </summary>
    private void EnterLayoutHoldLocked(
        string hold,
        LayoutHoldKind kind,
        IEnumerable<PhysicalTrainControl> trains,
        string family,
        string? scheduleReason = null) {
        RevokePhysicalDispatcher();
        RevokeFreightCoupling();
        ReleaseHostlerAssignments();
        RevokeAllHostedTurnoutGrantsLocked();
        controlHold = hold;
        controlGeneration++;
        InvalidatePhoneBindingsLocked();
        if(kind == LayoutHoldKind.End) {
            controlEnding = true;
        }
        PausePhysicalSchedules(null, scheduleReason ?? hold,
            kind == LayoutHoldKind.End);
        foreach(var train in trains) {
            StopTrainLocked(
                train, family, stopping: kind != LayoutHoldKind.Authority,
                retireCabAssociation: kind == LayoutHoldKind.End);
        }
    }

    /// <summary>
    /// Single-train stop that scopes coupling and schedule changes to this train and never retires
    /// its cab association.
    /// </summary>
    private void StopOneTrainLocked(
        PhysicalTrainControl train,
        string reason,
        string family,
        bool stopping = true) {
        RevokeFreightCoupling(train.Definition.TrainId);
        PausePhysicalSchedules(train.Definition.TrainId, reason, false);
        StopTrainLocked(train, family, stopping, retireCabAssociation: false);
    }

    /// <summary>
    /// Invalidates calibration and braking work with reasons prefixed by family, replaces the
    /// anchor proof after retiring it, and bumps Generation. It cancels any pending stop and zeroes
    /// Requested, and sets Stopping only when asked.
    /// </summary>
    private void StopTrainLocked(
        PhysicalTrainControl train,
        string family,
        bool stopping,
        bool retireCabAssociation) {
        DrainSensorCalibrationAdmitted(train, "sensor_calibration_" + family);
        InvalidateUnfinishedBraking(train, "braking_capture_" + family, true);
        InvalidateDynamicCalibration(train, "dynamic_calibration_" + family);
        RetireMovementIntent(train);
        train.AnchorProof.Retire();
        train.AnchorProof = new();
        train.Generation++;
        train.Stop?.Cancel();
        train.Requested = 0;
        if(stopping) {
            train.Stopping = true;
        }
        ClearCabDesiredLocked(train.Definition.TrainId, retireCabAssociation);
    }

    private Task CompleteLayoutHoldAsync(string cause) =>
        ReleaseAllMomentariesAsync(cause);

    /// <summary>
    /// Copied under gate so callers get a snapshot that does not change while they read it.
    /// </summary>
    internal ImmutableArray<NativeMomentaryRelease> CaptureMomentaryReleases() {
        lock(gate) {
            return [.. momentaryReleases];
        }
    }

    /// <summary>
    /// Reads the hardware count directly, without taking gate.
    /// </summary>
    internal int OwedMomentaryOffCount => hardware.OwedFunctionOffCount;
}
