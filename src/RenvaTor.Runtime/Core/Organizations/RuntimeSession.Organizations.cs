/*
 * Grants one actor manual control of a physical train. Two semaphores are taken in a fixed order,
 * mutation then world observation, and released in reverse. The claim is then checked under the
 * gate lock against one captured world snapshot, in sequence: session ending, authorization,
 * startup holds, detector settling, catalog, job and hostler ownership, placement, any prior
 * control of the train, and the requested anchor. Only after the hardware accepts manual output
 * are other assignments released and the new control record installed, with generation and
 * revision counters advanced.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Why a train under control may not be claimed again for its motion: an unconfirmed stop, or
    /// an estimate that reads moving or unknown. Null when it stands.
    /// </summary>
    private static string? ClaimMotionRefusal(int appliedStep, bool motionUncertain,
        NativePhysicalPositionEstimate position) =>
        motionUncertain ? StopBeforeClaim : ScheduleMotionRefusal(appliedStep, position);

    /// <summary>
    /// The vehicle the cab follows when no power unit has a connection: the lead power unit
    /// (position zero, else the first listed); a consist with no power unit has none.
    /// </summary>
    private static Guid LeadVehicle(SoftwareConsistDefinition definition) =>
        CurrentLeadLocoId(definition) ?? Guid.Empty;

    /// <summary>
    /// Returns a refused result rather than throwing for each failed check. An InvalidDataException
    /// raised inside the try also becomes a refusal carrying its message.
    /// </summary>
    public async Task<PhysicalControlResult> ClaimControlAsync(
        PhysicalControlRequest request,
        Guid actor,
        Func<string?> authorization,
        CancellationToken cancellation)
    {
        // Awaited outside the try, so a cancelled wait leaves the finally block unrun and never
        // releases a semaphore that was not taken.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        // Guards the finally block: if the second wait is cancelled, only the mutation semaphore
        // is released.
        bool observing = false;
        try
        {
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            observing = true;
            await HoldSignalsOnConnectAsync().ConfigureAwait(false);
            RequireAvailable();
            RequireSource();
            RequireResetStopped();
            lock (gate)
            {
                // A stop or safety sequence still running on the existing control blocks any new
                // claim.
                if (controlEnding || controlSafetyOperations != 0)
                {
                    return ControlRefused("native_physical_control_ending");
                }

                // The delegate returns null to allow. The same delegate is later passed to the
                // hardware and stored as the control authorization.
                string? denial = authorization();
                if (denial is not null)
                {
                    return ControlRefused(denial);
                }

                // A single snapshot serves every later check, so startup holds, settling and
                // placement are all judged against the same world state. Only the first startup
                // hold reason is reported.
                NativePhysicalWorldSnapshot currentWorld = world.Capture();
                if (!currentWorld.StartupHoldReasons.IsEmpty)
                    return ControlRefused(currentWorld.StartupHoldReasons[0]);
                string? settlingRefusal = DetectorSettlingRefusalLocked(currentWorld);
                if (settlingRefusal is not null)
                    return ControlRefused(settlingRefusal);
                string? catalogRefusal = ControlSnapshot().CatalogReason;
                if (catalogRefusal is not null)
                    return ControlRefused(catalogRefusal);
                if (physicalJobs.Values.Any(job => job.TrainId == request.TrainId))
                    return ControlRefused("simulation_operations_train_owned");
                // A hostler assigned to a different actor blocks the claim. An unassigned train,
                // or one whose hostler is this actor, passes.
                Guid? hostler = ActiveHostler(request.TrainId!.Value)?.Actor;
                if (hostler is { } hostlerActor && hostlerActor != actor)
                    return ControlRefused("simulation_hostler_assignment_required");
                SoftwareConsistDefinition? definition = ControlDefinition(request.TrainId.Value);
                if (definition is null || !currentWorld.Trains.TryGetValue(definition.TrainId, out NativeWorldTrain? train))
                    return ControlRefused("native_physical_train_placement_required");
                // Re-claiming a controlled train is refused while a command is pending, a stop is
                // running or hosted stops remain. Otherwise it is refused when motion is uncertain
                // or the estimate does not read standing.
                if (controls.TryGetValue(definition.TrainId, out PhysicalTrainControl? previous))
                {
                    if (previous.Pending is not null || previous.Stopping || previous.HostedStops != 0)
                        return ControlRefused(StopBeforeClaim);
                    string? motionRefusal = ClaimMotionRefusal(previous.Applied, previous.MotionUncertain, previous.Position);
                    if (motionRefusal is not null)
                        return ControlRefused(motionRefusal);
                }

                if (request.BlockId is { } blockId)
                {
                    // A block anchor must name no edge, must give an entry edge and an offset, and
                    // must match the train's current block.
                    if (request.EdgeId is not null ||
                        request.BlockEntryEdgeId is not { } entryEdgeId ||
                        request.OffsetMm is not { } blockOffset ||
                        train.Placement.CurrentBlockId != blockId ||
                        !controlBlocks.ValidPosition(blockId, entryEdgeId, blockOffset))
                        return ControlRefused("native_physical_manual_anchor_block_mismatch");
                }
                else
                {
                    RuntimeGraphEdge? anchorEdge = input.Definition.Edges
                        .SingleOrDefault(candidate => candidate.Id == request.EdgeId);
                    // Only the upper bound of the offset is checked. On a 500 mm edge, 500 passes
                    // and 501 is refused. The edge's source or target node id must appear among
                    // the train's occupied block ids.
                    if (anchorEdge is null || request.OffsetMm is null ||
                        request.OffsetMm > anchorEdge.LengthMm ||
                        !(train.Placement.OccupiedBlockIds.Contains(anchorEdge.SourceNodeId) ||
                          train.Placement.OccupiedBlockIds.Contains(anchorEdge.TargetNodeId)))
                        return ControlRefused("native_physical_manual_anchor_block_mismatch");
                }

                // Read before controlActive is set below, so the session-wide releases run only
                // when no control was active.
                bool firstClaim = !controlActive;
                ResetControlComposition();
                InitializeControl();
                // Prefers the connected unit at position zero, then any connected unit. With a
                // disconnected unit at position 0 and a connected one at position 1, the cab is
                // the position 1 unit. With no connected unit, LeadVehicle decides.
                ConsistPowerUnit? leadUnit =
                    definition.PowerUnits.FirstOrDefault(row => row.Position == 0 && !row.WithoutConnection) ??
                    definition.PowerUnits.FirstOrDefault(row => !row.WithoutConnection);
                Guid cab = leadUnit is null ? LeadVehicle(definition) : leadUnit.LocoId;
                NativePhysicalPositionEstimate position = request.BlockId is { } anchorBlock
                    ? controlEstimator.AnchorBlock(definition.TrainId, cab, anchorBlock,
                        request.BlockEntryEdgeId!.Value, request.OffsetMm!.Value,
                        request.FacingIncreasing!.Value, OwnerNow())
                    : controlEstimator.Anchor(definition.TrainId, cab, request.EdgeId!.Value,
                        request.OffsetMm!.Value, request.FacingIncreasing!.Value, OwnerNow());
                // If the hardware refuses, the claim returns here, before any assignment is
                // released or the control record is replaced.
                HardwareWriteResult output = hardware.TryBeginManualControl(
                    lease, cancellation, authorization, true, definition.TrainId);
                if (!output.Accepted)
                    return ControlRefused(output.Reason ?? "native_manual_output_held");
                OpenPhysicalSession();
                if (firstClaim)
                {
                    world.BeginAutomationSession();
                    world.ReleaseInspectionAssignments();
                    world.ReleaseMechanicAssignments();
                    world.ReleaseTrackWorkAssignments();
                    ReleaseHostlerAssignments(null);
                    ReleaseYardmasterAssignments();
                }
                // Manual takeover pauses this train's schedules, revokes its freight coupling and
                // retires its live assignment, whether or not this is the first claim.
                PausePhysicalSchedules(definition.TrainId, "native_physical_schedule_manual_takeover", false);
                RevokeFreightCoupling(definition.TrainId);
                RetireLiveAssignmentLocked(definition.TrainId, false);
                // Any existing record for this train has its calibration, braking capture,
                // movement intent and anchor proof retired before the record is overwritten.
                if (controls.TryGetValue(definition.TrainId, out PhysicalTrainControl? replaced))
                {
                    DrainSensorCalibrationAdmitted(replaced, "sensor_calibration_control_changed");
                    InvalidateUnfinishedBraking(replaced, "braking_capture_control_changed", true);
                    RetireMovementIntent(replaced);
                    replaced.AnchorProof.Retire();
                }
                PhysicalTrainControl claimed = new(definition, actor, position);
                // Signal and turnout authorities from the prior control carry over to the new
                // record; the rest of its state starts fresh.
                if (previous is not null)
                {
                    claimed.GoverningSignalAuthority = previous.GoverningSignalAuthority;
                    claimed.TurnoutSignalAuthorities.AddRange(previous.TurnoutSignalAuthorities);
                }
                controls[definition.TrainId] = claimed;
                RevokeAllHostedTurnoutGrantsLocked();
                controlOperator = actor;
                controlAuthorization = authorization;
                controlActive = true;
                RecordStopsByAnotherDeviceLocked();
                controlHold = null;
                automaticPending = false;
                // Advancing the generation and invalidating phone bindings ties bindings made
                // under an earlier claim to a stale generation.
                controlGeneration++;
                InvalidatePhoneBindingsLocked();
                ResumeDispatch();
                phase = "manual_control";
                reason = null;
                revision++;
                Receipt(request, "claim-train", actor, null, "accepted", null, null);
                return new PhysicalControlResult(true, ControlSnapshot(), null);
            }
        }
        catch (InvalidDataException error) { return ControlRefused(error.Message); }
        finally
        {
            // Released in reverse of acquisition: world observation only if it was taken, mutation
            // always.
            if (observing)
                worldObservation.Release();
            mutation.Release();
        }
    }
}
