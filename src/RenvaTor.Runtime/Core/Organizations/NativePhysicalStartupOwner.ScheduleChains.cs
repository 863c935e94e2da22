/*
 * Runs the succession chains that follow finished physical schedule runs, and also holds
 * stop-contact searches, switch-throw counting and saving, throttle function macros, and
 * track-work admission and protection checks. A finished run gets a "pending" successor
 * observation; each advance pass picks a link and sets it "waiting" with a due time; at that time
 * the link is checked again and started, and the observation becomes "started" or "ended". All of
 * this shares scheduleRuns, scheduleRevision and scheduleDirty under gate. Every change to an
 * observation increments the revision and sets the dirty flag.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    internal double? StopContactSearchForTests(Guid trainId)
    {
        // Only the first run for the train that is not terminal is read; a train with no such run,
        // or no braking state, gives null.
        lock (gate) { return scheduleRuns.Values.FirstOrDefault(row => row.Train.Definition.TrainId == trainId && !row.Terminal)?.Braking?.SearchMm; }
    }

    internal IReadOnlyList<(string Type, Guid Reference)> ActivatedMarkersForTests(Guid trainId)
    {
        lock (gate)
        {
            // Terminal runs are included too, so markers stay listed after a run ends; the
            // Activated predicate on the braking state filters each run's markers.
            return scheduleRuns.Values.Where(row => row.Train.Definition.TrainId == trainId
                && row.Braking?.MarkerStop is { } markerStop)
                .SelectMany(row => row.Braking!.MarkerStop!.Markers.Where(row.Braking.Activated))
                .Select(marker => (marker.Type, marker.ReferenceId)).ToArray();
        }
    }

    private double? RunStopContactSearchLocked(PhysicalAutomaticRun run)
    {
        // No search is made without marker-stop support, or when the stop is already
        // block-measured; gate is not taken here.
        var support = run.Braking?.MarkerStop;
        if (support is null || support.IsBlockMeasured) return null;
        var outcome = StopContactSearchLocked(run.Train.Definition.TrainId, run.Leg.DestinationBlockId, run);
        // A refusal records the braking step as not run and marks the schedule dirty, but the
        // search value from the outcome is still returned.
        if (outcome.Refusal is not null)
        {
            run.Braking!.NotRun("organization_stop_geometry_marker_practice_refused");
            scheduleDirty = true;
        }
        return outcome.SearchMm;
    }

    internal void SeedSuccessorSelection(int seed)
    {
        // Replaces the generator used for "random" successor selection, so a given seed gives a
        // repeatable sequence of choices.
        lock (gate) physicalSuccessorRandom = new Random(seed);
    }

    private void NotePhysicalFinish(PhysicalAutomaticRun run)
    {
        // IsDefaultOrEmpty is not false is true both when the schedule is missing (null) and when
        // it has no successors, so either case leaves the run without a chain; run-to runs and
        // runs that already carry an observation are skipped as well.
        if (run.IsRunTo || run.Successor is not null || input.Definition.AuthoredSchedules.Schedules
            .FirstOrDefault(row => row.Id == run.Plan.ScheduleId)?.Successors.IsDefaultOrEmpty is not false) return;
        run.Successor = new ScheduleSuccessorObservation("pending", null, null, null, 0, null);
        scheduleRevision++;
        scheduleDirty = true;
    }

    /// <summary>
    /// Advances the successions of finished runs. A pending succession chooses its link (or ends
    /// with the refusal) and waits out the link's delay; a waiting one whose due time has come is
    /// checked again and started as a new run of the successor schedule, with the kept train or the
    /// train its start blocks hold. A start that fails ends the chain with its reason.
    /// </summary>
    private async Task TryAdvancePhysicalSuccessionsAsync()
    {
        // Due starts are gathered under the lock and started after it is released, because
        // starting a schedule is awaited.
        var due = new List<(PhysicalAutomaticRun Run, AuthoredScheduleSuccessor Link, Guid TrainId)>();
        lock (gate)
        {
            // While control is inactive, ending or held, nothing advances: pending and waiting
            // chains stay as they are until a later pass.
            if (!controlActive || controlEnding || controlHold is not null) return;
            var now = OwnerNow();
            // One world snapshot serves every run in this pass.
            var state = world.Capture();
            foreach (var run in scheduleRuns.Values.ToArray())
            {
                if (run.Successor is { Status: "pending" })
                {
                    var schedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == run.Plan.ScheduleId);
                    if (schedule is null) { EndPhysicalChain(run, null, PhysicalSuccessorUnknown); continue; }
                    // The train chosen here is discarded; the train is chosen again at the due
                    // time.
                    var link = ChoosePhysicalSuccessor(run, schedule, state, out _, out var refusal);
                    if (link is null) { EndPhysicalChain(run, null, refusal ?? PhysicalSuccessorUnknown); continue; }
                    // The checked multiply throws OverflowException once the delay passes
                    // int.MaxValue / 1000 seconds; a 30-second delay gives 30000 ms.
                    run.Successor = new ScheduleSuccessorObservation("waiting", link.Id, link.ScheduleId, null,
                        checked(link.DelaySeconds * 1000), null);
                    run.SuccessorDueAt = now.AddSeconds(link.DelaySeconds);
                    scheduleRevision++;
                    scheduleDirty = true;
                    continue;
                }
                // Only waiting chains that carry both ids and whose due time is not after now go
                // on.
                if (run.Successor is not { Status: "waiting", LinkId: { } linkId, ScheduleId: { } scheduleId }
                    || run.SuccessorDueAt is not { } dueAt || dueAt > now) continue;
                // The link is looked up by both its id and its target schedule id, so a link now
                // pointing at another schedule is treated as unknown and ends the chain.
                var selected = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == run.Plan.ScheduleId)
                    ?.Successors.FirstOrDefault(row => row.Id == linkId && row.ScheduleId == scheduleId);
                if (selected is null) { EndPhysicalChain(run, null, PhysicalSuccessorUnknown); continue; }
                // The link is checked again at its due time, since the layout may have changed
                // during the delay.
                if (PhysicalSuccessorRefusal(run, selected, state, out var trainId) is { } stale)
                {
                    EndPhysicalChain(run, selected, stale);
                    continue;
                }
                // PhysicalSuccessorRefusal always sets the train id when it returns no refusal.
                due.Add((run, selected, trainId!.Value));
            }
        }
        foreach (var (run, link, trainId) in due)
        {
            PhysicalScheduleRequest request;
            lock (gate)
            {
                // The chain may have been cancelled or ended between the two lock sections, so its
                // status and link are checked again before building the request.
                if (run.Successor is not { Status: "waiting" } || run.Successor.LinkId != link.Id) continue;
                // The current revision is sent as the expected revision, and the finished run's
                // cruise setting is carried over.
                request = new(ScheduleStartup(), scheduleRevision, link.ScheduleId, trainId, null, run.Cruise);
            }
            var (result, _) = await StartScheduleOrQueueAsync(request, run.Actor, null, observationStop.Token,
                run.AutomationInvocation, true, new PhysicalScheduleRequestSeed(request.Startup, request.ExpectedRevision))
                .ConfigureAwait(false);
            lock (gate)
            {
                // After the await the chain is checked once more; if it was ended meanwhile, the
                // start result is not recorded on it.
                if (run.Successor is not { Status: "waiting" } || run.Successor.LinkId != link.Id) continue;
                if (!result.Success)
                {
                    EndPhysicalChain(run, link, result.ErrorMessage ?? PhysicalSuccessorUnknown);
                    continue;
                }
                // The new run id is read from scheduleReceipt as it stands after the start
                // returns.
                run.Successor = run.Successor with { Status = "started", RunId = scheduleReceipt?.RunId, RemainingDelayMs = 0 };
                run.SuccessorDueAt = null;
                scheduleRevision++;
                scheduleDirty = true;
            }
        }
    }

    /// <summary>
    /// Links are tried in their stored order and the first refusal is kept. "ordered" stops at the
    /// first eligible link, "random" draws uniformly among all eligible ones, and any other value
    /// takes the first eligible. Example: A refused, B and C eligible: ordered gives B, random
    /// gives B or C. With none eligible the first refusal is returned, or the unknown reason when
    /// there are no links.
    /// </summary>
    private AuthoredScheduleSuccessor? ChoosePhysicalSuccessor(PhysicalAutomaticRun run, AuthoredScheduleDefinition schedule, NativePhysicalWorldSnapshot state, out Guid? trainId, out string? refusal)
    {
        trainId = null;
        refusal = null;
        var eligible = new List<(AuthoredScheduleSuccessor Link, Guid TrainId)>();
        foreach (var candidate in schedule.Successors)
        {
            var reason = PhysicalSuccessorRefusal(run, candidate, state, out var choice);
            if (reason is not null) { refusal ??= reason; continue; }
            eligible.Add((candidate, choice!.Value));
            if (schedule.SuccessorSelection == "ordered") break;
        }
        if (eligible.Count == 0) { refusal ??= PhysicalSuccessorUnknown; return null; }
        var selected = schedule.SuccessorSelection == "random" ? eligible[physicalSuccessorRandom.Next(eligible.Count)] : eligible[0];
        trainId = selected.TrainId;
        // A refusal noted from earlier candidates is cleared once a link is chosen.
        refusal = null;
        return selected.Link;
    }

    private string? PhysicalSuccessorRefusal(PhysicalAutomaticRun run, AuthoredScheduleSuccessor link, NativePhysicalWorldSnapshot state, out Guid? trainId)
    {
        trainId = null;
        // Checks run in a fixed order and the first failure is the reason: unsupported link,
        // missing target schedule, spent one-shot, definition reason, forward start gate,
        // condition, then train choice.
        if (link.UnsupportedReason is { } unsupported) return unsupported;
        var schedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == link.ScheduleId);
        if (schedule is null) return PhysicalSuccessorUnknown;
        // A one-shot link counts as spent while any other run's chain is waiting on it or has
        // started it; ended chains and this run itself do not count.
        if (link.OneShot && scheduleRuns.Values.Any(row => !ReferenceEquals(row, run)
            && row.Successor is { Status: "waiting" or "started", LinkId: { } spent } && spent == link.Id))
            return PhysicalSuccessorSpent;
        if (NativePhysicalSchedulePlanner.DefinitionReason(input.Definition, schedule) is { } definitionRefusal) return definitionRefusal;
        if (PhysicalStartGate(schedule, ScheduleStartDirection.Forward) is { } gate) return PhysicalReason(gate);
        if (link.Condition is { } condition)
        {
            var context = world.CaptureAutomationConditions();
            // With no condition context the verdict is null and reported as unknown rather than
            // false.
            var verdict = context is null ? null : condition.Evaluate(context);
            if (verdict is null) return PhysicalSuccessorConditionUnknown;
            if (verdict is false) return PhysicalSuccessorConditionFalse;
        }
        var currentTrain = run.Plan.TrainId;
        // Keeping the train needs it placed in a block where the target schedule starts, accepted
        // by both the link's and the schedule's train descriptions, and passing the start-train
        // checks there.
        if (link.KeepTrain)
        {
            if (!state.Trains.TryGetValue(currentTrain, out var current) || current.Placement.CurrentBlockId == Guid.Empty)
                return "native_physical_train_placement_required";
            var currentBlock = current.Placement.CurrentBlockId;
            if (!AuthoredSchedulePathGraph.StartsIn(schedule, currentBlock)) return PhysicalSuccessorStartBlockMismatch;
            if (!ScheduleTrainEligibility.Admits(input.Definition, link.TrainDescription,
                currentTrain, DescriptionSpeedKmhLocked)) return PhysicalSuccessorTrainDescriptionMismatch;
            if (!ScheduleTrainEligibility.Admits(input.Definition, schedule.TrainDescription,
                currentTrain, DescriptionSpeedKmhLocked)) return PhysicalTrainDescriptionMismatch;
            if (PhysicalStartTrainRefusal(schedule.Id, currentTrain, currentBlock, state) is { } keepRefusal) return keepRefusal;
            trainId = currentTrain;
            return null;
        }
        // Otherwise another train is chosen for the target schedule, with the current train and
        // the link's train description passed to the choice; no train and no reason gives the
        // no-train reason.
        trainId = ChoosePhysicalStartTrain(schedule.Id, state, out var selectionRefusal, currentTrain, link.TrainDescription);
        return trainId is null ? selectionRefusal ?? PhysicalNoTrainAvailable : null;
    }

    private void EndPhysicalChain(PhysicalAutomaticRun run, AuthoredScheduleSuccessor? link, string reason)
    {
        // The reason is cut to its first 120 characters, so a 200-character message keeps only
        // 120; link may be null when no link was settled.
        run.Successor = new ScheduleSuccessorObservation("ended", link?.Id, link?.ScheduleId, null, 0, reason.Length <= 120 ? reason : reason[..120]);
        run.SuccessorDueAt = null;
        scheduleRevision++;
        scheduleDirty = true;
    }

    private string? CancelPhysicalChain(PhysicalScheduleRequest request, Guid actor)
    {
        lock (gate)
        {
            // Null means the request names no live run with a pending or waiting chain;
            // availability, source, revision and owner are only checked past this point.
            if (request.RunId is not { } id || !scheduleRuns.TryGetValue(id, out var run) || run.Terminal
                || run.Successor is not { Status: "pending" or "waiting" }) return null;
            RequireAvailable();
            RequireSource();
            // The caller's expected revision must match the current snapshot revision, so a cancel
            // based on stale state is refused.
            if (request.ExpectedRevision != ScheduleSnapshot().Revision) return "physical_schedule_revision_changed";
            if (run.Actor != actor) return "native_physical_schedule_run_not_owned";
            run.Successor = run.Successor with { Status = "ended", RemainingDelayMs = 0, Reason = PhysicalSuccessorCancelled };
            run.SuccessorDueAt = null;
            scheduleRevision++;
            scheduleDirty = true;
            // An empty string reports a successful cancel, apart from null (nothing to cancel) and
            // the refusal codes.
            return "";
        }
    }

    private void EndPhysicalSuccessions(string reason)
    {
        // Ends every pending or waiting chain with the same reason, bumping the revision once per
        // run; gate is not taken here.
        foreach (var run in scheduleRuns.Values.Where(row => row.Successor is { Status: "pending" or "waiting" }))
        {
            run.Successor = run.Successor! with { Status = "ended", RemainingDelayMs = 0, Reason = reason };
            run.SuccessorDueAt = null;
            scheduleRevision++;
            scheduleDirty = true;
        }
    }

    private ScheduleSuccessorObservation? ObservePhysicalSuccessor(PhysicalAutomaticRun run)
    {
        if (run.Successor is not { } successor) return null;
        if (successor.Status != "waiting" || run.SuccessorDueAt is not { } due) return successor;
        // The remaining delay is worked out on read, rounded up and clamped: 1.2 ms left gives 2,
        // a passed due time gives 0. Other statuses return the stored observation.
        return successor with { RemainingDelayMs = (int)Math.Clamp(Math.Ceiling((due - OwnerNow()).TotalMilliseconds), 0, int.MaxValue) };
    }

    private void RecordPoweredTurnoutHistory()
    {
        // Nothing is recorded once the startup is released; without control points a null snapshot
        // is passed.
        if (Volatile.Read(in released)) return;
        world.RecordPoweredTurnouts(Volatile.Read(in controlPoints)?.Snapshot());
    }

    private void ObserveSwitchThrows()
    {
        try
        {
            if (Volatile.Read(in released)) return;
            var points = Volatile.Read(in controlPoints);
            // Manual turnout positions are merged with the control-point snapshot before each
            // position is fed to the throw counter.
            var positions = MergeControlPoints(world.ManualTurnouts.Snapshot(), points?.Snapshot());
            switchThrows.ObserveAll(positions.Values.Select(row => (row.TurnoutId, row.Position, row.Confirmed)));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or OverflowException)
        {
            // Only these exception types are logged and dropped, so the pass goes on; any other
            // exception propagates.
            RuntimeTrace.Write("physical switch throws not observed this pass: " + RuntimeTrace.Bounded(exception.Message));
        }
    }

    private async Task SaveSwitchThrowsAsync(CancellationToken cancellation)
    {
        // The pending batch is taken out first; every failure path below puts it back so the
        // counts are retried on a later pass.
        var batch = switchThrows.TakePending();
        if (batch.IsEmpty) return;
        try
        {
            await files.RecordSwitchThrowsAsync(Scope.MountId, Scope.LayoutId, batch, cancellation)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            switchThrows.Return(batch);
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or ArgumentException
            or OperationCanceledException or Microsoft.Data.Sqlite.SqliteException)
        {
            switchThrows.Return(batch);
            RuntimeTrace.Write("physical switch throw counts not written, kept for the next pass: " + RuntimeTrace.Bounded(exception.Message));
        }
    }

    /// <summary>
    /// Test accessors that read the counter's total and its unsaved counts.
    /// </summary>
    internal long SwitchThrowsCountedForTests => switchThrows.Counted;
    internal System.Collections.Immutable.ImmutableDictionary<Guid, SwitchThrowDelta> PendingSwitchThrowsForTests
        => switchThrows.PeekPending();

    private ImmutableArray<PhysicalControlFunctionMacro>? ThrottleMacroFunctionsLocked(SoftwareConsistDefinition definition)
    {
        // The leader is the power unit with the lowest Position; no units, no decoder
        // configuration for the leader, or no macros gives null.
        var vehicle = definition.PowerUnits.OrderBy(unit => unit.Position).FirstOrDefault()?.LocoId;
        if (vehicle is not Guid leader
            || !input.Definition.Roster.DecoderCatalog.TryGet(leader, out var configuration)
            || configuration.FunctionMacros.IsEmpty) return null;
        // Each macro's current state comes from MacroFunctionState, with the request built with on
        // set to true.
        return [.. configuration.FunctionMacros.Select(row => new PhysicalControlFunctionMacro(row.Role,
            row.Label, row.Momentary, MacroFunctionState(new NativeFunctionMacroRequest(
                leader, row, true))))];
    }

    private (bool Accepted, string? Refusal) ThrottleMacroFunctionLocked(SoftwareConsistDefinition definition, string role, bool on)
    {
        // The role is trimmed and matched without regard to case against the leader's macros; no
        // match gives the unknown-macro refusal.
        var vehicle = definition.PowerUnits.OrderBy(unit => unit.Position).FirstOrDefault()?.LocoId;
        if (vehicle is not Guid leader
            || !input.Definition.Roster.DecoderCatalog.TryGet(leader, out var configuration)
            || configuration.FunctionMacros
                .FirstOrDefault(row => string.Equals(row.Role, role.Trim(), StringComparison.OrdinalIgnoreCase)) is not { } macro)
            return (false, MacroFunctionUnknown);
        var request = new NativeFunctionMacroRequest(leader, macro, on);
        // The wanted state is stored before the macro is started, and Accepted is true even when
        // StartMacroFunction returns a refusal as the second item.
        macroFunctions[request.StateKey] = on;
        return (true, StartMacroFunction(request));
    }

    private PhysicalTrackWorkResult TrackWorkFrame(bool success, PhysicalTrackWorkSnapshot snapshot, string? error)
    {
        // A snapshot whose JSON is over 4 MiB (4194304 bytes) is dropped; the error code depends
        // on whether the operation itself succeeded.
        if (JsonSerializer.SerializeToUtf8Bytes(snapshot, AccountProtocol.Json).Length > 4 * 1024 * 1024)
            return new PhysicalTrackWorkResult(false, null, success ? "physical_track_work_unavailable" : "account_outcome_uncertain");
        return new PhysicalTrackWorkResult(success, snapshot, error);
    }

    private PhysicalTrackWorkSnapshot TrackWorkSnapshot(PhysicalTrackWorkRequest request,
        Guid actor, string? outerRefusal = null)
    {
        var authored = world.CaptureTrackWork(SessionId, actor);
        // A caller's refusal wins over the mutation checks; the snapshot is marked editable only
        // when no reason remains.
        var reason = outerRefusal ?? TrackWorkMutationRefusal();
        if (!controlActive || controlEnding) reason ??= "native_physical_control_inactive";
        return new PhysicalTrackWorkSnapshot(new PhysicalStartupRequest(Scope.MountId,
            Scope.LayoutId, Scope.CatalogRevision, Scope.DefinitionRevision, Scope.RuntimeId,
            SessionId), Scope.OrganizationId, authored, reason is null, reason);
    }

    private string? TrackWorkMutationRefusal()
    {
        // Checks are ordered and the first that applies is returned, ending with the hardware's
        // manual-control refusal for the lease.
        if (released) return "native_physical_startup_released";
        if (!controlActive || controlEnding) return "native_physical_control_inactive";
        if (resetTask is { IsCompleted: false }) return "device_reset_in_progress";
        if (controlSafetyOperations != 0) return "native_physical_control_ending";
        if (controlAuthorization?.Invoke() is { } unavailable) return unavailable;
        return hardware.CaptureManualControlRefusal(lease);
    }

    private string? TrackWorkProtectAdmission(ImmutableArray<Guid> blockIds)
    {
        var limits = blockIds.ToHashSet();
        // A train counts as moving when it has a pending command, is stopping, has uncertain
        // motion, or has an applied or requested step above 1.
        foreach (var train in controls.Values)
        {
            if (train.Pending is not null || train.Stopping || train.MotionUncertain
                || train.Applied > 1 || train.Requested > 1)
            {
                // For a moving train, unknown occupancy refuses outright, as does occupying a
                // limit block or lying one edge away from one.
                var world = this.world.Capture().Trains;
                if (!(world.GetValueOrDefault(train.Definition.TrainId)?.Placement.OccupiedBlockIds
                    is { IsDefaultOrEmpty: false } movementOccupied)) return "simulation_track_work_movement_pending";
                var occupied = movementOccupied;
                if (occupied.Any(limits.Contains) || TrackWorkApproachesLimits(occupied, limits))
                    return "simulation_track_work_movement_pending";
            }
        }
        // Without dispatch routes only train movement is checked; with them, resource-claiming
        // route plans and reserved approach groups touching a limit also refuse.
        if (dispatchRoutes is not { } routes) return null;
        var snapshot = routes.Snapshot();
        foreach (var (id, claim) in snapshot.Claims)
        {
            if (RouteClaimPolicy.ClaimsResources(claim.Phase) && DispatchPlans.TryGetValue(id, out var plan)
                && plan.Blocks.Any(limits.Contains)) return "simulation_track_work_route_claimed";
        }
        if (snapshot.Approaches.ReservedBlockGroups.Keys.Any(limits.Contains))
            return "simulation_track_work_approach_reserved";
        return null;
    }

    /// <summary>
    /// Occupied ids are compared with edge endpoints, one hop only: occupied {B1}, an edge B1–B2
    /// and limits {B2} gives true. Every edge is scanned for each occupied id.
    /// </summary>
    private bool TrackWorkApproachesLimits(IReadOnlyCollection<Guid> occupied, IReadOnlySet<Guid> limits)
    {
        foreach (var nodeId in occupied)
        {
            foreach (var edge in input.Definition.Edges)
            {
                if (edge.SourceNodeId != nodeId && edge.TargetNodeId != nodeId) continue;
                var other = edge.SourceNodeId == nodeId ? edge.TargetNodeId : edge.SourceNodeId;
                if (limits.Contains(other)) return true;
            }
        }
        return false;
    }

    private void ApplyLiveTrackWorkProtection()
    {
        // Inspection protection is applied first, then the track-work protected points, then the
        // untrusted reset points.
        ApplyLiveInspectionProtection();
        controlPoints?.SetTrackWorkProtectedPoints(world.TrackWorkProtectedTurnouts());
        ApplyUntrustedResetPoints();
    }

    private void ApplyUntrustedResetPoints() =>
        controlPoints?.SetUntrustedPoints(world.UntrustedResetTurnouts());

    private Func<string?>? TrackWorkSpeedAuthorization(NativePhysicalManualSafetyDecision safety,
        PhysicalTrainControl train)
    {
        // Steps of 1 or less get no track-work check (null).
        if (safety.AllowedStep <= 1) return null;
        var occupied = world.Capture().Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement.OccupiedBlockIds
            ?? ImmutableArray<Guid>.Empty;
        // The scope is the train's occupied blocks plus path end nodes that are defined blocks.
        var scope = occupied.Concat(safety.Path.IsDefault ? [] : safety.Path
            .Where(row => row.EndNodeId is { } node && input.Definition.Blocks.Any(block => block.BlockId == node)).Select(row => row.EndNodeId!.Value))
            .ToImmutableHashSet();
        // The protected block set seen at admission is kept so the returned check can tell if it
        // changed later.
        var admittedProtection = world.PublishedTrackWorkProtection.ProtectedBlockIds;
        return () =>
        {
            // The check is made each time it is called, against the world as published then.
            if (world.PublishedTrackWorkProtection.ProtectedBlockIds != admittedProtection)
                return "simulation_track_work_protection_changed";
            if (scope.Any(world.PublishedTrackWorkEditBlockIds.Contains)) return "simulation_track_work_edit_blocks_path";
            // Refuses when any turnout in the admission's scopes has since become track-work
            // protected.
            if (world.TrackWorkProtectedTurnouts().Overlaps(safety.TurnoutAdmission?.Scopes.Select(row => row.Facts.Point) ?? [])) return "simulation_track_work_protection_changed";
            return null;
        };
    }

    private NativeTurnoutMovementFacts CurrentPointFacts(TurnoutIdentity point,
        TurnoutPosition requested)
    {
        // dispatchRoutes is read once into a local so the null check and the lock capture use the
        // same instance; without routes, fixed facts are built from the requested position.
        var locks = dispatchRoutes;
        if (locks is null) return new NativeTurnoutMovementFacts(point, requested, false, true, null);
        return locks.CapturePointLock(point, requested);
    }
}
