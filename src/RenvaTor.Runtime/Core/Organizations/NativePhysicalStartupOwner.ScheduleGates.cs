/*
 * Gates physical automatic schedule runs. It chooses the onward branch of a path-graph schedule
 * and gives back ahead routes the new branch no longer uses. It also checks start and member entry
 * conditions, records start refusals, and credits detector hits to a single run. Branch choice
 * filters candidate legs through PhysicalBranchProbe, which PhysicalEntryProbe wraps. The
 * admission callback rewrites the run's plan, path and braking before the chooser accepts a
 * branch. Most methods set the shared scheduleDirty flag only when a run's visible state really
 * changes, and route release is queued work that takes the gate lock in two separate passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
    {
        /// <summary>
        /// Returns null when the run stays on its held path or the schedule is not a path graph,
        /// PhysicalBranchesBlocked when no onward path is usable, and a releasing reason when a new
        /// branch leaves ahead routes to give back. Index must lie in 1 to Legs.Length - 1, so with
        /// 4 legs an Index of 0 or 4 clears BlockedBranches and returns null.
        /// </summary>
        string ChoosePhysicalBranch(PhysicalAutomaticRun run, BlockOccupancyTick pass)
        {
            AuthoredScheduleDefinition schedule = ScheduleSource(run);
            if (schedule?.PathGraph != true
                || run.GraphPath is not AuthoredScheduleGraphPath held
                || run.Index < 1
                || run.Index >= held.Legs.Length)
            {
                run.BlockedBranches = ImmutableArray<Guid>.Empty;
                return null;
            }
            int index = run.Index;
            SoftwareConsistDefinition train = run.Train.Definition;
            if (dispatchRoutes is not null)
            {
                IReadOnlyDictionary<Guid, RouteClaimState> claims =
                    dispatchRoutes.Snapshot().Claims;
                // Drops ahead routes whose claim is gone or no longer in a resource-claiming
                // phase, so the keep test further down only weighs routes that still hold
                // resources.
                run.AheadRoutes.RemoveAll(route =>
                    !claims.TryGetValue(route, out RouteClaimState claim)
                    || !RouteClaimPolicy.ClaimsResources(claim.Phase));
            }
            AuthoredScheduleGraphPath selected = AuthoredSchedulePathGraph.ChooseOnward(
                schedule,
                held,
                index,
                run.PlannedBranchRefused,
                PhysicalBranchProbe(schedule, train, world.Capture(pass)),
                path =>
                {
                    // A candidate with the same link indexes as the held path is reported Blocked,
                    // so the callback never re-plans the path the run already follows.
                    if (path.LinkIndexes.SequenceEqual(held.LinkIndexes))
                        return AuthoredScheduleBranchAdmission.Blocked;
                    // Prepares the continuation from the current leg index using the train's live
                    // position; a failed preparation marks the path Unusable and leaves the run
                    // untouched.
                    NativePhysicalSchedulePlanResult prepared =
                        NativePhysicalSchedulePlanner.PrepareContinuation(
                            input.Definition,
                            schedule,
                            run.Plan,
                            path,
                            index,
                            train,
                            run.Train.Position);
                    if (!prepared.Success)
                        return AuthoredScheduleBranchAdmission.Unusable;
                    // On success the plan, graph path, found-leg records from index onward and
                    // braking are all replaced before Taken is returned, so the run already
                    // reflects the new branch when ChooseOnward returns.
                    run.Plan = prepared.Plan;
                    run.GraphPath = path;
                    ForgetFoundLegsFrom(run, index, prepared.FoundLegs, pass);
                    run.Braking = new NativePhysicalScheduleBraking(
                        controlSpeeds, run.Leg, run.Plan.TrainId, run.Train.Position.LocomotiveId);
                    return AuthoredScheduleBranchAdmission.Taken;
                },
                out ImmutableArray<Guid> blockedDecisions);
            if (selected is null)
            {
                run.PlannedBranchRefused = false;
                // Reason and the blocked list are rewritten, and scheduleDirty raised, only when
                // they differ from what is stored, so a branch set that stays blocked does not
                // dirty the schedule on every tick.
                if (run.Reason != PhysicalBranchesBlocked
                    || !run.BlockedBranches.SequenceEqual(blockedDecisions))
                {
                    run.Reason = PhysicalBranchesBlocked;
                    run.BlockedBranches = blockedDecisions;
                    scheduleDirty = true;
                }
                return PhysicalBranchesBlocked;
            }
            run.BlockedBranches = ImmutableArray<Guid>.Empty;
            // The chooser kept the held path, so nothing about routes changes.
            if (ReferenceEquals(selected, held))
                return null;
            run.PlannedBranchRefused = false;
            run.Reason = null;
            scheduleDirty = true;
            // keep holds the route ids of plan legs from index onward, and legs without a route
            // are dropped by OfType. If every ahead route is in keep, nothing needs releasing.
            HashSet<Guid> keep = run.Plan.Legs.Skip(index).Select(leg => leg.RouteId).OfType<Guid>().ToHashSet();
            if (run.AheadRoutes.All(keep.Contains)) return null;
            // Release is queued rather than done here, so this call returns the releasing reason
            // at once while dispatcher settlement runs later.
            QueueScheduleWork(run, () => ReleaseAheadRoutesExceptAsync(run, keep));
            return "native_physical_schedule_branch_releasing";
        }

        /// <summary>
        /// Releases each ahead route outside keep that this consist claims in a resource-claiming
        /// phase, awaits every release outside the lock, then prunes AheadRoutes in a second locked
        /// pass. A route outside keep that still claims resources afterwards, held by any train,
        /// stays in AheadRoutes.
        /// </summary>
        private async Task ReleaseAheadRoutesExceptAsync(
            PhysicalAutomaticRun run,
            IReadOnlySet<Guid> keep)
        {
            List<RouteRuntimeResult> released = [];
            lock (gate)
            {
                // With no dispatcher there is nothing to release, so routes outside keep are
                // simply forgotten.
                if (dispatchRoutes is null)
                {
                    run.AheadRoutes.RemoveAll(route => !keep.Contains(route));
                    return;
                }
                // Claims store the train id as a "D"-formatted string, so the consist id is
                // compared in the same form.
                string consist = run.Plan.ConsistId.ToString("D");
                // The filter is copied with ToArray before the loop, so each release is decided
                // from a fixed list.
                foreach (Guid route in run.AheadRoutes.Where(route => !keep.Contains(route)).ToArray())
                {
                    // Only claims held by this consist in a resource-claiming phase are released;
                    // routes claimed by another train are left with the dispatcher.
                    if (dispatchRoutes.Snapshot().Claims.TryGetValue(route, out RouteClaimState claim)
                        && RouteClaimPolicy.ClaimsResources(claim.Phase)
                        && claim.TrainId == consist)
                    {
                        released.Add(dispatchRoutes.ReleaseForSchedule(
                            Scope.RuntimeId,
                            route,
                            consist,
                            run.Id,
                            []));
                    }
                }
                // Marked dirty even when no route qualified, since AheadRoutes may still shrink in
                // the second pass.
                scheduleDirty = true;
            }
            // Settlement is awaited with gate released, and in the order the releases were made.
            foreach (RouteRuntimeResult result in released)
                await DrainPhysicalRouteAsync(result).ConfigureAwait(false);
            lock (gate)
            {
                // A replacement may have claimed one of the released routes
                // while settlement was awaited; a route that still claims
                // resources stays.
                IReadOnlyDictionary<Guid, RouteClaimState> claims =
                    dispatchRoutes?.Snapshot().Claims;
                run.AheadRoutes.RemoveAll(route =>
                    !keep.Contains(route)
                    && (claims is null
                        || !claims.TryGetValue(route, out RouteClaimState claim)
                        || !RouteClaimPolicy.ClaimsResources(claim.Phase)));
            }
        }

        /// <summary>
        /// Swaps the start random source under gate; a null source throws before anything changes.
        /// </summary>
        internal void ConfigureScheduleStartRandom(ScheduleStartRandom random)
        {
            ArgumentNullException.ThrowIfNull(random);
            lock (gate) physicalStartRandom = random;
        }
        /// <summary>
        /// Builds start facts that carry only the start-condition result and the count of
        /// non-terminal runs. A missing condition yields a fact with no condition, and a present
        /// condition with no captured context yields an unknown (null) result.
        /// </summary>
        private ScheduleStartGateVerdict PhysicalStartGate(
            AuthoredScheduleDefinition schedule,
            ScheduleStartDirection direction)
        {
            RuleConditionTree condition = schedule.StartCondition(
                NativeScheduleStartRules.StartConditionSlot(direction));
            RuleConditionContext context = condition is null
                ? null
                : world.CaptureAutomationConditions();
            bool? holds = condition is not null && context is not null
                ? condition.Evaluate(context)
                : null;
            int running = scheduleRuns.Values.Count(row => !row.Terminal);
            return NativeScheduleStartRules.Refusal(new ScheduleStartFacts(
                null,
                null,
                null,
                NativeScheduleStartRules.StartConditionFact(condition is not null, holds),
                null,
                running,
                null));
        }
        /// <summary>
        /// Prefixes a start gate reason so it matches the reason strings accepted by
        /// NotePhysicalStartRefusal.
        /// </summary>
        static string PhysicalReason(ScheduleStartGateVerdict gate) =>
            "native_physical_" + gate.Reason;
        /// <summary>
        /// Keeps at most one refusal per train, with a later refusal overwriting an earlier one. It
        /// only accepts the two fixed physical reasons or a prefixed start gate reason. Once 256
        /// trains are recorded, new trains are ignored while existing entries can still be
        /// overwritten.
        /// </summary>
        private void NotePhysicalStartRefusal(
            AuthoredScheduleDefinition schedule,
            Guid? trainId,
            string reason,
            int? tcMessage = null)
        {
            if (trainId is null || reason is null ||
                (reason != PhysicalTrainDescriptionMismatch
                    && reason != PhysicalNotInStartBlock
                    && !NativeScheduleStartRules.Gates.Any(gate => "native_physical_" + gate.Reason == reason))
                || (!physicalStartRefusals.ContainsKey(trainId.Value) && physicalStartRefusals.Count >= 256))
                return;
            // The stored name is cut to 240 characters and control characters are turned into
            // spaces, e.g. a tab becomes a space.
            string name = new([.. schedule.Name.Take(240).Select(c => char.IsControl(c) ? ' ' : c)]);
            // The train description name is attached only for a description mismatch; other
            // reasons store null.
            physicalStartRefusals[trainId.Value] = new ScheduleStartRefusal(
                schedule.Id,
                name,
                reason,
                reason == PhysicalTrainDescriptionMismatch ? schedule.TrainDescription?.Name : null)
            {
                TcMessage = tcMessage
            };
        }

        /// <summary>
        /// Builds a leg test for branch choice. The leg's destination member must map to a known,
        /// unoccupied block not held by another train. Then, if the leg's route has a committed
        /// claim in any phase other than None, the leg passes only when this consist holds that
        /// claim. The result is wrapped by PhysicalEntryProbe.
        /// </summary>
        Func<AuthoredScheduleLeg, bool> PhysicalBranchProbe(
            AuthoredScheduleDefinition schedule,
            SoftwareConsistDefinition train,
            NativePhysicalWorldSnapshot state)
        {
            Dictionary<Guid, Guid> members = [];
            // TryAdd keeps the first block for a repeated member id, the same choice
            // PhysicalEntryProbe makes with First.
            foreach (AuthoredScheduleMember member in schedule.Members)
                members.TryAdd(member.MemberId, member.BlockId);
            // Claims are snapshotted once when the probe is built, so every leg tested by it sees
            // the same claim state.
            IReadOnlyDictionary<Guid, RouteClaimState> claims =
                dispatchRoutes?.Snapshot().Claims;
            string consist = train.ConsistId.ToString("D");
            return PhysicalEntryProbe(schedule, leg =>
            {
                if (!members.TryGetValue(leg.ToMemberId, out Guid member)
                    || !state.Blocks.TryGetValue(member, out BlockOccupancyState block)
                    || !block.Known || block.Occupied
                    || BlockTrains.Other(state.PhysicalOccupants.GetValueOrDefault(
                        member), train.ConsistId))
                    return false;
                // Runtime-committed route state is authoritative.
                if (leg.RouteId is not null
                    && claims is not null
                    && claims.TryGetValue(leg.RouteId.Value, out RouteClaimState claim)
                    && claim.Phase is not SignalRoutePhase.None)
                    return claim.TrainId == consist;
                return true;
            });
        }

        /// <summary>
        /// Returns null when nothing refuses entry to the block. An unevaluable condition on that
        /// block returns Unknown at once, even after an earlier false one. False is returned only
        /// after all members are checked. E.g. members false then unknown give Unknown; true then
        /// false give False.
        /// </summary>
        private string PhysicalEntryRefusal(
            AuthoredScheduleDefinition schedule,
            Guid block)
        {
            // With no member conditions at all, entry is allowed without capturing the automation
            // context.
            if (schedule is null
                || schedule.Members.All(member => member.EntryCondition is null))
                return null;
            RuleConditionContext context = world.CaptureAutomationConditions();
            string refusal = null;
            foreach (AuthoredScheduleMember member in schedule.Members)
            {
                if (member.BlockId != block)
                    continue;
                RuleConditionTree condition = member.EntryCondition;
                if (condition == null)
                    continue;
                // A null context makes every present condition unknown, so entry is refused as
                // Unknown.
                bool? holds = context is null ? null : condition.Evaluate(context);
                if (holds is null)
                    return PhysicalMemberConditionUnknown;
                if (!holds.Value)
                    refusal = PhysicalMemberConditionFalse;
            }
            return refusal;
        }
        /// <summary>
        /// Returns true when entry to the current leg's destination is refused, storing the reason
        /// and block and marking dirty only on change. When entry is allowed it clears a stored
        /// condition block and resets the reason only if it was one of the two member-condition
        /// reasons, leaving other reasons as they were.
        /// </summary>
        private bool PhysicalEntryGate(PhysicalAutomaticRun run)
        {
            string refusal = PhysicalEntryRefusal(
                ScheduleSource(run),
                run.Leg.DestinationBlockId);
            if (refusal is null)
            {
                if (run.ConditionBlock is not null)
                {
                    run.ConditionBlock = null;
                    if (run.Reason is PhysicalMemberConditionFalse
                        or PhysicalMemberConditionUnknown)
                        run.Reason = null;
                    scheduleDirty = true;
                }
                return false;
            }
            if (run.Reason != refusal ||
                run.ConditionBlock != run.Leg.DestinationBlockId)
            {
                run.Reason = refusal;
                run.ConditionBlock = run.Leg.DestinationBlockId;
                scheduleDirty = true;
            }
            return true;
        }
        /// <summary>
        /// Same as PhysicalEntryGate but walks a direct path. Every block after the first is
        /// checked, and the first refusing block is the one reported.
        /// </summary>
        private bool PhysicalDirectEntryGate(PhysicalAutomaticRun run)
        {
            AuthoredScheduleDefinition schedule = ScheduleSource(run);
            // Without a schedule or a direct path nothing is gated, and any stored condition block
            // is left as it is.
            if (schedule is null || run.DirectPath is not { } path)
                return false;
            foreach (Guid block in path.Blocks.Skip(1))
            {
                string refusal = PhysicalEntryRefusal(schedule, block);
                if (refusal is null)
                    continue;
                if (run.Reason != refusal
                    || run.ConditionBlock != block)
                {
                    run.Reason = refusal;
                    run.ConditionBlock = block;
                    scheduleDirty = true;
                }
                return true;
            }
            // No block refused, so a previously stored condition block and its member-condition
            // reason are cleared.
            if (run.ConditionBlock is not null)
            {
                run.ConditionBlock = null;
                if (run.Reason is PhysicalMemberConditionFalse
                    or PhysicalMemberConditionUnknown)
                    run.Reason = null;
                scheduleDirty = true;
            }
            return false;
        }
        /// <summary>
        /// Returns the given probe unchanged when no member has an entry condition. Otherwise a leg
        /// must also pass PhysicalEntryRefusal for its member's block, which captures the
        /// automation context again for each leg tested.
        /// </summary>
        private Func<AuthoredScheduleLeg, bool> PhysicalEntryProbe(
            AuthoredScheduleDefinition schedule,
            Func<AuthoredScheduleLeg, bool> probe)
        {
            if (schedule.Members.All(member => member.EntryCondition is null))
                return probe;
            // Repeated member ids resolve to their first block, matching the lookup built in
            // PhysicalBranchProbe.
            ImmutableDictionary<Guid, Guid> blocks = schedule.Members
                .GroupBy(member => member.MemberId)
                .ToImmutableDictionary(group => group.Key, group => group.First().BlockId);
            return leg => probe(leg)
                && blocks.TryGetValue(leg.ToMemberId, out Guid block)
                && PhysicalEntryRefusal(schedule, block) is null;
        }
        /// <summary>
        /// A run can take detector credit only while NativeObservedMotion reports it as not
        /// standing.
        /// </summary>
        internal static bool ScheduleDetectorCandidate(
            int appliedStep,
            NativePhysicalPositionEstimate position) =>
            NativeObservedMotion.NotStanding(appliedStep, position);
        /// <summary>
        /// Credits each detector hit to at most one run, then updates calibration, lap entry and
        /// position, and records a destination transition. Nothing is credited while control is
        /// inactive, ending or held.
        /// </summary>
        void CorrelateScheduleDetectors(List<DetectorEntry> entries, BlockOccupancyTick tick,
            DateTimeOffset now, long batchTicks, DateTimeOffset batchUtc, Dictionary<(Guid Train, Guid Block, Guid Runtime, long Tick),
            AcceptedDetectorEntry> attributed)
        {
            if (!controlActive || controlEnding || controlHold is not null) return;
            Dictionary<Guid, HashSet<Guid>> reservations = null;
            foreach (DetectorEntry entry in entries)
            {
                NativePhysicalWorldSnapshot state = world.Capture(tick);
                Guid block = entry.BlockId;
                // A block already held by a physical occupant is not credited to any run.
                if (state.PhysicalOccupants.ContainsKey(block)) continue;
                if (withheldScheduleCreditForTests == block) continue;

                // Reservations are captured once per batch, on the first entry that reaches this
                // point, and reused for later entries.
                reservations ??= CaptureReservationsLocked(state);
                Guid? own = ArrivalForLocked(block, state, reservations);
                // With no reserved arrival, credit goes to the single moving or arriving run that
                // is in motion, whose reservation matches the block and which is not already
                // wholly inside it. Zero candidates or several candidates mean the hit stays
                // unattributed. A reserved arrival goes to that train's run still under way, not to
                // its finished runs.
                PhysicalAutomaticRun[] moving = own is null
                    ? [.. scheduleRuns.Values.Where(row => row.Status is "moving" or "arriving")
                        .Where(row => ScheduleDetectorCandidate(
                            row.Train.Applied,
                            row.Train.Position))
                        .Where(row => !state.Trains.TryGetValue(row.Plan.TrainId, out NativeWorldTrain train)
                            || ArrivalForLocked(block, state, reservations) == train.Placement.TrainId)
                        .Where(row => !state.Trains.TryGetValue(row.Plan.TrainId, out NativeWorldTrain train)
                            || !(train.Placement.OccupiedBlockIds is [var only] && only == block))]
                    : [.. scheduleRuns.Values.Where(row => row.Plan.TrainId == own && !row.Terminal)];
                if (moving.Length != 1)
                    continue;
                PhysicalAutomaticRun run = moving[0];
                PhysicalTrainControl train = run.Train;
                // For an unreserved hit, another train whose run is braking and whose estimated
                // position is already in this block takes precedence, and the hit is dropped.
                if (own is null && controls.Values.Any(other => other.Definition.TrainId != train.Definition.TrainId
                    && scheduleRuns.Values.Any(row => ReferenceEquals(row.Train, other) && row.Braking is not null)
                    && other.Position?.BlockId == block)) continue;
                // The world must accept the observation; a refused observation leaves the run
                // unchanged.
                if (!world.ObserveControlDetector(run.Plan.TrainId, block, run.Leg.Forward, now, tick))
                    continue;
                // Calibration runs only when the train, block, runtime epoch and tick key is new,
                // so a second hit on the same key in one tick still anchors but is not calibrated
                // twice.
                if (attributed.TryAdd((run.Plan.TrainId, block, tick.RuntimeEpoch, tick.TickSequence),
                        new AcceptedDetectorEntry(entry.InputEpoch, now, entry.Latency)))
                    ObserveDynamicCalibration(train, block, batchTicks, batchUtc, tick);
                // The span ending at the hit block supplies the edge and far offset used for
                // anchoring.
                NativePhysicalScheduleSpan span = run.Leg.Spans.First(row => row.EndNodeId == block);
                ObserveLapEntryLocked(run.Plan.TrainId, block, span.EdgeId,
                    run.Leg.Forward, tick);
                bool destination = block == run.Leg.DestinationBlockId;
                // A destination with a stop target anchors at the reference offset; any other
                // block anchors at the span's far offset.
                double entryOffset = !destination ? span.ToMm
                    : run.Leg.StopTarget?.ReferenceOffsetMm ?? span.ToMm;
                NativePhysicalPositionEstimate prior = train.Position;
                // A known prior block, or a block entered at unknown depth, anchors through
                // AnchorBlockEntryLocked. If that fails the hit is dropped after marking dirty,
                // skipping destination handling.
                if (prior.BlockId is not null || EntersAtUnknownDepth(block))
                {
                    if (!AnchorBlockEntryLocked(train, block, span.EdgeId,
                        run.Leg.Forward, now, entry.Latency, tick))
                    {
                        scheduleDirty = true;
                        continue;
                    }
                }
                else
                {
                    // Re-anchors at the entry offset with the facing taken from the leg and span
                    // directions, and keeps the prior speed-step and direction estimates.
                    train.Position = controlEstimator.Anchor(
                        prior.TrainId,
                        prior.LocomotiveId,
                        span.EdgeId,
                        entryOffset,
                        run.Leg.Forward == span.AlongEdge,
                        now) with
                    {
                        EstimatedSpeedStep = prior.EstimatedSpeedStep,
                        EstimatedForward = prior.EstimatedForward
                    };
                    train.AnchorSource = destination && run.Leg.StopTarget is not null
                        ? "detector-measured-reference"
                        : "detector-anchor";
                    ReconcileRestrictedDetectorPassage(
                        train,
                        prior,
                        block,
                        span.EdgeId,
                        ControlPointPositions(),
                        tick);
                }
                if (destination)
                {
                    // The observation id comes from the input epoch, or a fresh id for a composed
                    // block. Otherwise no destination transition is recorded.
                    Guid? observationId = entry.InputEpoch ?? (ComposedBlock(block)
                        ? Guid.NewGuid()
                        : default(Guid?));
                    if (observationId is Guid observed)
                        run.Detector = new NativePhysicalScheduleDetectorTransition(
                            block,
                            observed,
                            tick.TickSequence,
                            now,
                            TimeSpan.Zero);
                }
                scheduleDirty = true;
            }
        }

        /// <summary>
        /// Withholds credit for one block until the returned handle is disposed. A single field
        /// holds it, so a second call replaces the first block.
        /// </summary>
        internal IDisposable WithholdScheduleDetectorCreditForTests(Guid block)
        {
            lock (gate) withheldScheduleCreditForTests = block;
            return new DispatchHold(() =>
            {
                lock (gate) withheldScheduleCreditForTests = null;
            });
        }

        /// <summary>
        /// Finds the next block to enter on the current leg. Candidates are span end blocks present
        /// in the snapshot and outside dark territory, trimmed to those after the train's current
        /// block unless it is at the origin, and the first one the train does not occupy is
        /// returned. E.g. with ends A, B, C and the train in B, only C is left; if C is occupied
        /// the result is null.
        /// </summary>
        Guid? NextScheduleBlock(PhysicalAutomaticRun run,
            NativePhysicalWorldSnapshot state)
        {
            Guid? current = state.Trains.GetValueOrDefault(run.Plan.TrainId)
                ?.Placement.CurrentBlockId;
            List<Guid> blocks = [.. run.Leg.Spans.Select(row => row.EndNodeId)
                .Where(state.Blocks.ContainsKey)
                .Where(id => !DarkTerritory.Contains(id))];
            if (current != run.Leg.OriginBlockId && current is Guid active)
            {
                int moved = blocks.IndexOf(active);
                // A current block that is not on the leg gives no next block.
                if (moved < 0) return null;
                blocks = [.. blocks.Skip(moved + 1)];
            }
            if (!state.Trains.TryGetValue(run.Plan.TrainId, out NativeWorldTrain train))
                return null;
            Guid start = blocks.FirstOrDefault(id =>
                !train.Placement.OccupiedBlockIds
                    .Contains(id));
            // FirstOrDefault yields Guid.Empty when every candidate is occupied or none remain,
            // and that is turned into null.
            return start == Guid.Empty ? null : start;
        }
    }
}
