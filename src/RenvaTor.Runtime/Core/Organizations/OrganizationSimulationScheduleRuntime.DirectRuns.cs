/*
 * Starts, steers and ends direct "run-to" runs that drive one train along a found path, either to
 * a requested block (RunTo) or onward along any free path from a leased spontaneous template
 * (StartSpontaneous). Each start runs the same gate chain: prune finished runs, check capacity and
 * train ownership, check placement and drive state, resolve policy, find a path, build and
 * preflight a schedule. Only then is a Run created, with its schedule and policy stored in
 * directPaths and policies under the run id. AttemptDeparture follows, and a refused departure is
 * either rolled back or kept as a "cancelling" run. Later ticks drain departure delays, turn the
 * train at reversal points, hold the path through dispatch, and cancel runs through FinishRelease,
 * which maps transitional stages to terminal ones.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class OrganizationSimulationScheduleRuntime {
    /// <summary>
    /// Counts down a departure delay by one fixed step per call, then moves the run to
    /// "waiting-route" on the next leg. The countdown and the leg advance never happen in the same
    /// call, so a run whose delay reaches zero waits one more call before it moves on.
    /// </summary>
    private void DrainDeparture(Run run) {
        var state = run.State;
        if (state.RemainingDelayMs > 0) {
            // Clamped at zero, so a period longer than the remaining delay leaves 0 rather than a
            // negative value. Returning here defers the leg advance to a later call that sees
            // zero.
            run.State = state with { RemainingDelayMs = Math.Max(0, state.RemainingDelayMs - (int)FixedStepClock.Period.TotalMilliseconds) };
            return;
        }
        // While a cycle lap or shuttle trip is still running (completed count differs from the
        // current one), LegIndex stays where it is. Otherwise it steps by +1, or by -1 when the
        // shuttle runs reversed: leg 3 becomes 4, or 2 on a reversed shuttle.
        run.State = state with {
            Stage = "waiting-route", Reason = null,
            LegIndex = state.Cycle is { CompletedLaps: var completedLaps, CurrentLap: var currentLap }
                && completedLaps != currentLap ? state.LegIndex
                : state.Shuttle is { CompletedTrips: var completedTrips, CurrentTrip: var currentTrip }
                    && completedTrips != currentTrip ? state.LegIndex
                    : state.LegIndex + (state.Shuttle?.Reversed == true ? -1 : 1)
        };
        // Reads Traversal from the state captured before the update, which the update above leaves
        // unchanged, so Depart is called only when no traversal is active.
        if (state.Traversal is null) Depart(run);
    }
    /// <summary>
    /// Does nothing for runs already in a terminal stage, so repeated cancels are harmless. Motion
    /// is stopped and the resume flag cleared before routes are released.
    /// </summary>
    private void Cancel(Run run, string stage, string? reason = null) {
        if (Terminal(run.State.Stage)) return;
        run.PendingGeneration++;
        // The state is refreshed from the traversal before motion is cancelled, so the recorded
        // position reflects where the train was when the cancel began.
        run.State = ObserveTraversalState(run);
        trains.CancelScheduleMotion(run.State.RunId, run.State.TrainId);
        run.ResumeRequired = false;
        run.State = run.State with { Stage = stage, RemainingDelayMs = 0, Reason = reason };
        // The finally block records the resulting state as the pending interruption even if
        // FinishRelease throws.
        try { FinishRelease(run); } finally { run.PendingInterruption = run.State; }
    }
    /// <summary>
    /// If dispatch refuses to release the routes, the stage is left unchanged (for example still
    /// "cancelling") and only the reason is replaced, so the release can be attempted again later.
    /// </summary>
    private void FinishRelease(Run run) {
        var state = run.State;
        if (dispatch.ReleaseScheduleRoutes(state.RunId, state.ScheduleId, state.TrainId) is { } releaseRefusal) {
            run.State = state with { Reason = releaseRefusal };
            return;
        }
        // completing becomes completed and taking-over becomes taken-over. Cancelling becomes
        // expired only when a start retry exists and its window is exactly 0; with no StartRetry
        // the comparison is false and the run ends as cancelled.
        run.State = state with {
            Stage = state.Stage == "completing" ? "completed"
                : state.Stage == "taking-over" ? "taken-over"
                : state.Stage == "cancelling"
                  && state.StartRetry?.RemainingWindowMs == 0 ? "expired"
                : "cancelled",
            RemainingDelayMs = 0,
            Reason = state.Stage == "cancelling" && state.StartRetry?.RemainingWindowMs == 0
                ? StartWindowExpired : state.Reason,
            Traversal = state.Traversal is null ? null
                : state.Traversal with { FirstRetainedLegIndex = state.LegCount },
            Cycle = state.Cycle is null ? null
                : state.Cycle with {
                    FirstRetainedOccurrence = state.Cycle.PlannedLaps * state.LegCount,
                    RestartCooldownTicks = 0
                },
            Shuttle = state.Shuttle is null ? null
                : state.Shuttle with {
                    FirstRetainedOccurrence = state.Shuttle.PlannedTrips * state.LegCount,
                    RestartCooldownTicks = 0
                }
        };
    }
    /// <summary>
    /// Built on first use and cached in pathFinder, so every search shares one finder over the
    /// current definition.
    /// </summary>
    private RunToPathFinder PathFinder
        => pathFinder ??= new RunToPathFinder(definition, true);
    /// <summary>
    /// Returns a refusal code, or null. A null comes back both on success and when no train was
    /// chosen or no free path exists; those two cases only write a trace and create nothing.
    /// </summary>
    private string? StartSpontaneous(AuthoredScheduleDefinition template, Guid? trainId, int speedStep) {
        // The template must be the one currently leased as the spontaneous template, matched by
        // id.
        var leased = NativeAutoTrainTemplate.SpontaneousFor(definition.AuthoredSchedules);
        if (leased is null || leased.Id != template.Id) return "spontaneous_run_template_not_run";
        if (NativeScheduleOperationRules.Refusal(definition, template.Id) is { } authoredRefusal)
            return authoredRefusal;
        if (trainId is not { } train || train == Guid.Empty) {
            RuntimeTrace.Write($"spontaneous_run_train_required template={template.Id:D}: "
                + "no train was chosen; nothing changed");
            return null;
        }
        // Finished direct runs are pruned first so they don't count toward the 128-run limit.
        ForgetFinishedDirectRuns();
        if (runs.Count >= 128) return "simulation_schedule_history_capacity";
        // A train may have at most one non-terminal run.
        if (runs.Values.Any(row => row.State.TrainId == train && !Terminal(row.State.Stage)))
            return "simulation_schedule_train_owned";
        if (externallyOwned?.Invoke(train) == true) return "simulation_operations_train_owned";
        // The train must sit in a known block and have a non-empty footprint, because the last
        // footprint span gives the search its edge and direction.
        if (trains.CaptureStartRetryPlacement(train) is not { CurrentBlockId: var from } placed
            || from == Guid.Empty || placed.Footprint.IsDefaultOrEmpty)
            return "simulation_schedule_run_to_train_not_placed";
        if (trains.DriveRefusal(train) is { } driveRefusal) return driveRefusal;
        var policy = ResolvePolicy(template, train, from);
        if (PolicyRefusal(policy) is { } policyRefusal) return policyRefusal;
        // The set of blocks the free-path search must avoid.
        var closed = SpontaneousClosedBlocks(train);
        var claimed = placed.Footprint[^1];
        // A span whose ToMm is greater than its FromMm means the train faces forward along that
        // edge.
        var path = PathFinder.FindSpontaneous(from, claimed.EdgeId, claimed.ToMm > claimed.FromMm,
            closed).Path;
        if (path is null) {
            RuntimeTrace.Write($"spontaneous_run_no_free_path template={template.Id:D} "
                + $"train={train:D}: no free path continues from the train; nothing changed");
            return null;
        }
        var schedule = DirectSchedule(path);
        if (RunReason(schedule) is { } validationRefusal) return validationRefusal;
        var preflight = PreflightRun(train, schedule, null);
        if (!preflight.Success) return preflight.Reason;
        // Every new run starts in "waiting-route" and carries the preflight plan. Its RunTo
        // records the path's start, requested destination and end block, plus the template id that
        // DirectTemplate later uses to re-check the lease.
        var run = new Run(new(
            Guid.NewGuid(), ScheduleRunToProtocol.DirectPathScheduleId, train, DirectPathSource,
            0, 1, "waiting-route", 0, speedStep, null, null) {
                RunTo = new(path.StartBlockId, path.RequestedDestinationBlockId, path.EndBlockId) {
                    TemplateScheduleId = template.Id
                }
            }) { Plan = preflight.Plan! };
        if (!CanRetain(run)) return "simulation_schedule_history_capacity";
        // The policy and schedule are registered under the run id before departure is attempted,
        // and removed again if the departure is rolled back.
        policies[run.State.RunId] = policy;
        directPaths[run.State.RunId] = schedule;
        if (AttemptDeparture(run) is { } departureRefusal) {
            // If the failed departure cannot be released, the run is still added as "cancelling"
            // with its plan dropped, so the held routes remain tracked. The caller still receives
            // the departure refusal.
            if (ReleaseFailedDeparture(run) is { } recoveryRefusal) {
                run.Plan = null;
                run.State = run.State with { Stage = "cancelling", RemainingDelayMs = 0,
                    Reason = recoveryRefusal };
                runs.Add(run.State.RunId, run);
                revision++;
                return departureRefusal;
            }
            // When release succeeds, every trace of the run is removed and the run was never added
            // to runs.
            directPaths.Remove(run.State.RunId);
            directSegments.Remove(run.State.RunId);
            ForgetPolicy(run.State.RunId);
            return departureRefusal;
        }
        runs.Add(run.State.RunId, run);
        return null;
    }
    /// <summary>
    /// A block is closed when its occupancy is unknown, or it is occupied by no listed train or by
    /// any train other than this one. A block occupied only by this train stays open. Blocks
    /// claimed by movement that this train is not part of, and track-work protected blocks, are
    /// added as well.
    /// </summary>
    private HashSet<Guid> SpontaneousClosedBlocks(Guid trainId) {
        var closed = trains.CaptureDispatchOccupancy().Values
            .Where(row => !row.OccupancyKnown
                || (row.Occupied && (row.OccupyingTrainIds.IsDefaultOrEmpty
                    || row.OccupyingTrainIds.Any(id => id != trainId))))
            .Select(row => row.BlockId).ToHashSet();
        if (trains.CaptureDispatchMovement() is { } movement)
            foreach (var claim in movement.ClaimedBlocks.Where(row => !row.Value.Contains(trainId)))
                closed.Add(claim.Key);
        closed.UnionWith(trains.CaptureTrackWorkProtection().ProtectedBlockIds);
        return closed;
    }
    /// <summary>
    /// Evicts only direct runs, those with RunTo set, that are terminal and for which dispatch no
    /// longer holds schedule routes. The revision is bumped once when anything is removed.
    /// </summary>
    private void ForgetFinishedDirectRuns() {
        var evicted = runs.Values.Where(row => row.State.RunTo is not null
            && Terminal(row.State.Stage) && !dispatch.HasScheduleRoutes(row.State.RunId))
            .Select(row => row.State.RunId).ToArray();
        if (evicted.Length == 0) return;
        foreach (var runId in evicted) {
            runs.Remove(runId);
            directPaths.Remove(runId);
            directSegments.Remove(runId);
            ForgetPolicy(runId);
        }
        revision++;
    }
    /// <summary>
    /// Returns null once the run has departed, or a refusal code. With reverse set, the train is
    /// turned deliberately before the path search.
    /// </summary>
    private string? RunTo(
        Guid trainId, Guid destinationBlockId, int speedStep, RunToStopPoint? stopPoint = null,
        bool reverse = false) {
        if (stopPoint?.Refusal is { } stopPointRefusal) return stopPointRefusal;
        ForgetFinishedDirectRuns();
        if (runs.Count >= 128) return "simulation_schedule_history_capacity";
        if (runs.Values.Any(row => row.State.TrainId == trainId && !Terminal(row.State.Stage)))
            return "simulation_schedule_train_owned";
        if (externallyOwned?.Invoke(trainId) == true) return "simulation_operations_train_owned";
        if (trains.CaptureStartRetryPlacement(trainId) is not { CurrentBlockId: var from } placed
            || from == Guid.Empty)
            return "simulation_schedule_run_to_train_not_placed";
        // The comparison uses the occupied block, so a train already at the destination is refused
        // before any search.
        if (from == destinationBlockId) return "simulation_schedule_run_to_already_there";
        if (trains.DriveRefusal(trainId) is { } driveRefusal) return driveRefusal;
        // A policy is resolved and checked only when an auto-train template exists; without one
        // the run is created with no policy entry.
        NativeSchedulePolicyResolution? policy = null;
        if (NativeAutoTrainTemplate.For(definition.AuthoredSchedules) is { } template) {
            policy = ResolvePolicy(template, trainId, from);
            if (PolicyRefusal(policy) is { } policyRefusal) return policyRefusal;
        }
        // The "pathFound" allowance governs reversals the path search may plan. A requested turn
        // is checked separately against the "deliberate" allowance.
        var reversal = ReversalAllowance(trainId, "pathFound");
        bool turnedAtStart = false;
        if (reverse) {
            var deliberate = ReversalAllowance(trainId, "deliberate");
            if (!deliberate.MayReverse)
                return deliberate.Refusal ?? "simulation_schedule_run_to_reversal_not_permitted";
            if (trains.ReverseRunToTrain(trainId, from) is { } reverseRefusal) {
                // A "reversing" refusal from the turn is reported as the train moving at start.
                // Any other refusal passes through unchanged.
                if (reverseRefusal != "simulation_schedule_run_to_reversing") return reverseRefusal;
                return "simulation_schedule_start_train_moving";
            }
            turnedAtStart = true;
        }
        // After a turn the placement is captured again, because the footprint and direction have
        // changed. The search then runs with AtStart false so it cannot plan a second turn at the
        // start.
        var found = reverse
            ? trains.CaptureStartRetryPlacement(trainId) is { } reversed
                ? FindDirect(reversed, destinationBlockId, reversal with { AtStart = false })
                : new(null, RunToPathRefusal.NotPlaced)
            : FindDirect(placed, destinationBlockId, reversal);
        if (found.Path is null) return Refusal(found.Refusal, reversal);
        // When the found path begins with a reversal, the train is turned now and the path
        // searched again from the new placement.
        if (!reverse && found.ReversesAtStart) {
            if (trains.ReverseRunToTrain(trainId, from) is { } reverseRefusal) {
                if (reverseRefusal != "simulation_schedule_run_to_reversing") return reverseRefusal;
                return "simulation_schedule_start_train_moving";
            }
            turnedAtStart = true;
            found = trains.CaptureStartRetryPlacement(trainId) is { } turned
                ? FindDirect(turned, destinationBlockId, reversal with { AtStart = false })
                : new(null, RunToPathRefusal.NotPlaced);
        }
        if (found.Path is not { } path) return Refusal(found.Refusal, reversal);
        // Stop points are refused for any path that reverses along the way.
        if (stopPoint is not null && !found.ReversalBlocks.IsDefaultOrEmpty)
            return "simulation_schedule_run_to_stop_point_reversal_unsupported";
        var schedule = DirectSchedule(path, stopPoint);
        if (RunReason(schedule) is { } validationRefusal) return validationRefusal;
        var preflight = PreflightRun(trainId, schedule, null);
        if (!preflight.Success) return preflight.Reason;
        var run = new Run(new(
            Guid.NewGuid(), ScheduleRunToProtocol.DirectPathScheduleId, trainId, DirectPathSource,
            0, 1, "waiting-route", 0, speedStep, null, null) {
                RunTo = new(path.StartBlockId, path.RequestedDestinationBlockId, path.EndBlockId) {
                    ReversesAtEnd = !found.ReversalBlocks.IsDefaultOrEmpty,
                    Reversals = turnedAtStart ? 1 : 0, StopPoint = stopPoint
                }
            }) { Plan = preflight.Plan! };
        if (!CanRetain(run)) return "simulation_schedule_history_capacity";
        if (policy is not null) policies[run.State.RunId] = policy;
        directPaths[run.State.RunId] = schedule;
        if (AttemptDeparture(run) is { } departureRefusal) {
            if (ReleaseFailedDeparture(run) is { } recoveryRefusal) {
                run.Plan = null;
                run.State = run.State with { Stage = "cancelling", RemainingDelayMs = 0,
                    Reason = recoveryRefusal };
                runs.Add(run.State.RunId, run);
                revision++;
                return departureRefusal;
            }
            directPaths.Remove(run.State.RunId);
            directSegments.Remove(run.State.RunId);
            ForgetPolicy(run.State.RunId);
            return departureRefusal;
        }
        runs.Add(run.State.RunId, run);
        return null;
    }
    /// <summary>
    /// Searches from the train's block using the edge and direction of the last footprint span. An
    /// empty footprint yields NotPlaced without calling the finder.
    /// </summary>
    private RunToPathResult FindDirect(
        NativeSimulationTrainMovement placed, Guid destinationBlockId,
        RunToReversalAllowance? reversal = null) {
        if (placed.Footprint.IsDefaultOrEmpty) return new(null, RunToPathRefusal.NotPlaced);
        var claimed = placed.Footprint[^1];
        return PathFinder.Find(placed.CurrentBlockId, claimed.EdgeId, claimed.ToMm > claimed.FromMm,
            destinationBlockId, null, reversal);
    }
    /// <summary>
    /// For ReverseRequired, the allowance's own refusal takes precedence when it has one. Enum
    /// values not listed here map to the generic no-path code.
    /// </summary>
    private static string? Refusal(RunToPathRefusal refusal,
        RunToReversalAllowance? allowance = null)
        => refusal switch {
            RunToPathRefusal.NotPlaced => "simulation_schedule_run_to_train_not_placed",
            RunToPathRefusal.AlreadyThere => "simulation_schedule_run_to_already_there",
            RunToPathRefusal.ReverseRequired => allowance?.Refusal
                ?? "simulation_schedule_run_to_reverse_required",
            RunToPathRefusal.DarkBoundary => "simulation_schedule_run_to_dark_boundary",
            RunToPathRefusal.TrailingPointOnly =>
                "simulation_schedule_run_to_turnout_trailing_point_only",
            RunToPathRefusal.NoPlaceToReverse =>
                "simulation_schedule_run_to_no_place_to_reverse",
            RunToPathRefusal.BlockLengthRequired =>
                "simulation_schedule_run_to_block_length_required",
            RunToPathRefusal.BlockLengthUnusable =>
                "simulation_schedule_run_to_block_length_unusable",
            _ => "simulation_schedule_run_to_no_path"
        };
    /// <summary>
    /// Turns the train at the end of the current path and replaces the path with a new search
    /// toward the original destination.
    /// </summary>
    private void TurnDirect(Run run) {
        var state = run.State;
        var destination = state.RunTo!;
        var gate = ReversalAllowance(state.TrainId, "pathFound");
        if (!gate.MayReverse) {
            Cancel(run, "cancelling", gate.Refusal ?? "simulation_schedule_run_to_reverse_required");
            return;
        }
        if (trains.ReverseRunToTrain(state.TrainId, destination.EndBlockId) is { } refusal) {
            // While the train is still reversing, the run is left untouched, so a later call can
            // attempt the turn again.
            if (refusal == "simulation_schedule_run_to_reversing") return;
            Cancel(run, "cancelling", refusal);
            return;
        }
        var reversals = destination.Reversals + 1;
        // Once the count reaches the finder's maximum, the new search gets no reversal allowance.
        // With the count below it, reversing at the start is still excluded because the train has
        // just turned.
        var allowance = reversals == RunToPathFinder.MaximumReversals
            ? RunToReversalAllowance.None : gate with { AtStart = false };
        var found = trains.CaptureStartRetryPlacement(state.TrainId) is { } reversed
            ? FindDirect(reversed, destination.DestinationBlockId, allowance)
            : new(null, RunToPathRefusal.NotPlaced);
        if (found.Path is not { } path) {
            Cancel(run, "cancelling", Refusal(found.Refusal, allowance)); return;
        }
        var schedule = DirectSchedule(path);
        var preflight = PreflightRun(state.TrainId, schedule, null);
        if (!preflight.Success) { Cancel(run, "cancelling", preflight.Reason); return; }
        directPaths[state.RunId] = schedule;
        // Segments from the previous path are dropped, and the plan offset and LegIndex restart at
        // 0 for the new path.
        directSegments.Remove(state.RunId);
        run.Plan = preflight.Plan!;
        run.PlanOffset = 0;
        run.State = state with {
            Stage = "waiting-route", LegIndex = 0, RemainingDelayMs = 0, Reason = null,
            RunTo = new(path.StartBlockId, destination.DestinationBlockId, path.EndBlockId) {
                ReversesAtEnd = !found.ReversalBlocks.IsDefaultOrEmpty, Reversals = reversals
            }
        };
        ++revision;
        // The run is cancelled only when both the departure and its release are refused. A refused
        // departure that releases cleanly leaves the run in "waiting-route".
        if (AttemptDeparture(run) is { } departureRefusal
            && ReleaseFailedDeparture(run) is { } recoveryRefusal) {
            run.Plan = null;
            Cancel(run, "cancelling", recoveryRefusal);
        }
    }
    private static AuthoredScheduleDefinition DirectSchedule(
        RunToPath path, RunToStopPoint? stopPoint = null)
        => RunToDirectSchedule.Build(path, stopPoint);
    /// <summary>
    /// For a spontaneous run, returns the lease only while it still has the recorded template id,
    /// and null once the lease has moved to another template. Other runs use the auto-train
    /// template.
    /// </summary>
    private AuthoredScheduleDefinition? DirectTemplate(OrganizationSimulationScheduleRunState state) {
        if (state.RunTo?.TemplateScheduleId is { } templateId) {
            return NativeAutoTrainTemplate.SpontaneousFor(definition.AuthoredSchedules)
                    is { } leased && leased.Id == templateId
                ? leased : null;
        }
        return NativeAutoTrainTemplate.For(definition.AuthoredSchedules);
    }
    /// <summary>
    /// Returns null with no refusal when the schedule needs no found legs: it has a direct path,
    /// already has found legs, or has none to find. Otherwise each unrouted leg is found from the
    /// train's running edge and direction, carried forward from leg to leg.
    /// </summary>
    private AuthoredScheduleDefinition? ComposeFound(
        Guid trainId, AuthoredScheduleDefinition schedule, out string? refusal) {
        refusal = null;
        if (schedule.DirectPath is not null || !schedule.FoundLegs.IsDefaultOrEmpty
            || !AuthoredScheduleFoundPath.HasFoundLegs(definition, schedule)) return null;
        if (trains.CaptureStartRetryPlacement(trainId) is not { Footprint.IsDefaultOrEmpty: false } from) {
            refusal = "simulation_schedule_run_to_train_not_placed";
            return null;
        }
        var claimed = from.Footprint[^1];
        var edge = claimed.EdgeId;
        var forward = claimed.ToMm > claimed.FromMm;
        var path = new AuthoredScheduleFoundPath(definition, true);
        // Member ids must be unique here. Every leg's from and to members must be present in the
        // map, or the lookup throws.
        var blocks = schedule.Members.ToDictionary(member => member.MemberId, member => member.BlockId);
        var paths = new RunToPath[schedule.Legs.Length];
        for (int index = 0; index < schedule.Legs.Length; index++) {
            var leg = schedule.Legs[index];
            Guid? routeId = leg.RouteId;
            if (routeId is null) {
                var turn = path.FindLeg(blocks[leg.FromMemberId], blocks[leg.ToMemberId],
                    edge, forward, out refusal, out routeId, index > 0);
                if (turn is null) return null;
                paths[index] = turn;
                (edge, forward) = path.Arrival(turn, edge, forward);
            } else {
                // Routed legs after the last unrouted leg are not walked. Their entries in paths
                // stay null.
                if (!schedule.Legs.Skip(index + 1).Any(later => !later.RouteId.HasValue)) break;
                // Preflights the legs up to and including this routed one, and takes the last
                // planned span as the train's edge and direction for the next found leg.
                var suffix = schedule with { Legs = schedule.Legs.Take(index + 1).ToImmutableArray(),
                        FoundLegs = paths.Take(index + 1).ToArray().ToImmutableArray() };
                var preflight = trains.PreflightSchedulePath(
                    trainId, Legs(suffix, 0), false);
                if (!preflight.Success) { refusal = preflight.Reason; return null; }
                var claimedLeg = preflight.Plan!.Legs[^1].Spans[^1];
                edge = claimedLeg.EdgeId; forward = claimedLeg.ToMm > claimedLeg.FromMm;
            }
        }
        return schedule with { FoundLegs = paths.ToImmutableArray() };
    }
    /// <summary>
    /// Prefers the stored schedule. Otherwise it is rebuilt from the RunTo start and end blocks,
    /// and the stop point is applied only when the end block is the requested destination.
    /// </summary>
    private AuthoredScheduleDefinition DirectScheduleOf(OrganizationSimulationScheduleRunState state)
        => directPaths.GetValueOrDefault(state.RunId)
            ?? RunToDirectSchedule.Build(state.RunTo!.StartBlockId, state.RunTo.EndBlockId, null) with {
                DirectStopPoint = state.RunTo.EndBlockId == state.RunTo.DestinationBlockId
                    ? state.RunTo.StopPoint : null
            };
    /// <summary>
    /// Returns a refusal only when the hold fails for a reason other than a blocked block ahead.
    /// Blocked paths set waiting and return null, so the run waits instead of failing.
    /// </summary>
    private string? HoldDirect(Run run, RunToPath path, out bool waiting) {
        waiting = false;
        var template = DirectTemplate(run.State);
        // An entry refusal on any block after the first parks the run in "waiting-route" and
        // records the refusing block as its condition block.
        if (template is not null && DirectEntryRefusal(template, path) is (var refusedAt, var entry)) {
            run.ConditionBlock = refusedAt;
            run.State = run.State with { Stage = "waiting-route", Reason = entry };
            waiting = true;
            return null;
        }
        // The condition block is cleared before the dispatch hold, so a stale block from an
        // earlier wait does not linger.
        run.ConditionBlock = null;
        var (routeLook, turnErrorLook) = DirectWindow(run, path);
        if (dispatch.HoldRunToPath(run.State.RunId, run.State.TrainId, path,
            routeLook, turnErrorLook) is not { } refusal) return null;
        if (!BlockedAhead(refusal)) {
            run.State = run.State with { Reason = refusal };
            return refusal;
        }
        waiting = true;
        run.State = run.State with { Stage = "waiting-route", Reason = WaitingReason(run, refusal) };
        return null;
    }
    private (Guid Block, string Refusal)? DirectEntryRefusal(
        AuthoredScheduleDefinition template, RunToPath path) {
        // The first block is skipped because it is where the train already is. Only the first
        // refusing block is reported.
        foreach (var block in path.Blocks.Skip(1))
            if (EntryRefusal(template, block) is { } refusal) return (block, refusal);
        return null;
    }
    /// <summary>
    /// When the refusal maps to a block-condition reason, the block comes from dispatch's
    /// reservation refusal for this train. Other refusals get the generic blocked-ahead reason.
    /// </summary>
    private string WaitingReason(Run run, string refusal) {
        if (RenvaTor.Runtime.Contracts.BlockConditionProtocol.Simulation(refusal) is { } reason) {
            run.ConditionBlock = dispatch.ReservationRefusal(run.State.TrainId)?.BlockId;
            return reason;
        }
        return "simulation_schedule_run_to_blocked_ahead";
    }
    /// <summary>
    /// These refusal codes count as temporary obstructions ahead, so HoldDirect waits on them
    /// instead of returning them as failures.
    /// </summary>
    private static bool BlockedAhead(string reason) => reason is
        "route_path_block_occupied" or "route_path_block_held" or "route_path_point_held"
        or "route_dark_block_held" or "route_path_block_claimed" or "route_path_point_claimed"
        or "simulation_turnout_occupied" or "simulation_turnout_route_claimed"
        or "route_path_block_condition_false" or "simulation_turnout_path_held"
        or "simulation_track_work_protected" or "route_path_block_condition_unknown";
}
