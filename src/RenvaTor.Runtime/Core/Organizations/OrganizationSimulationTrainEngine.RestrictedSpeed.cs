/*
 * Applies restricted-speed rules to simulated trains. ReportRestrictedVisibility stores crew
 * reports of how far ahead they can see. Each tick, BeginRestrictedTick builds a RestrictedTick
 * plan from the train's saved encounters and from new rule matches for its block and requested
 * step. RestrictedSpeedCap and ApplyRestrictedCandidate then lower the movement step until
 * CheckRestricted permits it, so BeginRestrictedTick must run first. Shared state includes the
 * train's scenario fields, formationState.Revision, tickSequence and plan.Refusal; any refusal
 * forces the cap to zero.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Records what a crew member reports seeing ahead at restricted speed. A scenario report sets
    /// the visible distance for the train's current formation and direction; an encounter report
    /// sets it on the encounter it names, at that encounter's generation. A revoke clears either.
    /// The report must be made from a span the train occupies.
    /// </summary>
    internal NativeSimulationTrainResult ReportRestrictedVisibility(Guid trainId, Guid reporter,
        RenvaTor.Runtime.Contracts.SimulationRestrictedReport? report)
    {
        // The lookup, the checks and the writes to train and encounter fields all happen under
        // gate, so they form one step for any other code that takes the same lock.
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train)) return Result("simulation_train_unknown");
            // Rejects a missing report or reporter, and a non-revoke with no distance. A distance
            // must be finite, above zero and at most 100,000,000 mm; this applies to revokes too
            // when they carry one. Encounter reports must name an encounter: 0 or NaN fail, 250000
            // passes.
            if (report is null || reporter == Guid.Empty
                || report.VisibleDistanceMm is { } reported
                    && (!double.IsFinite(reported) || reported <= 0 || reported > 100_000_000d)
                || !report.Revoke && report.VisibleDistanceMm is null
                || !report.Scenario && report.EncounterId == Guid.Empty)
                return Result("simulation_request_invalid");
            // An unplaced train has no spans, so no report location could match.
            if (train.Footprint.Count == 0) return Result("simulation_placement_required");
            // Spans may run in either direction, so each is normalised with Min/Max and widened by
            // Epsilon. A span From 5000 To 2000 accepts offset 3000. A stated direction must equal
            // the train's current one.
            if (report.Forward is { } forward && forward != train.Forward
                || !train.Footprint.Any(span => span.EdgeId == report.EdgeId
                    && report.OffsetMm >= Math.Min(span.FromMm, span.ToMm) - Epsilon
                    && report.OffsetMm <= Math.Max(span.FromMm, span.ToMm) + Epsilon))
                return Result("restricted_evidence_changed");
            // A revoke clears the distance and the observer together.
            var distance = report.Revoke ? null : report.VisibleDistanceMm;
            var observer = report.Revoke ? (Guid?)null : reporter;
            if (report.Scenario)
            {
                train.ScenarioVisibilityMm = distance;
                train.ScenarioObserver = observer;
                // Stamps the formation revision and direction so that BeginRestrictedTick discards
                // this report once either changes.
                train.ScenarioFormation = formationState.Revision;
                train.ScenarioForward = train.Forward;
                return Result();
            }
            // The generation must match. BeginRestrictedTick raises it when direction or formation
            // changes, so a report made against an older generation is refused.
            var encounter = train.RestrictedEncounters.FirstOrDefault(row => row.Saved.EncounterId == report.EncounterId);
            if (encounter is null || encounter.Saved.Generation != report.Generation)
                return Result("restricted_evidence_changed");
            encounter.VisibleDistanceMm = distance;
            encounter.Reporter = observer;
            return Result();
        }
    }

    private RestrictedTick BeginRestrictedTick(Train train, DateTimeOffset at,
        NativeRuleEvaluationBudget budget)
    {
        // The plan gathers this tick's encounters and the first refusal that any step records.
        RestrictedTick plan = new();
        // A scenario report holds only for the formation and direction it was made under.
        if (train.ScenarioFormation != formationState.Revision ||
            train.ScenarioForward != train.Forward)
        {
            train.ScenarioVisibilityMm = null;
            train.ScenarioObserver = null;
        }
        foreach (RestrictedEncounter existing in train.RestrictedEncounters)
        {
            // Per-tick fields restart: Seen starts as the saved Passed flag, distance is zero and
            // passage is not admitted.
            RestrictedEncounter item = existing.Copy();
            item.Seen = item.Saved.Passed;
            item.DistanceMm = 0d;
            item.PassageAdmitted = false;
            // A direction or formation change voids the report, the reporter and stop credit, and
            // raises the generation; checked overflow throws. An unpassed encounter is then
            // dropped from the plan. A passed one stays and refuses the tick.
            if (item.Saved.Forward != train.Forward ||
                item.Saved.FormationRevision != formationState.Revision)
            {
                item.VisibleDistanceMm = null;
                item.Reporter = null;
                item.StopCompleted = false;
                item.Saved = item.Saved with
                {
                    Generation = checked(item.Saved.Generation + 1L),
                    Forward = train.Forward,
                    FormationRevision = formationState.Revision
                };
                if (!item.Saved.Passed)
                    continue;
                plan.Refusal = "restricted_speed_location_changed";
            }
            // A speed-change encounter lasts only while the requested step is above 1 and equals
            // its saved step. If the saved step is 4 and the request is now 3, it is dropped.
            if (item.Saved.TriggerType == "TrainSpeedChanged" &&
                (train.RequestedStep <= 1 ||
                 item.Saved.RequestedStep != train.RequestedStep))
            {
                continue;
            }
            // A block-entry encounter lasts only while that block is occupied.
            if (item.Saved.TriggerType == "TrainEnteredBlock" &&
                !Occupied(train).Contains(item.Saved.TargetId))
            {
                continue;
            }
            // A passed turnout encounter ends once no footprint edge starts or ends at the turnout
            // node.
            if (item.Saved.Passed && item.Saved.TriggerType == "TurnoutPositionChanged" &&
                train.Footprint.All(span =>
                    edges[span.EdgeId].SourceNodeId != item.Saved.TargetId &&
                    edges[span.EdgeId].TargetNodeId != item.Saved.TargetId))
            {
                continue;
            }
            // Passed encounters are re-checked against current rules. An unresolved result refuses
            // the tick but keeps the item, and so does a null decision when no rules are loaded. A
            // false match drops it. A match narrows requirements to the rule ids saved at
            // creation.
            if (item.Saved.Passed)
            {
                NativeSimulationGoverningSignalSpeed? signal = item.Saved.Signal;
                if (signal is not null)
                {
                    NativeRestrictedSpeedDecision? decision =
                        RestrictedSignalDecision(signal, at, budget);
                    if (decision?.Matched is null)
                        plan.Refusal = decision?.Reason ?? "restricted_speed_rule_unresolved";
                    else if (decision.Matched == false)
                        continue;
                    else
                        item.Requirements = decision.Requirements.Where(row =>
                            item.Saved.RuleIds.Contains(row.RuleId)).ToImmutableArray();
                }
            }
            // A passed encounter with a saved signal and a block trigger goes through both
            // evaluations. Any InvalidDataException here becomes the refusal text.
            if (item.Saved.Passed && item.Saved.TriggerType == "TrainEnteredBlock")
            {
                try
                {
                    NativeRestrictedSpeedDecision? decision =
                        RestrictedBlockDecision(item.Saved.TargetId, at, budget);
                    if (decision?.Matched is null)
                        plan.Refusal = decision?.Reason ?? "restricted_speed_rule_unresolved";
                    else if (decision.Matched == false)
                        continue;
                    else
                        item.Requirements = decision.Requirements.Where(row =>
                            item.Saved.RuleIds.Contains(row.RuleId)).ToImmutableArray();
                }
                catch (InvalidDataException ex)
                {
                    plan.Refusal = ex.Message;
                }
            }
            if (item.Saved.Passed && item.Saved.TriggerType == "TurnoutPositionChanged")
            {
                NativeRestrictedSpeedDecision? decision =
                    RestrictedTurnoutDecision(item.Saved.TargetId,
                        item.Saved.TurnoutFeedbackConfirmed, at, budget);
                if (decision?.Matched is null)
                    plan.Refusal = decision?.Reason ?? "restricted_speed_rule_unresolved";
                else if (decision.Matched == false)
                    continue;
                else
                    item.Requirements = decision.Requirements.Where(row =>
                        item.Saved.RuleIds.Contains(row.RuleId)).ToImmutableArray();
            }
            // Passed encounters not tied to a signal aspect sample standstill at distance 0. This
            // can grant stop credit before any new observation this tick.
            if (item.Saved.Passed &&
                item.Saved.TriggerType != "SignalAspectChanged")
                SampleRestrictedStandstill(train, item, 0d);
            plan.Encounters.Add(item);
        }
        // Without a rule set, only the carried encounters are kept and nothing new is observed.
        if (restrictedSpeedRules is null)
            return plan;
        if (train.CurrentBlockId != Guid.Empty)
            ObserveRestrictedBlock(train, plan, train.CurrentBlockId, null, 0d, at,
                budget, entered: true);
        // Rules are evaluated against each block the requested step and direction would involve.
        // Every match is recorded as already passed.
        if (train.RequestedStep > 1)
        {
            IReadOnlyList<NativeSimulationTrainMovementFacts> requestedFacts =
                CaptureTrainMovementFacts(train, train.RequestedStep, train.RequestedForward).ToList();
            foreach (NativeSimulationTrainMovementFacts candidate in requestedFacts)
            {
                NativeRestrictedSpeedDecision decision = restrictedSpeedRules.Evaluate(
                    new NativeRestrictedRuleFacts("TrainSpeedChanged",
                        candidate.BlockId, candidate.ToContext(at)), at,
                    MovementRuleScope(candidate.BlockId, at), budget);
                ObserveRestrictedDecision(train, plan, decision, "TrainSpeedChanged",
                    candidate.BlockId, null, null, 0d, passed: true);
            }
        }
        return plan;
    }

    private NativeRestrictedSpeedDecision? RestrictedSignalDecision(
        NativeSimulationGoverningSignalSpeed signal, DateTimeOffset at,
        NativeRuleEvaluationBudget budget)
    {
        // A null result tells callers that no rules are loaded. BeginRestrictedTick turns it into
        // an unresolved refusal.
        if (restrictedSpeedRules is null)
            return null;
        var observation = new NativeSignalRuleFacts(signal.SignalNodeId,
            signal.AspectCode, signal.AspectName, signal.MaxSpeedMph, signal.IsStop,
            signal.IsAbsolute, signal.Held, signal.SystemCode);
        return restrictedSpeedRules.Evaluate(
            NativeRestrictedRuleFacts.FromSignal(observation, at), at,
            MovementRuleScope(signal.SignalNodeId, at), budget);
    }

    /// <summary>
    /// Returns null with no refusal for a null decision and for a false match. An unresolved match
    /// refuses the tick. Otherwise it reuses or creates the encounter and refreshes it.
    /// </summary>
    private RestrictedEncounter? ObserveRestrictedDecision(Train train, RestrictedTick plan,
        NativeRestrictedSpeedDecision? decision, string trigger, Guid target,
        Guid? outgoing, NativeSimulationGoverningSignalSpeed? signal, double distance,
        bool passed = false)
    {
        if (decision is null)
            return null;
        if (decision.Matched is null)
        {
            plan.Refusal = decision.Reason ?? "restricted_speed_rule_unresolved";
            return null;
        }
        if (decision.Matched == false)
            return null;
        // Rule ids are sorted so that reuse does not depend on the order the rules matched in.
        ImmutableArray<Guid> ids = decision.Requirements.Select(row => row.RuleId)
            .Order().ToImmutableArray();
        // Reuse needs the same trigger, target, outgoing edge, direction, rule set, catalog digest
        // and signal aspect. Any difference creates a separate encounter.
        RestrictedEncounter? item = plan.Encounters.FirstOrDefault(row =>
            row.Saved.TriggerType == trigger && row.Saved.TargetId == target &&
            row.Saved.OutgoingEdgeId == outgoing && row.Saved.Forward == train.Forward &&
            row.Saved.RuleIds.SequenceEqual(ids) &&
            row.Saved.SourceDigest == decision.Provenance.SelectedCatalogDigest &&
            SameRestrictedAspect(row.Saved.Signal, signal));
        if (item is null)
        {
            // The limit of 64 counts every encounter in the plan, carried ones included.
            if (plan.Encounters.Count >= 64)
            {
                plan.Refusal = "restricted_speed_encounter_capacity";
                return null;
            }
            // New encounters start at generation 1 and carry the tick about to run, tickSequence +
            // 1. They keep a requested step only for speed triggers, and a designated target only
            // inside the occupied envelope.
            item = new RestrictedEncounter
            {
                Saved = new NativeSimulationRestrictedCheckpoint(Guid.NewGuid(), 1L,
                    trigger, target, outgoing, train.Forward, passed, false,
                    formationState.Revision, decision.Provenance.SelectedCatalogDigest,
                    signal, ids,
                    trigger == "TrainSpeedChanged" ? train.RequestedStep : null,
                    RestrictedOccupiedEnvelope(train) ?
                        FreightApproachCut(train) : null,
                    tickSequence + 1L)
            };
            // New encounters take the train's current scenario report.
            item.VisibleDistanceMm = train.ScenarioVisibilityMm;
            item.Reporter = train.ScenarioObserver;
            plan.Encounters.Add(item);
        }
        // Unlike re-evaluation in BeginRestrictedTick, all matched requirements are kept here.
        item.Requirements = decision.Requirements;
        item.DistanceMm = distance;
        item.Seen = true;
        // The first line marks a passage. The second fills in PassedTick for an encounter already
        // saved as passed without one.
        if (passed && !item.Saved.Passed)
            item.Saved = item.Saved with { Passed = true, PassedTick = tickSequence + 1L };
        if (passed && item.Saved.PassedTick is null)
            item.Saved = item.Saved with { PassedTick = tickSequence + 1L };
        SampleRestrictedStandstill(train, item, distance);
        return item;
    }

    private void SampleRestrictedStandstill(Train train, RestrictedEncounter item,
        double distance)
    {
        // Movement above step 1 before passing is remembered across ticks.
        if (!item.Saved.Passed && train.EffectiveStep > 1)
            item.SawApproachMovement = true;
        // By && precedence: permissive when passed on a non-signal trigger, or when unpassed and
        // either within 1 mm (+Epsilon) or after approach movement. An unpassed encounter 500 mm
        // away with no prior movement gets no stop credit.
        bool permissive = item.Saved.Passed &&
                          item.Saved.TriggerType != "SignalAspectChanged" ||
                          !item.Saved.Passed &&
                          (distance <= 1d + Epsilon || item.SawApproachMovement);
        // Stop credit needs step at most 1 and zero resolved speed. StoppedTick keeps its first
        // value.
        if (!item.StopCompleted && permissive && train.EffectiveStep <= 1 &&
            ResolveMotion(train, train.EffectiveStep, train.Forward, true).Speed == 0d)
        {
            item.StopCompleted = true;
            item.Saved = item.Saved with
            { StoppedTick = item.Saved.StoppedTick ?? tickSequence + 1L };
        }
    }

    /// <summary>
    /// Two nulls match and one null never does; otherwise every listed field must be equal.
    /// </summary>
    private static bool SameRestrictedAspect(
        NativeSimulationGoverningSignalSpeed? left,
        NativeSimulationGoverningSignalSpeed? right) =>
        left is null == right is null && (left is null || right is not null &&
                                          left.SignalNodeId == right.SignalNodeId &&
                                          left.OutgoingEdgeId == right.OutgoingEdgeId &&
                                          left.AspectCode == right.AspectCode &&
                                          left.AspectName == right.AspectName &&
                                          left.IsStop == right.IsStop &&
                                          left.Held == right.Held &&
                                          left.SystemCode == right.SystemCode &&
                                          left.MaxSpeedMph == right.MaxSpeedMph);

    private NativeRestrictedMovementEvaluation CheckRestricted(Train train,
        RestrictedEncounter item, int step, double available, bool passageEnvelope = true,
        bool nextSignalKnown = false, bool? nextSignalPermitsPassage = null)
    {
        // The envelope is stopping distance plus one fixed period of travel. With Stopping 12000,
        // Speed 2000 and a 0.1 s period, it is 12200. It is null if stopping is infinite or at the
        // maximum, or if a step above 1 yields zero speed.
        Motion motion = ResolveMotion(train, step, train.Forward, remember: true);
        double? requiredEnvelope = double.IsFinite(motion.Stopping) &&
                                   motion.Stopping < double.MaxValue && (step <= 1 || motion.Speed > 0d) ?
            motion.Stopping + motion.Speed * FixedStepClock.Period.TotalSeconds : null;
        // Hostler ownership takes precedence. A freight approach cut or a coupling pair counts as
        // Coupling.
        string envelopeReason = hostlerOwners.ContainsKey(train.Id) ? "Hostler" :
            FreightApproachCut(train) is not null || compositionState.PairOf(train.Id) is not null ?
                "Coupling" : "Normal";
        // An OccupiedTargetEntry requirement leaves the passage envelope open only when the
        // designated target is the current approach cut and the occupied envelope holds.
        passageEnvelope = passageEnvelope && (!item.Requirements.Any(row =>
            row.Parameters.PassagePermission == "OccupiedTargetEntry") ||
                                              item.Saved.DesignatedTargetId == FreightApproachCut(train) &&
                                              RestrictedOccupiedEnvelope(train));
        NativeRestrictedMovementEvaluation evaluation = NativeRestrictedSpeedRules.Check(
            item.Requirements, new NativeRestrictedMovementEvidence(item.StopCompleted,
                item.VisibleDistanceMm, requiredEnvelope, available, envelopeReason,
                nextSignalKnown,
                PassageEnvelopeAvailable: passageEnvelope,
                DesignatedTargetKnown: item.Saved.DesignatedTargetId is { } designated &&
                                        FreightApproachCut(train) == designated &&
                                        RestrictedOccupiedEnvelope(train),
                ExpectedNextSignalPermitsPassage: nextSignalPermitsPassage));
        // A pending observation renewal always refuses and clears passage permission, whatever the
        // rules allowed.
        if (item.ObservationRenewalRequired)
        {
            return evaluation with
            {
                Permitted = false,
                Reason = "restricted_speed_observation_renewal_required",
                MissingObligations = evaluation.MissingObligations.Add(
                    "restricted_speed_observation_renewal_required"),
                PassagePermission = null
            };
        }
        // A release at DesignatedTarget needs a designated target that is still the current cut
        // inside the occupied envelope.
        bool targetRelease = item.Requirements.Any(row =>
            row.Parameters.ReleaseAt == "DesignatedTarget" &&
            (item.Saved.DesignatedTargetId is not { } target ||
             FreightApproachCut(train) != target ||
             !RestrictedOccupiedEnvelope(train)));
        // BlockExit releases need a target that is a known block. TurnoutClear releases need a
        // turnout trigger.
        bool unanchoredRelease = item.Requirements.Any(row =>
            row.Parameters.ReleaseAt == "BlockExit" &&
                !blocks.Contains(item.Saved.TargetId) ||
            row.Parameters.ReleaseAt == "TurnoutClear" &&
            item.Saved.TriggerType != "TurnoutPositionChanged");
        if (!(targetRelease || unanchoredRelease))
            return evaluation;
        return evaluation with
        {
            Permitted = false,
            Reason = "restricted_speed_release_target_required",
            MissingObligations = evaluation.MissingObligations.Add(
                "restricted_speed_release_target_required"),
            PassagePermission = null
        };
    }

    private int RestrictedSpeedCap(Train train, RestrictedTick plan, int maximum,
        double available, IReadOnlyList<SignalEncounter> signals, out string? reason)
    {
        // Any refusal recorded during the tick forces a stop.
        reason = plan.Refusal;
        if (reason is not null)
            return 0;
        // maximum carries from one encounter to the next, so each encounter starts from the cap
        // left by earlier ones.
        foreach (RestrictedEncounter item in plan.Encounters.Where(row => row.Seen))
        {
            foreach (NativeRestrictedRequirement requirement in item.Requirements)
            {
                if (requirement.Parameters.MaximumStep is { } requiredStep)
                    maximum = Math.Min(maximum, requiredStep);
                maximum = ApplyMovementSpeed(train, maximum,
                    requirement.Parameters.MaximumSpeedMph is { } limit
                        ? (double)limit : null);
            }
            if (item.Saved.Passed || item.PassageAdmitted)
            {
                SignalEncounter? nextPreview = RestrictedNextSignal(item, signals);
                bool? targetPermits = nextPreview is not null ?
                    RestrictedPreparedTargetPermissive(nextPreview) : null;
                // When a next signal is expected and the previewed one is not confirmed
                // permissive, the available distance ends 1 mm short of it. At 800 mm that leaves
                // 799.
                double cappedAvailable = item.Requirements.Any(row =>
                    row.Parameters.ExpectedNextSignal is not null) &&
                    nextPreview is not null && targetPermits != true ?
                    Math.Min(available, Math.Max(0d, nextPreview.DistanceMm - 1d)) :
                    available;
                // Steps down one at a time from maximum. From 5, permission at 3 stops the loop at
                // 3. reason keeps the last failure seen.
                while (maximum > 1)
                {
                    NativeRestrictedMovementEvaluation check = CheckRestricted(train,
                        item, maximum, cappedAvailable, true,
                        nextPreview is not null, targetPermits);
                    item.Missing = check.MissingObligations;
                    if (check.Permitted)
                        break;
                    reason = check.Reason;
                    // Only reduce speed for an unavailable physical view.
                    if (check.MissingObligations.Any(value =>
                            value is not "restricted_speed_visibility_insufficient" and
                            not "restricted_speed_stopping_distance_insufficient"))
                    {
                        maximum = 0;
                        break;
                    }
                    maximum--;
                }
                // Step 1 is not accepted as a restricted crawl here and becomes 0.
                if (maximum == 1)
                    maximum = 0;
            }
        }
        return maximum;
    }

    private int ApplyRestrictedCandidate(Train train, RestrictedTick plan, int candidate,
        double available, IReadOnlyList<SignalEncounter> signals, DateTimeOffset at,
        NativeRuleEvaluationBudget budget, out string? reason)
    {
        reason = null;
        // Steps of 1 or less and runs without rules pass through unchanged.
        if (candidate <= 1 || restrictedSpeedRules is null)
            return candidate;
        // A lower step can involve other blocks, so rules are observed again at each new
        // candidate. It ends when the cap holds: 6 capped to 4, then 4 holds, returns 4. Dropping
        // to 1 or less ends at 0.
        while (candidate > 1)
        {
            IReadOnlyList<NativeSimulationTrainMovementFacts> facts =
                CaptureTrainMovementFacts(train, candidate, train.Forward).ToList();
            foreach (NativeSimulationTrainMovementFacts candidateFacts in facts)
            {
                NativeRestrictedSpeedDecision decision = restrictedSpeedRules.Evaluate(
                    new NativeRestrictedRuleFacts("TrainSpeedChanged",
                        candidateFacts.BlockId, candidateFacts.ToContext(at)), at,
                    MovementRuleScope(candidateFacts.BlockId, at), budget);
                ObserveRestrictedDecision(train, plan, decision, "TrainSpeedChanged",
                    candidateFacts.BlockId, null, null, 0d, passed: true);
            }
            int capped = RestrictedSpeedCap(train, plan, candidate, available,
                signals, out reason);
            if (capped == candidate)
                return candidate;
            candidate = capped;
        }
        return 0;
    }

    private static SignalEncounter? RestrictedNextSignal(
        RestrictedEncounter item, IReadOnlyList<SignalEncounter> signals)
    {
        // Once bound, only that exact signal and edge count. If it is absent from the list, the
        // result is null.
        if (item.Saved.PreparedStopSignalNodeId is { } bound &&
            item.Saved.PreparedStopOutgoingEdgeId is { } outgoing)
            return signals.FirstOrDefault(row =>
                row.Observation.SignalNodeId == bound &&
                row.Observation.OutgoingEdgeId == outgoing);
        // Takes the first signal in list order that is not the encounter's own target. Before
        // passage, it must also lie beyond the encounter distance.
        SignalEncounter? target = signals.FirstOrDefault(row =>
            row.Observation.SignalNodeId != item.Saved.TargetId &&
            (item.Saved.Passed || row.DistanceMm > item.DistanceMm + Epsilon));
        // Binding happens only when a requirement expects a next signal, so later ticks keep the
        // same signal.
        if (target is not null && item.Requirements.Any(row =>
                row.Parameters.ExpectedNextSignal is not null))
            item.Saved = item.Saved with
            {
                PreparedStopSignalNodeId = target.Observation.SignalNodeId,
                PreparedStopOutgoingEdgeId = target.Observation.OutgoingEdgeId
            };
        return target;
    }

    /// <summary>
    /// Besides the stop-target check, dispatch must hold an entry for the signal and edge that
    /// neither stops nor holds. Its governing speed must be this same observation object; an equal
    /// copy does not count.
    /// </summary>
    private bool RestrictedPreparedTargetPermissive(SignalEncounter target) =>
        PreparedStopTargetPermissive(target.Observation) &&
        dispatchMovement is not null &&
        dispatchMovement.Signals.TryGetValue((target.Observation.SignalNodeId,
            target.Observation.OutgoingEdgeId), out OrganizationSimulationDispatchRestriction nextDispatch) &&
        !nextDispatch.Stop && !nextDispatch.IndependentHold &&
        ReferenceEquals(nextDispatch.GoverningSpeed, target.Observation);
}
