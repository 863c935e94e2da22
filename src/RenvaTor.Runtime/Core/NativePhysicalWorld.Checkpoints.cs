/*
 * Captures the physical world's live state as a saved checkpoint and commits or drops it once the
 * store reports back, all under the shared `gate` lock. PrepareCheckpoint builds a
 * SavedOperationalState from trains, blocks, consists, turnouts and shared blocks. It adds history
 * entries to a copy of the operational JSON, validates the result and stores it as the single
 * `pending` checkpoint. AcceptSavedCheckpoint then reloads the saved revisions and derived state
 * from that JSON and reports whether the world changed in between, while DiscardCheckpoint only
 * clears `pending`. Device-reset recording and retirement also bump `revision` so later
 * checkpoints can tell the world moved on.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    internal NativePhysicalWorldCheckpoint PrepareCheckpoint(Guid checkpointId, string name, DateTimeOffset now,
        Guid? attestingOperatorId = null, OrganizationFinalSession? finalSession = null,
        ImmutableArray<NativePhysicalCabIntention>? proposedCabIntentions = null,
        NativePhysicalPowerRecord? power = null)
    {
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            // Drops sub-millisecond ticks so every timestamp written below carries exactly the
            // value a Unix-millisecond round trip would give back.
            now = DateTimeOffset.FromUnixTimeMilliseconds(now.ToUnixTimeMilliseconds());
            // A failed restore takes a separate path, skipping the policy, argument and pending
            // checks that follow.
            if (restoreFailure is not null)
                return PrepareRosterRecoveryCheckpoint(checkpointId, name, now,
                    attestingOperatorId);
            if (Policy is not "restore-last-known" and not "require-attestation")
                throw Invalid("operational_state_startup_policy_invalid");
            // The long.MaxValue guard matters because the checkpoint is written at savedRevision +
            // 1, which would overflow.
            if (checkpointId == Guid.Empty || name is null ||
                attestingOperatorId == Guid.Empty || savedRevision == long.MaxValue)
                throw Invalid("native_physical_checkpoint_invalid");
            // Only one checkpoint may be in flight; AcceptSavedCheckpoint or DiscardCheckpoint
            // must clear it first.
            if (pending is not null) throw Invalid("native_physical_checkpoint_pending");
            var (blocks, _, _) = Stationary();
            var manual = ManualTurnouts.Snapshot();
            var shared = PhysicalSharedBlocks();
            // Maps each occupied block to the trains whose placement covers it. A shared block
            // keeps only its first owner, so block B held by T2 and T1 with shared entry (T1, T2)
            // gives [T1]; unshared, it gives the distinct sorted [T1, T2].
            var placementOwners = trains.SelectMany(pair => pair.Value.Placement.OccupiedBlockIds
                .Select(block => (block, pair.Key))).GroupBy(pair => pair.block)
                .ToDictionary(group => group.Key,
                    group => shared.TryGetValue(group.Key, out var owners)
                        ? [owners.Item1]
                        : group.Select(pair => pair.Key).Distinct().Order().ToImmutableArray());
            // Ordering by key here and below keeps the saved arrays deterministic for identical
            // worlds.
            var trainStates = trains.OrderBy(pair => pair.Key).Select(pair =>
            {
                var p = pair.Value.Placement;
                return new SavedTrainState(
                    p.TrainId.ToString("D"),
                    p.DisplayName,
                    p.DccAddress,
                    p.CurrentBlockId.ToString("D"),
                    p.OccupiedBlockIds.Select(id => id.ToString("D")).ToImmutableArray(),
                    p.Facing, p.ForwardCommanded, p.ConnectionId) { FacingConvention =
                        BlockEndFacing.Convention(input.Definition, p.CurrentBlockId) };
            }).ToImmutableArray();
            var blockStates = blocks.OrderBy(pair => pair.Key).Select(pair =>
            {
                var owned = placementOwners.TryGetValue(pair.Key, out var trainIds);
                // A block any train claims is saved as occupied even when its detector reads
                // clear, but then as not known. For example, owned with Occupied false and Known
                // true saves occupied true and known false.
                return new SavedBlockState(pair.Key.ToString("D"), owned || pair.Value.Occupied,
                    pair.Value.Known && (!owned || pair.Value.Occupied),
                    owned ? [.. trainIds!.Select(train => train.ToString("D"))]
                        : ImmutableArray<string>.Empty);
            }).ToImmutableArray();
            // Consists with control problems are left out of the checkpoint entirely.
            var consistStates = consists.Values.Where(row => row.ControlProblems.IsEmpty)
                .OrderBy(row => row.Binding.Definition.ConsistId).Select(row =>
            {
                var d = row.Binding.Definition;
                return new SavedConsistState(d.ConsistId.ToString("D"), d.TrainId,
                    d.VirtualAddress, d.Name, d.ThrottleBusConnectionId,
                    d.OutputConnectionId, d.TotalWeightTons, d.TotalLengthFeet,
                    d.PowerUnits.Select(unit => new SavedConsistUnit(unit.LocoId,
                        unit.RealDccAddress, unit.ConnectionId, unit.FacingForward,
                        unit.Position, unit.IsDpu, unit.WithoutConnection)).ToImmutableArray());
            }).ToImmutableArray();
            // A manually observed position wins, with its own confirmed flag. Otherwise the
            // restored position is saved as unconfirmed.
            var turnoutStates = restoredTurnouts.OrderBy(pair => pair.Key.ToString(),
                StringComparer.Ordinal).Select(pair => manual.Positions.TryGetValue(pair.Key,
                    out var observed)
                ? new SavedTurnoutState(pair.Key.ToString(), observed.Position, observed.Confirmed)
                : new SavedTurnoutState(pair.Key.ToString(), pair.Value.Position, false))
                .ToImmutableArray();
            // Starts from the restored history, or an empty default, so fields not replaced here
            // carry over unchanged.
            var saved = (history ?? new SavedOperationalState(scope.LayoutId, now, [], [], [], [], now, 1,
                false, [], Guid.Empty, "", [], [], [], [], [])) with
            {
                CapturedAtUtc = now,
                Trains = trainStates,
                Blocks = blockStates,
                Consists = consistStates,
                Turnouts = turnoutStates,
                SharedBlocks = [.. shared.OrderBy(pair => pair.Key).Select(pair =>
                    new SavedSharedBlockState(pair.Key.ToString("D"),
                        pair.Value.Item1.ToString("D"), pair.Value.Item2.ToString("D")))]
            };
            // Automation, signal aspects and block-end locks each layer their state onto the
            // record in this order.
            saved = automation?.ApplyTo(saved) ?? saved;
            saved = WithSignalAspects(saved, finalSession is not null);
            var lockRevision = 0L;
            // The returned lock revision travels on the pending checkpoint and is acknowledged or
            // failed when it settles.
            saved = WithBlockEndLocks(saved, out lockRevision);
            var layoutRecord = new SavedLayoutStateRecord(checkpointId, scope.LayoutId, name,
                SavedOperationalStateCodec.Serialize(saved),
                saved.FastClockTime.ToString("O", CultureInfo.InvariantCulture),
                true, 2, now);
            // Works on a parsed copy; `operationalData` itself changes only when the save is
            // accepted.
            var document = JsonNode.Parse(operationalData) as JsonObject ??
                throw Invalid("native_physical_history_invalid");
            var accumulators = automation?.WriteOperational(document);
            // The replaced source record is copied into history until a checkpoint is accepted,
            // which sets `sourceRetained`.
            if (!sourceRetained && sourceRecord is not null)
            {
                AddHistory(document, "nativePhysicalRetainedStates",
                    sourceRecord.Id.ToString("D"),
                    JsonSerializer.SerializeToNode(new
                    {
                        LayoutRecord = sourceRecord,
                        SavedRevision = input.State?.DefinitionRevision ??
                            input.ImportedState?.DefinitionRevision,
                        Automation = input.State?.AutomationLineage,
                        FinalSession = input.State?.FinalSession
                    }, AccountProtocol.Json)!);
                if (!positionRecoveries.IsDefaultOrEmpty)
                    AddHistory(document, "nativePhysicalRestoreRecoveries",
                        sourceRecord.Id.ToString("D"),
                        JsonSerializer.SerializeToNode(new
                        {
                            Reason = "saved_state_consist_position_recovered",
                            Recoveries = positionRecoveries.Select(row => new
                            {
                                row.ConsistId, row.TrainId, row.SavedPositions
                            })
                        }, AccountProtocol.Json)!);
            }
            // Power admission and its confirmation id are written only when an admission other
            // than None was supplied.
            if (attestingOperatorId is { } attesterId)
                AddHistory(document, "nativePhysicalAttestations", checkpointId.ToString("D"),
                    power is not null && power.Admission != NativePhysicalPowerAdmission.None
                        ? JsonSerializer.SerializeToNode(new
                        {
                            OperatorId = attesterId, AttestedAtUtc = now, Scope = scope,
                            AcknowledgedRevision = revision, ReplacedSourceId = sourceRecord?.Id,
                            PowerAdmission = NativePhysicalPowerAdmissions.RecordName(
                                power.Admission), PowerConfirmationId =
                                power.Confirmation?.ConfirmationId
                        }, AccountProtocol.Json)!
                        : JsonSerializer.SerializeToNode(new
                        {
                            OperatorId = attesterId, AttestedAtUtc = now, Scope = scope,
                            AcknowledgedRevision = revision, ReplacedSourceId = sourceRecord?.Id
                        }, AccountProtocol.Json)!);
            var powerConfirmation = power?.Confirmation;
            if (powerConfirmation is not null)
                AddHistory(document, "nativePhysicalPowerConfirmations",
                    powerConfirmation.ConfirmationId.ToString("D"), JsonSerializer.SerializeToNode(
                        new
                        {
                            powerConfirmation.OperatorId,
                            powerConfirmation.ConfirmedAtUtc,
                            ActionId = "track-power-off",
                            Scope = scope
                        }, AccountProtocol.Json)!);
            // Proposed cab intentions are added to the same document copy, next to the history
            // entries above.
            AttachCabIntentions(document, proposedCabIntentions);
            // The final control session is tied to the revision this checkpoint will be saved at.
            if (finalSession is not null)
                AttachControlSessionSave(document, finalSession.Session.OpsSessionId,
                    savedRevision + 1);
            // The checkpoint carries savedRevision + 1; AcceptSavedCheckpoint requires the store
            // to report that same revision back.
            var checkpointState = new OrganizationStateCheckpoint(scope.OrganizationId,
                scope.LayoutId, scope.DefinitionRevision, savedRevision + 1, layoutRecord,
                document.ToJsonString(AccountProtocol.Json), finalSession, null);
            // Any validation below throws before `pending` is assigned, so a rejected checkpoint
            // leaves no pending state behind.
            OrganizationFileStore.ValidateCheckpoint(checkpointState, scope.OrganizationId);
            // Rebuilds the consist plan from the saved state so formation and placement validation
            // see the trains it would register.
            var planValidation = RestoreConsists(saved, rosterBindings);
            ValidatePhysicalFormationData(checkpointState.OperationalDataJson,
                planValidation.Registered);
            ValidatePhysicalInspection(checkpointState.OperationalDataJson);
            ValidatePhysicalMechanic(checkpointState.OperationalDataJson);
            ValidatePhysicalIndustry(checkpointState.OperationalDataJson);
            ValidatePhysicalTrackWork(checkpointState.OperationalDataJson);
            ValidatePhysicalCabAssignments(checkpointState.OperationalDataJson);
            ValidatePhysicalDynamicCalibration(checkpointState.OperationalDataJson);
            // Checks that the saved placements would restore against the current definition with
            // the trains the consist plan knows and the engineless ones.
            SavedPlacementRestoreValidator.Build(saved, 1, input.Definition,
                planValidation.KnownTrains, planValidation.Engineless);
            // Records the world revision, manual-turnout version and observed blocks so
            // AcceptSavedCheckpoint can detect changes made while the save ran.
            pending = new(this, revision, manual.PositionVersion, occupancy.CaptureObservedBlocks(),
                savedRevision, checkpointState, attestingOperatorId)
            {
                Accumulators = accumulators,
                Episode = automation?.CaptureEpisode(),
                BlockEndLockRevision = lockRevision
            };
            return pending;
        }
    }

    /// <summary>
    /// Commits a prepared checkpoint after the store saved it. It returns true only when nothing
    /// observable changed since preparation; otherwise the world stays marked as needing another
    /// save.
    /// </summary>
    internal bool AcceptSavedCheckpoint(NativePhysicalWorldCheckpoint prepared, long actualSavedRevision,
        bool acceptAttestation = true)
    {
        lock (gate)
        {
            RequireLive();
            RequirePending(prepared);
            // Fails if another save moved savedRevision or the store wrote a revision other than
            // the prepared one.
            if (prepared.ExpectedSavedRevision != savedRevision ||
                actualSavedRevision != prepared.Checkpoint.Revision)
                throw Invalid("native_physical_saved_revision_changed");
            var observed = occupancy.CaptureObservedBlocks();
            // Observed blocks count as current only when both maps have the same keys and values.
            var observedCurrent = observed.Count == prepared.Blocks.Count &&
                observed.All(pair => prepared.Blocks.GetValueOrDefault(pair.Key) == pair.Value);
            var sameWorld = prepared.WorldRevision == revision &&
                ManualTurnouts.Snapshot().PositionVersion == prepared.ManualVersion &&
                observedCurrent;
            // Automation and lock acknowledgements happen even when the world changed, since the
            // checkpoint itself was saved.
            if (prepared.Accumulators is not null) automation?.AcknowledgeAccumulatorSave(prepared.Accumulators);
            automation?.AcknowledgeEpisodeSave(prepared.Episode);
            if (prepared.BlockEndLockRevision >= 0)
                blockEndLocks.AcknowledgeSaved(prepared.BlockEndLockRevision);
            // Saved revisions and derived freight, inspection, mechanic, industry, track-work and
            // cab state are reloaded from the committed JSON, keeping memory in step with what was
            // stored.
            savedRevision = actualSavedRevision;
            savedFormationRevision = ReadSavedFormationRevision(prepared.Checkpoint.OperationalDataJson);
            savedFreightRevision = ReadSavedFreightRevision(prepared.Checkpoint.OperationalDataJson);
            savedInspectionRevision = ReadSavedInspectionRevision(
                prepared.Checkpoint.OperationalDataJson);
            savedMechanicRevision = ReadSavedMechanicRevision(prepared.Checkpoint.OperationalDataJson);
            savedIndustryRevision = ReadSavedIndustryRevision(prepared.Checkpoint.OperationalDataJson);
            operationalData = prepared.Checkpoint.OperationalDataJson;
            freightState = ReadFormationData(operationalData).Item2;
            inspection.Apply(ReadInspectionState(operationalData));
            mechanicOwner.Apply(ReadMechanicState(operationalData));
            industryState = ReadIndustryState(operationalData);
            AcceptSavedTrackWork(operationalData);
            AcceptSavedCabAssignments(operationalData);
            savedCalibrationRevision = ReadSavedCalibrationRevision(operationalData);
            // Freight protection is recomputed from the freshly loaded state.
            freightProtection = occupancy.SetFreightProtection(ProtectionFrom());
            // From now on later checkpoints stop copying the replaced source record into history.
            sourceRetained = true;
            pending = null;
            // A changed world still needs saving, and a pending attestation is cleared only when
            // the saved state matched the live world.
            requiresSave = !sameWorld;
            if (sameWorld) rosterMetadataDirty = false;
            if (sameWorld && acceptAttestation && prepared.AttestingOperatorId is not null)
                attestationRequired = false;
            // Bumped so any checkpoint prepared before this acceptance no longer compares as the
            // same world.
            revision++;
            return sameWorld;
        }
    }

    /// <summary>
    /// Drops a prepared checkpoint without a liveness check, so it also works after Retire.
    /// </summary>
    internal void DiscardCheckpoint(NativePhysicalWorldCheckpoint prepared)
    {
        lock (gate)
        {
            RequirePending(prepared);
            pending = null;
            // Tells the block-end locks the save failed whenever a lock revision was captured.
            if (prepared.BlockEndLockRevision >= 0) blockEndLocks.SaveFailedNow();
        }
    }

    /// <summary>
    /// Appends a device-reset entry to the operational history and updates which turnouts are
    /// untrusted; it marks the world for saving.
    /// </summary>
    internal void RecordDeviceReset(NativePhysicalDeviceResetResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        lock (gate)
        {
            RequireLive();
            // Nothing is recorded for a reset that was never requested.
            if (result.Progress.Phase is "not_requested") return;
            var document = JsonNode.Parse(operationalData) as JsonObject ??
                throw Invalid("native_physical_history_invalid");
            AddHistory(document, "nativePhysicalDeviceResets",
                result.Progress.ResetId.ToString("D"),
                JsonSerializer.SerializeToNode(new { Scope = scope, RecordedAtUtc = DateTimeOffset.UtcNow,
                    Result = result }, AccountProtocol.Json)!);
            operationalData = document.ToJsonString(AccountProtocol.Json);
            // Untrusted turnouts are recomputed from both the reported list and the failures.
            untrustedResetTurnouts = NativePhysicalDeviceReset.UntrustedAfter(result.UntrustedTurnoutIds,
                result.Progress.Failures);
            // The reset outcome goes into saved history only when every failure is a turnout or
            // turntable. In addition, a completed phase must have no failures, or any other phase
            // must have at least one. A completed phase with one turnout failure is therefore not
            // written here.
            if (result.Progress.Failures.All(row => row.DeviceKind is "turnout" or "turntable") &&
                (result.Progress.Phase == "completed"
                    ? result.Progress.Failures.IsEmpty
                    : !result.Progress.Failures.IsEmpty))
            {
                // Uses the wall clock rather than a caller time, so this timestamp keeps full
                // precision.
                var now = DateTimeOffset.UtcNow;
                history = (history ?? new SavedOperationalState(scope.LayoutId, now, [], [], [], [],
                    now, 1, false, [], Guid.Empty, "", [], [], [], [], [])) with {
                    LastDeviceResetId = result.Progress.ResetId,
                    LastDeviceResetOutcome = result.Progress.Phase,
                    DeviceResetFailures = result.Progress.Failures.Select(row => new
                        SavedDeviceResetFailure(row.DeviceId, row.DeviceKind, row.ConnectionId,
                            row.Address, row.Reason)).ToImmutableArray() };
            }
            // Recorded resets change the world, so a pending checkpoint will not be accepted as
            // the same world.
            revision++;
            requiresSave = true;
        }
    }


    internal ImmutableHashSet<TurnoutIdentity> UntrustedResetTurnouts()
    {
        // Returns the set held under the lock; RecordDeviceReset replaces it rather than changing
        // it.
        lock (gate) return untrustedResetTurnouts;
    }

    /// <summary>
    /// Hands the occupancy ticker back without retiring the world.
    /// </summary>
    internal void ReleaseOccupancyTicker() { lock (gate) occupancy.ReleaseTicker(occupancyTicker); }

    /// <summary>
    /// Idempotent: the first call retires train proofs, automation and manual turnouts, then
    /// detaches the occupancy ticker. The revision bump makes any outstanding checkpoint compare as
    /// a changed world.
    /// </summary>
    internal void Retire()
    {
        lock (gate)
        {
            if (retired) return;
            RetireAllTrainWorldProofs();
            automation?.Retire();
            ManualTurnouts.Retire();
            retired = true;
            revision++;
            occupancy.Detach(occupancyTicker);
        }
    }
}
