/*
 * Builds the freight and coupling view of physically controlled trains. It runs a coupling
 * approach through the manual safety evaluator, assembles freight snapshots with edge position and
 * coupling permission, and gates freight reads and changes with ordered refusal checks.
 * LiveCoupling is the central test: a grant stored in freightCoupling counts only while its train
 * object, actor, control generation, anchor, freight revision and formation revision still match
 * live state. FreightSnapshot and FreightMovement both consult it, and RevokeFreightCoupling drops
 * grants. Helpers derive composition, car ids, block owners and accessible cars from one captured
 * world snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Collects placement, protection, block owners, bound motion, composition and freight input
    /// for the train, then asks controlSafety for a decision in Coupling mode.
    /// ApplyLiveInspectionProtection runs first, before any of the protection inputs are read, and
    /// EnsureMotionModel runs before BindTrainMotion, which binds with evaluatedForward false.
    /// </summary>
    private NativePhysicalManualSafetyDecision EvaluateCouplingApproach(
        PhysicalTrainControl train,
        NativePhysicalPositionEstimate candidate,
        double length,
        NativePhysicalWorldSnapshot state,
        Guid cutId)
    {
        ApplyLiveInspectionProtection();
        // When state has no trains, or none for this id, consist and placement are null and the
        // occupied block list falls back to empty.
        var consist = state.Trains is { Count: > 0 } trains && trains.TryGetValue(train.Definition.TrainId, out var row)
            ? row
            : null;
        var placement = consist?.Placement;
        var protection = controlProtection.ForTrain(train.Definition, CurrentCarIds(
            train.Definition.TrainId,
            state));
        var owners = BlockOwners(state);
        EnsureMotionModel(train, state);
        var motion = BindTrainMotion(train, state, candidate, evaluatedForward: false);

        var composition = PhysicalComposition(train.Definition, state);
        return controlSafety.Evaluate(new NativePhysicalManualSafetyInput(
            train.Definition.TrainId,
            candidate.LocomotiveId,
            2,
            false,
            train.Applied,
            train.Forward,
            candidate,
            RuntimeOperatingMode.Coupling,
            placement?.OccupiedBlockIds ?? [],
            new BlockOccupancySnapshot(
                Scope.LayoutId,
                Scope.RuntimeId,
                state.LastCompletedTick,
                state.Blocks),
            owners,
            PointPositions(),
            controlSignalLimits,
            PhysicalRouteBlocks(train.Definition.TrainId),
            protection.Item1,
            controlHold ?? state.StartupHoldReasons.FirstOrDefault() ?? protection.Item3,
            protection.Item2)
        {
            Freight = new NativePhysicalFreightMovementInput(
                StandingBeside(state, train.Definition.TrainId),
                length,
                cutId),
            Motion = motion,
            Consist = train.Definition,
            TrainType = composition.Type,
            TopSpeed = composition.Speed,
            RunningOrder = composition.Equipment,
            OwnDarkBlockIds = OwnDarkBlocks(train.Definition.TrainId),
            GoverningSignalSpeed = train.GoverningSignalAuthority?.Decision,
            GoverningSignalAuthority = train.GoverningSignalAuthority,
            TurnoutSignalAuthorities = [.. train.TurnoutSignalAuthorities],
        });
    }

    /// <summary>
    /// Describes one train's freight for a reader: its edge position, how that position is known,
    /// any live coupling grant, and whether coupling is currently safe. A train without a control
    /// entry gets a null position and authority, and its error is taken unchanged from the captured
    /// freight.
    /// </summary>
    private PhysicalFreightSnapshot FreightSnapshot(
        PhysicalFreightRequest request,
        string? outerRefusal = null,
        bool arcade = true,
        Guid? conductorJobId = null)
    {
        PhysicalFreightPosition? position = null;
        string? authority = null;
        if (controls.TryGetValue(request.TrainId, out var control))
        {
            // A train claimed by block and entry end stands on no edge: its freight has no edge
            // position (null), not one on the empty edge.
            position = control.Position.EdgeId == Guid.Empty ? null : new PhysicalFreightPosition(
                control.Position.EdgeId,
                control.Position.OffsetMm,
                control.Position.ForwardAlongEdge);
            // Any travel since the anchor, or any unresolved travel, marks the position as dead
            // reckoning; only when both are 0 is the control's anchor source reported.
            authority = control.Position.DistanceSinceAnchorMm > 0 ||
                control.Position.UnresolvedTravelMm > 0
                ? "dead-reckoning-estimate"
                : control.AnchorSource;
        }
        // With arcade true, a caller's outerRefusal replaces the read refusal check; with arcade
        // false the formal check is used and outerRefusal is ignored.
        var reason = arcade
            ? outerRefusal ?? FreightReadRefusal(request.TrainId)
            : FormalFreightReadRefusal(request.TrainId);
        var inner = world.CaptureFreight(
            SessionId,
            request.TrainId,
            position,
            PointPositions(),
            reason,
            conductorJobId);

        Guid? coupling = null;
        var safe = false;
        var error = inner.Reason;
        if (control is not null)
        {
            // A live grant reports its cut and clears the captured freight's error, even when that
            // freight carried a reason.
            if (LiveCoupling(
                control,
                pass: null,
                out var permission))
            {
                coupling = permission.CutId;
                safe = true;
                error = null;
            }
            else
            {
                var measuredMm = NativePhysicalOperatingEquipment.MeasuredLengthMm(
                    input.Definition,
                    world.Capture(),
                    request.TrainId);
                // Without a grant, coupling counts as safe only if the freight can switch, the
                // train is stopped, its measured length is positive (null or 0 fails), at least
                // one cut exists and no refusal applies. Otherwise the captured reason, or the
                // generic coupling code, becomes the error.
                safe = inner.CanSwitch &&
                    PhysicalTrainStopped(control) && measuredMm is > 0 &&
                    !inner.Cuts.IsDefaultOrEmpty && reason is null;
                error = safe
                    ? null
                    : error ?? "native_physical_freight_coupling_required";
            }
        }
        return new(
            new PhysicalStartupRequest(
                Scope.MountId,
                Scope.LayoutId,
                Scope.CatalogRevision,
                Scope.DefinitionRevision,
                Scope.RuntimeId,
                SessionId),
            Scope.OrganizationId,
            FreightAdmissionRevision(request.TrainId),
            inner,
            position,
            authority,
            coupling,
            safe,
            error);
    }

    /// <summary>
    /// Serializes the snapshot with the protocol's JSON options only to measure it. Anything over
    /// 262,144 bytes is replaced by a failed result with no snapshot and a capacity error.
    /// </summary>
    private PhysicalFreightResult FreightFrame(
        bool success,
        PhysicalFreightSnapshot snapshot,
        string error) => JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length <= 256 * 1024
            ? new(success, snapshot, error)
            : new(false, null, "physical_freight_response_capacity");

    /// <summary>
    /// Checks run in a fixed order and the first hit is returned; null means the change may
    /// proceed. Unlike the read check, the train must be claimed by this same actor, and pending
    /// resets, dispatches, turnout commands and safety operations also refuse. Startup hold reasons
    /// and freightWorkHold are not consulted here.
    /// </summary>
    private string FreightMutationRefusal(Guid trainId, Guid actor)
    {
        if (released)
            return "native_physical_startup_released";
        if (!controlActive || controlEnding)
            return "native_physical_control_inactive";
        if (controlHold is { } hold)
            return hold;
        if (resetTask is not null && !resetTask.IsCompleted)
            return "device_reset_in_progress";
        if (controlSafetyOperations != 0)
            return "native_physical_control_ending";
        if (dispatchDirectPoint is not null)
            return "native_physical_turnout_command_pending";
        if (dispatchPending is not null)
            return "native_physical_dispatch_pending";
        if (physicalDispatcherPending is not null)
            return "native_physical_dispatch_pending";
        if (controlAuthorization?.Invoke() is { } authorization)
            return authorization;
        if (hardware.CaptureManualControlRefusal(lease) is { } hardwareRefusal)
            return hardwareRefusal;
        if (!controls.TryGetValue(trainId, out var claimedControl) ||
            claimedControl.Actor != actor)
            return "native_physical_control_claim_required";
        // Any moving controlled train refuses the change, not only the requested one.
        if (controls.Values.Any(row => !PhysicalTrainStopped(row)))
            return "native_physical_freight_trains_moving";
        // A non-terminal physical job or conductor row for this train refuses. The == true
        // comparison makes a null conductor source count as no conductor.
        if (physicalJobs.Values.Any(job =>
                job.State.Plan.TrainId == trainId &&
                !JobTerminal(job.State.Stage)) ||
            physicalConductors?.CaptureState().Any(row =>
                row.TrainId == trainId &&
                !OrganizationOperatingSessionStateReader.ConductorTerminal(
                    row.Stage)) == true)
            return "native_physical_freight_conductor_order_required";
        return PhysicalHostlerOwnsTrain(trainId)
            ? "simulation_hostler_train_owned"
            : null;
    }

    /// <summary>
    /// Read-side gate with the same first-hit order. Any actor's claim on the train is enough here.
    /// The hardware refusal is checked last and may itself be null.
    /// </summary>
    private string FreightReadRefusal(Guid trainId)
    {
        if (released)
            return "native_physical_startup_released";
        var state = world.Capture();
        // Only the first startup hold reason is reported.
        if (!state.StartupHoldReasons.IsEmpty)
            return state.StartupHoldReasons[0];
        if (!controlActive || controlEnding)
            return "native_physical_control_inactive";
        if (controlHold is { } hold)
            return hold;
        if (controlAuthorization?.Invoke() is { } authorization)
            return authorization;
        if (!controls.ContainsKey(trainId))
            return "native_physical_control_claim_required";
        if (controls.Values.Any(row => !PhysicalTrainStopped(row)))
            return "native_physical_freight_trains_moving";
        if (freightWorkHold)
            return "native_physical_freight_work_in_progress";
        if (physicalJobs.Values.Any(job =>
                job.State.Plan.TrainId == trainId &&
                !JobTerminal(job.State.Stage)) ||
            physicalConductors?.CaptureState().Any(row =>
                row.TrainId == trainId &&
                !OrganizationOperatingSessionStateReader.ConductorTerminal(
                    row.Stage)) == true)
            return "native_physical_freight_conductor_order_required";
        return PhysicalHostlerOwnsTrain(trainId)
            ? "simulation_hostler_train_owned"
            : hardware.CaptureManualControlRefusal(lease);
    }

    /// <summary>
    /// Returns true and sets permission only when the stored grant still matches live control and
    /// world state. Every false path leaves permission null. pass is handed to CaptureWorld.
    /// </summary>
    private bool LiveCoupling(
        PhysicalTrainControl train,
        BlockOccupancyTick pass,
        out FreightCouplingPermission permission)
    {
        permission = null;
        if (!controlActive || controlEnding || controlHold is not null ||
            hardware.CaptureManualControlRefusal(lease) is not null)
            return false;
        if (PhysicalHostlerOwnsTrain(train.Definition.TrainId))
            return false;

        // The grant must belong to this exact train object, actor and control generation, and to
        // the anchor the train still holds; any re-claim or re-anchor invalidates it.
        if (!freightCoupling.TryGetValue(train.Definition.TrainId, out var grant) ||
            !ReferenceEquals(grant.Train, train) ||
            grant.Actor != train.Actor ||
            grant.ControlGeneration != controlGeneration ||
            grant.AnchorId != train.Position.AnchorId)
            return false;
        var cutId = grant.CutId;
        var state = CaptureWorld(pass);
        // The freight and formation revisions must be unchanged since the grant, and the granted
        // cut must still stand as an engineless train.
        if (grant.FreightRevision != state.FreightState.Revision ||
            grant.FormationRevision !=
                FreightFormationRevision(train.Definition.TrainId, state) ||
            !state.Engineless.Any(row => row.TrainId == cutId))
            return false;
        // A conductor job id is looked up only when a physical job owns the train; otherwise it
        // stays null for the passenger pickup check.
        var conductorJobId =
            PhysicalJobOwnsTrain(train.Definition.TrainId)
                ? physicalConductors?.Capture().FirstOrDefault(row =>
                        row.TrainId == train.Definition.TrainId &&
                        !OrganizationOperatingSessionStateReader.ConductorTerminal(
                            row.Stage))?.ConductorJobId
                : null;
        if (world.PassengerPickupRefusal(
                train.Definition.TrainId,
                cutId,
                conductorJobId) is not null)
            return false;
        // A grant without explicit pickup cars is checked against the single car reachable from
        // the train's current edge position.
        var coupled = grant.PickupCarIds.IsDefaultOrEmpty
            ? CouplingAccessibleCars(
                train.Definition.TrainId,
                cutId,
                new PhysicalFreightPosition(
                    train.Position.EdgeId,
                    train.Position.OffsetMm,
                    train.Position.ForwardAlongEdge),
                state)
            : grant.PickupCarIds;
        if (world.IndustryPickupRefusal(coupled) is not null)
            return false;
        // For a job-owned train, the job's actor and the conductor order's assigned operator must
        // both be the grant's actor, and the order must carry no hold. A missing order makes
        // AssignedOperatorId null, so the comparison returns false before HoldText is read.
        if (PhysicalJobOwnsTrain(train.Definition.TrainId))
        {
            var jobActor = physicalJobs.Values.First(job =>
                    job.State.Plan.TrainId == train.Definition.TrainId &&
                    !JobTerminal(job.State.Stage))!
                .Actor;
            var order = physicalConductors?.Capture().FirstOrDefault(row =>
                row.TrainId == train.Definition.TrainId &&
                !OrganizationOperatingSessionStateReader.ConductorTerminal(
                    row.Stage));
            if (jobActor != grant.Actor ||
                order?.AssignedOperatorId != grant.Actor ||
                order.HoldText is not null)
                return false;
        }
        permission = grant;
        return true;
    }

    /// <summary>
    /// Movement input for the train: the engineless cuts beside it, its measured length, and the
    /// granted cut id only while LiveCoupling still holds.
    /// </summary>
    private NativePhysicalFreightMovementInput FreightMovement(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state)
    {
        Guid? cutId = null;
        if (LiveCoupling(train, pass: null, out var permission))
            cutId = permission.CutId;
        return new(
            StandingBeside(state, train.Definition.TrainId),
            NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition,
                state,
                train.Definition.TrainId),
            cutId);
    }

    /// <summary>
    /// When measurement succeeds, type, top speed and running order come from the measured
    /// equipment. On failure the type is Unknown with text such as "composition unresolved
    /// (reason)", speed is taken from the consist's power unit loco ids, and the running order is
    /// empty.
    /// </summary>
    private (
        NativeTrainTypeClassification Type,
        NativeTrainTopSpeed Speed,
        ImmutableArray<SimulationConductorEquipment> Equipment)
        PhysicalComposition(
            SoftwareConsistDefinition consist,
            NativePhysicalWorldSnapshot state)
    {
        var measured = NativePhysicalOperatingEquipment.Capture(
            input.Definition,
            state,
            consist.TrainId);
        var type = measured.Reason is null
            ? NativeTrainTypeClassifier.Classify(measured.Equipment)
            : new(
                NativeTrainType.Unknown,
                "composition unresolved (" + measured.Reason + ")");

        var unitRows = measured.Reason is null
            ? measured.Equipment.Select(row => row.RollingStockId)
            : consist.PowerUnits.Select(row => row.LocoId);
        var speed = NativeTrainTopSpeed.Of(
            unitRows,
            input.Definition.Roster.Inventory);

        return (
            type,
            speed,
            measured.Reason is null
                ? measured.Equipment
                : []);
    }

    /// <summary>
    /// Returns the rolling stock ids of measured non-locomotive equipment, or nothing when
    /// measurement fails. A null state means the world is captured fresh.
    /// </summary>
    private IEnumerable<Guid> CurrentCarIds(
        Guid trainId,
        NativePhysicalWorldSnapshot state = null)
    {
        var measured = NativePhysicalOperatingEquipment.Capture(
            input.Definition,
            state ?? world.Capture(),
            trainId);
        return measured.Reason is null
            ? measured.Equipment.Where(row => !row.IsLocomotive)
                .Select(row => row.RollingStockId)
            : [];
    }
    /// <summary>
    /// Manual turnout positions from the world are used while controlPoints is null; otherwise
    /// positions come from the control points.
    /// </summary>
    private IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> PointPositions() => controlPoints is null
        ? world.ManualTurnouts.Snapshot().Positions
        : ControlPointPositions();

    /// <summary>
    /// Maps each consist id to the train id of the first train row seen for it. Each block then
    /// lists its occupants' train ids in sorted order. Occupants with no known consist are skipped,
    /// and blocks left with no train are omitted. For example, consists mapped to trains 7 and 3
    /// give [3, 7].
    /// </summary>
    private static Dictionary<Guid, ImmutableArray<Guid>> BlockOwners(NativePhysicalWorldSnapshot state)
    {
        var consistByTrain = state.Trains.Values
            .GroupBy(row => row.ConsistId)
            .ToDictionary(group => group.Key, group => group.First().Placement.TrainId);
        var owners = new Dictionary<Guid, ImmutableArray<Guid>>();
        foreach (var (block, occupants) in state.PhysicalOccupants)
        {
            var owned = occupants.Where(consistByTrain.ContainsKey)
                .Select(consist => consistByTrain[consist])
                .ToArray().Order().ToImmutableArray();
            if (!owned.IsEmpty)
                owners[block] = owned;
        }
        return owners;
    }

    /// <summary>
    /// A block with no occupant entry has no other occupant. For a known train the check goes
    /// through BlockTrains.Other with its consist id; for an unknown train any occupant counts.
    /// </summary>
    private static bool OtherOccupant(
        NativePhysicalWorldSnapshot state,
        Guid block,
        Guid trainId)
    {
        if (!state.PhysicalOccupants.TryGetValue(block, out var occupants))
            return false;
        return state.Trains.TryGetValue(trainId, out var subject)
            ? BlockTrains.Other(occupants, subject.ConsistId)
            : !occupants.IsEmpty;
    }

    /// <summary>
    /// Reads the formation revision from a freight capture over the given state with no position,
    /// refusal or job, so grants can be compared against it.
    /// </summary>
    private long FreightFormationRevision(
        Guid trainId,
        NativePhysicalWorldSnapshot state) =>
        world.CaptureFreight(SessionId, trainId, null, PointPositions(),
            null, null, state).FormationRevision;

    /// <summary>
    /// The cut must be a standing engineless train other than the requesting train and must have
    /// cars. With a position, the first coupling car of that cut as seen from the position is
    /// preferred; otherwise, or when none is found, the cut's first car is used. SingleOrDefault
    /// throws if either lookup finds the id twice.
    /// </summary>
    private ImmutableArray<Guid> CouplingAccessibleCars(
        Guid trainId,
        Guid cutId,
        PhysicalFreightPosition position,
        NativePhysicalWorldSnapshot state)
    {
        var standing = state.Engineless.SingleOrDefault(row =>
            row.TrainId == cutId && row.TrainId != trainId);
        if (standing is null || standing.CarIds.IsDefaultOrEmpty)
            return [];
        if (position is not null)
        {
            var cut = world.CaptureFreight(SessionId, trainId, position, PointPositions(),
                    null, default)
                .Cuts.SingleOrDefault(item => item.CutId == cutId);
            if (cut?.CouplingCarIds is { IsDefaultOrEmpty: false } coupledEnd)
                return [coupledEnd[0]];
        }

        return [standing.CarIds[0]];
    }

    /// <summary>
    /// Lists every engineless train in the snapshot except the given train.
    /// </summary>
    private static ImmutableArray<NativeEnginelessTrain> StandingBeside(
        NativePhysicalWorldSnapshot state,
        Guid trainId) => [.. state.Engineless.Where(row => row.TrainId != trainId)];

    /// <summary>
    /// Passing a train id drops only that train's grant; passing null drops every grant.
    /// </summary>
    private void RevokeFreightCoupling(Guid? trainId = null)
    {
        if (trainId is { } train)
            freightCoupling.Remove(train);
        else
            freightCoupling.Clear();
    }
    /// <summary>
    /// Created from input on first use and reused afterwards.
    /// </summary>
    private NativeGroundWorkRules PhysicalGroundRules =>
        physicalGroundRules ??= new(input);

    /// <summary>
    /// Builds a prospective operations record in which next replaces the conductor with the same
    /// job id, then asks the world whether it would fit. The schema version is raised to at least
    /// 14 (12 becomes 14, 15 stays 15) and the revision is operatingRevision + 1. If no conductor
    /// matches, next is not added.
    /// </summary>
    private bool GroundCapacity(
        OrganizationConductorJobState next,
        string proposedOperationalData = null)
    {
        var current = PhysicalOperationsState();
        current = current with
        {
            SchemaVersion = Math.Max(
                14,
                current.SchemaVersion),
            Revision = operatingRevision + 1,
            Conductors = [.. current.Conductors.Select(row =>
                row.ConductorJobId == next.ConductorJobId ? next : row)],
        };
        return world.PhysicalOperationsWouldFit(
            current,
            LivePassengerConductorsForRecord(),
            ConsumedLegacyHostlerStates(),
            proposedOperationalData);
    }
}
