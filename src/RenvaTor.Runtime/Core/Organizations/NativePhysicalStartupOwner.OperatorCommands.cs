/*
 * Handles operator commands and route-rule enforcement for the physical layout. Restricted-rule
 * triggers are evaluated and kept as encounter rows, keyed by train, trigger type, phase and
 * target. Roster changes (adopt, place, remove) all pass through ChangeRosterAsync. It takes the
 * mutation semaphore, then the world-observation semaphore, applies the change, republishes routes
 * under the gate lock, and saves the world. Route claims are re-evaluated against operating rules.
 * Failing claims are restricted by tenure. Held claims get admissions that a sweep uses and then
 * retires. Route origins are remembered per tenure in physicalRouteOrigins and pruned once claims
 * stop holding resources.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Evaluates the restricted rules for one trigger and keeps the matching encounter row in step.
    /// On a non-match it can only release RequestEnd requirements. On a match it either creates a
    /// row or refreshes the existing row's decision and context.
    /// </summary>
    void CaptureRestrictedTrigger(
        PhysicalTrainControl train,
        NativeRestrictedRuleFacts facts,
        NativeRuleScope scope,
        DateTimeOffset at,
        string? phase = null,
        string? factRefusal = null)
    {
        var decision = RestrictedRules.Evaluate(facts, at, scope);
        // A fact refusal turns a plain "not matched" into an undetermined result (Matched null)
        // that carries the refusal as its reason. Null is still not true, so the call still takes
        // the non-matched branch below.
        if (factRefusal is not null && decision.Matched is false)
            decision = decision with { Matched = null, Reason = factRefusal };
        // Identity of an encounter is train, trigger type, context phase and target signal,
        // ignoring retired rows. If several rows qualify, the first one found is used.
        PhysicalRestrictedEncounter? existing =
            restrictedEncounters.Values.FirstOrDefault(row =>
                row.State.TrainId == train.Definition.TrainId
                && row.State.TriggerType == facts.TriggerType
                && row.State.ContextPhase == phase
                && row.State.SignalId == facts.TargetId
                && row.State.Stage != "retired");
        if (decision.Matched is not true)
        {
            // Only a TrainSpeedChanged trigger that no longer matches releases anything, and only
            // the requirements whose ReleaseAt is RequestEnd. Other unmatched triggers leave the
            // existing encounter untouched.
            if (existing is not null
                && facts.TriggerType == "TrainSpeedChanged"
                && existing.Decision.Requirements.Any(row => row.Parameters.ReleaseAt == "RequestEnd"))
                ReleaseRestricted(existing, row => row.Parameters.ReleaseAt == "RequestEnd");
            return;
        }
        // The context is flattened to plain values before serializing. The same text is stored on
        // a new row and compared against an existing row, so both paths see identical JSON for
        // identical context.
        var json = System.Text.Json.JsonSerializer.Serialize(RestrictedPlain(facts.Context.Roots));
        if (existing is null)
        {
            // Prefers the block entry edge and falls back to the current edge. An empty Guid means
            // the train has no usable position, so no encounter is recorded.
            var entry = train.Position.BlockEntryEdgeId ?? train.Position.EdgeId;
            if (entry == Guid.Empty) return;
            // The entry edge fills two positional slots. The catalog digest comes from the
            // decision's provenance. TriggerType, ContextJson and ContextPhase are set here so the
            // lookup above and RestrictedFactsFor can later find and rebuild this row.
            var state = new NativePhysicalRestrictedState(
                train.Definition.TrainId,
                SessionId,
                Guid.NewGuid(),
                1,
                facts.TargetId,
                entry,
                entry,
                train.Forward,
                "passed",
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                decision.Provenance.SelectedCatalogDigest,
                [])
            {
                TriggerType = facts.TriggerType,
                ContextJson = json,
                ContextPhase = phase
            };
            // Capacity is checked before insertion, so a refusal leaves restrictedEncounters
            // unchanged.
            RequireRestrictedCapacity();
            restrictedEncounters[state.EncounterId] = new(state, decision);
            return;
        }
        // A different decision revokes the old one and empties ReleasedRuleIds. The new decision's
        // requirements then start with nothing released.
        if (!SameRestrictedDecision(existing.Decision, decision))
        {
            existing.Revoke();
            existing.State = existing.State with { ReleasedRuleIds = [] };
            existing.Decision = decision;
        }
        // Change is signalled only when the context text differs. The comparison must run before
        // the assignment on the next line, or it would never see a difference.
        if (existing.State.ContextJson != json) existing.Changed();
        existing.State = existing.State with { ContextJson = json };
    }

    /// <summary>
    /// Converts a rule expression value into plain CLR values for JSON. Records become dictionaries
    /// and lists become object arrays, recursively. For example, a record {a: 1, b: [true]} becomes
    /// a dictionary with "a" mapped to the number and "b" mapped to a one-element array. Any other
    /// kind throws.
    /// </summary>
    static object? RestrictedPlain(NativeRuleExpressionValue value) => value.Kind switch
    {
        NativeRuleExpressionValueKind.Null => null,
        NativeRuleExpressionValueKind.Boolean => value.BooleanValue,
        NativeRuleExpressionValueKind.Number => value.NumberValue,
        NativeRuleExpressionValueKind.String => value.StringValue,
        NativeRuleExpressionValueKind.Record =>
            value.Fields.ToDictionary(row => row.Key, row => RestrictedPlain(row.Value)),
        NativeRuleExpressionValueKind.List => value.Items.Select(RestrictedPlain).ToArray(),
        _ => throw new InvalidDataException("restricted_context_kind_invalid")
    };

    /// <summary>
    /// Rebuilds rule facts from a saved encounter. Signal-aspect triggers go through FromSignal.
    /// Every other trigger re-reads the JSON captured in CaptureRestrictedTrigger from its UTF-8
    /// bytes. A missing ContextJson throws restricted_context_required.
    /// </summary>
    static NativeRestrictedRuleFacts RestrictedFactsFor(
        NativePhysicalRestrictedState saved,
        DateTimeOffset at) => saved.TriggerType == "SignalAspectChanged"
        ? NativeRestrictedRuleFacts.FromSignal(RestrictedFacts(saved), at)
        : new(
            saved.TriggerType,
            saved.SignalId,
            NativeRuleExpressionContext.ReadJson(
                System.Text.Encoding.UTF8.GetBytes(
                    saved.ContextJson ?? throw new InvalidDataException("restricted_context_required")),
                at));

    /// <summary>
    /// No train id is passed to ChangeRosterAsync here. Adoption therefore takes the path that
    /// requires control stopped and output off, not the placement admission check.
    /// </summary>
    internal Task<NativePhysicalStartupSnapshot> AdoptLocomotiveAsync(
        Guid rollingStockId,
        Guid outputConnectionId,
        Guid operatorId,
        CancellationToken cancellation = default) => ChangeRosterAsync(
        operatorId,
        () =>
        {
            world.AdoptLocomotive(
                rollingStockId,
                outputConnectionId,
                operatorId,
                OwnerNow());
            // Runs inside the same change callback, so it happens while both semaphores are held
            // and before routes are republished.
            ApplyConfirmedImportedPlacements();
        },
        cancellation);

    /// <summary>
    /// Passes the train id as the placed train, so the placement admission decides whether the
    /// change may proceed instead of requiring all control to be stopped.
    /// </summary>
    internal Task<NativePhysicalStartupSnapshot> PlaceTrainAsync(
        Guid trainId,
        Guid currentBlockId,
        ImmutableArray<Guid> occupiedBlockIds,
        TrainFacingOrientation facing,
        bool forwardCommanded,
        Guid operatorId,
        CancellationToken cancellation = default)
        => ChangeRosterAsync(operatorId, () =>
        {
            world.PlaceTrain(
                trainId,
                currentBlockId,
                occupiedBlockIds,
                facing,
                forwardCommanded,
                operatorId,
                OwnerNow());
            // The change callback runs outside the gate lock, so the lap relocation takes the gate
            // itself.
            lock (gate) RelocatedForLapsLocked(trainId, currentBlockId);
        }, cancellation, trainId);

    /// <summary>
    /// Also passes the train id, so removal is judged by the same placement admission as placement.
    /// </summary>
    internal Task<NativePhysicalStartupSnapshot> RemoveTrainPlacementAsync(
        Guid trainId, Guid blockNodeId, Guid operatorId,
        CancellationToken cancellation = default)
        => ChangeRosterAsync(
            operatorId,
            () => world.RemoveTrainPlacement(
                trainId,
                blockNodeId,
                operatorId,
                OwnerNow()),
            cancellation,
            trainId);

    /// <summary>
    /// Serializes every roster change. Steps: reject an empty operator, wait for the mutation
    /// semaphore, run availability checks, then run either the placement admission or the
    /// stopped/off checks. Next it applies the change under the world-observation semaphore, resets
    /// composition, republishes routes, saves, and returns a snapshot. If any step throws, later
    /// steps are skipped, while the finally blocks still release both semaphores.
    /// </summary>
    async Task<NativePhysicalStartupSnapshot> ChangeRosterAsync(
        Guid operatorId, Action change, CancellationToken cancellation, Guid? placedTrain = null)
    {
        // Rejected before waiting on the semaphore, so an invalid request never queues.
        if (operatorId == Guid.Empty) throw Invalid("native_physical_startup_request_invalid");
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable(); RequireSource(); RequireResetStopped();
            if (placedTrain is { } residentTrain)
            {
                // Decide returns null when the placement is admissible. Any refusal it returns is
                // thrown as a typed exception.
                if (TrainPlacementAdmission.Decide(PlacementFacts(residentTrain), operatorId)
                    is { } refusal)
                    throw new TrainPlacementRefusedException(refusal);
            }
            else
            {
                // Changes without a resident train require control stopped and the output
                // confirmed off before the world is touched.
                RequireControlStopped();
                await RequireOffAsync(cancellation).ConfigureAwait(false);
            }
            // The observation semaphore covers only the change and the republication. Saving
            // happens after it is released.
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                change();
                lock (gate)
                {
                    // Every roster change resets control composition and republishes registered
                    // routes under the gate lock.
                    ResetControlComposition();
                    PublishRegisteredPhysicalRoutes();
                }
            }
            finally { worldObservation.Release(); }
            await SaveWorldAsync(operatorId, cancellation).ConfigureAwait(false);
            return Snapshot();
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Summarizes what placement admission needs to know about one train, read under the gate lock.
    /// </summary>
    internal TrainPlacementFacts PlacementFacts(Guid trainId)
    {
        lock (gate)
        {
            // A control counts only while control is active and not ending. Otherwise the train is
            // treated as not actuated.
            var actuated = controlActive && !controlEnding
                           && controls.TryGetValue(trainId, out var control)
                ? control
                : null;
            // Picks the non-terminal run for this train with the lowest Id.
            var run = scheduleRuns.Values.Where(row => row.Plan.TrainId == trainId && !row.Terminal)
                .OrderBy(row => row.Id)
                .FirstOrDefault();
            // Null when there is no run, and an empty string when the run has no source or a blank
            // name. Otherwise the name is cut to 240 characters with control characters turned
            // into spaces; for example "Loop\tA" becomes "Loop A".
            var runName = run is null ? null : ScheduleSource(run) is { } source
                                               && !string.IsNullOrWhiteSpace(source.Name)
                ? new string(source.Name.Take(240).Select(c => char.IsControl(c)
                    ? ' '
                    : c).ToArray())
                : "";
            // The first flag is true only for an actuated train with Applied above 1 or with
            // motion uncertain. Applied 1 with certain motion gives false.
            return new(
                actuated is not null
                && (actuated.Applied > 1 || actuated.MotionUncertain),
                runName,
                actuated?.Actor);
        }
    }

    /// <summary>
    /// Any dispatcher lease makes the origin Npc. Otherwise the given origin is used, and Human
    /// when none is given.
    /// </summary>
    string PhysicalRouteRuleOriginName(
        DispatcherAssignmentLease? dispatcher,
        string? origin) => dispatcher is not null
        ? "Npc"
        : origin
          ?? "Human";

    /// <summary>
    /// Resolves a claim's consist id string to a single placed train. It fails when the string is
    /// not a Guid, or when zero or more than one distinct train (or only an empty Guid) shares that
    /// consist. Take(2) is enough to detect ambiguity. consistId stays set after a successful parse
    /// even when the method returns false.
    /// </summary>
    bool TryActualTrain(
        NativePhysicalWorldSnapshot state,
        string consistTrainId,
        out Guid trainId,
        out Guid consistId)
    {
        trainId = default;
        consistId = default;
        if (!Guid.TryParse(consistTrainId, out var parsedConsistId)) return false;
        consistId = parsedConsistId;
        var members = state.Trains.Values.Where(row => row.ConsistId == parsedConsistId)
            .Select(row => row.Placement.TrainId)
            .Distinct()
            .Take(2)
            .ToArray();
        if (members.Length != 1 || members[0] == Guid.Empty) return false;
        trainId = members[0];
        return true;
    }

    string? PhysicalRouteRuleRefusal(
        Guid routeId,
        Guid trainId,
        string? origin,
        NativePhysicalWorldSnapshot state,
        bool setting,
        out NativeRouteOperatingRuleDecision? decision)
        => PhysicalRouteRuleRefusal(
            routeId,
            NativePhysicalRouteSubject.Bound(trainId),
            origin,
            state,
            setting,
            out decision);

    /// <summary>
    /// Returns null when the route's operating rules allow it, or otherwise a reason string. Rule
    /// data errors surface as InvalidDataException, and their message becomes the refusal.
    /// </summary>
    string? PhysicalRouteRuleRefusal(
        Guid routeId,
        NativePhysicalRouteSubject subject,
        string? origin,
        NativePhysicalWorldSnapshot state,
        bool setting,
        out NativeRouteOperatingRuleDecision? decision)
    {
        decision = null;
        // A subject that is neither bound nor unbound cannot be evaluated.
        if (!subject.IsBound && !subject.IsUnbound) return "route_rule_route_unresolved";
        try
        {
            // Train length is measured only when the subject names a train. Unbound requests
            // evaluate with no length.
            var measured = subject.TrainId is { } trainId
                ? NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition,
                    state,
                    trainId)
                : null;
            // Evaluation is capped by a budget of 1,000,000. Switch positions are readable only
            // while the route is being set; otherwise the reader is null.
            decision = routeOperatingRules.Evaluate(
                routeId,
                subject,
                PhysicalOperatingTime(OwnerNow()),
                measured,
                origin,
                new NativeRuleEvaluationBudget(1_000_000),
                setting ? world.ReadSwitch : null);
            // A denial without its own reason falls back to route_rule_denied.
            return decision.Allowed ? null : decision.Reason ?? "route_rule_denied";
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
    }

    NativePhysicalRouteAdmission? TryCreatePhysicalRouteAdmission(
        Guid routeId,
        Guid trainId,
        Guid consistId,
        string? origin,
        NativePhysicalWorldSnapshot state,
        out string? refusal,
        Guid? claimTenure = null,
        bool reconcilesOwnedClaim = false)
        => TryCreatePhysicalRouteAdmission(
            routeId,
            NativePhysicalRouteSubject.Bound(trainId, consistId),
            origin,
            state,
            out refusal,
            claimTenure,
            reconcilesOwnedClaim);

    /// <summary>
    /// Builds an admission for a route attempt. The checks run in order: pending episode save,
    /// inactive control, invalid subject, coupling conflict, changed source. The first that fails
    /// sets refusal and returns null.
    /// </summary>
    NativePhysicalRouteAdmission? TryCreatePhysicalRouteAdmission(
        Guid routeId,
        NativePhysicalRouteSubject subject,
        string? origin,
        NativePhysicalWorldSnapshot state,
        out string? refusal,
        Guid? claimTenure = null,
        bool reconcilesOwnedClaim = false)
    {
        refusal = null;
        if (world.EpisodeSavePending)
        {
            refusal = "episode_context_save_required";
            return null;
        }
        if (dispatchRoutes is null)
        {
            refusal = "native_physical_control_inactive";
            return null;
        }
        if (!subject.IsBound && !subject.IsUnbound)
        {
            refusal = "route_operating_admission_invalid";
            return null;
        }
        // The coupling check is skipped when reconciling an owned claim and applies only to routes
        // with a dispatch plan. Unbound subjects are checked as Guid.Empty.
        if (!reconcilesOwnedClaim && DispatchPlans.TryGetValue(routeId, out var plan))
        {
            var coupling = world.CouplingRouteRefusal(
                subject.TrainId ?? Guid.Empty,
                plan.Blocks);
            if (coupling is not null)
            {
                refusal = coupling;
                return null;
            }
        }
        // A null tenure means the runtime source no longer matches the input.
        var planned = files.CaptureRuntimeSourceTenure(input);
        if (planned is null)
        {
            refusal = "native_physical_source_changed";
            return null;
        }
        try
        {
            var measured = subject.TrainId is { } trainId
                ? NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition,
                    state,
                    trainId)
                : null;
            // Authority refusal is captured only for Npc origins, and the operating clock is taken
            // from the episode at construction.
            var admission = new NativePhysicalRouteAdmission(
                routeOperatingRules,
                planned,
                planned.Proof,
                dispatchRoutes,
                routeId,
                subject.TrainId,
                subject.ConsistId,
                measured,
                origin,
                Scope.RuntimeId,
                SessionId,
                new SourceTenureProof(),
                claimTenure,
                reconcilesOwnedClaim)
            {
                OperatingClock = world.CaptureEpisodeClock(),
                AuthorityRefusal = origin == "Npc"
                    ? CapturePhysicalDispatcherDutyAdmission()
                    : null
            };
            // Automation origins must trace back to a live invocation. A non-terminal run holding
            // the route is tried first, then an unsuspended automation maneuver for the same
            // train. If neither is found, or the invocation is refused, the attempt is stale.
            if (origin == "Automation")
            {
                var run = scheduleRuns.Values.FirstOrDefault(row =>
                    !row.Terminal
                    && row.Plan.TrainId == subject.TrainId
                    && row.HoldsRoute(routeId)
                    && row.AutomationInvocation is not null);
                var invocation = run?.AutomationInvocation;
                if (invocation is null
                    && automationRoutes.TryGetValue(routeId, out var maneuver)
                    && !maneuver.Suspended
                    && maneuver.TrainId == subject.TrainId)
                    invocation = maneuver.Issuer;
                if (invocation is null || PhysicalAutomationInvocationRefusal(invocation) is not null)
                {
                    refusal = "physical_automation_invocation_stale";
                    return null;
                }
                admission.AutomationInvocation = invocation;
                // The run's stop token takes precedence, and the invocation's own cancellation is
                // used only when no run holds the route.
                admission.AutomationCancellation = run?.Stop.Token
                                                   ?? invocation.Cancellation;
            }
            return admission;
        }
        catch (InvalidDataException exception)
        {
            refusal = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Origin lookup order: a tenure record for this same route, then dispatcher ownership (Npc),
    /// then Schedule, else Human.
    /// </summary>
    string? RememberedPhysicalRouteOrigin(Guid routeId, Guid? tenure)
    {
        if (tenure is { } token
            && physicalRouteOrigins.TryGetValue(token, out var row)
            && row.RouteId == routeId)
            return row.Origin;
        if (dispatchRoutes?.DispatcherOwned(routeId) == true) return "Npc";
        // A processed run that holds the route contributed to its existence.
        return scheduleRuns.Values.Any(row => row.HoldsRoute(routeId))
            ? "Schedule"
            : "Human";
    }

    void RememberPhysicalRouteOrigin(
        Guid routeId,
        Guid tenure,
        Guid trainId,
        Guid consistId,
        string origin)
        => RememberPhysicalRouteOrigin(
            routeId,
            tenure,
            NativePhysicalRouteSubject.Bound(trainId, consistId),
            origin);

    /// <summary>
    /// Keyed by tenure, so remembering again for the same tenure overwrites the earlier origin.
    /// </summary>
    void RememberPhysicalRouteOrigin(
        Guid routeId,
        Guid tenure,
        NativePhysicalRouteSubject subject,
        string origin)
    {
        physicalRouteOrigins[tenure] = new(
            routeId,
            subject.TrainId,
            subject.ConsistId,
            origin);
    }

    /// <summary>
    /// Without route control every remembered origin is dropped. Otherwise only tenures of claims
    /// that still hold resources are kept.
    /// </summary>
    void PrunePhysicalRouteOrigins()
    {
        if (dispatchRoutes is null)
        {
            physicalRouteOrigins.Clear();
            return;
        }
        var live = dispatchRoutes.Snapshot().Claims
            .Where(row => RouteClaimPolicy.ClaimsResources(row.Value.Phase)
                          && row.Value.TenureId is not null)
            .Select(row => row.Value.TenureId!.Value)
            .ToHashSet();
        foreach (var stale in physicalRouteOrigins.Keys.Where(row => !live.Contains(row)).ToArray())
            physicalRouteOrigins.Remove(stale);
    }

    /// <summary>
    /// Does nothing when route control is inactive. A missing decision passes no provenance and
    /// empty evidence.
    /// </summary>
    void RestrictPhysicalRoute(
        Guid routeId,
        Guid tenure,
        string reason,
        NativeRouteOperatingRuleDecision? decision)
        => dispatchRoutes?.SetOperatingRuleRestriction(
            Scope.RuntimeId,
            routeId,
            tenure,
            reason,
            decision?.Provenance,
            decision?.Evidence ?? [],
            out _);

    void ClearReconciledPhysicalRouteRestriction(Guid routeId, Guid tenure)
        => dispatchRoutes?.ClearOperatingRuleRestriction(
            Scope.RuntimeId,
            routeId,
            tenure,
            out _);

    /// <summary>
    /// Only these two phases count as setting the route, which is when rules may read switch
    /// positions.
    /// </summary>
    static bool BeingSet(SignalRoutePhase phase)
        => phase is SignalRoutePhase.Established or SignalRoutePhase.RequestedApproved;

    /// <summary>
    /// Checks every resource-holding claim that has a tenure. Order: automation authority, rules
    /// for unbound requests, train resolution, dispatcher claim consistency, assignment and
    /// dispatcher rules, then route rules. The first failing check restricts the claim and moves to
    /// the next one. This pass never clears a restriction.
    /// </summary>
    void ReevaluatePhysicalRouteRules()
    {
        if (dispatchRoutes is null) return;
        var state = world.Capture();
        var snapshot = dispatchRoutes.Snapshot();
        foreach (var (routeId, route) in snapshot.Claims)
        {
            if (!RouteClaimPolicy.ClaimsResources(route.Phase)) continue;
            if (route.TenureId is not { } tenure) continue;
            if (PhysicalAutomationRouteAuthorityReason(routeId) is { } authority)
            {
                RestrictPhysicalRoute(routeId, tenure, authority, null);
                continue;
            }
            // An empty train id marks an unbound request, which is judged by route rules only.
            if (route.TrainId.Length == 0)
            {
                var origin = RememberedPhysicalRouteOrigin(routeId, tenure);
                var requestRefusal = PhysicalRouteRuleRefusal(
                    routeId,
                    NativePhysicalRouteSubject.Unbound,
                    origin,
                    state,
                    BeingSet(route.Phase),
                    out var requestDecision);
                if (requestRefusal is not null)
                    RestrictPhysicalRoute(routeId, tenure, requestRefusal, requestDecision);
                continue;
            }
            // A bound claim whose consist no longer maps to exactly one placed train is restricted
            // until placement is resolved.
            if (!TryActualTrain(state, route.TrainId, out var trainId, out var consistId))
            {
                RestrictPhysicalRoute(
                    routeId,
                    tenure,
                    "native_physical_train_placement_required",
                    null);
                continue;
            }
            if (snapshot.DispatcherClaims.TryGetValue(routeId, out var dispatcherClaim))
            {
                // The dispatcher claim must still belong to this route controller and match the
                // route and train, and its assignment must be current.
                if (!ReferenceEquals(dispatcherClaim.Owner, dispatchRoutes)
                    || dispatcherClaim.RouteId != routeId
                    || dispatcherClaim.TrainId != route.TrainId
                    || !dispatcherClaim.Assignment.IsCurrent)
                {
                    RestrictPhysicalRoute(
                        routeId,
                        tenure,
                        "dispatcher_route_claim_changed",
                        null);
                    continue;
                }
                if (dispatcherClaim.Assignment.Refusal(
                        Scope.RuntimeId,
                        Scope.LayoutId,
                        "route",
                        routeId.ToString("D")) is { } staleAssignment)
                {
                    RestrictPhysicalRoute(routeId, tenure, staleAssignment, null);
                    continue;
                }
                // The dispatcher rules judge the route as a route command stamped with the current
                // dispatch revision.
                var rule = new SimulationDispatchCommand(
                    SessionId,
                    dispatchRevision,
                    "route",
                    routeId.ToString("D"),
                    trainId,
                    null);
                // Skipped entirely when no dispatcher rules are present. Any rejection restricts
                // the route.
                if (physicalDispatcherRules?.Evaluate(
                        dispatcherClaim.Assignment,
                        rule,
                        state,
                        ControlSnapshot(),
                        world.ManualTurnouts.Snapshot() with { Positions = ControlPointPositions() },
                        snapshot,
                        controlSignals!.Holds.Snapshot(),
                        PhysicalOperatingTime(OwnerNow())) is { } rejection)
                {
                    RestrictPhysicalRoute(routeId, tenure, rejection, null);
                    continue;
                }
            }
            // A null refusal means the rules allow the route, so the claim is left as it is.
            if (PhysicalRouteRuleRefusal(
                    routeId,
                    trainId,
                    RememberedPhysicalRouteOrigin(routeId, tenure),
                    state,
                    BeingSet(route.Phase),
                    out var routeDecision) is not { } refusal)
                continue;
            RestrictPhysicalRoute(
                routeId,
                tenure,
                refusal,
                routeDecision);
        }
        // Pruning after the loop drops origins for tenures that no longer hold resources.
        PrunePhysicalRouteOrigins();
    }

    /// <summary>
    /// Builds admissions for HeldPendingManual claims that have a tenure and no operating-rule
    /// restriction. Claims whose train cannot be resolved are skipped, and refusals are discarded.
    /// The claim's tenure is passed as the claim tenure.
    /// </summary>
    Dictionary<Guid, NativePhysicalRouteAdmission> CaptureHeldPhysicalRouteAdmissions()
    {
        var result = new Dictionary<Guid, NativePhysicalRouteAdmission>();
        if (dispatchRoutes is null) return result;
        var state = world.Capture();
        var snapshot = dispatchRoutes.Snapshot();
        foreach (var (routeId, route) in snapshot.Claims)
        {
            if (route.Phase is not SignalRoutePhase.HeldPendingManual
                || route.TenureId is not { } tenure
                || snapshot.OperatingRuleRestrictedRoutes.Contains(routeId)) continue;
            NativePhysicalRouteSubject subject;
            if (route.TrainId.Length == 0)
            {
                subject = NativePhysicalRouteSubject.Unbound;
            }
            else if (TryActualTrain(state, route.TrainId, out var trainId, out var consistId))
            {
                subject = NativePhysicalRouteSubject.Bound(trainId, consistId);
            }
            else continue;
            if (TryCreatePhysicalRouteAdmission(
                    routeId,
                    subject,
                    RememberedPhysicalRouteOrigin(routeId, tenure),
                    state,
                    out _,
                    tenure) is { } admission) result[routeId] = admission;
        }
        return result;
    }

    /// <summary>
    /// Retires each attempt. The sweep calls this in a finally block so no admission outlives its
    /// sweep.
    /// </summary>
    static void RetirePhysicalRouteAdmissions(
        IEnumerable<NativePhysicalRouteAdmission> admissions)
    {
        foreach (var admission in admissions) admission.RetireAttempt();
    }

    /// <summary>
    /// Restricts the route with the admission's final denial only while the same route controller
    /// still holds a resource-claiming claim with matching identity and a tenure.
    /// </summary>
    void ApplyPhysicalRouteFinalDenial(NativePhysicalRouteAdmission admission)
    {
        if (admission.FinalDenialReason is not { } reason
            || dispatchRoutes is null
            || !ReferenceEquals(admission.Routes, dispatchRoutes)) return;
        if (dispatchRoutes.Snapshot().Claims.TryGetValue(admission.RouteId, out var route)
            && RouteClaimPolicy.ClaimsResources(route.Phase)
            && admission.MatchesClaimIdentity(dispatchRoutes, admission.RouteId, route)
            && route.TenureId is { } tenure)
            RestrictPhysicalRoute(admission.RouteId, tenure, reason, admission.FinalDenial);
    }

    /// <summary>
    /// Runs one interlocking sweep. Under the gate it first re-evaluates rules and then captures
    /// held admissions. Next it sweeps with those admissions, drains the result, and applies final
    /// denials. The admissions are retired even on failure or cancellation.
    /// </summary>
    async Task<string?> SweepPhysicalRoutesObservedAsync(CancellationToken cancellation)
    {
        using var live = NativePhysicalPassScope.Live(
            "the interlocking sweep reads its own live route view and can only refuse sooner");
        Dictionary<Guid, NativePhysicalRouteAdmission> admissions;
        lock (gate)
        {
            ReevaluatePhysicalRouteRules();
            admissions = CaptureHeldPhysicalRouteAdmissions();
        }
        try
        {
            var result = await dispatchRoutes!.SweepAsync(Scope.RuntimeId, cancellation, admissions)
                .ConfigureAwait(false);
            var advisory = await DrainPhysicalRouteSweepAsync(result).ConfigureAwait(false);
            foreach (var admission in admissions.Values) ApplyPhysicalRouteFinalDenial(admission);
            return advisory;
        }
        finally
        {
            RetirePhysicalRouteAdmissions(admissions.Values);
        }
    }
}
