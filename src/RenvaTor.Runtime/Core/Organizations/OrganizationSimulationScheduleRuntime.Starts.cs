/*
 * Picks a locomotive and start path for an authored schedule, launches the run, and keeps queued
 * and retrying starts moving. ChooseAny gathers ready trains from the schedule's start blocks and
 * orders them with the seeded start random. It hands each surviving train to TryCandidates, which
 * resolves policy, composes found legs and preflights a plan. Launch registers that plan with
 * dispatch, builds the run state, checks rollback-history capacity, and either departs at once or
 * hands off to StartWithRetry when the path allows try-again. Later ticks drive retries through
 * AdvanceStartRetry and TryInitialDeparture, sharing the runs, policies, directPaths and
 * directSegments maps and the revision counter.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    /// <summary>
    /// Returns the first train whose path preflights, otherwise null with a refusal. Precedence: an
    /// ambiguous block wins; else, if some train was seen, a pure description mismatch (nothing
    /// blocked) beats a policy refusal, which beats StartTrainUnavailable; with no train at all the
    /// result is NoTrainAvailable. The excluded train is never considered.
    /// </summary>
    private StartChoice? ChooseAny(AuthoredScheduleDefinition schedule, out string? refusal, Guid? excluded = null, AuthoredTrainDescription? filter = null)
    {
        refusal = null;
        var locomotives = trains.CaptureScheduleStartCandidates();
        var any = false;
        var descriptionMismatch = new List<Guid>();
        var blocked = false;
        string? policyRefusal = null;
        var ambiguous = false;
        // Every ready start node is an endpoint alternative, not just a listed
        // locomotive. Regardless of which node is authored first, the seeded
        // winner must use the same ranking as its peers.
        var candidates = new List<(NativeSimulationScheduleStartCandidate Row, Guid BlockId)>();
        // A train standing in several start blocks is offered once, under the first block that
        // lists it.
        var seen = new HashSet<Guid>();
        foreach (var block in AuthoredSchedulePathGraph.StartBlocks(schedule))
        {
            var rows = locomotives.Where(row => row.BlockId == block && row.TrainId != excluded).ToArray();
            // When Single selects nothing but reports multiple, the block adds no candidates and
            // marks the result ambiguous.
            var selected = BlockTrains.Single(rows.Select(row => row.TrainId).ToImmutableArray(), train => CouldMean(schedule, filter, train), out var multiple);
            if (selected is null && multiple is not null)
            {
                any = true;
                ambiguous = true;
                continue;
            }
            foreach (var row in rows)
            {
                any = true;
                if (seen.Add(row.TrainId))
                    candidates.Add((row, block));
            }
        }
        // Ordering takes startRandom, so the winner among equally ranked trains depends on the
        // random set by ConfigureStartRandom.
        foreach (var (candidate, blockId) in NativeScheduleStartRules.Order(candidates, StartFacts(), startRandom, _ => null))
        {
            // Unavailable trains, trains already in a non-terminal run, and externally owned
            // trains count as blocked, which suppresses the mismatch refusal.
            if (candidate.Unavailable is not null || runs.Values.Any(row => row.State.TrainId == candidate.TrainId && !Terminal(row.State.Stage)) || externallyOwned?.Invoke(candidate.TrainId) == true)
            {
                blocked = true;
                continue;
            }
            // Both the schedule's own description and the optional filter must admit the train.
            if (!ScheduleTrainEligibility.Admits(definition, schedule.TrainDescription, candidate.TrainId, trains.DescriptionSpeedKmh) || !ScheduleTrainEligibility.Admits(definition, filter, candidate.TrainId, trains.DescriptionSpeedKmh))
            {
                descriptionMismatch.Add(candidate.TrainId);
                continue;
            }
            string? routeRefusal = null;
            var choice = TryCandidates(schedule, candidate.TrainId, Candidates(schedule, candidate.TrainId, blockId), ref routeRefusal);
            if (choice is not null)
                return choice;
            // Only the first policy-style or ReleaseUnsupported refusal is kept; other route
            // refusals fall back to StartTrainUnavailable.
            if (routeRefusal is not null && (routeRefusal.StartsWith("schedule_policy_", StringComparison.Ordinal) || routeRefusal == ReleaseUnsupported))
                policyRefusal ??= routeRefusal;
            blocked = true;
        }
        // Example: one train rejected by description and no train blocked gives
        // TrainDescriptionMismatch; add one blocked train and the answer becomes the policy
        // refusal or StartTrainUnavailable.
        refusal = ambiguous ? "block_trains_ambiguous"
            : any ? (descriptionMismatch.Count > 0 && !blocked ? TrainDescriptionMismatch : policyRefusal ?? StartTrainUnavailable) : NoTrainAvailable;
        // Mismatches are recorded only on this failure path, since a successful choice returns
        // earlier.
        foreach (var mismatchedTrainId in descriptionMismatch)
            NoteStartRefusal(schedule, mismatchedTrainId, TrainDescriptionMismatch);
        return null;
    }

    /// <summary>
    /// Predicate handed to BlockTrains.Single: a train qualifies only with no drive refusal and
    /// admission by both the schedule description and the filter.
    /// </summary>
    private bool CouldMean(AuthoredScheduleDefinition schedule, AuthoredTrainDescription? filter, Guid trainId) =>
        trains.DriveRefusal(trainId) is null && ScheduleTrainEligibility.Admits(definition, schedule.TrainDescription, trainId, trains.DescriptionSpeedKmh) && ScheduleTrainEligibility.Admits(definition, filter, trainId, trains.DescriptionSpeedKmh);

    /// <summary>
    /// Walks the candidates in order and returns the first that passes every check. The ref refusal
    /// keeps the first reason met through ??=, so a reason already passed in is never overwritten.
    /// With no candidates and no prior reason it becomes forward_path_required.
    /// </summary>
    private StartChoice? TryCandidates(AuthoredScheduleDefinition schedule, Guid trainId, IEnumerable<StartCandidate> candidates, ref string? refusal)
    {
        // Policy resolution is fallible and does not depend on the candidate
        // path, so windows offered by one start node share it.
        var resolutions = new Dictionary<Guid, NativeSchedulePolicyResolution?>();
        foreach (var candidate in candidates)
        {
            var path = candidate.Path;
            if (RunReason(path) is { } reason)
            {
                refusal ??= reason;
                continue;
            }
            var startBlockId = StartBlockOf(path);
            // Caching by start block means a failing policy resolution is computed once per block,
            // not once per window.
            if (!resolutions.TryGetValue(startBlockId, out var resolution))
                resolutions[startBlockId] = resolution = ResolvePolicy(schedule, trainId, startBlockId);
            if (PolicyRefusal(resolution) is { } policyRefusal)
            {
                refusal ??= policyRefusal;
                continue;
            }

            path = path.WithPolicy(resolution);
            // A null result with no refusal keeps the policy-applied path unchanged.
            var found = ComposeFound(trainId, path, out var foundRefusal);
            if (found is not null)
                path = found;
            else if (foundRefusal is not null)
            {
                refusal ??= foundRefusal;
                continue;
            }

            // Preflight produces the directional plan that Launch later registers with dispatch.
            var preflight = PreflightRun(trainId, path);
            if (!preflight.Success)
            {
                refusal ??= preflight.Reason;
                continue;
            }
            return new StartChoice(trainId, candidate.Window, path, preflight.Plan) { GraphPath = candidate.GraphPath, Policy = resolution };
        }
        refusal ??= "simulation_schedule_forward_path_required";
        return null;
    }

    /// <summary>
    /// Returns null when the run was created, otherwise a refusal. Dispatch registration happens
    /// first, so a registration failure leaves no run state behind.
    /// </summary>
    private string? Launch(AuthoredScheduleDefinition schedule, StartChoice choice, int speedStep, bool pointToPoint = false, OrganizationSimulationScheduleGateRetry? retrying = null)
    {
        var path = choice.Path;
        var traversal = UsesTraversal(path);
        var registration = dispatch.RegisterScheduleDirectionalPlan(choice.Plan);
        if (registration is not null)
            return registration;
        // A graph path and a window are exclusive: a graph run persists its start member and link
        // indexes, and a whole non-point-to-point window persists nothing.
        OrganizationSimulationSchedulePathState? pathState = choice.GraphPath is { } graph
            ? new(graph.StartMemberId, graph.LinkIndexes) : null;
        // A point-to-point entry is a window with no authored span. The flag
        // lives in the persisted window, so a restart restores the same slice.
        OrganizationSimulationSchedulePathWindowState? window = pathState is null
            ? pointToPoint || !choice.Window.IsWhole(schedule)
                ? new(choice.Window.FirstLegIndex, choice.Window.LastLegIndex) { PointToPoint = pointToPoint }
                : null
            : null;
        // A retry attempt keeps the locomotive's original arming window:
        // each attempt answers once for the time remaining, not for a fresh
        // allowance, so try_again cannot turn into an unbounded spin.
        if (path.TryAgainSeconds > 0)
            return StartWithRetry(path, window, pathState, choice.TrainId, speedStep, choice.Plan, traversal, choice.Policy,
                retrying?.RemainingWindowMs);
        var state = new OrganizationSimulationScheduleRunState(Guid.NewGuid(), schedule.Id, choice.TrainId, definition.AuthoredSchedules.SourceSha256, 0, path.Legs.Length, "waiting-route", 0, speedStep, null, null) { Window = window, Path = pathState };
        var run = new Run(state) { Plan = choice.Plan };
        // Any exit that does not keep the run must call ForgetPolicy, or this entry outlives it.
        if (choice.Policy is not null)
            policies[state.RunId] = choice.Policy;
        if (traversal)
            run.State = run.State with { Traversal = new OrganizationSimulationScheduleTraversalState(choice.Plan.TraversalState, 0) };
        // The initial cycle is applied after traversal state is set, so it sees the
        // traversal-bearing state.
        run.State = WithInitialCycle(run.State, path);
        // Even one leg is a provisional plan that must fit the retained
        // rollback history before it may depart.
        if (!CanRetain(run))
        {
            ForgetPolicy(state.RunId);
            return "simulation_schedule_history_capacity";
        }
        // Runs with a direct path or found legs keep the resolved path by run id, since
        // TryAuthoredPath checks this map before the schedule catalog.
        if (path.DirectPath is not null || !path.FoundLegs.IsDefaultOrEmpty)
        {
            // Direct routes are not schedule aliases: persistence recovery
            // needs the exact resolved path.
            directPaths[state.RunId] = path;
        }
        // A failed departure either discards everything or, when ReleaseFailedDeparture reports a
        // rollback, keeps a cancelling run with no plan so the rollback can finish.
        var departure = AttemptDeparture(run);
        if (departure is not null)
        {
            // A failed departure without a rollback leaves nothing to retain;
            // one with a rollback stays as a cancelling run.
            var rollback = ReleaseFailedDeparture(run);
            if (rollback is null)
            {
                directPaths.Remove(state.RunId);
                directSegments.Remove(state.RunId);
                ForgetPolicy(state.RunId);
            }
            if (rollback is not null)
            {
                run.Plan = null;
                run.State = run.State with { Stage = "cancelling", RemainingDelayMs = 0, Reason = rollback };
                runs.Add(state.RunId, run);
                revision++;
            }
            return departure;
        }
        runs.Add(state.RunId, run);
        // A successful launch clears any earlier start refusal for this train.
        startRefusals.Remove(choice.TrainId);
        return null;
    }

    /// <summary>
    /// Refuses when the queue holds MaximumQueuedStarts rows, or when the state that would be
    /// persisted with the new row does not fit history. The row is added only after both checks
    /// pass.
    /// </summary>
    private string? Enqueue(Guid scheduleId, int speedStep)
    {
        if (queued.Count >= MaximumQueuedStarts) return StartQueueFull;
        var row = new OrganizationSimulationScheduleQueuedStart(scheduleId, speedStep);
        var next = new OrganizationSimulationScheduleState(15, definition.LayoutId, ImmutableArray.ToImmutableArray(runs.Values.Select(run => run.State)))
        {
            Queued = [.. queued, row],
            Retrying = gateRetries.Count == 0 ? default : [.. gateRetries]
        };
        if (!HistoryFits(next, Chains)) return StartQueueFull;
        queued.Add(row);
        return null;
    }

    /// <summary>
    /// Throttled: after a pass, countdown is reset to 9, so passes run at most once per ten calls
    /// that get past the empty, retired and paused check.
    /// </summary>
    private void DrainQueuedStarts()
    {
        if (queued.Count == 0 || retired || paused) return;
        if (queueCountdown > 0)
        {
            queueCountdown--;
            return;
        }
        queueCountdown = 9;
        // Each schedule is tried at most once per pass even with several queued rows; the snapshot
        // array lets rows be removed inside the loop.
        foreach (var scheduleId in queued.Select(row => row.ScheduleId).Distinct().ToArray())
        {
            // Stops the whole pass at 128 runs or when the runtime retires or pauses mid-pass.
            if (retired || paused || runs.Count >= 128) return;
            // A schedule with a run still in the starting stage, an unknown id, a definition
            // problem, or a closed forward gate stays queued.
            if (runs.Values.Any(row => row.State.ScheduleId == scheduleId && row.State.Stage == "starting")
                || !schedules.TryGetValue(scheduleId, out var schedule)
                || DefinitionReason(schedule) is not null
                || StartGate(schedule, ScheduleStartDirection.Forward) is not null)
                continue;
            var choice = ChooseAny(schedule, out _);
            if (choice is null) continue;
            var owed = queued.First(row => row.ScheduleId == scheduleId);
            // The oldest row for the schedule supplies the speed step, and it is removed only when
            // Launch succeeds, so failed launches are retried on a later pass.
            if (Launch(schedule, choice, owed.SpeedStep) is null)
            {
                queued.Remove(owed);
                revision++;
            }
        }
    }

    /// <summary>
    /// Without queued starts or gate retries the cached catalog is returned as is; otherwise each
    /// row gets its queued count and retry observation.
    /// </summary>
    private ImmutableArray<SimulationScheduleObservation> CatalogWithQueue()
    {
        if (queued.Count == 0 && gateRetries.Count == 0) return catalog;
        return catalog.Select(row => row with
        {
            QueuedStarts = queued.Count(owed => owed.ScheduleId == row.ScheduleId),
            StartRetry = GateRetryObservation(row.ScheduleId)
        }).ToImmutableArray();
    }

    /// <summary>
    /// A whole window without point-to-point returns the schedule itself; other slices are cached
    /// by schedule, leg range and point-to-point flag.
    /// </summary>
    private AuthoredScheduleDefinition Slice(AuthoredScheduleDefinition schedule, AuthoredSchedulePathWindow window, bool pointToPoint = false)
    {
        if (!pointToPoint && window.IsWhole(schedule)) return schedule;
        var key = (schedule.Id, window.FirstLegIndex, window.LastLegIndex, pointToPoint);
        if (!slices.TryGetValue(key, out var slice))
            slices[key] = slice = pointToPoint ? window.SlicePointToPoint(schedule) : window.Slice(schedule);
        return slice;
    }

    /// <summary>
    /// The ways a train may start a schedule: each graph path from its block for a path graph, or
    /// each forward window that starts in its block (every forward window when it is not placed).
    /// </summary>
    private IEnumerable<StartCandidate> Candidates(AuthoredScheduleDefinition schedule, Guid trainId, Guid? block)
    {
        // Each graph path becomes a window covering all its legs, e.g. a three-leg path gives
        // window 0..2.
        if (schedule.PathGraph)
        {
            foreach (var path in AuthoredSchedulePathGraph.Paths(schedule, block, WithEntryConditions(schedule, static _ => true)))
                yield return new StartCandidate(new AuthoredSchedulePathWindow(0, path.Legs.Length - 1), GraphSlice(schedule, path), path);
            yield break;
        }
        // A train with no block is offered every forward window; a placed train only windows
        // beginning at its block.
        var windows = block is { } start
            ? AuthoredSchedulePathWindow.From(schedule, start)
            : AuthoredSchedulePathWindow.Forward(schedule);
        foreach (var window in windows)
            yield return new StartCandidate(window, Slice(schedule, window), null!);
    }

    /// <summary>
    /// Builds the schedule for one graph path, trims its dark tail, and caches it; keys where
    /// trimming happened are recorded in darkTailSlices.
    /// </summary>
    private AuthoredScheduleDefinition GraphSlice(AuthoredScheduleDefinition schedule, AuthoredScheduleGraphPath path)
    {
        var key = SliceKey(schedule.Id, path.StartMemberId, path.LinkIndexes);
        if (!graphSlices.TryGetValue(key, out var slice))
        {
            graphSlices[key] = slice = AuthoredScheduleDarkTail.Trim(definition, AuthoredSchedulePathGraph.Definition(schedule, path), out var trimmed);
            if (trimmed is not null)
                darkTailSlices.Add(key);
        }
        return slice;
    }

    /// <summary>
    /// Throws simulation_schedule_unknown when the stored state no longer maps to a schedule.
    /// </summary>
    private AuthoredScheduleDefinition ScheduleOf(OrganizationSimulationScheduleRunState state) =>
        TryScheduleOf(state, out var schedule) ? schedule : throw new InvalidDataException("simulation_schedule_unknown");

    private bool TryScheduleOf(OrganizationSimulationScheduleRunState state, out AuthoredScheduleDefinition schedule)
    {
        if (!TryAuthoredPath(state, out schedule)) return false;
        schedule = WithRunPolicy(state, schedule);
        return true;
    }

    /// <summary>
    /// Resolution order: a run-to target, then a retained direct path, then the catalog schedule
    /// narrowed by its stored graph path or leg window.
    /// </summary>
    private bool TryAuthoredPath(OrganizationSimulationScheduleRunState state, out AuthoredScheduleDefinition schedule)
    {
        if (state.RunTo is not null)
        {
            schedule = DirectScheduleOf(state);
            return true;
        }
        if (directPaths.TryGetValue(state.RunId, out var direct))
        {
            schedule = direct;
            return true;
        }
        if (!schedules.TryGetValue(state.ScheduleId, out schedule)) return false;
        if (state.Path is { } graphPath)
        {
            // A stored graph path must still resolve against the current schedule; otherwise the
            // run cannot be restored.
            if (!schedule.PathGraph || AuthoredSchedulePathGraph.Resolve(schedule, graphPath.StartMemberId, graphPath.LinkIndexes) is not { } resolved)
                return false;
            schedule = GraphSlice(schedule, resolved);
            return true;
        }
        // A graph schedule with no stored path cannot be restored as a plain windowed run.
        if (schedule.PathGraph) return false;
        if (state.Window is not { } stored) return true;
        var window = new AuthoredSchedulePathWindow(stored.FirstLegIndex, stored.LastLegIndex);
        // The window must fit the schedule, and a point-to-point window is accepted only for
        // schedules whose Type is none.
        if (!window.Fits(schedule) || stored.PointToPoint && schedule.Type != "none") return false;
        schedule = Slice(schedule, window, stored.PointToPoint);
        return true;
    }

    /// <summary>
    /// Refusals that may clear over time and so earn another attempt within the try-again window;
    /// any other refusal ends the start.
    /// </summary>
    private static bool RetryableStartRefusal(string reason) => reason is
        "simulation_schedule_route_owned" or "simulation_schedule_route_pending" or "simulation_turnout_route_claimed" or "route_blocks_occupied_or_unknown" or
            "simulation_turnout_occupied" or "route_alignment_in_progress" or "route_already_claimed" or "route_dark_block_held" or "route_explicit_conflict" or "route_block_claim_conflict" or "route_turnout_conflict" or
            "route_manual_unconfirmed" or DestinationUnavailable or "simulation_schedule_block_condition_unknown" or CompletePathUnavailable or
            "simulation_schedule_block_condition_false";

    /// <summary>
    /// Computed once and cached; it hashes the layout id, nodes, edges, interlocking routes and
    /// block stop geometry.
    /// </summary>
    private string RetryGeometrySha256() => retryGeometrySha256 ??= RetryHash(new
    {
        definition.LayoutId,
        definition.Nodes,
        definition.Edges,
        definition.SignalInterlockingRoutes,
        definition.BlockStopGeometry
    });

    /// <summary>
    /// Throws simulation_placement_required when the train has no start placement to hash.
    /// </summary>
    private string RetryPlacementSha256(Guid trainId) => RetryHash(trains.CaptureStartRetryPlacement(trainId) ?? throw new InvalidDataException("simulation_placement_required"));

    /// <summary>
    /// Lower-case hex SHA-256 of the value serialized to UTF-8 JSON with the AccountProtocol.Json
    /// options.
    /// </summary>
    private static string RetryHash<T>(T value) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, AccountProtocol.Json)));

    internal void ConfigureStartRandom(ScheduleStartRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // The random is swapped under the gate lock shared by the runtime.
        lock (gate)
        {
            startRandom = random;
        }
    }

    /// <summary>
    /// Ceiling division of a delay by the clock period in milliseconds; with a 100 ms period, 250
    /// ms gives (250 + 99) / 100 = 3 ticks. Checked arithmetic throws if the tick count overflows
    /// int.
    /// </summary>
    private static int RetryTicks(long delayMs) => checked((int)((delayMs + FixedStepClock.Period.Ticks / TimeSpan.TicksPerMillisecond - 1) / (FixedStepClock.Period.Ticks / TimeSpan.TicksPerMillisecond)));

    /// <summary>
    /// Passes the elapsed share of the window (WindowMs minus RemainingWindowMs); a null delay
    /// means no further retry is allowed.
    /// </summary>
    private int? NextRetryTicks(OrganizationSimulationScheduleStartRetryState retry) =>
        NativeScheduleStartRules.RetryDelayMs(retry.WindowMs - retry.RemainingWindowMs, retry.WindowMs, startRandom) is { } delayMs
            ? RetryTicks(delayMs) : null;

    /// <summary>
    /// Creates a starting run that retries departure within TryAgainSeconds. The remaining window
    /// is clamped to 0..window, so with 30 seconds a carried-over 45000 ms becomes 30000 and a
    /// negative value becomes 0. Attempts starts at 1.
    /// </summary>
    private string? StartWithRetry(AuthoredScheduleDefinition schedule, OrganizationSimulationSchedulePathWindowState? pathWindow, OrganizationSimulationSchedulePathState? graphPath, Guid trainId, int speedStep, NativeSimulationSchedulePathPlan plan, bool traversal, NativeSchedulePolicyResolution? policy, long? remainingWindowMs)
    {
        var windowMs = schedule.TryAgainSeconds * 1000L;
        var state = new OrganizationSimulationScheduleRunState(Guid.NewGuid(), schedule.Id, trainId, definition.AuthoredSchedules.SourceSha256, 0, schedule.Legs.Length, "starting", 0, speedStep, null, null)
        {
            Window = pathWindow,
            Path = graphPath,
            Traversal = traversal ? new OrganizationSimulationScheduleTraversalState(plan.TraversalState, 0) : null,
            StartRetry = new(windowMs, Math.Clamp(remainingWindowMs ?? windowMs, 0, windowMs), 1, 0, "simulation_schedule_start_pending", RetryGeometrySha256(), RetryPlacementSha256(trainId))
        };
        state = WithInitialCycle(state, schedule);
        // The first leg's control generation is held as pending so the departure can be matched to
        // it.
        var run = new Run(state) { Plan = plan, PendingControlGeneration = plan.Legs[0].ControlGeneration };
        // No seal exists until the first departure attempt settles; keep the
        // provisional plan recoverable under the same bounded guarantee.
        if (!CanRetain(run))
            return "simulation_schedule_history_capacity";
        // The run is registered before departing; it is removed again only when it failed outright
        // and dispatch holds no routes for it.
        runs.Add(state.RunId, run);
        if (policy is not null)
            policies[state.RunId] = policy;
        if (schedule.DirectPath is not null || !schedule.FoundLegs.IsDefaultOrEmpty)
            directPaths[state.RunId] = schedule;
        var refusal = TryInitialDeparture(run, plan, initial: true);
        if (refusal is not null && run.State.Stage == "failed" && !dispatch.HasScheduleRoutes(state.RunId))
        {
            runs.Remove(state.RunId);
            directPaths.Remove(state.RunId);
            directSegments.Remove(state.RunId);
            ForgetPolicy(state.RunId);
        }
        else if (refusal is not null) revision++;
        return refusal;
    }

    /// <summary>
    /// Makes one departure attempt with the given plan and sets the run's next stage. With initial
    /// set it returns a refusal only when no retry is scheduled; later attempts always return null
    /// and signal through state.
    /// </summary>
    private string? TryInitialDeparture(OrganizationSimulationScheduleRuntime.Run run, NativeSimulationSchedulePathPlan plan, bool initial)
    {
        var previous = run.State;
        var generation = run.PendingGeneration;
        run.Plan = plan;
        run.PlanOffset = 0;
        if (UsesTraversal(ScheduleOf(previous)))
            run.State = previous with { Traversal = new OrganizationSimulationScheduleTraversalState(plan.TraversalState, 0) };
        var refusal = AttemptDeparture(run);
        // Retire, pause, or a changed pending generation means another operation took over during
        // the attempt, so the previous or interrupting state is restored.
        if (retired || paused || run.PendingGeneration != generation)
        {
            // Retire and pause supersede provisional procurement instead of
            // waiting for a low-priority route operation to notice them.
            var rollback = ReleaseFailedDeparture(run);
            run.Plan = null;
            run.State = run.PendingInterruption ?? previous;
            if (rollback is not null)
                run.State = run.State with { Stage = run.State.Stage is "taken-over" or "taking-over" ? "taking-over" : "cancelling", RemainingDelayMs = 0, Reason = rollback };
            return initial ? "simulation_schedule_start_interrupted" : null;
        }
        if (refusal is null)
        {
            if (initial)
                run.State = run.State with { StartRetry = null };
            return null;
        }

        // The rejected attempt's routes are released first; a returned reason means a rollback
        // remains and the run must cancel.
        var rejectedPlan = ReleaseFailedDeparture(run);
        run.Plan = null;
        if (retired || paused || run.PendingGeneration != generation)
        {
            run.State = run.PendingInterruption ?? previous;
            if (rejectedPlan is not null)
                run.State = run.State with { Stage = "cancelling", Reason = rejectedPlan };
            return initial ? "simulation_schedule_start_interrupted" : null;
        }

        var retryable = RetryableStartRefusal(refusal);
        var initialDelayTicks = retryable ? NextRetryTicks(previous.StartRetry!) : null;
        // A retryable refusal on a later attempt whose window is used up cancels with
        // StartWindowExpired instead of failing.
        if (retryable && initialDelayTicks is null && !initial)
        {
            run.State = previous with { Reason = refusal, StartRetry = previous.StartRetry! with { LastRefusal = refusal, RemainingRetryTicks = 0 } };
            Cancel(run, "cancelling", StartWindowExpired);
            return null;
        }
        // Stage: starting when a retry is scheduled, cancelling when a rollback remains, failed
        // otherwise.
        run.State = previous with
        {
            Stage = initialDelayTicks is not null ? "starting" : rejectedPlan is null ? "failed" : "cancelling",
            Reason = rejectedPlan ?? refusal,
            StartRetry = previous.StartRetry! with { LastRefusal = refusal, RemainingRetryTicks = initialDelayTicks ?? 0 }
        };
        return initial && initialDelayTicks is null ? refusal : null;
    }

    /// <summary>
    /// Called per tick for a starting run: the remaining window drops by 100 ms and the delay by
    /// one tick, neither below 0. Nothing else happens until the delay reaches 0.
    /// </summary>
    private void AdvanceStartRetry(OrganizationSimulationScheduleRuntime.Run run, SimulationTickContext context)
    {
        context.ThrowIfSchedulingStale();
        var previous = run.State;
        var retry = previous.StartRetry!;
        var elapsedMs = Math.Max(0, retry.RemainingWindowMs - 100);
        var delayTicks = Math.Max(0, retry.RemainingRetryTicks - 1);
        run.State = previous with { StartRetry = retry with { RemainingWindowMs = elapsedMs, RemainingRetryTicks = delayTicks } };
        if (delayTicks != 0)
            return;

        // A plan still held from the previous attempt is released first; if a rollback was needed,
        // the run either waits another delay or cancels with StartWindowExpired.
        var rejectedPlan = ReleaseFailedDeparture(run);
        if (rejectedPlan is not null)
        {
            if (NextRetryTicks(run.State.StartRetry!) is { } next)
            {
                run.State = run.State with { Reason = rejectedPlan, StartRetry = run.State.StartRetry! with { RemainingRetryTicks = next } };
                return;
            }
            Cancel(run, "cancelling", StartWindowExpired);
            return;
        }
        context.ThrowIfSchedulingStale();

        if (retired || paused || run.State.Stage != "starting")
            return;
        previous = run.State;
        // Attempts counts every departure try; checked arithmetic throws instead of wrapping.
        run.State = previous with { StartRetry = previous.StartRetry! with { Attempts = checked(previous.StartRetry!.Attempts + 1) } };
        // The plan is preflighted again for this attempt, since the layout may have changed; a
        // refusal here fails the run.
        var resolutionRefusal = PendingStartPreflight(run, out var plan);
        if (resolutionRefusal is not null)
        {
            run.State = run.State with { Stage = "failed", Reason = resolutionRefusal, StartRetry = run.State.StartRetry with { LastRefusal = resolutionRefusal } };
            return;
        }
        // If the attempt throws, routes it obtained are released before the exception propagates.
        try
        {
            context.ThrowIfSchedulingStale();
            TryInitialDeparture(run, plan, initial: false);
            context.ThrowIfSchedulingStale();
        }
        catch
        {
            ReleaseFailedDeparture(run);
            throw;
        }
    }
}
