/*
 * Manages a schedule run from start through departure, movement and arrival, and resumes runs that
 * were interrupted. Advance is the per-tick entry point: it first refreshes the traversal state,
 * then acts on the run's Stage by departing, tracking motion, arriving, counting down dwell and
 * start delay, or finishing the release. Policy resolutions and policy-applied schedules are
 * cached per run id in policies and effective until ForgetPolicy clears them. Departure and
 * arrival read run.Plan through run.PlanOffset, so a plan must be preflighted and its offset set
 * before Depart, StartScheduleObjective or BlockEndLockRefusal can use it.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    /// <summary>
    /// The injected clock is used when present, otherwise the system clock; either way the value is
    /// converted to UTC so policy rules always see one offset.
    /// </summary>
    private DateTimeOffset PolicyTime() => (policyTime?.Invoke() ?? TimeProvider.System.GetUtcNow()).ToUniversalTime();

    /// <summary>
    /// Policy facts come from the layout definition, the schedule, the train's schedule type and
    /// the start block, and are evaluated at the current policy time, so the answer can vary over
    /// time until PolicyOf caches it.
    /// </summary>
    private NativeSchedulePolicyResolution ResolvePolicy(AuthoredScheduleDefinition schedule, Guid trainId, Guid startBlockId) => PolicyRules.Resolve(
        schedule,
        NativeSchedulePolicyFacts.For(definition, schedule, trainId, trains.ScheduleTrainType(trainId), startBlockId),
        PolicyTime());

    /// <summary>
    /// A policy with no explicit refusal still refuses with ReleaseUnsupported unless its release
    /// is at the stop marker only; null means it passes both checks.
    /// </summary>
    private static string? PolicyRefusal(NativeSchedulePolicyResolution policy) =>
        policy.Refusal ?? (policy.Release.AtStopMarkerOnly ? null : ReleaseUnsupported);

    /// <summary>
    /// The start block is the block of the member that the first leg leaves from; this throws on an
    /// empty leg list or an unmatched member, which is why PolicyOf checks the legs first.
    /// </summary>
    private static Guid StartBlockOf(AuthoredScheduleDefinition path) => path.Members.First(member => member.MemberId == path.Legs[0].FromMemberId).BlockId;

    /// <summary>
    /// Returns the cached resolution when there is one; otherwise it resolves and caches one, or
    /// returns null without caching so that a later call can try again.
    /// </summary>
    private NativeSchedulePolicyResolution? PolicyOf(OrganizationSimulationScheduleRunState state)
    {
        if (policies.TryGetValue(state.RunId, out NativeSchedulePolicyResolution? policy))
        {
            return policy;
        }
        // A finished run that was never resolved gets no new resolution.
        if (Terminal(state.Stage))
        {
            return null;
        }
        // Run-to runs resolve against their direct template and the start block saved in RunTo
        // rather than against an authored path.
        if (state.RunTo is not null)
        {
            AuthoredScheduleDefinition? directTemplate = DirectTemplate(state);
            if (directTemplate is null)
            {
                return null;
            }
            policy = ResolvePolicy(directTemplate, state.TrainId, state.RunTo.StartBlockId);
        }
        else if (!schedules.TryGetValue(state.ScheduleId, out AuthoredScheduleDefinition? schedule)
            || !TryAuthoredPath(state, out AuthoredScheduleDefinition? path) || path.Legs.IsDefaultOrEmpty)
        {
            // An unknown schedule, a missing authored path or a path with no legs yields null, and
            // nothing is cached.
            return null;
        }
        else
        {
            // The policy is resolved against the stored schedule, but the start block comes from
            // the authored path of this run.
            policy = ResolvePolicy(schedule, state.TrainId, StartBlockOf(path));
        }
        // From here on, this run keeps the same resolution even as policy time moves, until
        // ForgetPolicy removes it.
        policies[state.RunId] = policy;
        return policy;
    }

    /// <summary>
    /// Returns the schedule with the run's policy applied, or the schedule unchanged when there is
    /// no policy or the policy refuses. The result is memoized per run and keyed on the identity of
    /// the source object, so passing in a different instance with equal contents still recomputes
    /// it.
    /// </summary>
    private AuthoredScheduleDefinition WithRunPolicy(OrganizationSimulationScheduleRunState state, AuthoredScheduleDefinition schedule)
    {
        NativeSchedulePolicyResolution? policy = PolicyOf(state);
        // Refused or unsupported policies leave the authored schedule as it is.
        if (policy is null || policy.Refusal is not null || PolicyRefusal(policy) is not null)
        {
            return schedule;
        }
        // Reference equality is deliberate: a schedule rebuilt with `with` is a new source and
        // misses the cache.
        if (effective.TryGetValue(state.RunId, out (AuthoredScheduleDefinition Source, AuthoredScheduleDefinition Effective) cached) && ReferenceEquals(cached.Source, schedule))
        {
            return cached.Effective;
        }
        AuthoredScheduleDefinition realized = schedule.WithPolicy(policy);
        effective[state.RunId] = (schedule, realized);
        return realized;
    }

    /// <summary>
    /// Both caches are dropped together, so the next PolicyOf resolves again at the then-current
    /// policy time.
    /// </summary>
    private void ForgetPolicy(Guid runId)
    {
        policies.Remove(runId);
        effective.Remove(runId);
    }

    /// <summary>
    /// Reserves ahead of leg firstLeg when the schedule asks for it, returning null on success and
    /// a refusal reason otherwise. Routes are requested first, then the destination blocks of legs
    /// without a route are held, and for complete-path schedules the found legs are taken last.
    /// </summary>
    private string? StartReservation(Run run, AuthoredScheduleDefinition schedule, int firstLeg)
    {
        if (!schedule.ReserveDestinationAtStart && !schedule.ReserveCompletePath)
        {
            return null;
        }
        var state = run.State;
        // When both flags are set, complete-path wins for both the refusal reason and the set of
        // legs.
        string unavailable = schedule.ReserveCompletePath ? CompletePathUnavailable : DestinationUnavailable;
        // Example: with 4 legs and firstLeg 1, complete-path reserves legs 1 to 3, while
        // destination-only reserves only leg 3 whatever firstLeg is.
        AuthoredScheduleLeg[] legs = schedule.ReserveCompletePath ? [.. schedule.Legs.Skip(firstLeg)] : [schedule.Legs[^1]];
        // Distinct keeps legs that share a route from requesting it twice; legs without a route
        // are left for the block hold below.
        foreach (Guid route in legs.Select(leg => leg.RouteId).OfType<Guid>().Distinct())
        {
            if (dispatch.RequestScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route) is not null)
            {
                // The release covers all of this run's schedule routes, including those granted
                // earlier in this loop.
                dispatch.ReleaseScheduleRoutes(state.RunId, state.ScheduleId, state.TrainId);
                return unavailable;
            }
        }
        // ToDictionary throws on duplicate member ids, and the lookup below throws for a leg that
        // names an unknown member.
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        Guid[] blocks = [.. legs.Where(leg => !leg.RouteId.HasValue).Select(leg => members[leg.ToMemberId].BlockId)];
        string? held = dispatch.HoldScheduleBlocks(state.RunId, state.TrainId, blocks);
        if (held is not null)
        {
            dispatch.ReleaseScheduleRoutes(state.RunId, state.ScheduleId, state.TrainId);
            // When the hold refusal maps to a simulation block condition, the run records the
            // refused block reported by dispatch and returns that condition instead of the generic
            // unavailable reason.
            string? condition = BlockConditionProtocol.Simulation(held);
            if (condition is not null)
            {
                run.ConditionBlock = dispatch.ReservationRefusal(state.TrainId)?.BlockId;
                return condition;
            }
            return unavailable;
        }
        // Destination-only reservation ends here; found legs are taken up front only for
        // complete-path schedules.
        if (!schedule.ReserveCompletePath)
        {
            return null;
        }
        // Legs without a found path are skipped. A found leg that points behind the train ends the
        // walk with success and leaves the later found legs untaken; any other refusal releases
        // the routes.
        for (int lookahead = firstLeg; lookahead < schedule.Legs.Length; lookahead++)
        {
            RunToPath? leg = FoundLeg(schedule, lookahead);
            if (leg is null)
            {
                continue;
            }
            string? reason = TakeFoundLeg(run, leg);
            if (reason is null)
            {
                continue;
            }
            if (reason == "schedule_found_leg_points_behind_train")
            {
                return null;
            }
            dispatch.ReleaseScheduleRoutes(state.RunId, state.ScheduleId, state.TrainId);
            return unavailable;
        }
        return null;
    }

    /// <summary>
    /// Extends route reservations ahead of the train when it can, and returns no reason. It does
    /// nothing for finished, recovering, traversal or direct-path runs, or when the schedule cannot
    /// be resolved.
    /// </summary>
    private void ReserveAhead(Run run)
    {
        var state = run.State;
        if (Terminal(state.Stage) || run.ResumeRequired || state.Traversal is not null
            || !TryScheduleOf(state, out AuthoredScheduleDefinition? schedule) || schedule.DirectPath is not null)
        {
            return;
        }
        // The window runs from the leg after the current one for LookAheadWindow legs, capped at
        // the last leg. Example: with 6 legs and a window of 3, LegIndex 1 covers legs 2 to 4, and
        // LegIndex 4 covers only leg 5.
        int legCount = Math.Min(schedule.Legs.Length - 1, state.LegIndex + schedule.LookAheadWindow);
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        for (int index = state.LegIndex + 1; index <= legCount; index++)
        {
            // A leg whose destination block refuses entry stops the lookahead, so nothing beyond
            // it is reserved.
            if (EntryRefusal(schedule, members[schedule.Legs[index].ToMemberId].BlockId) is not null)
            {
                break;
            }
            RunToPath? foundLeg = FoundLeg(schedule, index);
            if (foundLeg is not null)
            {
                if (TakeFoundLeg(run, foundLeg) is not null)
                {
                    break;
                }
                continue;
            }
            if (schedule.Legs[index].RouteId is not Guid route)
            {
                continue;
            }
            // A route the run already owns, or one whose request is granted, moves on to the next
            // leg; any refusal, including a pending one, stops the lookahead at that leg.
            if (dispatch.OwnsScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route)
                || dispatch.RequestScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route) is null)
            {
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Route ids of every leg after legIndex; Arrive keeps these while releasing the rest.
    /// </summary>
    private static ImmutableHashSet<Guid> LaterRoutes(AuthoredScheduleDefinition schedule, int legIndex)
    {
        return [.. schedule.Legs.Skip(legIndex + 1).Select(leg => leg.RouteId).OfType<Guid>()];
    }

    /// <summary>
    /// Destination blocks of every leg after legIndex, both routed and unrouted, with duplicates
    /// kept.
    /// </summary>
    private static Guid[] LaterBlocks(AuthoredScheduleDefinition schedule, int legIndex)
    {
        var members = schedule.Members.ToDictionary(row => row.MemberId);
        return [.. schedule.Legs.Skip(legIndex + 1).Select(leg => members[leg.ToMemberId].BlockId)];
    }

    /// <summary>
    /// True only before the traversal has moved at all: stage starting or waiting-route, head and
    /// objective occurrence both zero, and no completed laps or trips. A null Traversal fails the
    /// property pattern.
    /// </summary>
    private static bool AtTraversalStart(Run run) => run.State.Stage is "starting" or "waiting-route"
        && run.State.Traversal is { Movement.HeadOccurrence: 0, Movement.ObjectiveOccurrence: 0 }
        && (run.State.Cycle?.CompletedLaps ?? 0) <= 0
        && (run.State.Shuttle?.CompletedTrips ?? 0) <= 0;

    /// <summary>
    /// Index of the last occurrence in the first pass. Example: 10 occurrences over 4 plan legs
    /// gives 3; 2 occurrences over 4 legs gives 1.
    /// </summary>
    private static long FirstPassEnd(Run run) => Math.Min(run.Plan.OccurrenceCount, run.Plan.Legs.Length) - 1;

    /// <summary>
    /// Reservation for traversal runs at their very start. Complete-path covers occurrences 0
    /// through the end of the first pass, and destination-only covers just that last occurrence.
    /// Protection routes are requested with a captured proof, and all unrouted destination blocks
    /// are held together at the end.
    /// </summary>
    private string? TraversalStartReservation(Run run, AuthoredScheduleDefinition schedule)
    {
        if (!(schedule.ReserveDestinationAtStart || schedule.ReserveCompletePath) || !AtTraversalStart(run))
        {
            return null;
        }
        var state = run.State;
        NativeSimulationSchedulePathPlan path = run.Plan;
        string unavailable = schedule.ReserveCompletePath ? CompletePathUnavailable : DestinationUnavailable;
        long lastPass = FirstPassEnd(run);
        long first = schedule.ReserveCompletePath ? 0 : lastPass;
        List<Guid> unroutedBlocks = [];
        for (long occurrence = first; occurrence <= lastPass; occurrence++)
        {
            NativeSimulationScheduleLegPath leg = path.At(occurrence);
            if (!leg.Leg.RouteId.HasValue)
            {
                unroutedBlocks.Add(leg.Leg.DestinationBlockId);
                continue;
            }
            // Protection routes are taken in sorted order, and routes that are already active for
            // the run are not requested again.
            foreach (var route in leg.ProtectionRouteIds.Order())
            {
                if (dispatch.HasActiveScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route))
                {
                    continue;
                }
                NativeSimulationScheduleProtectionProof? proof = trains.CaptureScheduleProtection(
                    state.RunId, state.TrainId, path, occurrence, (int)Math.Max(1, occurrence));
                // A missing proof is treated like a refused request and returns the unavailable
                // reason immediately.
                if (proof is null || dispatch.RequestScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route, proof) is not null)
                {
                    return unavailable;
                }
            }
        }
        // The blocks are held only after every route request has succeeded; a hold refusal becomes
        // the unavailable reason.
        return dispatch.HoldScheduleBlocks(state.RunId, state.TrainId, unroutedBlocks) is null ? null : unavailable;
    }

    /// <summary>
    /// Binds reversal rules once, from a capture of this same definition instance, under the gate.
    /// Reading ReversalRules first binds product defaults, after which this call throws
    /// already_bound.
    /// </summary>
    internal void ConfigureTrainReversalRules(OrganizationRuntimeLayoutCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        if (!ReferenceEquals(capture.Definition, definition))
        {
            throw new InvalidDataException("train_reversal_capture_changed");
        }
        lock (gate)
        {
            if (reversalRules is not null)
            {
                throw new InvalidOperationException("train_reversal_rules_already_bound");
            }
            reversalRules = new(capture);
        }
    }

    /// <summary>
    /// On first read, with no rules configured, the product defaults for the layout are fixed for
    /// the life of the runtime.
    /// </summary>
    private NativeTrainReversalRules ReversalRules => reversalRules ??= NativeTrainReversalRules.ProductDefaults(definition.LayoutId);

    private RunToReversalAllowance ReversalAllowance(Guid trainId, string kind)
    {
        NativeTrainReversalFacts? facts = trains.CaptureReversalFacts(trainId, kind);
        // Without captured facts the train has no reversal allowance; otherwise the rules decide
        // at policy time, and the decision is turned into an allowance from the train's length.
        return facts is null ? RunToReversalAllowance.None : ReversalRules.Decide(facts, PolicyTime()).Allowance(facts.LengthMm);
    }

    /// <summary>
    /// Resumes a run marked ResumeRequired, returning null on success or a reason. The checks run
    /// in order: known schedule, policy not refused, definition unchanged, shuttle source valid,
    /// cycle source valid. After that the saved stage decides whether the run finishes releasing,
    /// retries its start, is treated as arrived, or preflights and departs again.
    /// </summary>
    private string? Resume(Run run)
    {
        if (!run.ResumeRequired)
        {
            return "simulation_schedule_not_recovering";
        }
        if (run.State.RunTo is not null)
        {
            return ResumeDirect(run);
        }
        var state = run.State;
        if (!schedules.ContainsKey(state.ScheduleId))
        {
            return "simulation_schedule_unknown";
        }
        NativeSchedulePolicyResolution? policy = PolicyOf(state);
        // A missing policy does not block the resume; only a resolved policy that refuses does.
        if (policy is not null)
        {
            string? reason = PolicyRefusal(policy);
            if (reason is not null)
            {
                return reason;
            }
        }
        if (!TryScheduleOf(state, out AuthoredScheduleDefinition? schedule))
        {
            return "simulation_schedule_definition_changed";
        }
        string? runReason = RunReason(schedule);
        if (runReason is not null)
        {
            return runReason;
        }
        // The saved source hash and leg count must match the current definition, so any edit to
        // the authored schedules stops the resume.
        if (state.SourceSha256 != definition.AuthoredSchedules.SourceSha256 || state.LegCount != schedule.Legs.Length)
        {
            return "simulation_schedule_definition_changed";
        }
        string? shuttleError = ValidateShuttleSource(state, schedule);
        if (shuttleError is not null)
        {
            return shuttleError;
        }
        string? cycleError = ValidateCycleSource(state, schedule);
        if (cycleError is not null)
        {
            return cycleError;
        }
        if (state.Stage == "starting")
        {
            return ResumeStartRetry(run);
        }
        // Runs that were already winding down only finish their release; they need no path
        // preflight.
        if (state.Stage is "completing" or "cancelling" or "taking-over")
        {
            run.ResumeRequired = false;
            FinishRelease(run);
            return null;
        }
        // Reattach the found legs from the resume leg onward before the generic path preflight.
        if (!directPaths.ContainsKey(state.RunId)
            && AuthoredScheduleFoundPath.HasFoundLegs(definition, schedule)
            && state.Stage is "moving" or "waiting-route" or "dwell" or "departure-delay")
        {
            // Dwell and departure-delay have finished their current leg, so composition starts at
            // the next one. Example: a run in dwell at LegIndex 2 of 5 composes legs 3 and 4.
            int resumeLeg = state.Stage is "dwell" or "departure-delay" ? state.LegIndex + 1 : state.LegIndex;
            if (resumeLeg < schedule.Legs.Length)
            {
                AuthoredScheduleDefinition tail = schedule with
                {
                    Legs = [.. schedule.Legs.Skip(resumeLeg)],
                };
                AuthoredScheduleDefinition? composed = ComposeFound(state.TrainId, tail, out string? refusal);
                if (composed is not null)
                {
                    ImmutableArray<RunToPath> tailFound = composed.FoundLegs;
                    AuthoredScheduleDefinition resumedSchedule = schedule with
                    {
                        FoundLegs = [.. new RunToPath?[resumeLeg].Concat(tailFound)!]
                    };
                    schedule = resumedSchedule;
                    // Because of the ContainsKey guard above, composition happens at most once per
                    // run while this entry exists.
                    directPaths[state.RunId] = schedule;
                }
                else if (refusal is not null)
                {
                    // A null composition with no refusal leaves the schedule as authored and the
                    // resume goes on.
                    return refusal;
                }
            }
        }
        if (state.Traversal is not null || UsesTraversal(schedule))
        {
            return ResumeTraversal(run, schedule);
        }
        NativeSimulationScheduleLeg objective = Legs(schedule, state.LegIndex)[0];
        // A moving or arriving run whose train already stands at the objective is treated as
        // arrived. The next leg is preflighted, not as moving, with PlanOffset set so that
        // Plan.Legs lines up with leg indexes; the last leg skips the preflight.
        if (state.Stage is "moving" or "arriving" && trains.ValidateScheduleArrival(state.TrainId, objective) is null)
        {
            if (state.LegIndex < state.LegCount - 1)
            {
                var preflight = trains.PreflightSchedulePath(state.TrainId, Legs(schedule, state.LegIndex + 1), false);
                if (!preflight.Success)
                {
                    return preflight.Reason;
                }
                run.Plan = preflight.Plan;
                run.PlanOffset = state.LegIndex + 1;
            }
            run.ResumeRequired = false;
            run.State = state with { Stage = "arriving" };
            Arrive(run);
            return null;
        }
        if (state.Stage == "arriving")
        {
            // An arriving run whose train is not at its objective cannot be resumed.
            return "simulation_schedule_arrival_changed";
        }
        // Example: with LegCount 3, a run in dwell at LegIndex 2 would depart leg 3, which does
        // not exist, so its state is invalid.
        int departureLeg = state.Stage is "dwell" or "departure-delay" ? state.LegIndex + 1 : state.LegIndex;
        if (departureLeg >= schedule.Legs.Length)
        {
            return "simulation_schedule_state_invalid";
        }
        // The preflight is told the train is moving only for runs saved in the moving stage.
        var path = trains.PreflightSchedulePath(state.TrainId, Legs(schedule, departureLeg), state.Stage == "moving");
        if (!path.Success)
        {
            return path.Reason;
        }
        run.Plan = path.Plan;
        run.PlanOffset = departureLeg;
        // Only moving and waiting-route runs depart again right away; dwell and departure-delay
        // carry on from their next Advance tick.
        if (state.Stage is "moving" or "waiting-route")
        {
            string? resumed = AttemptDeparture(run);
            if (resumed is not null)
            {
                // A failed departure cancels the motion and releases the routes. If that works,
                // the saved state comes back and the run stays recoverable for a later retry; if
                // the release fails, the run is cancelled with the release reason and revision is
                // bumped.
                string? releaseFailure = ReleaseFailedDeparture(run);
                run.Plan = null;
                if (releaseFailure is null)
                {
                    run.State = state;
                }
                else
                {
                    run.ResumeRequired = false;
                    run.State = state with
                    {
                        Stage = "cancelling",
                        RemainingDelayMs = 0,
                        Reason = releaseFailure,
                    };
                    revision++;
                }
                return resumed;
            }
        }
        run.ResumeRequired = false;
        // A successful resume clears any stale reason left on the state.
        run.State = run.State with { Reason = null };
        return null;
    }

    /// <summary>
    /// Continues an interrupted traversal run. The plan is preflighted again from the saved
    /// movement and retained history; a run saved as moving or waiting for its route departs again
    /// at once, any other stage carries on from its next tick. A failed departure is released like
    /// any other resumed departure.
    /// </summary>
    private string? ResumeTraversal(Run run, AuthoredScheduleDefinition schedule)
    {
        var state = run.State;
        // The first retained occurrence is taken from the cycle, then the shuttle, then the
        // traversal, else 0.
        long firstRetained = state.Cycle?.FirstRetainedOccurrence ?? state.Shuttle?.FirstRetainedOccurrence
            ?? state.Traversal?.FirstRetainedLegIndex ?? 0;
        var preflight = PreflightRun(state.TrainId, schedule, state.Traversal?.Movement, firstRetained);
        if (!preflight.Success)
        {
            return preflight.Reason;
        }
        run.Plan = preflight.Plan;
        // Traversal plans are used from offset 0 rather than from a leg index.
        run.PlanOffset = 0;
        if (state.Stage is "moving" or "waiting-route")
        {
            string? resumed;
            try
            {
                resumed = DepartTraversal(run);
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or OverflowException)
            {
                // Only these four exception types become a departure failure; any other exception
                // propagates.
                resumed = "simulation_schedule_departure_failed";
            }
            if (resumed is not null)
            {
                string? releaseFailure = ReleaseFailedDeparture(run);
                run.Plan = null;
                if (releaseFailure is null)
                {
                    run.State = state;
                }
                else
                {
                    run.ResumeRequired = false;
                    run.State = state with
                    {
                        Stage = "cancelling",
                        RemainingDelayMs = 0,
                        Reason = releaseFailure,
                    };
                    revision++;
                }
                return resumed;
            }
        }
        run.ResumeRequired = false;
        run.State = run.State with { Reason = null };
        return null;
    }

    /// <summary>
    /// Records the departure failure on the state for the same four exception types, while other
    /// exceptions propagate.
    /// </summary>
    private string? AttemptDeparture(Run run)
    {
        try
        {
            return Depart(run);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or OverflowException)
        {
            run.State = run.State with { Reason = "simulation_schedule_departure_failed" };
            return "simulation_schedule_departure_failed";
        }
    }

    private string? ReleaseFailedDeparture(Run run)
    {
        // Motion is cancelled before the routes are released; if cancelling throws, the release is
        // not attempted and release_failed is returned.
        try
        {
            trains.CancelScheduleMotion(run.State.RunId, run.State.TrainId);
            return dispatch.ReleaseScheduleRoutes(run.State.RunId, run.State.ScheduleId, run.State.TrainId);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or OverflowException)
        {
            return "simulation_schedule_release_failed";
        }
    }

    /// <summary>
    /// Builds runtime legs from firstLeg onward. A leg stops at its destination when it is the last
    /// leg or its destination member waits or delays the next start; a found path and the direct
    /// stop point keep their absolute schedule leg index.
    /// </summary>
    private NativeSimulationScheduleLeg[] Legs(AuthoredScheduleDefinition schedule, int firstLeg)
    {
        var members = schedule.Members.ToDictionary(member => member.MemberId);
        var count = schedule.Legs.Length;
        // The absolute index is captured before Skip, so the found-leg and last-leg checks see
        // schedule indexes. Example: with 4 legs and firstLeg 2, leg 3 stops and carries
        // DirectStopPoint, and leg 2 stops only if its destination has waiting time or an extra
        // start delay.
        return [.. schedule.Legs.Select((leg, index) => (Leg: leg, Index: index)).Skip(firstLeg).Select(row =>
            new NativeSimulationScheduleLeg(
                row.Leg.RouteId,
                members[row.Leg.FromMemberId].BlockId,
                members[row.Leg.ToMemberId].BlockId,
                row.Index == count - 1 || members[row.Leg.ToMemberId].WaitingTimeMs > 0
                    || members[row.Leg.ToMemberId].AdditionalStartDelayMs > 0)
            {
                DirectPath = !schedule.FoundLegs.IsDefault && row.Index < schedule.FoundLegs.Length
                    ? schedule.FoundLegs[row.Index] : null,
                StopPoint = row.Index == count - 1 ? schedule.DirectStopPoint : null
            })];
    }

    /// <summary>
    /// Starts motion for the current leg, or returns a refusal reason. Returning null without
    /// motion, when a crossing is held or the entry gate waits, leaves the stage unchanged so that
    /// a later Advance tick can try again. Success moves the run to moving and, for runs without a
    /// direct path, reserves ahead.
    /// </summary>
    private string? Depart(Run run)
    {
        if (run.State.Traversal is not null)
        {
            return DepartTraversal(run);
        }
        var state = run.State;
        AuthoredScheduleDefinition schedule = ScheduleOf(state);
        AuthoredScheduleLeg leg = schedule.Legs[state.LegIndex];
        if (schedule.DirectPath is { } direct)
        {
            if (BlockEndLockRefusal(run, state) is { } endRefusal)
            {
                run.State = state with { Reason = endRefusal };
                return endRefusal;
            }
            string? refusal = HoldDirect(run, direct, out bool crossingHeld);
            if (refusal is not null)
            {
                return refusal;
            }
            if (crossingHeld)
            {
                return null;
            }
            state = run.State;
        }
        else
        {
            // After a branch choice, the state, schedule and leg are read again so that they
            // reflect whatever the choice stored in run.State.
            if (state.Path is not null && state.LegIndex > 0)
            {
                string? branchRefusal = ChooseBranch(run);
                if (branchRefusal is not null)
                {
                    return branchRefusal;
                }
                state = run.State;
                schedule = ScheduleOf(state);
                leg = schedule.Legs[state.LegIndex];
            }
            // A gate result only delays the start: no reason is recorded and no motion begins.
            if (StoppingEntryGate(run, schedule, leg) is not null)
            {
                return null;
            }
            if (BlockEndLockRefusal(run, state) is { } endRefusal)
            {
                run.State = state with { Reason = endRefusal };
                return endRefusal;
            }
            // The start reservation is made only when departing the first leg.
            if (state.LegIndex == 0 && StartReservation(run, schedule, 0) is { } startRefusal)
            {
                run.State = state with { Reason = startRefusal };
                return startRefusal;
            }
            if (FoundLeg(schedule, state.LegIndex) is { } found)
            {
                string? held = HoldFoundLeg(run, found, out bool crossingHeld);
                if (held is not null)
                {
                    return held;
                }
                if (crossingHeld)
                {
                    return null;
                }
                state = run.State;
            }
            else if (leg.RouteId is Guid route)
            {
                if (dispatch.RequestScheduleRoute(state.RunId, state.ScheduleId, state.TrainId, route) is { } routeRefusal)
                {
                    // A pending route is not counted as a refused planned branch, and runs without
                    // a Path never set the flag.
                    run.PlannedBranchRefused = state.Path is not null && routeRefusal != "simulation_schedule_route_pending";
                    run.State = state with { Reason = routeRefusal };
                    return routeRefusal;
                }
            }
            run.PlannedBranchRefused = false;
        }
        string? motion = trains.StartScheduleObjective(
            state.RunId,
            state.TrainId,
            run.Plan.Legs[state.LegIndex - run.PlanOffset],
            state.SpeedStep);
        if (motion is not null)
        {
            run.State = state with { Reason = motion };
            return motion;
        }
        run.State = state with
        {
            Stage = "moving",
            RemainingDelayMs = 0,
            Reason = null,
        };
        if (schedule.DirectPath is null)
        {
            ReserveAhead(run);
        }
        return null;
    }

    /// <summary>
    /// Asks dispatch whether block end locks refuse the current leg's travel. The answer is null
    /// when there is no plan or the leg falls outside it. Each span becomes a slot with its edge
    /// and direction, where ToMm greater than FromMm is true: 0 to 500 is true, while 500 to 0 and
    /// equal values are false.
    /// </summary>
    private string? BlockEndLockRefusal(Run run, OrganizationSimulationScheduleRunState state)
    {
        NativeSimulationSchedulePathPlan? plan = run.Plan;
        int leg = state.LegIndex - run.PlanOffset;
        if (plan is null || leg < 0 || leg >= plan.Legs.Length)
        {
            return null;
        }
        NativeSimulationScheduleLegPath body = plan.Legs[leg];
        BlockEndLockLayout layout = BlockEndLockLayout.For(definition);
        return dispatch.BlockEndLockRefusal(layout.TravelSlots(
            body.StartBlockId,
            body.Spans.Select(span => (span.EdgeId, span.ToMm > span.FromMm))));
    }

    private void Advance(Run run)
    {
        run.State = ObserveTraversalState(run);
        var state = run.State;
        switch (state.Stage)
        {
            // A reversing run-to that has arrived waits here with the reversing reason and turns
            // instead of departing; this case must come before the plain waiting-route case.
            case "waiting-route" when state.RunTo is { } waitingRunTo && waitingRunTo.ReversesAtEnd
                && state.Reason == "simulation_schedule_run_to_reversing":
                TurnDirect(run);
                break;
            // Traversal runs waiting for a route take no action in Advance.
            case "waiting-route" when state.Traversal is not null:
                break;
            case "waiting-route":
                Depart(run);
                break;
            case "moving" when state.Traversal is not null:
                var traversalProgress = trains.CaptureScheduleTraversal(state.RunId, state.TrainId);
                if (traversalProgress is null)
                {
                    // A missing capture is treated as a human takeover and cancels the run.
                    Cancel(run, "taking-over", "simulation_schedule_human_takeover");
                    return;
                }
                if (!traversalProgress.Arrived)
                {
                    return;
                }
                run.State = state with { Stage = "arriving" };
                ArriveTraversal(run);
                break;
            case "moving":
                var progress = trains.CaptureScheduleObjective(state.RunId, state.TrainId);
                if (progress is null)
                {
                    Cancel(run, "taking-over", "simulation_schedule_human_takeover");
                    return;
                }
                // While still moving, direct runs shrink and extend their direct hold, and other
                // runs shrink their found legs.
                if (!progress.Arrived)
                {
                    AuthoredScheduleDefinition directBoard = ScheduleOf(state);
                    if (directBoard.DirectPath is { } boardDirect)
                    {
                        ShrinkDirect(run, boardDirect);
                        ExtendDirect(run, boardDirect);
                    }
                    else
                    {
                        ShrinkFoundLegs(run);
                    }
                    return;
                }
                run.State = state with { Stage = "arriving" };
                Arrive(run);
                break;
            case "arriving":
                Arrive(run);
                break;
            case "dwell":
                if (state.RemainingDelayMs > 0)
                {
                    // The dwell counts down 100 ms per tick and never goes below 0: 250 becomes
                    // 150, then 50, then 0.
                    run.State = state with { RemainingDelayMs = Math.Max(0, state.RemainingDelayMs - 100) };
                    return;
                }
                int additionalDelayMs = ArrivalMember(run).AdditionalStartDelayMs;
                // Once the dwell is over, the arrival member's extra start delay begins and is
                // drained in the same tick.
                run.State = state with { Stage = "departure-delay", RemainingDelayMs = additionalDelayMs };
                DrainDeparture(run);
                break;
            case "departure-delay":
                DrainDeparture(run);
                break;
            case "completing" or "cancelling" or "taking-over":
                FinishRelease(run);
                break;
        }
        // Every tenth tick, non-traversal runs that are moving or waiting at a stop retry the
        // lookahead reservation.
        if (run.State.Traversal is null && run.State.Stage is "moving" or "dwell" or "departure-delay" && tick % 10 == 0)
        {
            ReserveAhead(run);
        }
    }

    /// <summary>
    /// Releases what lies behind the train and settles the stage. The final leg releases every
    /// route; other legs keep later routes, drop blocks, and keep the path only when there are no
    /// found legs. If the release fails, its reason is recorded and the stage is left unchanged so
    /// the arrival is tried again on the next tick.
    /// </summary>
    private void Arrive(Run run)
    {
        if (run.State.Traversal is not null)
        {
            ArriveTraversal(run);
            return;
        }
        var state = run.State;
        bool final = state.LegIndex == state.LegCount - 1;
        AuthoredScheduleDefinition schedule = ScheduleOf(state);
        string? released = final
            ? dispatch.ReleaseScheduleRoutes(state.RunId, state.ScheduleId, state.TrainId)
            : dispatch.ReleaseScheduleRoutesExcept(state.RunId, state.ScheduleId, state.TrainId, LaterRoutes(schedule, state.LegIndex),
                keepBlocks: false, keepPath: schedule.FoundLegs.IsDefaultOrEmpty);
        if (released is not null)
        {
            run.State = state with { Reason = released };
            return;
        }
        if (!final)
        {
            // Held blocks are trimmed to the destinations of the remaining legs.
            dispatch.ShrinkScheduleBlocks(state.RunId, LaterBlocks(schedule, state.LegIndex));
        }
        trains.CancelScheduleMotion(state.RunId, state.TrainId);
        if (state.LegIndex == state.LegCount - 1)
        {
            // A final arrival completes the run, flagging a dark hand-over when it ends at a dark
            // boundary, unless a run-to reverses at its end, in which case it waits with the
            // reversing reason that Advance turns on.
            run.State = state.RunTo is null || !state.RunTo.ReversesAtEnd
                ? state with { Stage = "completed", RemainingDelayMs = 0, Reason = EndsAtDarkBoundary(state) ? "simulation_schedule_dark_hand_over" : null }
                : state with { Stage = "waiting-route", RemainingDelayMs = 0, Reason = "simulation_schedule_run_to_reversing" };
            return;
        }
        run.State = state with { Stage = "dwell", RemainingDelayMs = ArrivalMember(run).WaitingTimeMs, Reason = null };
    }

    /// <summary>
    /// A reversed shuttle arrives at the leg's From member and every other run at its To member;
    /// Single throws when zero or several members match.
    /// </summary>
    private AuthoredScheduleMember ArrivalMember(Run run)
    {
        AuthoredScheduleDefinition schedule = ScheduleOf(run.State);
        return schedule.Members.Single(member => member.MemberId == (run.State.Shuttle?.Reversed == true
            ? schedule.Legs[run.State.LegIndex].FromMemberId
            : schedule.Legs[run.State.LegIndex].ToMemberId));
    }
}
