/*
 * Checks and resumes persisted start retries, drives successor chains from completed runs to newly
 * launched runs, and prepares the route and block reservations of traversal runs.
 * PendingStartPreflight re-checks a stored retry against the current definition, and only after it
 * passes does ResumeStartRetry register the plan with dispatch. NoteFinishedRuns gives each
 * completed run with successors a pending chain. AdvanceSuccessions then moves it to waiting,
 * started or ended, using ChooseSuccessor and SuccessorRefusal, and Launch creates the target run.
 * Most state changes replace the immutable run.State record and bump the shared revision counter.
 * Condition facts and the successor RNG are set under the gate lock.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

using RenvaTor.Runtime.Contracts;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    /// <summary>
    /// The chain stages used below: a chain goes from pending to waiting to started, and may end
    /// from pending or waiting.
    /// </summary>
    private static ImmutableHashSet<string> SuccessorStages { get; } = ImmutableHashSet.Create("pending", "waiting", "started", "ended");

    /// <summary>
    /// Returns the first reason the stored pending start can no longer go ahead, or null with the
    /// probed plan. Checks run in a fixed order, so the reported reason is the earliest failing
    /// one.
    /// </summary>
    private string? PendingStartPreflight(
        Run run,
        out NativeSimulationSchedulePathPlan? plan)
    {
        // Cleared first so that every early return leaves the plan null.
        plan = null;
        var state = run.State;
        var retry = state.StartRetry;
        if (!schedules.ContainsKey(state.ScheduleId))
        {
            return "simulation_schedule_unknown";
        }
        // A policy is optional; without one this check is skipped.
        var initialPolicy = PolicyOf(state);
        if (initialPolicy != null && PolicyRefusal(initialPolicy) is { } policyReason)
        {
            return policyReason;
        }
        if (!TryScheduleOf(state, out var schedule))
        {
            return "simulation_schedule_definition_changed";
        }
        if (RunReason(schedule) is { } waitReason)
        {
            return waitReason;
        }
        string? composeReason;
        // A composed direct path replaces the schedule for all later checks and is remembered per
        // run id. When it is null and there is no reason, the authored schedule stays in use.
        var directPath = ComposeFound(state.TrainId, schedule, out composeReason);
        if (directPath != null)
        {
            schedule = directPath;
            directPaths[state.RunId] = directPath;
        }
        else if (composeReason != null)
        {
            return composeReason;
        }
        var logicReason = ValidateCycleSource(state, schedule);
        if (logicReason != null)
        {
            return logicReason;
        }
        // Compares the fingerprint stored with the retry against the current definition. For
        // example, TryAgainSeconds of 30 must match a stored WindowMs of 30000.
        if (state.SourceSha256 != definition.AuthoredSchedules.SourceSha256
            || state.LegCount != schedule.Legs.Length
            || retry.WindowMs != schedule.TryAgainSeconds * 1000L
            || retry.GeometrySha256 != RetryGeometrySha256())
        {
            return "simulation_schedule_definition_changed";
        }
        var traversalSemantics = UsesTraversal(schedule);
        // Only a successful probe carries a plan, so later checks may dereference probe.Plan.
        var probe = PreflightRun(state.TrainId, schedule);
        if (!probe.Success)
        {
            return probe.Reason;
        }
        // The placement digest is recomputed for this run's train, so a moved train counts as a
        // path change.
        if (retry.PlacementSha256 != RetryPlacementSha256(state.TrainId))
        {
            return "simulation_schedule_path_changed";
        }
        // The run's stored traversal must agree with whether the schedule now uses traversal. A
        // resumed traversal must still start at leg 0 with the same movement state the probe
        // planned.
        if (traversalSemantics != (state.Traversal != null)
            || (state.Traversal is { } resumedTraversal
                && (resumedTraversal.FirstRetainedLegIndex != 0
                    || resumedTraversal.Movement != probe.Plan!.TraversalState)))
        {
            return "simulation_schedule_path_changed";
        }
        // A control generation recorded for the run must equal the first leg's current one. A
        // difference is reported as a human takeover rather than a path change.
        if (run.PendingControlGeneration is { } expectedControlGeneration
            && expectedControlGeneration != probe.Plan!.Legs[0].ControlGeneration)
        {
            return "simulation_schedule_human_takeover";
        }
        plan = probe.Plan;
        return null;
    }

    /// <summary>
    /// Resumes a stored start retry. Returns a refusal reason, or null after the plan is registered
    /// and the run is switched to wait for it.
    /// </summary>
    private string? ResumeStartRetry(Run run)
    {
        // Semantic checks stay ahead of resource ownership.
        var preflight = PendingStartPreflight(run, out var probe);
        if (preflight != null)
        {
            return preflight;
        }
        // A non-null result from dispatch is the refusal, and the run's fields stay untouched.
        var permit = dispatch.RegisterScheduleDirectionalPlan(probe!);
        if (permit != null)
        {
            return permit;
        }
        // Stores the first leg's control generation so the next preflight can detect a takeover.
        // It also drops any previous plan and clears the resume flag.
        run.PendingControlGeneration = probe!.Legs[0].ControlGeneration;
        run.Plan = null;
        run.ResumeRequired = false;
        return null;
    }

    /// <summary>
    /// Throws when stored start-retry state is inconsistent with the run's stage or the save
    /// schema. The tick rule differs for schemas below 13.
    /// </summary>
    private static void ValidateStartRetry(OrganizationSimulationScheduleRunState state, int schema)
    {
        // Accepts only a non-null string whose length equals MaximumQueuedStarts and whose
        // characters are all 0-9 or a-f.
        bool Digest(string? value) => value?.Length == MaximumQueuedStarts
            && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        var retry = state.StartRetry;
        if (retry == null)
        {
            // Without a retry record, only stages other than starting and expired are valid.
            if (state.Stage is "starting" or "expired")
            {
                throw InvalidRetry();
            }
            return;
        }
        // Schemas below 4 may not carry a retry. The window must be whole seconds and the
        // remaining time a multiple of 100 ms inside it. Attempts are capped at one more than the
        // elapsed whole seconds: window 10000 and remaining 7300 give 2700 elapsed, so at most 3
        // attempts.
        if (schema < 4
            || retry.WindowMs is < 1000 or > MaximumStartWindowMs
            || !(retry.WindowMs % 1000 == 0
                && retry.RemainingWindowMs is >= 0
                && retry.RemainingWindowMs <= retry.WindowMs
                && retry.RemainingWindowMs % 100 == 0
                && retry.Attempts >= 1
                && retry.Attempts <= 1 + (retry.WindowMs - retry.RemainingWindowMs) / 1000
                && retry.LastRefusal is { Length: > 0 and <= 120 } attempted
                && attempted.All(c =>
                    c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                && Digest(retry.GeometrySha256)
                && Digest(retry.PlacementSha256))
            || (state.Stage is "starting" or "expired"
                && (state.LegIndex != 0 || state.RemainingDelayMs != 0))
            || (state.Stage == "expired"
                && (retry.RemainingWindowMs != 0 || retry.RemainingRetryTicks != 0 || state.Reason != StartWindowExpired)))
        {
            throw InvalidRetry();
        }
        // Older schemas store ticks derived from elapsed time, as 10 minus the hundreds digit of
        // elapsed ms, or 0 once the window is spent. Window 5000 with remaining 4700 gives 300
        // elapsed, so 7 ticks.
        if (schema < 13)
        {
            if (retry is not { RemainingRetryTicks: >= 0 and <= 10 }
                || retry.RemainingRetryTicks != (retry.RemainingWindowMs == 0
                    ? 0
                    : 10 - (retry.WindowMs - retry.RemainingWindowMs) / 100 % 10)
                || (state.Stage == "starting"
                && (retry.RemainingWindowMs == 0 || retry.RemainingRetryTicks == 0)))
            {
                throw InvalidRetry();
            }
            return;
        }
        // Newer schemas only bound the ticks, by 0, MaximumRetryTicks and RetryTicks for the
        // window. A starting run must still have at least one tick.
        if (retry.RemainingRetryTicks < 0
            || retry.RemainingRetryTicks > MaximumRetryTicks
            || retry.RemainingRetryTicks > RetryTicks(retry.WindowMs)
            || (state.Stage == "starting" && retry.RemainingRetryTicks == 0))
        {
            throw InvalidRetry();
        }
    }

    /// <summary>
    /// Every retry violation maps to the same state-invalid error code.
    /// </summary>
    private static InvalidDataException InvalidRetry()
        => new("simulation_schedule_state_invalid");

    /// <summary>Record the latest condition facts that successor conditions are evaluated against.</summary>
    internal void ObserveConditionFacts(RuleConditionContext facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The whole facts object is replaced under the lock; successor conditions read whichever
        // object was last set.
        lock (gate) conditionFacts = facts;
    }

    /// <summary>The latest observed condition facts, or null before any were observed.</summary>
    internal RuleConditionContext? CaptureConditionFacts()
    {
        lock (gate) return conditionFacts;
    }

    /// <summary>Install the successor-selection RNG from an explicit seed.</summary>
    internal void SeedSuccessorSelection(int seed)
    {
        // Replaces the generator, so the same seed and the same sequence of random selections give
        // the same picks.
        lock (gate) successorRandom = new System.Random(seed);
    }

    /// <summary>Mark a chain pending on each newly completed run whose schedule has successors.</summary>
    private void NoteFinishedRuns()
    {
        // ChainNoted marks a completed run as handled even when it gets no chain, so each
        // completed run is examined once.
        foreach (var run in runs.Values)
        {
            if (run.ChainNoted || run.State.Stage != "completed")
            {
                continue;
            }
            run.ChainNoted = true;
            // Runs with a RunTo target or an existing chain get none. The finished schedule must
            // still be known and have at least one successor.
            if (run.State.RunTo == null && run.State.Successor == null
                && schedules.TryGetValue(run.State.ScheduleId, out var finished)
                && !finished.Successors.IsDefaultOrEmpty)
            {
                run.State = run.State with
                {
                    Successor = new OrganizationSimulationScheduleSuccessorState(
                        "pending", null, null, null, 0, null),
                };
                revision++;
            }
        }
    }

    /// <summary>Advance every pending or waiting chain, ascending by predecessor run id: choose one eligible
    /// successor, honor its delay, then launch its target through the ordinary start path.</summary>
    private void AdvanceSuccessions()
    {
        // The matching runs are copied to an array first because the loop replaces run states and
        // Launch can add new runs to the dictionary.
        foreach (var run in runs.Values
            .Where(row => row.State.Successor?.Stage is "pending" or "waiting")
            .OrderBy(row => row.State.RunId)
            .ToArray())
        {
            // Retiring or pausing stops the whole pass, and the remaining chains keep their stage
            // for a later pass.
            if (retired || paused)
            {
                return;
            }
            var chain = run.State.Successor!;
            // When the predecessor's own schedule has disappeared, its successor links are unknown
            // and the chain ends.
            if (!schedules.TryGetValue(run.State.ScheduleId, out var schedule))
            {
                EndChain(run, null, "simulation_schedule_unknown");
                continue;
            }
            StartChoice? choice = null;
            AuthoredScheduleSuccessor? link;
            // A pending chain picks its link now. A waiting chain resumes the link it picked
            // earlier.
            if (chain.Stage == "pending")
            {
                // Random selection picks among eligible successors; ordered selection takes the first eligible one.
                var chosen = ChooseSuccessor(
                    run, schedule, out choice, out var chainReason);
                if (chosen == null)
                {
                    // Only the first authored link, if any, is recorded on the ended chain. The
                    // reason is the first refusal that ChooseSuccessor met.
                    EndChain(run, schedule.Successors.IsDefaultOrEmpty ? null : schedule.Successors[0], chainReason!);
                    continue;
                }
                link = chosen;
                // The chosen link's full delay becomes the waiting time. A positive delay defers
                // the launch to later passes, while zero falls through to launch in this pass with
                // the choice already made.
                run.State = run.State with
                {
                    Successor = chain = new OrganizationSimulationScheduleSuccessorState(
                        "waiting", link.Id, link.ScheduleId, null, link.DelayMs, null),
                };
                revision++;
                if (link.DelayMs > 0)
                {
                    continue;
                }
            }
            else
            {
                // A waiting chain finds its link by id; if the link is gone from the schedule, the
                // chain ends as unknown.
                link = schedule.Successors.FirstOrDefault(row => row.Id == chain.LinkId);
                if (link == null)
                {
                    EndChain(run, null, SuccessorUnknown);
                    continue;
                }
                if (chain.RemainingDelayMs > 0)
                {
                    // Each pass removes 100 ms, clamped at zero. A 250 ms delay becomes 150, then
                    // 50, then 0, so the launch happens on the third pass.
                    run.State = run.State with
                    {
                        Successor = chain with
                        {
                            RemainingDelayMs = Math.Max(0, chain.RemainingDelayMs - 100),
                        },
                    };
                    if (run.State.Successor!.RemainingDelayMs > 0)
                    {
                        continue;
                    }
                }
            }
            // After a delay, no choice has been made in this pass, so eligibility is checked again
            // against current conditions.
            if (choice == null)
            {
                var refusal = SuccessorRefusal(run, link, out choice);
                if (refusal != null)
                {
                    // Any refusal ends the whole chain on its reason.
                    EndChain(run, link, refusal);
                    continue;
                }
            }
            // The run ids before Launch let the new target be identified as the run of the linked
            // schedule that was not there before.
            var before = runs.Keys.ToHashSet();
            var reason = Launch(schedules[link.ScheduleId], choice!, run.State.SpeedStep, false);
            var target = runs.Values.FirstOrDefault(row
                => row.State.ScheduleId == link.ScheduleId
                    && !before.Contains(row.State.RunId));
            // A refusal is tolerated when the new target is still starting, that is, still
            // retrying. That refusal is then kept as the started chain's reason.
            if (target == null || (reason != null && target.State.Stage != "starting"))
            {
                // A missing target, or one refused while not starting, ends the chain on its reason.
                EndChain(run, link, reason ?? "simulation_schedule_run_unknown");
                continue;
            }
            // The started chain records the target run id. The reason is null when Launch
            // succeeded outright.
            run.State = run.State with
            {
                Successor = new OrganizationSimulationScheduleSuccessorState(
                    "started", link.Id, link.ScheduleId, target.State.RunId, 0, reason),
            };
            revision++;
        }
    }

    /// <summary>Choose one successor: the first eligible link in authored order, or a uniformly random eligible
    /// one. Ordered selection stops evaluating after the first eligible link; when none is eligible the first
    /// refusal is reported.</summary>
    private AuthoredScheduleSuccessor? ChooseSuccessor(
        Run run,
        AuthoredScheduleDefinition schedule,
        out StartChoice? choice,
        out string? refusal)
    {
        // Both outputs are reset so a null result never carries an earlier choice.
        choice = null;
        refusal = null;
        var eligible = new List<(AuthoredScheduleSuccessor Link, StartChoice Choice)>();
        // Links are tried in authored order. Ordered selection stops at the first eligible link,
        // while other selection modes evaluate every link.
        foreach (var link in schedule.Successors)
        {
            var candidateRefusal = SuccessorRefusal(run, link, out var candidateChoice);
            if (candidateRefusal != null)
            {
                // Only the first refusal is kept, so the reported reason belongs to the earliest
                // ineligible link.
                refusal ??= candidateRefusal;
                continue;
            }
            eligible.Add((link, candidateChoice!));
            if (schedule.SuccessorSelection == "ordered")
            {
                break;
            }
        }
        if (eligible.Count == 0)
        {
            // With no successors at all, no refusal was met, so unknown is reported.
            refusal ??= SuccessorUnknown;
            return null;
        }
        // Random selection relies on successorRandom being non-null. With three eligible links,
        // Next(3) picks index 0, 1 or 2.
        var selected = schedule.SuccessorSelection == "random"
            ? eligible[successorRandom!.Next(eligible.Count)]
            : eligible[0];
        choice = selected.Choice;
        // The refusal is cleared on success even when earlier links were refused.
        refusal = null;
        return selected.Link;
    }

    /// <summary>Why <paramref name="link"/> may not launch its target now, or null when it may (the chosen start
    /// is returned through <paramref name="choice"/>). The checks run in order: unsupported configuration; unknown
    /// target; a spent one-shot; the target's definition and start gate; a condition evaluating false or unknown;
    /// another run of the target still `starting`; history capacity; then, when the train is kept, its placement,
    /// start block, availability and train description.</summary>
    private string? SuccessorRefusal(
        Run predecessor, AuthoredScheduleSuccessor link, out StartChoice? choice)
    {
        choice = null;
        if (link.UnsupportedReason is { } unsupported)
        {
            return unsupported;
        }
        if (!schedules.TryGetValue(link.ScheduleId, out var target))
        {
            return SuccessorUnknown;
        }
        // A one-shot link is spent while any other run holds a waiting or started chain on the
        // same link id. Ended chains and the predecessor's own chain do not count.
        if (link.OneShot && runs.Values.Any(row => row != predecessor
            && row.State.Successor is { Stage: "waiting" or "started" } owned
            && owned.LinkId == link.Id))
        {
            return SuccessorSpent;
        }
        if (DefinitionReason(target) is { } broken)
        {
            return broken;
        }
        if (StartGate(target, ScheduleStartDirection.Forward) is { } gateVerdict)
        {
            return SimulationReason(gateVerdict);
        }
        if (link.Condition is { } tree)
        {
            // If no facts have been observed yet, or the tree yields no verdict, the result is
            // unknown, which is a refusal of its own.
            var verdict = conditionFacts is { } facts
                ? tree.Evaluate(facts) : (bool?)null;
            if (verdict is null)
            {
                return SuccessorConditionUnknown;
            }
            if (verdict is false)
            {
                return SuccessorConditionFalse;
            }
        }
        // Only one run of the target may be starting at a time.
        if (runs.Values.Any(row => row.State.ScheduleId == target.Id
            && row.State.Stage == "starting"))
        {
            return "simulation_schedule_start_pending";
        }
        // Counts every run in the table, completed ones included.
        if (runs.Count >= 128)
        {
            return "simulation_schedule_history_capacity";
        }
        var trainId = predecessor.State.TrainId;
        // Keeping the train requires the predecessor's train to be a current start candidate in a
        // block where the target can start, to be available, and to match the link's train
        // description.
        if (link.KeepTrain)
        {
            var candidate = trains.CaptureScheduleStartCandidates()
                .FirstOrDefault(row => row.TrainId == trainId);
            if (candidate == null)
            {
                return "simulation_placement_required";
            }
            if (!AuthoredSchedulePathGraph.StartsIn(target, candidate.BlockId))
            {
                return SuccessorStartBlockMismatch;
            }
            if (candidate.Unavailable is { } blockReason)
            {
                return blockReason;
            }
            if (!ScheduleTrainEligibility.Admits(definition, link.TrainDescription, trainId,
                description => trains.DescriptionSpeedKmh(description)))
            {
                return SuccessorTrainDescriptionMismatch;
            }
            choice = ChooseNamed(target, trainId, out var reason);
            return choice != null ? null : reason ?? "simulation_schedule_forward_path_required";
        }
        // Without KeepTrain, any start is chosen, given the predecessor's train id and the link's
        // description. A missing reason falls back to forward-path-required.
        choice = ChooseAny(target, out var anyReason, trainId, link.TrainDescription);
        return choice != null ? null : anyReason ?? "simulation_schedule_forward_path_required";
    }

    /// <summary>
    /// Ends the chain with the optional link's id and schedule, no target run and no delay, and
    /// cuts the reason to its first 120 characters.
    /// </summary>
    private void EndChain(Run run, AuthoredScheduleSuccessor? link, string reason)
    {
        run.State = run.State with
        {
            Successor = new OrganizationSimulationScheduleSuccessorState(
                "ended", link?.Id, link?.ScheduleId, null, 0,
                reason.Length <= 120 ? reason : reason[..120]),
        };
        revision++;
    }

    /// <summary>End every pending or waiting chain when the session ends.</summary>
    private void EndSuccessions()
    {
        // Only pending or waiting chains are ended. Started and ended chains keep their state, and
        // the link fields are kept.
        foreach (var run in runs.Values.Where(row => row.State.Successor?.Stage
            is "pending" or "waiting"))
        {
            var chain = run.State.Successor!;
            run.State = run.State with
            {
                Successor = chain with
                {
                    Stage = "ended",
                    RemainingDelayMs = 0,
                    Reason = "simulation_session_ended",
                },
            };
        }
    }

    /// <summary>
    /// Copies a chain into its observation record, and null stays null.
    /// </summary>
    private static ScheduleSuccessorObservation? ObserveSuccessor(
        OrganizationSimulationScheduleSuccessorState? chain)
        => chain == null ? null : new(chain.Stage, chain.LinkId, chain.ScheduleId, chain.RunId, chain.RemainingDelayMs, chain.Reason);

    /// <summary>Whether the schedule has successors to chain to.</summary>
    private bool Chains(Guid scheduleId)
        => schedules.TryGetValue(scheduleId, out var schedule) && !schedule.Successors.IsDefaultOrEmpty;

    /// <summary>Whether the schedule runs as one continuous traversal rather than leg by leg.</summary>
    private bool UsesTraversal(AuthoredScheduleDefinition schedule)
    {
        // The direct-path schedule, and any schedule with found legs, runs leg by leg.
        if (schedule.Id == ScheduleRunToProtocol.DirectPathScheduleId)
        {
            return false;
        }
        if (!schedule.FoundLegs.IsDefaultOrEmpty)
        {
            return false;
        }
        // Cycle and shuttle schedules always use traversal.
        if (schedule.Type is "cycle" or "shuttle")
        {
            return true;
        }
        // Stop geometry forces traversal when a member block has source markers or a binding edits
        // a member block.
        if (definition.BlockStopGeometry is { } stopGeometry)
        {
            var destinations = schedule.Members.Select(row => row.BlockId).ToHashSet();
            if (stopGeometry.Blocks.Any(row
                => destinations.Contains(row.BlockId) && row.HasSourceMarkers)
                || stopGeometry.Bindings.Any(row
                    => destinations.Contains(row.Edit.BlockId)))
            {
                return true;
            }
        }
        // Any look-ahead of one or more legs needs traversal.
        if (schedule.LookAheadLegs >= 1)
        {
            return true;
        }
        // Otherwise, traversal is needed when a non-final leg arrives at a member with no waiting
        // time and no extra start delay, so the train passes straight through. ToDictionary throws
        // on duplicate member ids.
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        return schedule.Legs.Take(schedule.Legs.Length - 1).Any(leg =>
        {
            var destination = members[leg.ToMemberId];
            return destination != null
                && destination.WaitingTimeMs == 0
                && destination.AdditionalStartDelayMs == 0;
        });
    }

    /// <summary>The whole schedule's legs, from the first, for a traversal plan.</summary>
    private NativeSimulationScheduleLeg[] TraversalLegs(AuthoredScheduleDefinition schedule) => Legs(schedule, 0);

    /// <summary>
    /// Returns the stored state unchanged when a resume is required, there is no traversal, or no
    /// live progress is captured. Otherwise it overlays the live movement, leg, cycle and shuttle
    /// progress.
    /// </summary>
    private OrganizationSimulationScheduleRunState ObserveTraversalState(Run run)
    {
        var state = run.State;
        if (run.ResumeRequired
            || state.Traversal is not { } settled
            || trains.CaptureScheduleTraversal(state.RunId, state.TrainId) is not { } progress)
        {
            return state;
        }
        // Only a moving or arriving run takes its leg from live progress, mapped through the
        // plan's occurrence to an authored leg. If that mapping is null, the objective's leg index
        // is used.
        var legIndex = (state.Stage is "moving" or "arriving")
            ? run.Plan?.AuthoredLegIndex(progress.ObjectiveOccurrence)
            ?? progress.ObjectiveLegIndex
            : state.LegIndex;
        return state with
        {
            LegIndex = legIndex,
            Traversal = settled with
            {
                Movement = progress.State,
            },
            Cycle = ObserveCycle(state, progress),
            Shuttle = ObserveShuttle(state, progress),
        };
    }

    /// <summary>The last occurrence the traversal may reserve: the look-ahead window past the objective (or past
    /// the departure of a run waiting for its route), extended to the end of the first pass when the complete path
    /// is reserved at the traversal's start.</summary>
    private long ForwardWindowEnd(Run run, bool includeDeparture = true)
    {
        // The window starts at the objective occurrence. With an objective of 5, a window of 3 and
        // 20 occurrences, the end is min(19, 8) = 8.
        var occurrence = run.State.Traversal!.Movement.ObjectiveOccurrence;
        if (includeDeparture && run.State.Stage == "waiting-route")
        {
            occurrence = Math.Max(occurrence, RunOccurrence(run));
        }
        var schedule = ScheduleOf(run.State);
        var windowEnd = Math.Min(run.Plan!.OccurrenceCount - 1L, occurrence + schedule.LookAheadWindow);
        // When the complete path is reserved at the traversal start, the end extends to at least
        // the end of the first pass.
        if (!schedule.ReserveCompletePath || !AtTraversalStart(run))
        {
            return windowEnd;
        }
        return Math.Max(windowEnd, FirstPassEnd(run));
    }

    /// <summary>Release vacated prefix routes, then request the blocks and protection routes of the forward window
    /// in order. A refusal at or before the departure floor ends the attempt; a later refusal becomes the pending
    /// wait.
    ///
    /// <paramref name="includeDeparture"/> lets a run waiting for its route count its own departure occurrence.</summary>
    private string? PrepareTraversalRoutes(Run run, out string? pending, bool includeDeparture = true)
    {
        // Returns a hard refusal, or null with an optional pending wait. It first releases routes
        // behind the head, then shrinks the retained blocks, then requests the forward window.
        pending = null;
        if (run.Plan == null || run.State.Traversal is not { } traversal)
        {
            return "simulation_schedule_path_changed";
        }
        var state = run.State;
        var generation = run.PendingGeneration;
        var head = traversal.Movement.HeadOccurrence;
        var retainedFloor = traversal.Movement.ObjectiveOccurrence;
        // Refusals at or below this floor fail the attempt. Above it, they only set the pending
        // wait.
        var departureFloor = includeDeparture && state.Stage == "waiting-route"
            ? Math.Max(retainedFloor, RunOccurrence(run)) : retainedFloor;
        var requestedOccurrence = ForwardWindowEnd(run, includeDeparture);
        var schedule = ScheduleOf(state);
        var completeReservation = schedule.ReserveCompletePath && AtTraversalStart(run);
        // A complete-path reservation treats the whole window as part of the departure.
        if (completeReservation) departureFloor = requestedOccurrence;
        // More than 128 retained occurrences behind the head refuses instead of walking them.
        if (head - FirstRetained(state) > 128)
        {
            return "simulation_schedule_retained_path_limit";
        }
        // The walk stops at the first occurrence without a clearance proof. A route is released
        // only when no later occurrence up to the window end uses it again, the proof allows the
        // release, and dispatch owns the route.
        for (var occurrence = FirstRetained(state); occurrence < head; occurrence++)
        {
            var proof = trains.CaptureScheduleClearance(
                state.RunId, state.TrainId, run.Plan, occurrence);
            if (proof is null)
            {
                break;
            }
            if (run.Plan.At(occurrence).Leg.RouteId is { } routeId
                && !HasRouteOccurrence(run.Plan, occurrence + 1, requestedOccurrence, routeId))
            {
                if (!proof.CanReleaseRoute)
                {
                    break;
                }
                if (dispatch.OwnsScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, routeId))
                {
                    var releaseReason = dispatch.ReleaseScheduleRoute(
                        state.RunId, state.ScheduleId, state.TrainId, routeId, proof);
                    // A retire, a pause or a new PendingGeneration during the dispatch call aborts
                    // the attempt as interrupted.
                    if (retired || paused || generation != run.PendingGeneration)
                    {
                        return "simulation_schedule_start_interrupted";
                    }
                    // A refused release becomes the pending wait and stops the walk, but the
                    // forward requests below still run.
                    if (releaseReason != null)
                    {
                        pending = releaseReason;
                        break;
                    }
                }
            }
            // The occurrence counts as vacated only once its route is released or needs no
            // release.
            run.State = RetainFrom(run.State, occurrence + 1);
        }
        // Keep only the blocks from the last vacated occurrence through the window.
        var retainedFirst = Math.Max(0, FirstRetained(run.State) - 1);
        if (retainedFirst > 0)
        {
            var retainedLast = Math.Min(
                run.Plan.OccurrenceCount - 1,
                requestedOccurrence + run.Plan.Legs.Length);
            var retained = new HashSet<Guid>();
            for (var occurrence = retainedFirst; occurrence <= retainedLast; occurrence++)
            {
                retained.Add(run.Plan.At(occurrence).Leg.DestinationBlockId);
            }
            dispatch.ShrinkScheduleBlocks(state.RunId, retained);
        }
        var protectionRefused = false;
        run.RefusedOccurrence = null;
        // Requests run from the first retained occurrence to the window end and stop after the
        // first protection refusal.
        var permit = TraversalPermitted(run);
        for (var occurrence = FirstRetained(run.State);
            occurrence <= requestedOccurrence && !protectionRefused;
            occurrence++)
        {
            // Entry checks apply only past the departure floor. A refusal ends the loop, and an
            // earlier pending wait is kept.
            if (occurrence > departureFloor)
            {
                if (TraversalEntryRefusal(run, schedule, occurrence, permit)
                    is { } entryRefusal)
                {
                    if (pending != null) break;
                    pending = entryRefusal;
                    break;
                }
            }
            // A routeless occurrence past the floor reserves its destination block directly.
            if (occurrence > departureFloor && run.Plan.At(occurrence).Leg.RouteId == null)
            {
                var boundaryReason = dispatch.ExtendScheduleBlocks(
                    state.RunId, state.TrainId, [run.Plan.At(occurrence).Leg.DestinationBlockId]);
                if (retired || paused || generation != run.PendingGeneration)
                {
                    return "simulation_schedule_start_interrupted";
                }
                if (boundaryReason != null)
                {
                    if (pending != null) break;
                    // A reason that BlockConditionProtocol.Simulation maps to null is kept as is;
                    // otherwise WaitingReason converts it.
                    pending = BlockConditionProtocol.Simulation(boundaryReason) == null
                        ? boundaryReason
                        : WaitingReason(run, boundaryReason);
                    break;
                }
            }
            // Protection routes are visited in id order, so the first refusal does not depend on
            // set ordering.
            foreach (var routeId in run.Plan.At(occurrence)
                .ProtectionRouteIds.OrderBy(row => row))
            {
                if (NeedsProtectionRoute(run, occurrence, routeId)
                    && !dispatch.HasActiveScheduleRoute(
                        state.RunId, state.ScheduleId, state.TrainId, routeId))
                {
                    var firstExpected = RouteOccurrence(run.Plan, routeId, occurrence);
                    // The proof starts at the route's first expected occurrence and spans at least
                    // one occurrence up to the window end.
                    var proof = firstExpected < 0
                        ? null
                        : trains.CaptureScheduleProtection(
                            state.RunId, state.TrainId, run.Plan, firstExpected,
                            (int)Math.Max(1, requestedOccurrence - retainedFloor));
                    var routeReason = proof == null
                        ? "simulation_schedule_protection_unresolved"
                        : dispatch.RequestScheduleRoute(
                            state.RunId, state.ScheduleId, state.TrainId, routeId, proof);
                    if (retired || paused || generation != run.PendingGeneration)
                    {
                        return "simulation_schedule_start_interrupted";
                    }
                    if (routeReason != null)
                    {
                        // Route-pending and protection-changed refusals are treated as transient,
                        // so they do not set RefusedOccurrence.
                        if (proof != null
                            && routeReason is not ("simulation_schedule_route_pending"
                                or "simulation_schedule_protection_changed"))
                        {
                            // Remember the first occurrence whose protection request was refused outright.
                            run.RefusedOccurrence ??= occurrence;
                        }
                        // A protection refusal at or below the departure floor fails the attempt.
                        // A complete-path reservation reports it as the whole path being
                        // unavailable.
                        if (occurrence <= departureFloor)
                        {
                            return completeReservation ? CompletePathUnavailable : routeReason;
                        }
                        if (pending == null)
                        {
                            pending = routeReason;
                        }
                        // A later refusal becomes the pending wait (unless one is already set) and
                        // stops all further requests.
                        protectionRefused = true;
                        break;
                    }
                }
            }
        }
        // The final start reservation can still refuse after the window has been prepared.
        var request = TraversalStartReservation(run, schedule);
        if (request != null)
        {
            return request;
        }
        return null;
    }
}
