/*
 * Estimates where one train is on the layout from the speed steps it was sent. An anchor sets the
 * start, either on a graph edge (Anchor) or inside a detection block (AnchorBlock,
 * AnchorDetectedBlock, AnchorInEntered). Advance then adds up distance over 0.1-second sub-ticks:
 * it hands block-anchored estimates to AdvanceBlock, and walks edge-anchored ones across graph
 * nodes while recording each crossing. Each slice gets its mm/s from ResolveMotionSpeed, and at
 * every tick boundary NextModelStep moves the modelled step toward the dispatched one;
 * SubTickSeconds carries a partial tick into the next call. Failures set Reason and add to
 * UnresolvedTravelMm instead of moving the estimate. The static Marker helpers compute stop
 * bounds, residuals and deceleration ramps, and BoundByMarker, RoomByMarker and RoomByRun record
 * marker room on an estimate.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core
{
    /// <summary>
    /// Projects one manually anchored train across the layout graph at speed with the same
    /// accumulated fixed steps the actuator runs, crossing graph edges (<see cref="Advance"/>),
    /// and settles the motion to stopped (<see cref="SettleStopped"/>).
    /// </summary>
    internal sealed class NativePhysicalPositionEstimator
    {
        /// <summary>
        /// Upper bound on the elapsed time Advance accepts (it throws beyond it) and on the
        /// detection latency AnchorDetectedBlock accepts (it asks for a re-anchor beyond it).
        /// </summary>
        internal static readonly TimeSpan MaximumAdvance = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Used as the sourceFactor of MarkerResidual, 1.0 leaves the contact spot unscaled.
        /// </summary>
        internal const double FeedbackSourceFactor = 1.0d;

        /// <summary>Crossings one advance may record; past it the estimate is declared unresolved rather than letting the ledger grow without bound.</summary>
        internal const int MaximumCrossings = 256;

        /// <summary>
        /// Edge-and-node view of the layout, used when the estimate has no BlockId.
        /// </summary>
        private readonly NativePhysicalManualGraph graph;
        /// <summary>
        /// Gives mm/s for a step and direction, and the acceleration-limited next step that
        /// NextModelStep relies on.
        /// </summary>
        private readonly SpeedController speeds;
        /// <summary>
        /// Detection-block view of the layout, used when the estimate carries a BlockId.
        /// </summary>
        private readonly NativePhysicalBlockGeometry blocks;

        /// <summary>
        /// Both geometry views are built from the same layout, so edge ids and block ids here refer
        /// to one model.
        /// </summary>
        internal NativePhysicalPositionEstimator(LayoutRuntimeDefinition layout, SpeedController speeds)
        {
            graph = new NativePhysicalManualGraph(layout);
            blocks = new NativePhysicalBlockGeometry(layout);
            this.speeds = speeds;
        }

        /// <summary>
        /// Exposes the edge graph so callers can check positions against the same geometry the
        /// estimator walks.
        /// </summary>
        internal NativePhysicalManualGraph Graph
        {
            get
            {
                return graph;
            }
        }

        /// <summary>Anchors a fresh estimate at a known position with a zero distance accumulator and no crossings.</summary>
        internal NativePhysicalPositionEstimate Anchor(Guid trainId, Guid locomotiveId, Guid edgeId, double offsetMm, bool forwardAlongEdge, DateTimeOffset now)
        {
            // An anchor needs non-empty train and locomotive ids, a UTC timestamp (zero offset)
            // and an offset that lies on the edge; otherwise it throws rather than returning a
            // partial estimate.
            if (trainId == Guid.Empty || locomotiveId == Guid.Empty || now.Offset != TimeSpan.Zero || !graph.ValidPosition(edgeId, offsetMm))
            {
                throw new InvalidDataException("native_physical_manual_anchor_invalid");
            }

            // The edge, offset, direction and time appear twice, once as the anchor and once as
            // the current estimate. Each anchor gets a fresh Guid, and the crossings list starts
            // empty and not default, which Advance requires.
            return new NativePhysicalPositionEstimate(
                trainId,
                locomotiveId,
                Guid.NewGuid(),
                edgeId,
                offsetMm,
                forwardAlongEdge,
                now,
                edgeId,
                offsetMm,
                forwardAlongEdge,
                now,
                0.0d,
                0,
                true,
                System.Collections.Immutable.ImmutableArray<NativePhysicalPositionCrossing>.Empty,
                null);
        }

        /// <summary>
        /// Block anchors leave both edge ids as Guid.Empty and keep the position in BlockId and
        /// BlockEntryEdgeId; a non-null BlockId is what sends Advance to AdvanceBlock.
        /// </summary>
        internal NativePhysicalPositionEstimate AnchorBlock(Guid trainId, Guid locomotiveId, Guid blockId, Guid entryEdgeId, double offsetMm, bool facingIncreasing, DateTimeOffset now)
        {
            // The check is against block geometry: the offset must be valid for that block when
            // entered over entryEdgeId.
            if (trainId == Guid.Empty || locomotiveId == Guid.Empty || now.Offset != TimeSpan.Zero || !this.blocks.ValidPosition(blockId, entryEdgeId, offsetMm))
            {
                throw new InvalidDataException("native_physical_manual_anchor_invalid");
            }
            return new NativePhysicalPositionEstimate(
                trainId, locomotiveId, Guid.NewGuid(), Guid.Empty, offsetMm, facingIncreasing, now,
                Guid.Empty, offsetMm, facingIncreasing, now, 0.0d, 0, true, System.Collections.Immutable.ImmutableArray<NativePhysicalPositionCrossing>.Empty, null)
            {
                BlockId = blockId,
                BlockEntryEdgeId = entryEdgeId,
            };
        }

        /// <summary>
        /// Re-anchors at the entry of a block whose detector fired. The anchor is backdated by
        /// knownLatency, then the distance the train could have covered since then is pushed into
        /// the block.
        /// </summary>
        internal NativePhysicalPositionEstimate AnchorDetectedBlock(NativePhysicalPositionEstimate previous, Guid blockId, Guid entryEdgeId, int dispatchedStep, DateTimeOffset now, TimeSpan knownLatency, NativeTrainMotionContext motion, SoftwareConsistDefinition consist, bool depthUnknown = false)
        {
            // The anchor sits at offset 0 at the moment of detection (now minus latency); the
            // with-blocks below move it to now.
            NativePhysicalPositionEstimate anchored = AnchorBlock(
                previous.TrainId, previous.LocomotiveId, blockId, entryEdgeId, 0.0d, true, now - knownLatency);
            // Two speeds are priced: the newly dispatched step (always taken as forward) and the
            // step the previous estimate was still modelling. Both must resolve.
            SpeedResolution held = this.ResolveMotionSpeed(
                previous.LocomotiveId, dispatchedStep, true, consist, motion);
            SpeedResolution keptSpeed = this.ResolveMotionSpeed(
                previous.LocomotiveId, previous.EstimatedSpeedStep, previous.EstimatedForward, consist, motion);
            // A latency outside zero to MaximumAdvance, or a speed that cannot be priced, keeps
            // the previous position and only marks it as needing an anchor.
            if (knownLatency < TimeSpan.Zero || knownLatency > MaximumAdvance || !held.IsResolved || !keptSpeed.IsResolved)
            {
                return previous with { EstimatedAtUtc = now, Reason = "native_physical_manual_position_anchor_required" };
            }
            // The faster speed gives an upper bound on depth. For example, 200 and 150 mm/s over
            // 0.3 s of latency gives 60 mm.
            double fastest = Math.Max(held.MillimetresPerSecond, keptSpeed.MillimetresPerSecond);
            double advanced = fastest * knownLatency.TotalSeconds;
            NativePhysicalBlockSpan span = this.blocks.Blocks[blockId];
            // An unmeasured block has no length to place the train in, so the offset stays 0 and
            // any movement above 1e-6 mm is held as pending transition travel in the increasing
            // direction.
            if (!span.Measured)
            {
                return anchored with
                {
                    EstimatedAtUtc = now,
                    OffsetMm = 0.0d,
                    DistanceSinceAnchorMm = advanced,
                    EstimatedSpeedStep = previous.EstimatedSpeedStep,
                    EstimatedForward = previous.EstimatedForward,
                    Reason = null,
                    EnteredAtUnknownDepth = depthUnknown,
                    AwaitingBlockEntry = advanced > 1e-6d,
                    TransitionIncreasing = true,
                    TransitionTravelMm = advanced > 1e-6d ? advanced : 0.0d,
                };
            }

            // A measured block takes the depth clamped to its length. For example, length 500 and
            // advanced 620 gives offset 500 and asks for a re-anchor, because the train may
            // already have left the block.
            double length = span.LengthMm;
            return anchored with
            {
                EstimatedAtUtc = now,
                OffsetMm = Math.Min(length, advanced),
                DistanceSinceAnchorMm = advanced,
                EstimatedSpeedStep = previous.EstimatedSpeedStep,
                EstimatedForward = previous.EstimatedForward,
                Reason = advanced > length ? "native_physical_manual_position_anchor_required" : null,
                EnteredAtUnknownDepth = depthUnknown,
            };
        }

        /// <summary>
        /// Block counterpart of the edge walk in Advance. It adds up travel per sub-tick the same
        /// way, then places the travel inside the current block or, beyond its end, as pending
        /// transition travel toward the next block.
        /// </summary>
        private NativePhysicalPositionEstimate AdvanceBlock(
            NativePhysicalPositionEstimate position,
            int dispatchedStep,
            bool forward,
            TimeSpan elapsed,
            NativeTrainMotionContext motion,
            SoftwareConsistDefinition consist,
            System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
            Func<Guid, bool> awaitDetector,
            Func<Guid, double?> unmeasuredLegMm)
        {
            // A block estimate must name its block and entry edge, sit at a valid offset and carry
            // finite, non-negative transition travel.
            if (position.BlockId is not Guid blockId || position.BlockEntryEdgeId is not Guid entryEdgeId
                || !this.blocks.ValidPosition(blockId, entryEdgeId, position.OffsetMm)
                || !double.IsFinite(position.TransitionTravelMm) || position.TransitionTravelMm < 0.0d)
            {
                throw new InvalidDataException("native_physical_manual_estimate_invalid");
            }
            // A dispatched step of 1 drops the model to 0 at once, with no modelled deceleration;
            // only steps above 1 produce travel.
            int modelStep = dispatchedStep == 1 ? 0 : position.EstimatedSpeedStep;
            // While stopped the model takes the commanded direction; while moving it keeps its own
            // until it has slowed to a stop.
            bool modelForward = modelStep <= 1 ? forward : position.EstimatedForward;
            // Riding means still moving against the new commanded direction. Its target becomes 0,
            // so the train decelerates fully before the reversal is taken.
            bool riding = modelStep > 1 && modelForward != forward;
            // Direction of actual travel: the estimate's while it is moving, the command's once
            // stopped.
            bool gearForward = position.EstimatedSpeedStep > 1 ? position.EstimatedForward : forward;
            // Facing means travel increases the block offset.
            bool facing = position.ForwardAlongEdge == gearForward;
            double subTick = position.SubTickSeconds;
            double remaining = elapsed.TotalSeconds;
            double travel = 0.0d;
            string reason = position.Reason;
            // Time is cut at 0.1 s boundaries. For example, subTick 0.04 and elapsed 0.25 give
            // slices of 0.06, 0.1 and 0.09, and leave subTick at 0.09 for the next call.
            while (remaining > 1e-9d)
            {
                double slice = Math.Min(0.1d - subTick, remaining);
                if (modelStep > 1)
                {
                    SpeedResolution resolved = this.ResolveMotionSpeed(position.LocomotiveId, modelStep, modelForward, consist, motion);
                    if (!resolved.IsResolved)
                    {
                        // Only the first failure reason is kept; later slices add no distance
                        // while a slice cannot be priced.
                        reason ??= resolved.Reason ?? "native_physical_manual_speed_unresolved";
                    }
                    else
                    {
                        travel += resolved.MillimetresPerSecond * slice;
                    }
                }
                remaining -= slice;
                subTick += slice;
                // The slightly lower threshold absorbs floating-point drift from adding up slices.
                if (subTick >= 0.099999999d)
                {
                    subTick = 0.0d;
                    // The step changes only at tick boundaries, so every slice inside a tick is
                    // priced at the step in force when that tick began.
                    modelStep = this.NextModelStep(position, modelStep, riding ? 0 : dispatchedStep, modelForward, consist, motion);
                    // riding is fixed for the whole call, so a riding train that stops here takes
                    // the new direction on the next call.
                    if (modelStep <= 1 && !riding)
                    {
                        modelForward = forward;
                    }
                }
            }

            // If the train reversed while waiting to enter after an unmeasured block, the pending
            // transition and any held crossing are dropped and it goes back to offset 0.
            if (position.AwaitingBlockEntry && facing != position.TransitionIncreasing
                && !this.blocks.Blocks[blockId].Measured)
            {
                position = position with
                {
                    AwaitingBlockEntry = false,
                    TransitionTravelMm = 0.0d,
                    OffsetMm = 0.0d,
                    HeldBlockId = null,
                    HeldEntryEdgeId = null,
                    HeldLegMm = 0.0d,
                    HeldTravelMm = 0.0d,
                    UnmeasuredRoom = null,
                };
            }
            // Time, step, direction and sub-tick advance even on the failure and no-movement paths
            // below.
            NativePhysicalPositionEstimate resolvedPosition = position with
            {
                EstimatedAtUtc = position.EstimatedAtUtc + elapsed,
                EstimatedSpeedStep = modelStep,
                EstimatedForward = modelForward,
                SubTickSeconds = subTick,
            };
            // Failure keeps the position but adds the travel to UnresolvedTravelMm; more than
            // 1,000,000 mm in one call counts as an invalid distance.
            if (reason is not null || !double.IsFinite(travel) || travel > 1_000_000.0d)
            {
                return resolvedPosition with { Reason = reason ?? "native_physical_manual_estimate_distance_invalid", UnresolvedTravelMm = position.UnresolvedTravelMm + (double.IsFinite(travel) ? travel : 0.0d) };
            }

            if (travel <= 1e-6d)
            {
                return resolvedPosition;
            }

            // While waiting for entry, travel in the transition direction lengthens the transition
            // and re-checks the hold; travel the other way cannot be placed.
            if (position.AwaitingBlockEntry)
            {
                if (facing != position.TransitionIncreasing)
                {
                    return resolvedPosition with { Reason = "native_physical_manual_position_anchor_required", UnresolvedTravelMm = position.UnresolvedTravelMm + travel };
                }
                return this.HoldAtNextBlock(resolvedPosition with { TransitionTravelMm = position.TransitionTravelMm + travel, DistanceSinceAnchorMm = position.DistanceSinceAnchorMm + travel }, gearForward, points, awaitDetector, unmeasuredLegMm);
            }

            // Measured in-block move. For example, length 800, offset 700, facing, travel 250:
            // toEnd 100, inBlock 100, unresolved 150, new offset 800.
            double length = this.blocks.Blocks[blockId].LengthMm;
            double toEnd = facing ? length - position.OffsetMm : position.OffsetMm;
            double inBlock = Math.Min(toEnd, travel);
            double unresolved = Math.Max(0.0d, travel - inBlock);
            double newOffset = Math.Clamp(position.OffsetMm + (facing ? inBlock : -inBlock), 0.0d, length);
            resolvedPosition = resolvedPosition with
            {
                OffsetMm = newOffset,
                DistanceSinceAnchorMm = position.DistanceSinceAnchorMm + travel,
            };
            if (unresolved <= 1e-6d)
            {
                return resolvedPosition;
            }
            // Leftover travel needs an exit edge. Without one the estimate stops at the track end;
            // otherwise the leftover becomes pending transition travel toward the next block.
            var exit = this.blocks.ExitEdge(blockId, entryEdgeId, facing);
            if (exit is null)
            {
                return resolvedPosition with { Reason = "native_physical_manual_track_end", UnresolvedTravelMm = unresolved };
            }
            return this.HoldAtNextBlock(resolvedPosition with { AwaitingBlockEntry = true, TransitionIncreasing = facing, TransitionTravelMm = unresolved }, gearForward, points, awaitDetector, unmeasuredLegMm);
        }

        /// <summary>
        /// Distance the estimate has travelled past the entry of blockId, or null when it cannot be
        /// told.
        /// </summary>
        internal double? DistancePastEntry(NativePhysicalPositionEstimate position, Guid blockId, System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
        {
            // An estimate with a reason or unresolved travel cannot give a distance.
            if (position.Reason is not null || position.UnresolvedTravelMm > 1e-6d)
            {
                return null;
            }

            Guid currentBlock;
            // Edge estimates use the last crossing at the node whose id matches blockId. For
            // example, DistanceSinceAnchorMm 1200 and a crossing at 900 give 300.
            if (position.BlockId is Guid inside)
            {
                currentBlock = inside;
            }
            else if (position.Crossings.LastOrDefault(row => row.NodeId == blockId) is not null and var arrival)
            {
                return Math.Max(0.0d, position.DistanceSinceAnchorMm - arrival.DistanceSinceAnchorMm);
            }
            else
            {
                return null;
            }

            // Block estimates answer only while waiting to enter a block other than the current
            // one.
            if (currentBlock == blockId || position.AwaitingBlockEntry is false || position.BlockEntryEdgeId is not Guid currentEntry)
            {
                return null;
            }
            // Walks one millimetre past the pending transition, capped at 1,000,000 mm, so a block
            // starting exactly at the end of the transition is still found.
            var path = this.blocks.Walk(currentBlock, currentEntry, position.OffsetMm, position.TransitionIncreasing, Math.Min(1_000_000.0d, position.TransitionTravelMm + 1.0d), points);
            NativePhysicalBlockPathStep? next = path.Steps.Skip(1).FirstOrDefault(step => step.BlockId == blockId);
            // Depth past that block's start. For example, transition 420 and a start at 300 give
            // 120; a block not yet reached gives null.
            return next is not null && position.TransitionTravelMm >= next.StartDistanceMm ? position.TransitionTravelMm - next.StartDistanceMm : null;
        }

        /// <summary>Re-anchors inside the block the deferred crossing entered, at the depth that crossing reached; null when the estimate cannot name the walked path.</summary>
        internal NativePhysicalPositionEstimate AnchorInEntered(NativePhysicalPositionEstimate position, Guid blockId, System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points, DateTimeOffset now)
        {
            // Same validity gate as DistancePastEntry.
            if (position.Reason is not null || position.UnresolvedTravelMm > 1e-6d)
            {
                return null;
            }

            // Edge estimates re-anchor where they stand and ignore blockId, keeping the detectors
            // passed while ahead and the modelled step and direction.
            if (position.BlockId is not Guid currentBlock)
            {
                if (!graph.ValidPosition(position.EdgeId, position.OffsetMm))
                {
                    return null;
                }
                return this.Anchor(position.TrainId, position.LocomotiveId, position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, now) with { PassedAhead = graph.PassedWhileAhead(position).ToImmutableArray(), EstimatedSpeedStep = position.EstimatedSpeedStep, EstimatedForward = position.EstimatedForward };
            }

            // Block estimates can re-anchor only while a transition toward a different block is
            // pending.
            if (currentBlock == blockId || position.AwaitingBlockEntry is false || position.BlockEntryEdgeId is not Guid entryEdgeId)
            {
                return null;
            }
            var path = this.blocks.Walk(currentBlock, entryEdgeId, position.OffsetMm, position.TransitionIncreasing, Math.Min(1_000_000.0d, position.TransitionTravelMm + 1.0d), points);
            NativePhysicalBlockPathStep? arrival = path.Steps.Skip(1).FirstOrDefault(step => step.BlockId == blockId);
            // The target must be reached across a named edge, within the transition travel, and be
            // a known block.
            if (arrival?.EntryEdgeId is not Guid betweenEdge || position.TransitionTravelMm < arrival.StartDistanceMm
                || !this.blocks.Blocks.TryGetValue(blockId, out NativePhysicalBlockSpan? span))
            {
                return null;
            }

            // Depth in the new block is the transition travel beyond its start, clamped to the
            // block length.
            double inner = Math.Min(span.LengthMm, position.TransitionTravelMm - arrival.StartDistanceMm);
            if (!this.blocks.ValidPosition(blockId, betweenEdge, inner))
            {
                return null;
            }

            // Records whether any step between the current block and the target has no known
            // distance, so later logic knows the depth came across an unmeasured stretch.
            bool enteredAcrossUnmeasured = path.Steps.Skip(1).TakeWhile(step => step.BlockId != blockId).Any(step => step.DistanceKnown is false);
            var anchored = this.AnchorBlock(position.TrainId, position.LocomotiveId, blockId, betweenEdge, inner, true, now) with { EnteredAcrossUnmeasured = enteredAcrossUnmeasured };
            return anchored with { EstimatedSpeedStep = position.EstimatedSpeedStep, EstimatedForward = position.EstimatedForward };
        }

        /// <summary>
        /// Stop distance for a marker. When the way is not clear on a measured block, the reach
        /// beyond the stop point is subtracted, with a floor of 0. For example, extent 600 and
        /// reach 80 give 520.
        /// </summary>
        internal static (double StopMm, bool WithinBlock) MarkerStopBoundMm(double blockLengthMm, double arrivalTrackMm, bool wayOnClear, double reachMm, bool blockMeasured = true, double? searchMm = null)
        {
            if (!double.IsFinite(reachMm) || reachMm < 0)
            {
                throw new InvalidDataException("native_physical_schedule_marker_bound_invalid");
            }
            var extent = MarkerStopExtentMm(blockLengthMm, arrivalTrackMm, blockMeasured, searchMm);
            return wayOnClear || !blockMeasured ? extent : (Math.Max(0.0d, extent.Item1 - reachMm), extent.Item2);
        }

        /// <summary>The stopping detection's physical extent: the block's declared length, or the bounded leg's; the arrival track only narrows a measured block's.</summary>
        internal static (double StopMm, bool WithinBlock) MarkerStopExtentMm(double blockLengthMm, double arrivalTrackMm, bool blockMeasured = true, double? searchMm = null)
        {
            // Unmeasured blocks must declare length 0. Their extent is the search distance, or 0
            // when none is given, and always counts as within the block.
            if (!blockMeasured)
            {
                if (blockLengthMm != 0.0d || (searchMm is { } search && (!double.IsFinite(search) || search < 0)))
                {
                    throw new InvalidDataException("native_physical_schedule_marker_bound_invalid");
                }
                return (searchMm.GetValueOrDefault(), true);
            }
            // A measured block needs a positive, finite length.
            if (!double.IsFinite(blockLengthMm) || blockLengthMm <= 0)
            {
                throw new InvalidDataException("native_physical_schedule_marker_bound_invalid");
            }
            // A positive arrival track narrows the extent. For example, length 900 and arrival 650
            // give (650, true); an arrival of 0 or NaN gives (900, false).
            return double.IsFinite(arrivalTrackMm) && arrivalTrackMm > 0
                ? (Math.Min(blockLengthMm, arrivalTrackMm), true)
                : (blockLengthMm, false);
        }

        /// <summary>
        /// Application lag is itself one clock period, so the lead is two clock periods.
        /// </summary>
        internal static double CommandLeadSeconds => FixedStepClock.Period.TotalSeconds + CommandApplicationLag.TotalSeconds;

        /// <summary>
        /// Reach is worked out from the distance covered at cruise speed during the command lead.
        /// </summary>
        internal static double MarkerReachMm(double cruiseMmPerSecond)
        {
            return NativePhysicalManualSafety.ReachBeyondStopMm(cruiseMmPerSecond, cruiseMmPerSecond * CommandLeadSeconds);
        }

        /// <summary>
        /// A command is taken to apply one fixed step after it is issued.
        /// </summary>
        internal static TimeSpan CommandApplicationLag => FixedStepClock.Period;

        /// <summary>
        /// Compares the scaled contact spot with the marker distance: either distance still to go,
        /// or overshoot as a fraction of the spot and in mm. For example, marker 400, spot 500,
        /// factor 1 gives (0, 0.2, 100); a spot of 0 always takes the first branch, so the division
        /// never sees zero.
        /// </summary>
        internal static MarkerResidualDecision MarkerResidual(double markerDistanceMm, double contactSpotMm, double sourceFactor)
        {
            if (!double.IsFinite(markerDistanceMm) || markerDistanceMm < 0 || !double.IsFinite(contactSpotMm) || contactSpotMm < 0 || !double.IsFinite(sourceFactor) || sourceFactor < 0)
            {
                throw new InvalidDataException("native_physical_schedule_marker_activation_invalid");
            }
            double sourcedSpot = contactSpotMm * sourceFactor;
            return sourcedSpot <= markerDistanceMm
                ? new MarkerResidualDecision(markerDistanceMm - sourcedSpot, 0.0d, 0.0d)
                : new MarkerResidualDecision(0.0d, (sourcedSpot - markerDistanceMm) / contactSpotMm, sourcedSpot - markerDistanceMm);
        }

        /// <summary>
        /// Plans one cadence of deceleration toward a marker. It returns a done flag, the speed
        /// level to command, the hold time, the full ramp time and the distance used.
        /// </summary>
        internal static MarkerRampPlan MarkerRampPlanFor(double levelMmPerSecond, double speedMmPerSecond, double targetMmPerSecond, double remainingMm, double compensation, bool improveCompensation, double scaleRatio, TimeSpan cadence)
        {
            if (!double.IsFinite(levelMmPerSecond) || levelMmPerSecond < 0 || !double.IsFinite(speedMmPerSecond) || speedMmPerSecond < 0
                || !double.IsFinite(targetMmPerSecond) || targetMmPerSecond < 0 || !double.IsFinite(remainingMm) || !double.IsFinite(compensation)
                || compensation < 0 || !double.IsFinite(scaleRatio) || scaleRatio < 1 || cadence <= TimeSpan.Zero)
            {
                throw new InvalidDataException("native_physical_schedule_marker_ramp_invalid");
            }
            // Nothing to ramp when already at or below target, or out of room; the plan goes
            // straight to the target.
            if (targetMmPerSecond >= speedMmPerSecond || remainingMm <= 0)
            {
                return new MarkerRampPlan(true, targetMmPerSecond, 0.0d, 0.0d, remainingMm);
            }
            // Compensation shortens the braking distance by compensation times the speed drop in
            // scale km/h; when that would use all of it, half the distance is kept instead.
            double decelerationReach = remainingMm;
            if (improveCompensation)
            {
                double representativeCompensation = compensation * ScaleKmh(speedMmPerSecond - targetMmPerSecond, scaleRatio);
                decelerationReach = representativeCompensation >= decelerationReach ? decelerationReach / 2.0d : decelerationReach - representativeCompensation;
            }
            // Ramp time is distance over mean speed. For example, 200 to 50 mm/s over 300 mm takes
            // 2.4 s; with a 0.5 s cadence the hold is 0.5 s and level 200 drops to 200 - 150 × 0.5
            // / 2.4 = 168.75.
            double rampSeconds = decelerationReach / ((speedMmPerSecond + targetMmPerSecond) / 2.0d);
            double holdSeconds = Math.Min(cadence.TotalSeconds, rampSeconds);
            double ramped = levelMmPerSecond <= targetMmPerSecond
                ? targetMmPerSecond
                : levelMmPerSecond - (levelMmPerSecond - targetMmPerSecond) * (holdSeconds / rampSeconds);
            return new MarkerRampPlan(false, ramped, holdSeconds, rampSeconds, decelerationReach);
        }

        /// <summary>
        /// Progress is the distance travelled plus a compensation credit for any drop in speed
        /// magnitude since the previous sample; a rise adds nothing.
        /// </summary>
        internal static double MarkerRampProgressMm(double travelledMm, double previousSpeedMmPerSecond, double speedMmPerSecond, double compensation, double scaleRatio)
        {
            if (!double.IsFinite(travelledMm) || travelledMm < 0 || !double.IsFinite(previousSpeedMmPerSecond) || !double.IsFinite(speedMmPerSecond)
                || !double.IsFinite(compensation) || compensation < 0 || !double.IsFinite(scaleRatio) || scaleRatio < 1)
            {
                throw new InvalidDataException("native_physical_schedule_marker_ramp_invalid");
            }
            double dropped = Math.Abs(previousSpeedMmPerSecond) - Math.Abs(speedMmPerSecond);
            return travelledMm + (dropped > 0 ? compensation * ScaleKmh(dropped, scaleRatio) : 0.0d);
        }

        /// <summary>
        /// 1 km/h is 1,000,000 mm per 3600 s, about 277.78 mm/s. For example, 150 mm/s at ratio 87
        /// is about 46.98 scale km/h.
        /// </summary>
        private static double ScaleKmh(double modelMmPerSecond, double scaleRatio)
        {
            return modelMmPerSecond * scaleRatio / 277.77777777777777d;
        }

        /// <summary>
        /// Applies only to a train settled in a block it entered at unknown depth. It stores block
        /// length minus room, clamped (for example 1000 - 250 = 750), together with the current
        /// offset.
        /// </summary>
        internal NativePhysicalPositionEstimate BoundByMarker(NativePhysicalPositionEstimate position, int markerIndex, double roomMm)
        {
            if (!double.IsFinite(roomMm) || roomMm < 0)
            {
                throw new InvalidDataException("native_physical_schedule_marker_activation_invalid");
            }
            if (!position.EnteredAtUnknownDepth || position.AwaitingBlockEntry || position.BlockId is not Guid bounded)
            {
                return position;
            }

            // BlockWalkStart later adds the travel since this point to that stored value.
            double length = this.blocks.Blocks[bounded].LengthMm;
            return position with { MarkerRoom = new NativePhysicalMarkerRoom(markerIndex, Math.Clamp(length - roomMm, 0.0d, length), position.OffsetMm) };
        }

        /// <summary>
        /// Applies only in unmeasured blocks. It records the marker's room and the transition
        /// travel at which it was given, so the room can be measured from that point.
        /// </summary>
        internal NativePhysicalPositionEstimate RoomByMarker(NativePhysicalPositionEstimate position, int markerIndex, double roomMm)
        {
            if (!double.IsFinite(roomMm) || roomMm < 0)
            {
                throw new InvalidDataException("native_physical_schedule_marker_activation_invalid");
            }
            if (position.BlockId is not Guid bounded || this.blocks.Blocks.TryGetValue(bounded, out NativePhysicalBlockSpan? span) is false || span.Measured)
            {
                return position;
            }

            return position with { UnmeasuredRoom = new NativePhysicalUnmeasuredRoom(markerIndex, roomMm, position.TransitionTravelMm) };
        }

        /// <summary>
        /// Keeps the end of the room fixed at current transition plus remaining run. For example, a
        /// prior room at 100, transition 250, remaining 300: end 550, room 450. Negative remaining
        /// counts as 0.
        /// </summary>
        internal NativePhysicalPositionEstimate RoomByRun(NativePhysicalPositionEstimate position, double remainingMm)
        {
            if (!double.IsFinite(remainingMm))
            {
                throw new InvalidDataException("native_physical_schedule_marker_bound_invalid");
            }
            if (position.BlockId is not Guid bounded || this.blocks.Blocks.TryGetValue(bounded, out NativePhysicalBlockSpan? span) is false || span.Measured)
            {
                return position;
            }

            double ahead = position.TransitionTravelMm + Math.Max(0.0d, remainingMm);
            return position with { UnmeasuredRoom = position.UnmeasuredRoom is { } prior ? prior with { RoomMm = Math.Max(0.0d, ahead - prior.AtTransitionMm) } : new NativePhysicalUnmeasuredRoom(null, Math.Max(0.0d, remainingMm), position.TransitionTravelMm) };
        }

        /// <summary>
        /// Start offset and direction for walking ahead through blocks, or null with a refusal
        /// code.
        /// </summary>
        internal static (double Offset, bool Travel)? BlockWalkStart(
            NativePhysicalBlockGeometry blocks, NativePhysicalPositionEstimate position, bool forward, double? trainLengthMm, out string? refusal)
        {
            ArgumentNullException.ThrowIfNull(blocks);
            refusal = null;
            if (position.BlockId is not Guid walkBlock || position.BlockEntryEdgeId is not Guid walkEntry)
            {
                refusal = "native_physical_manual_position_invalid";
                return null;
            }

            // A pending transition fixes the direction; otherwise the walk goes along increasing
            // offsets when the estimate's edge direction matches the requested one.
            bool walkTravel = position.AwaitingBlockEntry ? position.TransitionIncreasing : position.ForwardAlongEdge == forward;
            // At unknown depth, walking back starts at 0 with no travel, and walking on starts at
            // the far end unless a marker gave a bound.
            if (position.EnteredAtUnknownDepth && !position.AwaitingBlockEntry)
            {
                double span = blocks.Blocks[walkBlock].LengthMm;
                if (!walkTravel)
                {
                    return (0.0d, false);
                }

                if (position.MarkerRoom is { } standing)
                {
                    // Marker head plus travel since the marker. For example, head 750, anchor
                    // offset 100, current 160 gives 810, never less than the current offset.
                    return (Math.Clamp(Math.Max(position.OffsetMm, standing.HeadOffsetMm + (position.OffsetMm - standing.AnchorOffsetMm)), 0.0d, span), true);
                }
                return (span, true);
            }

            if (position.EnteredAcrossUnmeasured && !position.AwaitingBlockEntry && walkTravel is false)
            {
                return (0.0d, false);
            }

            // Unmeasured blocks start at 0; a pending transition keeps its direction only when the
            // requested direction matches the model's.
            if (!blocks.Blocks[walkBlock].Measured)
            {
                return (0.0d, position.AwaitingBlockEntry && forward == position.EstimatedForward ? position.TransitionIncreasing : position.ForwardAlongEdge == forward);
            }

            double offset = position.OffsetMm;
            // Walking backward shifts the start by the train's length against the edge direction
            // (for example, 900 - 300 = 600) and refuses when that falls outside the block.
            if (forward is false)
            {
                if (position.AwaitingBlockEntry)
                {
                    refusal = "native_physical_freight_front_anchor_required";
                    return null;
                }
                if (trainLengthMm is not { } length || !double.IsFinite(length) || length <= 0 || length > 1_000_000.0d)
                {
                    refusal = "native_physical_freight_length_invalid";
                    return null;
                }
                offset -= position.ForwardAlongEdge ? length : -length;
                if (!blocks.ValidPosition(walkBlock, walkEntry, offset))
                {
                    refusal = "native_physical_freight_front_anchor_required";
                    return null;
                }
            }

            return (offset, walkTravel);
        }

        /// <summary>
        /// Decides whether a pending transition has reached an awaited detector. The first block
        /// the walk reaches decides: if an edge led into it and its detector is awaited, the
        /// crossing is held there; otherwise the hold fields are cleared.
        /// </summary>
        private NativePhysicalPositionEstimate HoldAtNextBlock(
            NativePhysicalPositionEstimate position,
            bool travelForward,
            System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
            Func<Guid, bool> awaitDetector,
            Func<Guid, double?> unmeasuredLegMm)
        {
            NativePhysicalPositionEstimate cleared = position with { HeldBlockId = null, HeldEntryEdgeId = null, HeldLegMm = 0.0d, HeldTravelMm = 0.0d };
            // Holding applies only to forward travel with a detector callback while a block
            // transition is pending.
            if (travelForward is false || awaitDetector is null || cleared.BlockId is not Guid current || cleared.BlockEntryEdgeId is not Guid entry || !cleared.AwaitingBlockEntry)
            {
                return cleared;
            }

            var path = this.blocks.Walk(current, entry, cleared.OffsetMm, cleared.TransitionIncreasing, Math.Min(1_000_000.0d, cleared.TransitionTravelMm + 1.0d), points);
            Guid? betweenEdge = null;
            foreach (var step in path.Steps.Skip(1))
            {
                // Edge steps remember which edge leads into the next block step.
                if (step.EdgeId is Guid edge)
                {
                    betweenEdge = edge;
                    continue;
                }
                if (step.BlockId is not Guid entered)
                {
                    continue;
                }
                if (betweenEdge is null || !awaitDetector(entered))
                {
                    return cleared;
                }
                double legDistance = step.StartDistanceMm;
                // On an unmeasured leg, room is added from the carried UnmeasuredRoom end,
                // otherwise from the callback, otherwise 0.
                bool unmeasuredLeg = position.TransitionIncreasing && !this.blocks.Blocks[current].Measured;
                double crossedRoom = unmeasuredLeg ? position.UnmeasuredRoom is { } carried ? carried.AtTransitionMm + carried.RoomMm : unmeasuredLegMm?.Invoke(current) ?? 0.0d : 0.0d;
                // The transition began at DistanceSinceAnchorMm minus transition travel. For
                // example, 1500 - 400 + leg 250 = 1350, plus room.
                double crossing = cleared.DistanceSinceAnchorMm - cleared.TransitionTravelMm + legDistance + crossedRoom;
                // Repeated advances in the same window keep the first leg so the crossing point
                // does not drift, except on unmeasured legs, which are recomputed. HeldTravelMm is
                // the travel past the block start.
                bool sameWindow = position.HeldBlockId == entered && position.HeldEntryEdgeId == betweenEdge;
                return cleared with { HeldBlockId = entered, HeldEntryEdgeId = betweenEdge, HeldLegMm = sameWindow && !unmeasuredLeg ? position.HeldLegMm : Math.Max(0.0d, crossing), HeldTravelMm = Math.Max(0.0d, cleared.TransitionTravelMm - legDistance) };
            }

            return cleared;
        }

        /// <summary>
        /// Main entry. It checks inputs, sends block estimates to AdvanceBlock, and otherwise walks
        /// graph edges slice by slice, crossing nodes through turnouts or holding at awaited
        /// detectors.
        /// </summary>
        internal NativePhysicalPositionEstimate Advance(
            NativePhysicalPositionEstimate position,
            int dispatchedStep,
            bool forward,
            TimeSpan elapsed,
            System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
            NativeTrainMotionContext motion = null,
            SoftwareConsistDefinition? consist = null,
            Func<Guid, bool>? awaitDetector = null,
            Func<Guid, double?>? unmeasuredLegMm = null)
        {
            // Steps outside 0 to 128, negative or overlong elapsed time, a sub-tick outside [0,
            // 0.1), or a default or overfull crossing list are rejected.
            if (dispatchedStep < 0 || dispatchedStep > 128 ||
                elapsed < TimeSpan.Zero ||
                elapsed > MaximumAdvance ||
                position.EstimatedSpeedStep < 0 ||
                position.EstimatedSpeedStep > 128 ||
                position.SubTickSeconds < 0.0d ||
                position.SubTickSeconds >= 0.1d ||
                !double.IsFinite(position.SubTickSeconds) ||
                position.Crossings.IsDefault ||
                position.Crossings.Length > MaximumCrossings)
            {
                throw new InvalidDataException("native_physical_manual_estimate_invalid");
            }

            // Zero elapsed time returns the same instance unchanged.
            if (elapsed == TimeSpan.Zero)
            {
                return position;
            }

            if (position.BlockId is Guid)
            {
                return this.AdvanceBlock(position, dispatchedStep, forward, elapsed, motion, consist, points, awaitDetector, unmeasuredLegMm);
            }

            int modelStep = dispatchedStep == 1 ? 0 : position.EstimatedSpeedStep;
            bool modelForward = modelStep <= 1 ? forward : position.EstimatedForward;
            bool riding = modelStep > 1 && modelForward != forward;
            double subTick = position.SubTickSeconds;
            double remaining = elapsed.TotalSeconds;
            string? reason = position.Reason;

            bool gearForward = position.EstimatedSpeedStep > 1 ? position.EstimatedForward : forward;
            Guid edgeId = position.EdgeId;
            double offset = position.OffsetMm;
            bool along = position.ForwardAlongEdge == gearForward;
            double travel = 0.0d;
            double unresolvedTravel = 0.0d;
            // A builder copy, so the input estimate's crossings stay untouched if the call fails.
            var crossings = position.Crossings.ToBuilder();
            // Hold state carries over between calls so a train waiting at a detector keeps its
            // window.
            Guid? heldBlock = position.HeldBlockId;
            Guid? heldEntry = position.HeldEntryEdgeId;
            double heldLeg = position.HeldLegMm;
            double heldTravel = position.HeldTravelMm;

            // The inner loop spends one slice across as many edges as the speed reaches; node
            // crossings take no time.
            while (remaining > 1e-9d)
            {
                double slice = Math.Min(0.1d - subTick, remaining);
                double sliceRemaining = slice;
                while (sliceRemaining > 1e-9d)
                {
                    // A stopped model uses up the slice without moving.
                    if (modelStep <= 1)
                    {
                        sliceRemaining = 0.0d;
                        break;
                    }

                    // A segment the graph cannot move along records the distance the slice would
                    // have covered as unresolved.
                    string? segmentReason = this.graph.CurrentSegmentReason(edgeId, along);
                    if (segmentReason is not null)
                    {
                        reason ??= segmentReason;
                        unresolvedTravel += this.RemainingSliceDistance(position.LocomotiveId, modelStep, modelForward, consist, this.LocalMotion(motion, edgeId, along), sliceRemaining);
                        sliceRemaining = 0.0d;
                        break;
                    }

                    if (this.graph.AtOutgoingEndpoint(edgeId, offset, along))
                    {
                        Guid node = along ? this.graph.Edges[edgeId].TargetNodeId : this.graph.Edges[edgeId].SourceNodeId;
                        // Forward travel into an awaited detector holds at the node: a new window
                        // records the leg at the current distance, and time spent waiting adds to
                        // heldTravel instead of travel.
                        if (gearForward && awaitDetector is not null && awaitDetector(node))
                        {
                            if (heldBlock != node || heldEntry != edgeId)
                            {
                                heldBlock = node;
                                heldEntry = edgeId;
                                heldTravel = 0.0d;
                                heldLeg = position.DistanceSinceAnchorMm + travel;
                            }
                            heldTravel += this.RemainingSliceDistance(position.LocomotiveId, modelStep, modelForward, consist, this.LocalMotion(motion, edgeId, along), sliceRemaining);
                            sliceRemaining = 0.0d;
                            break;
                        }
                        // Checked before adding a crossing, so the list grows at most one past
                        // MaximumCrossings before being refused.
                        if (crossings.Count > MaximumCrossings)
                        {
                            reason ??= "native_physical_manual_position_anchor_required";
                            unresolvedTravel += this.RemainingSliceDistance(position.LocomotiveId, modelStep, modelForward, consist, this.LocalMotion(motion, edgeId, along), sliceRemaining);
                            sliceRemaining = 0.0d;
                            break;
                        }

                        // Turnout positions in points choose the continuing edge; failure ends the
                        // walk with the graph's reason or track end.
                        if (!this.graph.TryContinue(edgeId, offset, along, points, out Guid nextEdge, out double nextOffset, out bool nextAlongA, out Guid arrivalNode, out string? stopReason))
                        {
                            reason ??= stopReason ?? "native_physical_manual_track_end";
                            unresolvedTravel += this.RemainingSliceDistance(position.LocomotiveId, modelStep, modelForward, consist, this.LocalMotion(motion, edgeId, along), sliceRemaining);
                            sliceRemaining = 0.0d;
                            break;
                        }

                        // The crossing is recorded at the distance reached before moving onto the
                        // next edge.
                        crossings.Add(new NativePhysicalPositionCrossing(arrivalNode, edgeId, nextEdge, position.DistanceSinceAnchorMm + travel) with { TravelForward = gearForward });
                        edgeId = nextEdge;
                        offset = nextOffset;
                        along = nextAlongA;
                        continue;
                    }

                    // Speed is priced in the motion context of the current edge and direction.
                    SpeedResolution speed = this.ResolveMotionSpeed(position.LocomotiveId, modelStep, modelForward, consist, this.LocalMotion(motion, edgeId, along));
                    if (!speed.IsResolved)
                    {
                        reason ??= speed.Reason ?? "native_physical_manual_speed_unresolved";
                        sliceRemaining = 0.0d;
                        break;
                    }

                    // At the end of an edge the loop continues into the endpoint branch above.
                    double remainingAlong = this.graph.RemainingAlong(edgeId, offset, along);
                    if (remainingAlong <= 1e-6d)
                    {
                        continue;
                    }
                    // Time on this edge is the smaller of the slice and time to the edge end. For
                    // example, 250 mm/s with 10 mm left uses 0.04 s and carries 0.06 s onto the
                    // next edge.
                    double inEdge = Math.Min(sliceRemaining, remainingAlong / speed.MillimetresPerSecond);
                    double step = speed.MillimetresPerSecond * inEdge;
                    offset = Math.Clamp(offset + (along ? step : -step), 0.0d, this.graph.Edges[edgeId].LengthMm);
                    travel += step;
                    sliceRemaining -= inEdge;
                    // Any real movement clears the hold, since the train has moved away from the
                    // awaited node.
                    if (step > 1e-6d)
                    {
                        heldBlock = null;
                        heldEntry = null;
                        heldLeg = 0.0d;
                        heldTravel = 0.0d;
                    }
                }

                remaining -= slice;
                subTick += slice;
                if (subTick >= 0.099999999d)
                {
                    subTick = 0.0d;
                    // Same step update as AdvanceBlock, priced in the edge-local motion context.
                    int target = riding ? 0 : dispatchedStep;
                    modelStep = this.NextModelStep(
                        position,
                        modelStep,
                        target,
                        modelForward,
                        consist,
                        this.LocalMotion(motion, edgeId, along));
                    if (modelStep <= 1 && !riding)
                    {
                        modelForward = forward;
                    }
                }
            }

            DateTimeOffset at = position.EstimatedAtUtc + elapsed;
            // Failures keep the old edge and offset and move all travel from this call, placed or
            // not, into UnresolvedTravelMm.
            if (reason is not null || !double.IsFinite(travel) || travel > 1_000_000.0d)
            {
                return position with
                {
                    EstimatedAtUtc = at,
                    EstimatedSpeedStep = modelStep,
                    EstimatedForward = modelForward,
                    SubTickSeconds = subTick,
                    UnresolvedTravelMm = position.UnresolvedTravelMm + travel + unresolvedTravel,
                    Reason = reason ?? "native_physical_manual_estimate_distance_invalid",
                };
            }

            // No movement still updates the hold, so waiting at a detector keeps its window.
            if (travel <= 1e-6d && unresolvedTravel <= 1e-6d)
            {
                return position with
                {
                    EstimatedAtUtc = at,
                    EstimatedSpeedStep = modelStep,
                    EstimatedForward = modelForward,
                    SubTickSeconds = subTick,
                    HeldBlockId = heldBlock,
                    HeldEntryEdgeId = heldEntry,
                    HeldLegMm = heldLeg,
                    HeldTravelMm = heldTravel,
                };
            }
            // Too many crossings leaves the old position in place and asks for a re-anchor.
            if (crossings.Count > MaximumCrossings)
            {
                return position with
                {
                    EstimatedAtUtc = at,
                    EstimatedSpeedStep = modelStep,
                    EstimatedForward = modelForward,
                    SubTickSeconds = subTick,
                    UnresolvedTravelMm = position.UnresolvedTravelMm + travel + unresolvedTravel,
                    Reason = "native_physical_manual_position_anchor_required",
                };
            }

            // along is relative to the gear direction, so it is turned back into ForwardAlongEdge.
            // For example, gearForward false and along true store false.
            return position with
            {
                EdgeId = edgeId,
                OffsetMm = offset,
                ForwardAlongEdge = gearForward ? along : !along,
                EstimatedAtUtc = at,
                DistanceSinceAnchorMm = position.DistanceSinceAnchorMm + travel,
                EstimatedSpeedStep = modelStep,
                EstimatedForward = modelForward,
                Crossings = crossings.ToImmutable(),
                SubTickSeconds = subTick,
                UnresolvedTravelMm = position.UnresolvedTravelMm + unresolvedTravel,
                Reason = reason,
                HeldBlockId = heldBlock,
                HeldEntryEdgeId = heldEntry,
                HeldLegMm = heldLeg,
                HeldTravelMm = heldTravel,
            };
        }

        /// <summary>
        /// Moves the modelled step one tick toward target using the speed controller's limit. If
        /// that step cannot be priced, it searches toward the target for the nearest step that can
        /// be, as long as the target itself can.
        /// </summary>
        private int NextModelStep(
            NativePhysicalPositionEstimate position,
            int modelStep,
            int target,
            bool modelForward,
            SoftwareConsistDefinition consist,
            NativeTrainMotionContext motion)
        {
            bool PriceableBySelf(int step)
            {
                return this.ResolveMotionSpeed(position.LocomotiveId, step, modelForward, consist, motion).IsResolved;
            }

            int Limited(int from)
            {
                return SpeedController.NormalizeMotionSpeedStep(this.speeds.AdvanceSpeedStep(position.LocomotiveId, from, target));
            }

            int advanced = Limited(modelStep);
            int targetNormalized = SpeedController.NormalizeMotionSpeedStep(target);
            // A stopped step, the target itself, or a priceable step is taken as is.
            if (advanced <= 1 || advanced == targetNormalized || PriceableBySelf(advanced))
            {
                return advanced;
            }

            // When the target cannot be priced either, no search is made.
            if (!PriceableBySelf(targetNormalized))
            {
                return advanced;
            }

            if (advanced < targetNormalized)
            {
                // For example, at 10 heading to 20 with 12 unpriceable and 13 priceable, the
                // result is 13.
                for (int step = advanced + 1; step < targetNormalized; step++)
                {
                    if (PriceableBySelf(step))
                    {
                        return step;
                    }
                }

                return targetNormalized;
            }

            // Searching downward stops above the target and never below step 2, since steps 0 and
            // 1 are stopped.
            for (int step = advanced - 1; step > targetNormalized && step >= 2; step--)
            {
                if (PriceableBySelf(step))
                {
                    return step;
                }
            }

            return targetNormalized;
        }

        /// <summary>
        /// Forces step 0, the given direction and a zero sub-tick. An estimate already in that
        /// state is returned as the same instance.
        /// </summary>
        internal static NativePhysicalPositionEstimate SettleStopped(NativePhysicalPositionEstimate position, bool forward)
        {
            if (position is null || position.EstimatedSpeedStep > 1 || position.SubTickSeconds != 0.0d || position.EstimatedForward != forward)
            {
                return position with { EstimatedSpeedStep = 0, EstimatedForward = forward, SubTickSeconds = 0.0d };
            }

            return position;
        }

        /// <summary>
        /// Moves the timestamp across a gap without integrating motion. A train that was moving has
        /// an unknown distance, so it needs a re-anchor unless a reason is already set.
        /// </summary>
        internal static NativePhysicalPositionEstimate CarryAcrossGap(NativePhysicalPositionEstimate position, DateTimeOffset now, bool forward, bool moving)
        {
            if (now.Offset != TimeSpan.Zero || now < position.EstimatedAtUtc || position.Crossings.IsDefault)
            {
                throw new InvalidDataException("native_physical_manual_estimate_invalid");
            }

            NativePhysicalPositionEstimate carried = position with { EstimatedAtUtc = now, EstimatedSpeedStep = 0, EstimatedForward = forward, SubTickSeconds = 0.0d, Reason = moving ? position.Reason ?? "native_physical_manual_position_anchor_required" : position.Reason };
            return carried;
        }

        /// <summary>
        /// Without a consist it projects the single locomotive's speed, with the same lookup used
        /// for candidate steps; with a consist it projects the consist's planned speed.
        /// </summary>
        private SpeedResolution ResolveMotionSpeed(
            Guid locomotiveId,
            int step,
            bool decoderForward,
            SoftwareConsistDefinition consist,
            NativeTrainMotionContext motion)
        {
            return consist is null
                ? NativeTrainMotion.Project(this.speeds.ResolveSpeed(locomotiveId, step, decoderForward, ""), step, decoderForward, motion, candidate => this.speeds.ResolveSpeed(locomotiveId, candidate, decoderForward, ""), null).Speed
                : NativeTrainMotion.Project(NativeManualSpeedPlanner.Plan(consist, step, decoderForward, this.speeds), motion, this.speeds).Speed;
        }

        /// <summary>
        /// A null motion context stays null; otherwise it is narrowed to the given edge and
        /// direction.
        /// </summary>
        private NativeTrainMotionContext LocalMotion(NativeTrainMotionContext motion, Guid edgeId, bool along)
        {
            return motion is null ? null : NativeTrainMotionContext.AtEdge(motion, edgeId, along, this.graph.Layout);
        }

        /// <summary>
        /// Distance the slice would cover at the current step; 0 when stopped or when the speed
        /// cannot be priced.
        /// </summary>
        private double RemainingSliceDistance(
            Guid locomotiveId,
            int step,
            bool decoderForward,
            SoftwareConsistDefinition consist,
            NativeTrainMotionContext motion,
            double slice)
        {
            if (step <= 1)
            {
                return 0.0d;
            }

            SpeedResolution speed = this.ResolveMotionSpeed(locomotiveId, step, decoderForward, consist, motion);
            return speed.IsResolved ? speed.MillimetresPerSecond * slice : 0.0d;
        }
    }
}
