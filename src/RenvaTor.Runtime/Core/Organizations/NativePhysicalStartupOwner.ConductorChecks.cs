/*
 * Checks and applies a conductor's freight work for a physical train job, persists the result, and
 * builds the control-board snapshot. Plan validation copies the live world's formation and
 * detached cuts, then replays each set-out or pick-up order in sequence, refusing at the first
 * order that would not fit. Work-position reports go through ValidateWorkReport before
 * ApplyWorkReport re-anchors the position estimate. Persistence records operations under the
 * shared gate lock, saves outside it, and re-enters the lock to advance the saved revision.
 * Refusals are returned as string codes, with null meaning accepted, and responses are capped by
 * serialized size.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner :
    IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null when the whole plan replays cleanly, otherwise the first refusal code. Nothing
    /// is written; the formation and cut maps built here are local copies that each order mutates
    /// in turn.
    /// </summary>
    private string? ValidatePhysicalConductorPlan(
        PhysicalEngineerJob job,
        SimulationConductorFreightPlan plan)
    {
        // SingleOrDefault throws if two ledger rows carry the same engineer job id. The
        // mixed-freight check runs only when a ledger row exists.
        var ledger = physicalConductors
            .CaptureState()
            .SingleOrDefault(
                row =>
                    row.EngineerJobId ==
                    job.State.JobId);
        if (ledger is not null)
        {
            var mixed =
                NativePhysicalOperatingConductor
                    .MixedFreightPlanRefusal(
                        ledger,
                        plan);
            if (mixed is not null)
                return mixed;
        }
        var legs = job.State.Plan.Legs;
        // Every order is first checked against the leg count before any replay starts.
        if (plan.Orders.Any(order =>
                !OrganizationOperatingSessionStateReader
                 .ValidConductorOrder(
                    order,
                    legs.Length)))
            return "simulation_conductor_orders_invalid";
        var originAtStart = ConductorAtOrigin(job);
        // Orders must never go back to an earlier leg. Example: a job on leg 2 that is not at its
        // origin starts with anchor 2, so an order on leg 1 or leg -1 is refused. At the origin
        // the anchor is -1, which admits leg -1 orders.
        var previousAnchor = originAtStart
            ? -1 : job.State.LegIndex;
        var before = world.Capture();
        var captured = NativePhysicalOperatingEquipment.Capture(
            input.Definition,
            before,
            job.State.Plan.TrainId);
        if (!captured.Success)
            return captured.Reason ??
                "simulation_conductor_consist_unresolved";
        // Engineless cuts belonging to other trains, keyed by their train id, become the pool that
        // pick-ups draw from. ToDictionary throws on a duplicate id.
        var detached = before.Engineless
            .Where(row => row.TrainId !=
                job.State.Plan.TrainId)
            .ToDictionary(
                cut => cut.TrainId,
                cut => cut.CarIds);
        // Cut ids already used by recorded freight moves; a set-out may not reuse one.
        var cutIdentities = before.FreightState.Moves
            .Select(move => move.CutId).ToHashSet();
        // Only non-locomotive cars form the working formation, kept in capture order, with the
        // tail as the end that set-outs take from.
        var formation = captured.Equipment
            .Where(item => !item.IsLocomotive)
            .Select(item => item.RollingStockId).ToList();
        // Engines are never set out, so their count is added unchanged to every size check.
        var retainedEngines = captured.Equipment.Count(
            item => item.IsLocomotive);
        foreach (var order in plan.Orders)
        {
            var edge = input.Definition.Edges.FirstOrDefault(
                row => row.Id == order.EdgeId);
            // An offset equal to the edge length is accepted, since only a strictly greater offset
            // is refused. A non-negative leg must stop at its destination.
            if (order.LegIndex < previousAnchor ||
                (order.LegIndex == -1 && !originAtStart) ||
                order.LegIndex >= legs.Length ||
                (order.LegIndex >= 0 &&
                    !legs[order.LegIndex].StopAtDestination) ||
                edge is null ||
                order.OffsetMm > edge.LengthMm)
                return "simulation_conductor_orders_invalid";
            // A set-out must name a fresh cut id and exactly the last cars of the formation, in
            // order. Example: formation [A,B,C,D] with set-out [C,D] leaves [A,B] and records the
            // cut as [C,D]; set-out [D,C] is refused.
            if (order.Action == "setout-cars")
            {
                if (cutIdentities.Contains(order.CutId) ||
                    detached.ContainsKey(order.CutId) ||
                    !formation.TakeLast(order.CarIds.Length)
                        .SequenceEqual(order.CarIds))
                    return
                        "simulation_conductor_order_cars_changed";
                cutIdentities.Add(order.CutId);
                detached.Add(order.CutId, order.CarIds);
                formation.RemoveRange(
                    formation.Count - order.CarIds.Length,
                    order.CarIds.Length);
            }
            else
            {
                // Any action other than set-out is replayed as a pick-up. The cut must exist, and
                // none of the named cars may already be in the formation.
                if (!detached.TryGetValue(
                        order.CutId,
                        out var cutCars) ||
                    formation.Intersect(order.CarIds).Any())
                    return
                        "simulation_conductor_order_cars_changed";
                var count = order.CarIds.Length;
                ImmutableArray<Guid> remainder;
                // Cars come off either end of the cut. From the front they match in order; from
                // the back they match reversed. Example: cut [C,D,E] with pick-up [C,D] leaves
                // [E]; pick-up [E,D] matches the reversed tail and leaves [C].
                if (cutCars.Take(count)
                    .SequenceEqual(order.CarIds))
                    remainder = cutCars.Skip(count)
                        .ToImmutableArray();
                else if (cutCars.TakeLast(count).Reverse()
                    .SequenceEqual(order.CarIds))
                    remainder = cutCars
                        .Take(cutCars.Length - count)
                        .ToImmutableArray();
                else
                    return
                        "simulation_conductor_order_cars_changed";
                // An emptied cut is dropped, so a later pick-up from it is refused.
                if (remainder.IsEmpty)
                    detached.Remove(order.CutId);
                else
                    detached[order.CutId] = remainder;
                // Picked-up cars join the tail, so a following set-out can drop them again.
                formation.AddRange(order.CarIds);
            }
            // The 512-member cap counts engines and cars and is checked after every order, not
            // only at the end.
            if (formation.Count + retainedEngines > 512)
                return "simulation_formation_member_limit";
            previousAnchor = order.LegIndex;
        }
        // The passenger check sees the formation as it stands after the last order.
        if (ledger is not null &&
            !NativePhysicalOperatingConductor
             .PassengerEquipmentRetained(
                ledger,
                formation))
            return
                "simulation_passenger_capacity_equipment_required";
        return null;
    }

    /// <summary>
    /// The report is applied only after ValidateWorkReport returns no refusal.
    /// </summary>
    private string? ConfirmWorkPosition(
        PhysicalTrainControl train,
        PhysicalFreightPosition report,
        Guid trainId)
    {
        var refusal = ValidateWorkReport(
            train,
            report,
            trainId);
        if (refusal is not null) return refusal;
        ApplyWorkReport(train, report);
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: stopped train, control hold,
    /// hardware manual-control refusal, world placement, edge-to-occupancy, then reconstructed
    /// geometry.
    /// </summary>
    private string? ValidateWorkReport(
        PhysicalTrainControl train,
        PhysicalFreightPosition report,
        Guid trainId)
    {
        if (!PhysicalTrainStopped(train))
            return "simulation_conductor_stopped_job_required";
        var gate = controlHold;
        if (gate is not null) return gate;
        var hardwareGate =
            hardware.CaptureManualControlRefusal(lease);
        if (hardwareGate is not null)
            return hardwareGate;
        var state = world.Capture();
        if (!state.Trains.TryGetValue(
            trainId,
            out var measuredTrain))
            return "simulation_placement_required";
        var edge = input.Definition.Edges.SingleOrDefault(
            row => row.Id == report.EdgeId);
        // The reported edge passes when its source or its target node id appears among the train's
        // occupied block ids.
        if (edge is null ||
            (!measuredTrain.Placement.OccupiedBlockIds
                .Contains(edge.SourceNodeId) &&
             !measuredTrain.Placement.OccupiedBlockIds
                .Contains(edge.TargetNodeId)))
            return "native_physical_manual_anchor_block_mismatch";
        // An InvalidDataException from the length lookup or from the geometry code becomes the
        // refusal code through its message. Other exceptions propagate to the caller.
        try
        {
            var length =
                NativePhysicalOperatingEquipment
                    .MeasuredLengthMm(
                        input.Definition,
                        state,
                        trainId) ??
                throw new InvalidDataException(
                    "simulation_train_length_required");
            var geometry =
                new NativePhysicalFreightGeometry(
                    input.Definition);
            var reconstructed = geometry.Reconstruct(
                report.EdgeId,
                report.OffsetMm,
                report.ForwardAlongEdge,
                length,
                PointPositions());
            // A single touched block that is also occupied is enough for the reconstructed train
            // to pass.
            if (!reconstructed.TouchedBlockIds.Any(
                    measuredTrain.Placement.OccupiedBlockIds
                        .Contains))
                return
                    "native_physical_freight_position_mismatch";
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        return null;
    }

    /// <summary>
    /// Does nothing when no estimator is configured. Otherwise it replaces the position with a
    /// fresh anchor at the reported spot, keeping the prior estimated speed step and direction.
    /// </summary>
    private void ApplyWorkReport(
        PhysicalTrainControl train,
        PhysicalFreightPosition report)
    {
        if (controlEstimator is null) return;
        var prior = train.Position;
        train.Position = controlEstimator.Anchor(
            prior.TrainId,
            prior.LocomotiveId,
            report.EdgeId,
            report.OffsetMm,
            report.ForwardAlongEdge,
            OwnerNow()) with
        {
            EstimatedSpeedStep = prior.EstimatedSpeedStep,
            EstimatedForward = prior.EstimatedForward
        };
        train.AnchorSource = "operator-report";
        // The old proof is retired before it is replaced. Bumping Generation makes every
        // contest-stop identity captured earlier stale, because ContestStopIdentityCurrentLocked
        // requires an equal generation.
        train.AnchorProof.Retire();
        train.AnchorProof = new();
        train.Generation++;
    }

    /// <summary>
    /// The operating revision is captured and the operations are recorded under gate, then the save
    /// runs outside the lock. The dirty flag is cleared before saving and set again only if the
    /// save fails.
    /// </summary>
    private async Task<PhysicalConductorFreightResult>
        PersistConductorFreightAsync(
            PhysicalConductorFreightRequest request,
            bool factsChanged,
            CancellationToken cancellation)
    {
        try
        {
            long captured;
            lock (gate)
            {
                captured = operatingRevision;
                world.RecordPhysicalOperations(
                    PhysicalOperationsState(),
                    LivePassengerConductorsForRecord(),
                    ConsumedLegacyHostlerStates());
                operatingDirty = false;
            }
            await SaveObservedWorldAsync(
                null,
                null,
                null,
                null,
                false,
                null).ConfigureAwait(false);
            lock (gate)
            {
                // Math.Max keeps the saved revision from going backwards when saves finish out of
                // order. Example: saved 7 with captured 5 stays 7.
                savedOperatingRevision = Math.Max(
                    savedOperatingRevision,
                    captured);
            }
            return ConductorFreightFrame(request);
        }
        catch (Exception exception)
        {
            // When facts already changed, a failed save also places control on hold. The refusal
            // code is the InvalidDataException message, or the generic save-failure code for any
            // other exception.
            lock (gate) operatingDirty = true;
            if (factsChanged)
            {
                await HoldControlAsync(
                    "native_physical_state_save_failed")
                    .ConfigureAwait(false);
            }
            return ConductorFreightRefused(
                request,
                exception is InvalidDataException invalid
                    ? invalid.Message
                    : "native_physical_state_save_failed");
        }
    }

    /// <summary>
    /// The built frame is serialized once just to measure it. Anything over 1,310,720 bytes, which
    /// is 1,280 KiB, is replaced by a failure that carries no snapshots.
    /// </summary>
    private PhysicalConductorFreightResult
        ConductorFreightFrame(
            PhysicalConductorFreightRequest request)
    {
        var result = new PhysicalConductorFreightResult(
            true,
            OperationsSnapshot(),
            FreightSnapshotFor(request),
            null);
        if (JsonSerializer.SerializeToUtf8Bytes(
                result,
                AccountProtocol.Json)
            .LongLength > 1310720)
            return new(
                false,
                null,
                null,
                "physical_conductor_freight_response_capacity");
        return result;
    }

    /// <summary>
    /// A refusal still carries the current operations and freight snapshots, so the caller sees the
    /// state that was refused.
    /// </summary>
    private PhysicalConductorFreightResult
        ConductorFreightRefused(
            PhysicalConductorFreightRequest request,
            string reason) => new(
                false,
                OperationsSnapshot(),
                FreightSnapshotFor(request),
                reason);

    /// <summary>
    /// Returns null when the engineer job is unknown or the freight snapshot throws
    /// InvalidDataException. The read is built for the job's planned train, on behalf of the
    /// conductor job.
    /// </summary>
    private PhysicalFreightSnapshot?
        FreightSnapshotFor(
            PhysicalConductorFreightRequest request)
    {
        try
        {
            if (!physicalJobs.TryGetValue(
                    request.EngineerJobId,
                    out var job))
                return null;
            return FreightSnapshot(
                new PhysicalFreightRequest(
                    request.Startup,
                    job.State.Plan.TrainId,
                    0,
                    null,
                    null),
                null,
                false,
                request.ConductorJobId);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first reason a formal freight read must be refused, or null. The checks run in
    /// this order: release, startup holds with the first reason winning, control inactive or
    /// ending, control hold, authorization callback, control claim, stopped train, freight-work
    /// hold, and finally the hardware manual-control refusal.
    /// </summary>
    private string? FormalFreightReadRefusal(Guid trainId)
    {
        if (released)
        {
            return "native_physical_startup_released";
        }
        var state = world.Capture();
        if (!state.StartupHoldReasons.IsEmpty)
            return state.StartupHoldReasons[0];
        if (!controlActive || controlEnding)
        {
            return "native_physical_control_inactive";
        }
        var hold = controlHold;
        if (hold is not null) return hold;
        var authorization = controlAuthorization?.Invoke();
        if (authorization is not null)
            return authorization;
        if (!controls.TryGetValue(
            trainId,
            out var train))
            return
                "native_physical_control_claim_required";
        if (!PhysicalTrainStopped(train))
            return
                "native_physical_freight_trains_moving";
        if (freightWorkHold)
            return
                "native_physical_freight_work_in_progress";
        return hardware.CaptureManualControlRefusal(lease);
    }

    /// <summary>
    /// An identity stays current only while the train's generation matches, the definition is the
    /// same object by reference, and the runtime source tenure still holds. ApplyWorkReport's
    /// generation bump therefore invalidates it.
    /// </summary>
    private bool ContestStopIdentityCurrentLocked(
        PhysicalTrainControl train,
        ContestStopIdentity identity) =>
        identity.Generation == train.Generation &&
        ReferenceEquals(
            identity.Definition,
            train.Definition) &&
        files.IsCurrentRuntimeSourceTenure(
            input,
            identity.Source,
            identity.SourceProof);

    /// <summary>
    /// The owner's completion must be the very task stored as the train's contest stop, not merely
    /// an equal one.
    /// </summary>
    private bool ContestStopCurrentLocked(
        PhysicalTrainControl train)
    {
        var owner = train.ContestStopOwner;
        return owner is not null &&
            ReferenceEquals(
                owner.Completion,
                train.ContestStop) &&
            ContestStopIdentityCurrentLocked(
                train,
                owner.Identity);
    }

    /// <summary>
    /// Pending means the stop is current and its task has not completed.
    /// </summary>
    private bool ContestStopPendingLocked(
        PhysicalTrainControl train) =>
        ContestStopCurrentLocked(train) &&
        train.ContestStop is
            { IsCompleted: false };

    /// <summary>
    /// Returns the stand only while its identity is still current, otherwise null.
    /// </summary>
    private ContestUnitStand?
        CurrentContestStandLocked(
            PhysicalTrainControl train)
    {
        var stand = train.ContestStand;
        return stand is not null &&
            ContestStopIdentityCurrentLocked(
                train,
                stand.Identity)
                ? stand
                : null;
    }

    /// <summary>
    /// True only when the current stop finished successfully, the receipt records no exception, a
    /// current stand exists, stop targets resolve, and the receipt has exactly one unit per target.
    /// </summary>
    private bool ContestOwnedUnitsStoppedLocked(
        PhysicalTrainControl train)
    {
        if (!ContestStopCurrentLocked(train) ||
            train.ContestStop is not
                { } stopTask ||
            !stopTask.IsCompletedSuccessfully ||
            train.ContestStopReceipt is not
                { ExceptionType: null } receipt ||
            CurrentContestStandLocked(
                train) is not
                { } stand ||
            NativeManualSpeedPlanner.Targets(
                train.Definition,
                out var targets) is not
                null ||
            receipt.Units.Length != targets.Length)
            return false;
        foreach (var target in targets)
        {
            var row = receipt.Units.Where(
                row =>
                    row.Target.ConnectionId ==
                        target.ConnectionId &&
                    row.Target.Address ==
                        target.Address &&
                    row.Target.LocomotiveId ==
                        target.LocomotiveId)
                .ToArray();
            // Each target needs exactly one matching receipt row with a confirmed outcome. Its cab
            // must also be either contested for this train or listed in the stand. Example: two
            // targets whose receipt rows both name the first target fail, with two matches for one
            // target and none for the other.
            if (row.Length != 1 ||
                row[0].Outcome ==
                    NativeEndStopOutcome.Unconfirmed ||
                (!cabContested.ContainsKey((
                    target.ConnectionId,
                    target.Address,
                    train.Definition.TrainId)) &&
                 !stand.Units.Contains((
                    target.ConnectionId,
                    target.Address,
                    target.LocomotiveId))))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The whole snapshot is built under gate. The board seam is invoked first, inside the lock,
    /// before anything is read.
    /// </summary>
    internal PhysicalControlSnapshot ControlSnapshot()
    {
        lock (gate)
        {
            ControlBoardSeam?.Invoke();
            var state = world.Capture();
            var manualOutputHeld = hardware.OutputHeld;
            var nodes = input.Definition.Nodes.ToDictionary(
                node => node.Id,
                node => Name(node.Name));
            // Only measured edges appear. Their endpoints are resolved through the node map, so
            // every measured edge must reference known nodes.
            var sections = ImmutableArray.ToImmutableArray(
                input.Definition.Edges.Where(
                    edge => edge.IsMeasured)
                .Select(edge => new PhysicalControlTrackSection(
                    edge.Id,
                    nodes[edge.SourceNodeId],
                    nodes[edge.TargetNodeId],
                    edge.LengthMm)));
            // Blocks, and the trains below, are sorted by name and then by id, so equal names
            // still give a stable order.
            var blocks = ImmutableArray.ToImmutableArray(
                controlBlocks.Blocks.Values.OrderBy(
                        block => block.Name)
                    .ThenBy(block => block.BlockId)
                    .Select(block => new PhysicalControlBlock(
                        block.BlockId,
                        Name(block.Name),
                        block.LengthMm,
                        [
                            .. block.Ends.Select(end => new PhysicalControlBlockEnd(
                                end.EdgeId,
                                Name(end.NeighbourName))),
                        ],
                        block.Measured)));
            var symbols = world.TrainSymbols();
            var facingEvidence = world.FacingEvidence();
            var trains = ImmutableArray.ToImmutableArray(
                state.Consists.Values.Select(
                        worldConsist => worldConsist.Binding.Definition)
                    .OrderBy(definition => definition.Name)
                    .ThenBy(definition => definition.TrainId)
                    .Select(definition => ControlTrainLocked(definition, state, symbols, facingEvidence)));
            var snapshot = new PhysicalControlSnapshot(
                Scope.MountId,
                Scope.OrganizationId,
                Scope.LayoutId,
                Scope.CatalogRevision,
                Scope.DefinitionRevision,
                Scope.RuntimeId,
                SessionId,
                controlRevision,
                controlActive,
                manualOutputHeld,
                controlHold ?? (
                    manualOutputHeld
                        ? "native_manual_output_held"
                        : null),
                trains,
                sections,
                controlReceipt,
                null)
            {
                SessionSave = ControlSessionSave(),
                MeasuredBlocks = blocks,
                RuleNotifications = Notifications.Capture(
                    Scope.MountId,
                    Scope.OrganizationId),
                EndReport = controlActive ? null : endReport,
                StepConfirmations = world
                    .CaptureStepConfirmations()
            };
            // Keep one validated top-level response bounded and atomic.
            if (trains.Length > 500 ||
                sections.Length > 500 ||
                blocks.Length > 500 ||
                JsonSerializer.SerializeToUtf8Bytes(
                    snapshot,
                    AccountProtocol.Json)
                    .Length >
                    524288)
            {
                // Past 500 trains, sections or blocks, or past 524,288 bytes serialized, the three
                // lists are emptied and a catalog reason is set, while the session fields are
                // kept.
                snapshot =
                    snapshot with
                    {
                        Trains = [],
                        TrackSections = [],
                        MeasuredBlocks = [],
                        CatalogReason =
                            "physical_control_catalog_capacity"
                    };
            }
            return snapshot;
        }
    }

    /// <summary>
    /// One registered train as the control board shows it. A train nobody controls carries no
    /// controller, no position and the resting command state.
    /// </summary>
    private PhysicalControlTrain ControlTrainLocked(
        SoftwareConsistDefinition definition,
        NativePhysicalWorldSnapshot state,
        ImmutableDictionary<Guid, string> symbols,
        ImmutableDictionary<Guid, PhysicalFacingEvidence> facing)
    {
        // The train is null for an uncontrolled consist, and the defaults below follow from that.
        controls.TryGetValue(definition.TrainId, out var train);
        var placement = state.Trains.GetValueOrDefault(definition.TrainId)?.Placement;
        var (observed, ageMs, stale) = ObservedForBoardLocked(train);
        PhysicalControlPosition? position = null;
        // A position is shown only for an estimate with no reason.
        if (train?.Position is { Reason: null } estimate)
        {
            // Any travel since the anchor makes the position an estimate, as the freight read says.
            var source = estimate.DistanceSinceAnchorMm > 0 || estimate.UnresolvedTravelMm > 0
                ? "dead-reckoning-estimate"
                : train.AnchorSource;
            // The block-relative form takes precedence and carries an empty edge id. The edge form
            // is used only for a non-empty edge, and otherwise the position stays null.
            if (estimate.BlockId is { } block && estimate.BlockEntryEdgeId is { } entry)
            {
                position = new PhysicalControlPosition(
                    Guid.Empty, estimate.OffsetMm, estimate.ForwardAlongEdge, source, estimate.EstimatedAtUtc)
                {
                    BlockId = block,
                    BlockEntryEdgeId = entry,
                    AwaitingBlockEntry = estimate.AwaitingBlockEntry,
                };
            }
            else if (estimate.EdgeId != Guid.Empty)
            {
                position = new PhysicalControlPosition(
                    estimate.EdgeId, estimate.OffsetMm, estimate.ForwardAlongEdge, source, estimate.EstimatedAtUtc);
            }
        }
        // Observed restrictions win. Without an observation they come from the controlled train,
        // or are empty when the train is uncontrolled.
        var restricted = observed?.Restricted ?? (train is null
            ? ImmutableArray<PhysicalRestrictedSnapshot>.Empty
            : RestrictedSnapshots(train));
        var notice = train?.SafetyNotice;
        return new PhysicalControlTrain(
            definition.TrainId,
            Name(definition.Name),
            train?.Actor,
            train?.Requested ?? 0,
            train?.Applied ?? 0,
            train?.Forward ?? true,
            train?.Status ?? "none",
            train?.Reason,
            position!)
        {
            CivilSpeed = observed?.CivilSpeed,
            TurnoutSpeed = observed?.TurnoutSpeed,
            RestrictedEncounters = restricted,
            Restricted = restricted.IsDefaultOrEmpty ? null : restricted[0],
            CurrentBlockId = placement?.CurrentBlockId,
            DynamicCalibration = controlCalibration?.Observation(definition.TrainId),
            SafetyNotice = notice is null ? null : new PhysicalControlSafetyNotice(
                notice.Text, notice.Cause, notice.Severity, notice.Throttle, notice.Dispatcher,
                notice.LostPosition, notice.StopKind, notice.AtUtc, notice.Sequence),
            Symbol = symbols.GetValueOrDefault(definition.TrainId),
            Lap = LapObservationLocked(definition.TrainId),
            BrakingNote = BrakingNoteLocked(definition, state),
            FunctionDecoderCars = FunctionDecoderCarsLocked(definition.TrainId, state),
            KnownPosition = KnownPositionLocked(definition.TrainId, state, train, facing),
            Tag = placement?.CurrentBlockId is { } tagBlock && tagBlock != Guid.Empty
                && PhysicalTrainTravel(definition.TrainId, state, facing) is { } travel
                && travel.TowardByBlock.TryGetValue(tagBlock, out var toward)
                    ? TrainTagProjector.Project(input.Definition, tagBlock, toward)
                    : null,
            ObservedTick = observed?.Tick,
            ObservedAgeMs = observed is null ? null : ageMs,
            ObservedStale = stale,
            FunctionMacros = ThrottleMacroFunctionsLocked(definition),
        };
    }

    /// <summary>
    /// Returns the changed-consist note only when measured braking exists, the formation can be
    /// captured, and MeasuredBrakingSetAside reports true for its hash.
    /// </summary>
    private string? BrakingNoteLocked(
        SoftwareConsistDefinition consist,
        NativePhysicalWorldSnapshot state)
    {
        if (controlSpeeds is null ||
            !controlSpeeds.HasMeasuredBraking(consist)) return null;
        var formation = NativeDynamicCalibrationFormation.Capture(
            input.Definition,
            state,
            consist.TrainId,
            out _);
        return formation is not null &&
            controlSpeeds.MeasuredBrakingSetAside(
                consist,
                formation.Hash)
            ? "measured-braking-consist-changed"
            : null;
    }

    private ImmutableArray<string>? FunctionDecoderCarsLocked(
        Guid trainId,
        NativePhysicalWorldSnapshot state)
    {
        // The decoder map is built from the roster on first use and then reused by every later
        // call.
        var known = functionDecoderCars ??=
            CarFunctionDecoders.In(
                input.Definition.Roster);
        if (known.IsEmpty) return null;
        var captured =
            NativePhysicalOperatingEquipment.Capture(
                input.Definition,
                state,
                trainId);
        if (captured.Reason is not null ||
            captured.Equipment.IsDefaultOrEmpty)
            return null;
        // Labels come only from cars with known decoders, ordered by declared position with
        // undeclared cars last, and at most 64 are kept. An empty result becomes null.
        var cars = ImmutableArray.ToImmutableArray(
            captured.Equipment
                .Where(item =>
                    !item.IsLocomotive &&
                    known.ContainsKey(
                        item.RollingStockId))
                .OrderBy(item => item.DeclaredPosition ??
                    int.MaxValue)
                .Select(item =>
                    CarLabel(
                        known[item.RollingStockId]))
                .Take(64));
        return cars.Length > 0 ? cars : null;
    }

}
