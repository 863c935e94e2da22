/*
 * Manages the freight side of physical train control: composition snapshots, coupling-partner
 * observation, and the conductor freight commands that check a report and then hand off to the
 * conductor store. Snapshots and partner views take the world's capture and overlay train bodies
 * rebuilt from each controlled train's position and measured length. Each tick,
 * ObserveCouplingPairsLocked latches per-train closing flags, reports block entries and departures
 * to the world, then lets the world maintain its pairs. Each conductor command confirms the
 * reported position first, then either delegates to physicalConductors or records a
 * FreightCouplingPermission keyed by the train id. Each command returns a frame or a refusal with
 * a reason.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner
{
    /// <summary>
    /// Starts from the world's captured composition and overrides three fields. CouplingEnded is
    /// only looked up when no coupling is current. The control revision comes from the freight
    /// admission revision. Coupler gaps are located only on a non-empty rebuilt body, so an
    /// uncontrolled or unmeasured train reports no gaps.
    /// </summary>
    private TrainCompositionSnapshot CompositionSnapshot(
        Guid trainId,
        string? outerRefusal = null)
    {
        TrainCompositionSnapshot snapshot = world.CapturePhysicalComposition(
            SessionId,
            trainId,
            outerRefusal);
        ImmutableArray<NativeSimulationTrackSpan> body = ControlledBody(trainId);
        return snapshot with
        {
            CouplingEnded = snapshot.Coupling is null
                ? world.CouplingEnded(trainId)
                : null,
            ControlRevision = FreightAdmissionRevision(trainId),
            CouplerGaps = body.IsDefaultOrEmpty
                ? ImmutableArray<TrainCouplerGap>.Empty
                : NativeCouplerGaps.Locate(body, world.CompositionUnitLengths(trainId)),
        };
    }

    /// <summary>
    /// An uncontrolled train has no body here. Passing a null pass makes the rebuild use a fresh
    /// world capture.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan> ControlledBody(Guid trainId)
    {
        if (!controls.TryGetValue(trainId, out PhysicalTrainControl? control))
        {
            return ImmutableArray<NativeSimulationTrackSpan>.Empty;
        }
        return ControlledBodyOf(control, null);
    }

    /// <summary>
    /// Returns null when the world has no partner reservation. The partner's spans prefer its
    /// rebuilt body and fall back to the world's spans. Closing needs front, manual and the latched
    /// flag. AllowanceEnd is only read at the front. The proof distance is only exposed for manual
    /// trains whose origin equals CouplingProofOrigin.
    /// </summary>
    private NativePhysicalCouplingPartner? CouplingPartnerFor(Guid trainId)
    {
        var raw = world.CouplingPartner(trainId);
        if (raw is null) return null;
        var body = ControlledBody(raw.Value.TrainId);
        bool manual = HandDrivenLocked(trainId);
        var partner = new NativePhysicalCouplingPartner(
            raw.Value.TrainId,
            raw.Value.Front,
            body.IsDefaultOrEmpty ? raw.Value.Spans : body,
            raw.Value.Blocks)
        {
            Manual = manual,
            Closing = raw.Value.Front && manual &&
                controls.TryGetValue(trainId, out var local) &&
                local.CouplingClosing,
            AllowanceEnd = raw.Value.Front
                ? controls.TryGetValue(trainId, out var allowance)
                    ? allowance.CouplingAllowanceEnd
                    : null
                : null,
            OwnEnd = raw.Value.ProofEnd,
            ProofCloseInMm = manual &&
                controls.TryGetValue(trainId, out var proof) &&
                proof.ActorOrigin == CouplingProofOrigin ? (double?)proof.CouplingProofCloseInMm : null,
        };
        return partner;
    }

    /// <summary>
    /// A train with no control entry counts as not hand-driven. Every other origin apart from the
    /// two automated ones counts as manual.
    /// </summary>
    private bool HandDrivenLocked(Guid trainId) =>
        controls.TryGetValue(trainId, out PhysicalTrainControl? control) &&
        control.ActorOrigin is not ("Schedule" or "Automation");

    /// <summary>
    /// Clears both coupling flags on trains with no partner reservation. Partnered trains are
    /// latched first, so their flags update even when their body cannot be rebuilt and observation
    /// is skipped. MaintainCouplingPairs runs once after the loop, even when no trains are
    /// controlled.
    /// </summary>
    private void ObserveCouplingPairsLocked(
        DateTimeOffset now,
        BlockOccupancyTick? pass)
    {
        foreach (PhysicalTrainControl train in controls.Values)
        {
            var reservation = world.CouplingPartner(train.Definition.TrainId);
            if (reservation is null)
            {
                train.CouplingClosing = false;
                train.CouplingAllowanceEnd = null;
                continue;
            }
            LatchCouplingClosingLocked(train);
            var body = ControlledFreightBody(train, pass);
            if (body is null) continue;
            ImmutableArray<Guid> cutBlocks = reservation.Value.Blocks;
            // Only touched blocks that belong to the reservation count as partner entries.
            // Departure is judged against every touched block.
            foreach (Guid block in body.TouchedBlockIds.Where(cutBlocks.Contains))
            {
                world.ObservePartnerEntry(train.Definition.TrainId, block, now);
            }
            world.ObservePartnerDeparture(
                train.Definition.TrainId, body.TouchedBlockIds, now);
        }
        world.MaintainCouplingPairs(now);
    }

    /// <summary>
    /// Clears both flags for a missing binding, a rear-end binding or an automated origin.
    /// Otherwise it can only set Closing, never clear it. For example, Applied 1 with the
    /// partner-ahead reason sets it true, and a later tick with Applied 3 leaves it true until the
    /// binding goes away.
    /// </summary>
    private void LatchCouplingClosingLocked(PhysicalTrainControl train)
    {
        var binding = world.CouplingPartner(train.Definition.TrainId);
        if (binding is null or { Front: false } ||
            train.ActorOrigin is "Schedule" or "Automation")
        {
            train.CouplingClosing = false;
            train.CouplingAllowanceEnd = null;
            return;
        }
        // Closing latches only while the applied step is at most 1 and the stop reason says the
        // partner is ahead.
        if (train.Applied <= 1 &&
            train.Reason == "native_composition_partner_ahead")
        {
            train.CouplingClosing = true;
        }
    }

    /// <summary>
    /// When the train was controlled, its last body is handed to the world before its calibration,
    /// braking capture, movement intent and anchor proof are retired. The steps after the if block
    /// run even when the train was not controlled. Bumping controlGeneration lets permissions
    /// stamped with the old generation be told apart from new ones.
    /// </summary>
    private void EndCompositionControlLocked(Guid trainId)
    {
        if (controls.Remove(trainId, out PhysicalTrainControl? removed))
        {
            // The removed control still holds its position, so its body can be rebuilt after it
            // has left the map.
            ImmutableArray<NativeSimulationTrackSpan> body =
                ControlledBodyOf(removed, null);
            if (!body.IsDefaultOrEmpty)
            {
                world.RecordCouplingBody(trainId, body);
            }
            DrainSensorCalibrationAdmitted(
                removed,
                "sensor_calibration_control_changed");
            InvalidateUnfinishedBraking(
                removed,
                "braking_capture_control_changed",
                true);
            RetireMovementIntent(removed);
            removed.AnchorProof.Retire();
        }
        RevokeFreightCoupling(trainId);
        RetireLiveAssignmentLocked(trainId, requestStop: false);
        controlGeneration++;
        InvalidatePhoneBindingsLocked();
        revision++;
    }

    /// <summary>
    /// Reduces a failed rebuild to an empty span array.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan> ControlledBodyOf(
        PhysicalTrainControl train,
        BlockOccupancyTick? pass)
    {
        return ControlledFreightBody(train, pass)?.Spans ?? [];
    }

    /// <summary>
    /// Yields null when the world has no measured length for the train. It also yields null when
    /// the geometry throws InvalidDataException; any other exception propagates. The body is
    /// rebuilt from the control's edge, offset and direction along the edge, using current point
    /// positions.
    /// </summary>
    private NativePhysicalFreightBody? ControlledFreightBody(
        PhysicalTrainControl train,
        BlockOccupancyTick? pass)
    {
        if (NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition,
                CaptureWorld(pass),
                train.Definition.TrainId) is not { } lengthMm)
        {
            return null;
        }
        try
        {
            return new NativePhysicalFreightGeometry(input.Definition)
                .Reconstruct(
                    train.Position.EdgeId,
                    train.Position.OffsetMm,
                    train.Position.ForwardAlongEdge,
                    lengthMm,
                    PointPositions());
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// The plan is checked locally before the conductor store sees it. A store failure passes
    /// through the store's own reason.
    /// </summary>
    private PhysicalConductorFreightResult SaveConductorOrders(
        PhysicalConductorFreightRequest request,
        PhysicalEngineerJob job,
        Guid actor)
    {
        string? planRefusal = ValidatePhysicalConductorPlan(job, request.Plan);
        if (planRefusal is not null)
        {
            return ConductorFreightRefused(request, planRefusal);
        }
        NativePhysicalConductorResult result = physicalConductors.SaveOrders(
            request.ConductorJobId,
            actor,
            request.Plan);
        return result.Success
            ? ConductorFreightFrame(request)
            : ConductorFreightRefused(request, result.Reason);
    }

    /// <summary>
    /// The world train is needed for the current block id stored in the anchor. The origin flag is
    /// true only when the conductor is at the origin and the origin is still pending for this job.
    /// </summary>
    private PhysicalConductorFreightResult BeginConductorWork(
        PhysicalConductorFreightRequest request,
        PhysicalEngineerJob job,
        PhysicalTrainControl train,
        Guid actor)
    {
        string? confirmation = ConfirmWorkPosition(
            train,
            request.Position,
            job.State.Plan.TrainId);
        if (confirmation is not null)
        {
            return ConductorFreightRefused(request, confirmation);
        }
        if (!world.Capture().Trains.TryGetValue(
                job.State.Plan.TrainId,
                out NativeWorldTrain? worldTrain))
        {
            return ConductorFreightRefused(request, "simulation_placement_required");
        }
        var anchor = new OrganizationSimulationTrainEngine.ConductorStopAnchor(
            train.Position.EdgeId,
            train.Position.OffsetMm,
            train.Position.ForwardAlongEdge,
            train.Forward,
            worldTrain.Placement.CurrentBlockId);
        // The anchor captures where work began; FinishConductorWork later requires the train back
        // at this spot.
        NativePhysicalConductorResult result = physicalConductors.Begin(
            request.ConductorJobId,
            actor,
            ConductorAtOrigin(job) &&
                physicalConductors.OriginPending(job.State.JobId),
            anchor);
        return result.Success
            ? ConductorFreightFrame(request)
            : ConductorFreightRefused(request, result.Reason);
    }

    /// <summary>
    /// factsChanged tells the caller whether world freight state may have moved. It stays false on
    /// every refusal that happens before ChangeFreight.
    /// </summary>
    private PhysicalConductorFreightResult ExecuteConductorOrder(
        PhysicalConductorFreightRequest request,
        PhysicalEngineerJob job,
        PhysicalTrainControl train,
        Guid actor,
        out bool factsChanged)
    {
        factsChanged = false;
        string? confirmation = ValidateWorkReport(
            train,
            request.Position,
            job.State.Plan.TrainId);
        if (confirmation is not null)
        {
            return ConductorFreightRefused(request, confirmation);
        }
        SimulationConductorFreightOrder? action =
            physicalConductors.NextIncompleteOrder(request.ConductorJobId);
        SimulationConductorFreightExecution execution = request.Execution;
        // Only the next incomplete order may run, and its id must match the request.
        if (action is null || action.OrderId != execution.OrderId)
        {
            return ConductorFreightRefused(request, "simulation_conductor_order_required");
        }
        // Setout needs a cut length that is finite and in (0, 1,000,000] mm. Pickup may omit the
        // length, but a given one must meet the same range. For example, a setout of 0 is refused
        // as a setout, while a pickup with no length passes.
        if ((action.Action == "setout-cars" &&
                (!execution.CutLengthMm.HasValue ||
                !double.IsFinite(execution.CutLengthMm.Value) ||
                execution.CutLengthMm.Value <= 0 ||
                execution.CutLengthMm.Value > 1_000_000)) ||
            (action.Action == "pickup-cars" &&
                execution.CutLengthMm.HasValue &&
                (!double.IsFinite(execution.CutLengthMm.Value) ||
                execution.CutLengthMm.Value <= 0 ||
                execution.CutLengthMm.Value > 1_000_000)))
        {
            return ConductorFreightRefused(
                request,
                action.Action == "pickup-cars"
                    ? "simulation_freight_pickup_invalid"
                    : "simulation_freight_setout_invalid");
        }
        // Set before the world change and not cleared in this method.
        freightWorkHold = true;
        // A setout passes a car count and no car ids; a pickup passes its car ids and no count.
        var freight = new SimulationFreightRequest(
            execution.ExpectedFreightRevision,
            execution.ExpectedFormationRevision,
            action.CutId,
            action.Action == "setout-cars" ? action.CarIds.Length : null,
            execution.CutLengthMm,
            true)
        {
            PickupCarIds = action.Action == "pickup-cars" ? action.CarIds : null,
        };
        // Stays null unless the world invokes the preview callback and the preview prepares a new
        // job state.
        OrganizationConductorJobState? prepared = null;
        world.ChangeFreight(
            SessionId,
            job.State.Plan.TrainId,
            action.Action,
            freight,
            request.Position,
            actor,
            OwnerNow(),
            PointPositions(),
            PhysicalRouteBlocks(job.State.Plan.TrainId),
            (receipt, equipment, proposedCuts) =>
                physicalConductors.PreviewExecute(
                    request.ConductorJobId,
                    actor,
                    execution,
                    receipt,
                    equipment,
                    proposedCuts,
                    out prepared),
            request.ConductorJobId);
        // Set right after ChangeFreight returns, so even the refusal below reports changed facts.
        factsChanged = true;
        if (prepared is null)
        {
            return ConductorFreightRefused(request, "simulation_conductor_order_required");
        }
        // The prepared state is committed only after the world change. The work report is then
        // applied and any pending coupling permission is revoked.
        physicalConductors.CommitState(request.ConductorJobId, prepared);
        ApplyWorkReport(train, request.Position);
        RevokeFreightCoupling(job.State.Plan.TrainId);
        factsChanged = true;
        return ConductorFreightFrame(request);
    }

    private PhysicalConductorFreightResult ReturnConductorWork(
        PhysicalConductorFreightRequest request,
        PhysicalEngineerJob job,
        PhysicalTrainControl train,
        Guid actor)
    {
        string? confirmation = ConfirmWorkPosition(
            train,
            request.Position,
            job.State.Plan.TrainId);
        if (confirmation is not null)
        {
            return ConductorFreightRefused(request, confirmation);
        }
        // Any coupling permission is revoked whether or not the store accepts the return.
        NativePhysicalConductorResult result = physicalConductors.Return(
            request.ConductorJobId,
            actor);
        RevokeFreightCoupling(job.State.Plan.TrainId);
        return result.Success
            ? ConductorFreightFrame(request)
            : ConductorFreightRefused(request, result.Reason);
    }

    /// <summary>
    /// Requires a stored work anchor, a returning job and a placed world train. The train must be
    /// back at the anchor: same edge, block and direction, with the offset within 1 mm. For
    /// example, an anchor at 5000 accepts 5000.8 and refuses 5001.5.
    /// </summary>
    private PhysicalConductorFreightResult FinishConductorWork(
        PhysicalConductorFreightRequest request,
        PhysicalEngineerJob job,
        PhysicalTrainControl train,
        Guid actor)
    {
        string? confirmation = ConfirmWorkPosition(
            train,
            request.Position,
            job.State.Plan.TrainId);
        if (confirmation is not null)
        {
            return ConductorFreightRefused(request, confirmation);
        }
        OrganizationSimulationTrainEngine.ConductorStopAnchor? anchor =
            physicalConductors.WorkAnchor(request.ConductorJobId);
        NativePhysicalWorldSnapshot current = world.Capture();
        if (anchor is null ||
            !physicalConductors.Returning(request.ConductorJobId) ||
            !current.Trains.TryGetValue(job.State.Plan.TrainId, out NativeWorldTrain worldTrain))
        {
            return ConductorFreightRefused(request, "simulation_conductor_return_required");
        }
        if (request.Position.EdgeId != anchor.EdgeId ||
            worldTrain.Placement.CurrentBlockId != anchor.BlockId ||
            request.Position.ForwardAlongEdge != anchor.AlongEdge ||
            Math.Abs(request.Position.OffsetMm - anchor.OffsetMm) > 1)
        {
            return ConductorFreightRefused(request, "simulation_conductor_return_required");
        }
        // Finishing also requires the consist to resolve in the current world. The equipment
        // reason is used when it has one.
        NativePhysicalOperatingEquipmentResult equipment =
            NativePhysicalOperatingEquipment.Capture(
                input.Definition,
                current,
                job.State.Plan.TrainId);
        if (!equipment.Success)
        {
            return ConductorFreightRefused(
                request,
                equipment.Reason ?? "simulation_conductor_consist_unresolved");
        }
        NativePhysicalConductorResult result = physicalConductors.Finish(
            request.ConductorJobId,
            actor);
        RevokeFreightCoupling(job.State.Plan.TrainId);
        return result.Success
            ? ConductorFreightFrame(request)
            : ConductorFreightRefused(request, result.Reason);
    }

    /// <summary>
    /// The checks run in this order: claim, switching drive state, position, allowed action, next
    /// order is a pickup, control services, revisions, cut, passenger and industry refusals, own
    /// length, then approach geometry. Only when all pass does it record a coupling permission; it
    /// moves nothing itself.
    /// </summary>
    private PhysicalConductorFreightResult ApproachConductorCut(
        PhysicalConductorFreightRequest request,
        PhysicalEngineerJob job,
        PhysicalTrainControl train,
        Guid actor)
    {
        if (train.Actor != actor)
        {
            return ConductorFreightRefused(request, "native_physical_control_claim_required");
        }
        if (physicalConductors.SwitchingDriveReason(job.State.JobId) is { } driveReason)
        {
            return ConductorFreightRefused(request, driveReason);
        }
        string? confirmation = ConfirmWorkPosition(
            train,
            request.Position,
            job.State.Plan.TrainId);
        if (confirmation is not null)
        {
            return ConductorFreightRefused(request, confirmation);
        }
        // Single requires exactly one conductor row for this job and throws otherwise.
        ImmutableArray<string> allowedActions = physicalConductors.Capture().Single(
            row => row.ConductorJobId == request.ConductorJobId).AllowedActions;
        if (!allowedActions.Contains("approach-conductor-cut"))
        {
            return ConductorFreightRefused(request, "simulation_conductor_action_unavailable");
        }
        SimulationConductorFreightOrder? order =
            physicalConductors.NextIncompleteOrder(request.ConductorJobId);
        SimulationConductorFreightExecution execution = request.Execution;
        if (order is null ||
            order.OrderId != execution.OrderId ||
            order.Action != "pickup-cars")
        {
            return ConductorFreightRefused(request, "simulation_conductor_order_required");
        }
        RequireResetStopped();
        if (controlSafety is null || controlEstimator is null)
        {
            return ConductorFreightRefused(request, "native_physical_control_claim_required");
        }
        NativePhysicalWorldSnapshot current = world.Capture();
        // Both the freight and formation revisions must match what the client saw, so a stale
        // request cannot approach.
        if (execution.ExpectedFreightRevision != current.FreightState.Revision ||
            execution.ExpectedFormationRevision !=
                FreightFormationRevision(job.State.Plan.TrainId, current))
        {
            return ConductorFreightRefused(request, "simulation_freight_revision_changed");
        }
        // The cut must be an engineless train other than the own train, with a non-empty
        // footprint. SingleOrDefault throws if more than one row matches.
        NativeEnginelessTrain? cut = current.Engineless.SingleOrDefault(row =>
            row.TrainId == order.CutId &&
            row.TrainId != job.State.Plan.TrainId &&
            !row.Footprint.IsDefaultOrEmpty);
        if (cut is null)
        {
            return ConductorFreightRefused(request, "simulation_freight_cut_unknown");
        }
        if (world.PassengerPickupRefusal(
                job.State.Plan.TrainId,
                order.CutId,
                conductorJobId: request.ConductorJobId) is { } passengerRefusal)
        {
            return ConductorFreightRefused(request, passengerRefusal);
        }
        if (world.IndustryPickupRefusal(order.CarIds) is { } industryRefusal)
        {
            return ConductorFreightRefused(request, industryRefusal);
        }
        if (NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition,
                current,
                job.State.Plan.TrainId) is not { } ownLengthMm)
        {
            return ConductorFreightRefused(request, "simulation_train_length_required");
        }
        NativePhysicalPositionEstimate ownPosition = train.Position;
        NativePhysicalManualSafetyDecision pickup =
            EvaluateCouplingApproach(
                train,
                ownPosition,
                ownLengthMm,
                current,
                cut.TrainId);
        // The evaluation must target this same cut and give a non-negative distance.
        if (pickup.CouplingCutId != cut.TrainId ||
            pickup.CouplingDistanceMm is not { } distance ||
            distance < 0)
        {
            return ConductorFreightRefused(
                request,
                pickup.Reason ?? "native_physical_freight_coupling_target_invalid");
        }
        // A cut ahead is the expected reason here; any other reason refuses.
        if (pickup.Reason is not null and not "native_physical_freight_cut_ahead")
        {
            return ConductorFreightRefused(request, pickup.Reason);
        }
        // When an available distance is known, it must cover the gap plus MinimumStallLegMm, with
        // a 1e-6 tolerance. For example, a 400 mm gap with 450 mm available is refused whenever
        // MinimumStallLegMm exceeds 50.
        if (pickup.AvailableDistanceMm is { } availableM &&
            availableM + 1e-6 < distance + MinimumStallLegMm)
        {
            return ConductorFreightRefused(
                request,
                pickup.Reason ?? "native_physical_freight_coupling_target_invalid");
        }
        // A positive gap also needs an allowed step of at least 2. A gap of zero skips this check.
        if (distance > 1e-6 && pickup.AllowedStep < 2)
        {
            return ConductorFreightRefused(
                request,
                pickup.Reason ?? "native_physical_freight_coupling_target_invalid");
        }
        // Overwrites any earlier permission for the train. It is stamped with the control
        // generation, anchor id and both revisions so later changes can be detected. Default car
        // ids are stored as empty.
        freightCoupling[job.State.Plan.TrainId] = new FreightCouplingPermission(
            train,
            actor,
            cut.TrainId,
            controlGeneration,
            ownPosition.AnchorId,
            current.FreightState.Revision,
            FreightFormationRevision(job.State.Plan.TrainId, current),
            order.CarIds.IsDefault ? [] : order.CarIds);
        return ConductorFreightFrame(request);
    }
}
