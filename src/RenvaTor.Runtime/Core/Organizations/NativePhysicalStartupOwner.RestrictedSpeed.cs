/*
 * Tracks restricted-speed encounters for claimed trains and turns them into admissions that
 * movements must pass. CaptureRestricted walks the path ahead, evaluates the nearest uniquely
 * directed signal with authored speed facts, and creates, updates or retires the matching
 * encounter in restrictedEncounters before projecting every open encounter through
 * CaptureRestrictedEncounter. ReportRestrictedAsync applies human reports under the mutation
 * semaphore and then the gate lock, appending each to the encounter's report ledger and raising
 * restrictedSavePending, controlRevision and revision. Snapshot helpers read the same dictionary
 * for display, and CanRenewPassedStop checks a saved recovery record against the train's exact
 * position and a fresh evaluation.
 */
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core.Organizations;


internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Called per capture of a train's path; the encounter dictionary is mutated here, so the open
    /// encounters returned reflect this capture's nearest signal.
    /// </summary>
    private ImmutableArray<NativePhysicalRestrictedAdmission> CaptureRestricted(
        PhysicalTrainControl train, bool forward, NativePhysicalWorldSnapshot worldState)
    {
        // Runs before any read of restrictedEncounters below.
        LoadRestricted();
        // Built once from the definition and reused on later captures.
        physicalRestrictedPath ??= new NativePhysicalRestrictedPath(input.Definition);
        // One operating instant serves the territory capture, the evaluation and every admission
        // of this call.
        var at = PhysicalOperatingTime(OwnerNow());
        // Runs before the current encounter is looked up, so that lookup only sees what remains.
        RetireReachedRestrictedTargets(train);
        var visits = physicalRestrictedPath.Capture(
            train.Position,
            forward,
            ControlPointPositions(),
            NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition, worldState, train.Definition.TrainId));
        CaptureRestrictedTerritory(train, worldState, visits, at);
        // The first visit with exactly one matching signal wins; visits with no signal or an
        // ambiguous pair are skipped.
        var nearest = visits.Select(visit =>
                (Visit: visit,
                    Signal: DirectedRestrictedSignal(visit, controlSignalLimits)))
            .FirstOrDefault(row => row.Signal is not null);
        // Only a signal-triggered encounter still in approach is a candidate for reuse; encounters
        // from other triggers are left to the return query.
        var current = restrictedEncounters.Values.FirstOrDefault(row =>
            row.State.TrainId == train.Definition.TrainId &&
            row.State.Stage == "approach" &&
            row.State.TriggerType == "SignalAspectChanged");
        // With no directed signal or no authored facts, the current encounter is left exactly as
        // it was.
        if (nearest.Signal?.AuthoredSpeed?.Facts is { } facts)
        {
            var decision = EvaluateRestricted(facts, at);
            // Same signal, both edges and direction means the train is still approaching the same
            // encounter, so it is updated rather than replaced.
            if (current is not null &&
                current.State.Stage == "approach" &&
                current.State.SignalId == nearest.Visit.NodeId &&
                current.State.IncomingEdgeId == nearest.Visit.IncomingEdgeId &&
                current.State.OutgoingEdgeId == nearest.Visit.OutgoingEdgeId &&
                current.State.Forward == forward)
            {
                // A new match result, reason, catalog or requirement list drops reported evidence
                // and released rules, since both answered the old requirements; facts are
                // refreshed after the decision so the catalog digest follows it.
                if (!SameRestrictedDecision(current.Decision, decision))
                {
                    current.Revoke();
                    current.State = current.State with {
                        ReleasedRuleIds = ImmutableArray<Guid>.Empty
                    };
                    current.Decision = decision;
                    UpdateRestrictedFacts(current, facts);
                }
                // Compared by reference, so a different facts object counts as a change even when
                // its values are equal.
                if (!ReferenceEquals(RestrictedFacts(current.State), facts))
                {
                    current.Changed();
                    UpdateRestrictedFacts(current, facts);
                }
                // Distance is refreshed on every capture while the encounter is reused.
                current.Distance = nearest.Visit.DistanceMm;
            }
            else
            {
                // A different signal, edge or direction retires the previous encounter; it stays
                // in the dictionary but drops out of the open stages.
                if (current is not null)
                {
                    current.Revoke();
                    current.State = current.State with { Stage = "retired" };
                }
                // Matched is true or unknown here; only an explicit false creates no encounter.
                if (decision.Matched != false)
                {
                    // The first non-terminal schedule run of this very train that has a stop
                    // target supplies the designated target fields; none leaves them null.
                    var run = scheduleRuns.Values.FirstOrDefault(row =>
                        ReferenceEquals(row.Train, train) &&
                        !row.Terminal && row.Leg.StopTarget is not null);
                    // New encounters start at revision 1 with a fresh encounter id and an empty
                    // report ledger.
                    var state = new NativePhysicalRestrictedState(
                        train.Definition.TrainId, SessionId, Guid.NewGuid(), 1, facts.SignalId,
                        nearest.Visit.IncomingEdgeId, nearest.Visit.OutgoingEdgeId.Value, forward, "approach",
                        facts.Aspect, facts.AspectName, facts.MaxSpeedMph, facts.IsStop,
                        facts.IsAbsolute, facts.Held, facts.SystemCode,
                        decision.Provenance.SelectedCatalogDigest, []) with
                    {
                        ProtectedBlockId = visits.SkipWhile(row => row != nearest.Visit)
                            .FirstOrDefault(row => input.Definition.Blocks
                                .Any(block => block.BlockId == row.NodeId))?.NodeId,
                        DesignatedRunId = run?.Id,
                        DesignatedLegIndex = run?.Index,
                        DesignatedEdgeId = run?.Leg.EntryEdgeId,
                        DesignatedOffsetMm = run?.Leg.StopTarget?.StopOffsetMm
                    };
                    // The measured distance to the nearest visit is set on creation so the first
                    // admission already has it.
                    current = new PhysicalRestrictedEncounter(state, decision)
                    {
                        Distance = nearest.Visit.DistanceMm
                    };
                    // Checked before the new encounter is stored.
                    RequireRestrictedCapacity();
                    restrictedEncounters[state.EncounterId] = current;
                }
                else
                    current = null;
            }
        }
        // Returns an admission for each approach or passed encounter of this train, including ones
        // not touched above; retired ones are excluded.
        return restrictedEncounters.Values.Where(row =>
                row.State.TrainId == train.Definition.TrainId &&
                row.State.Stage is "approach" or "passed")
            .Select(row => CaptureRestrictedEncounter(
                train, forward, worldState, row, visits, at))
            .ToImmutableArray();
    }

    /// <summary>
    /// A human report on one restricted-speed encounter of a claimed train: the train stopped
    /// here, a clearance was seen ahead (with the train seen, if any), a passed stop is renewed,
    /// or earlier reports are revoked. The report must name the encounter's current revision and
    /// come from someone who observes the train; an accepted report changes the encounter (a new
    /// revision and proof), is kept in its report ledger with the fingerprint of the requirements
    /// it answered, and marks the restricted state for saving.
    /// </summary>
    internal async Task<PhysicalControlResult> ReportRestrictedAsync(
        PhysicalControlRequest request, Guid actor, Func<string?> authorization,
        CancellationToken cancellation)
    {
        // Argument and shape checks run before waiting on the semaphore, so malformed requests
        // never queue.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(authorization);
        if (request.TrainId is not { } trainId ||
            !PhysicalControlProtocol.ValidRestrictedReport(request.RestrictedReport))
            return ControlRefused("native_physical_restricted_report_invalid");
        var report = request.RestrictedReport!;
        // Serialises reports with other mutations; the finally block releases it on every return
        // path, including refusals.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Availability and source failures surface as InvalidDataException and are returned as
            // refusals carrying the exception message as the code.
            try
            {
                RequireAvailable();
                RequireSource();
            }
            catch (InvalidDataException error)
            {
                return ControlRefused(error.Message);
            }
            // The delegate yields a refusal code, or null when the actor may proceed.
            if (authorization() is { } refused)
                return ControlRefused(refused);
            // Every check and change below reads or writes state guarded by gate, taken only after
            // the semaphore.
            lock (gate)
            {
                if (!controlActive || controlEnding)
                    return ControlRefused("native_physical_control_inactive");
                if (!controls.TryGetValue(trainId, out var train))
                    return ControlRefused("native_physical_control_claim_required");
                if (!RestrictedObserver(train, actor))
                    return ControlRefused("native_physical_restricted_observer_required");
                // The encounter must exist, belong to this train and still be open; a retired one
                // is refused as unknown.
                if (!restrictedEncounters.TryGetValue(report.EncounterId, out var encounter) ||
                    encounter.State.TrainId != trainId ||
                    encounter.State.Stage is not ("approach" or "passed"))
                    return ControlRefused("native_physical_restricted_encounter_unknown");
                // A report answers the revision its reporter saw; any change since refuses it.
                if (encounter.State.Revision != report.ExpectedRevision)
                    return ControlRefused("native_physical_restricted_revision_changed");
                var now = OwnerNow();
                switch (report.Kind)
                {
                    case "stopped-here":
                        // A stop report needs a physically stopped train and a stage that accepts
                        // stops; for example a passed encounter triggered by a signal aspect
                        // refuses it.
                        if (!PhysicalTrainStopped(train) ||
                            !CanAcceptRestrictedStop(encounter.State.TriggerType, encounter.State.Stage))
                            return ControlRefused("native_physical_restricted_stop_not_accepted");
                        encounter.Changed();
                        encounter.StopReported = true;
                        encounter.StopReporter = actor;
                        encounter.StopAt = now;
                        break;
                    case "renew-passed-stop":
                        // Renewal is allowed only when the saved passed record, position and
                        // decision all still agree.
                        if (!CanRenewPassedStop(train, encounter))
                            return ControlRefused("native_physical_restricted_stop_not_renewable");
                        encounter.Changed();
                        encounter.StopReported = true;
                        encounter.StopReporter = actor;
                        encounter.StopAt = now;
                        break;
                    case "visible-clearance":
                        encounter.Changed();
                        // A later clearance report overwrites the earlier distance, reporter, time
                        // and target train.
                        encounter.RemainingVisible = report.VisibleDistanceMm;
                        encounter.VisibilityReporter = actor;
                        encounter.VisibilityAt = now;
                        encounter.TargetTrain = report.TargetTrainId;
                        break;
                    default:
                        // "revoke": every reported stop, visibility and target fact is dropped.
                        encounter.Revoke();
                        break;
                }
                // A default ImmutableArray cannot be added to, so it is treated as an empty
                // ledger.
                var reports = encounter.State.Reports.IsDefault ? [] : encounter.State.Reports;
                // Sequences continue from the highest present: a ledger holding 1, 2 and 5 gets 6,
                // an empty one gets 1.
                var sequence = reports.IsEmpty ? 1 : reports.Max(row => row.Sequence) + 1;
                encounter.State = encounter.State with
                {
                    Reports = reports.Add(new PhysicalRestrictedReportEvent(
                        sequence, report.EncounterId, SessionId, actor, PhysicalOperatingTime(now),
                        report.Kind, report.VisibleDistanceMm, report.TargetTrainId)
                    {
                        SourceRequirementSha256 = RestrictedRequirementFingerprint(encounter.Decision)
                    })
                };
                // While this is set, every restricted snapshot shows
                // restricted_state_save_required as its reason.
                restrictedSavePending = true;
                Receipt(request, "report-restricted", actor, null, "accepted", null);
                // Receipt is expected to have set controlReceipt; the accepted report is attached
                // to it.
                controlReceipt = controlReceipt! with { RestrictedReport = report };
                controlRevision++;
                revision++;
                return new PhysicalControlResult(true, ControlSnapshot(), null);
            }
        }
        finally
        {
            _ = mutation.Release();
        }
    }

    /// <summary>
    /// Approach accepts a stop for any trigger; passed accepts it except for SignalAspectChanged;
    /// any other stage refuses.
    /// </summary>
    internal static bool CanAcceptRestrictedStop(string trigger, string stage) =>
        stage == "approach" ||
        (stage == "passed" && trigger != "SignalAspectChanged");

    /// <summary>
    /// Taking two is enough to tell one match from many: zero or two-plus matches yield null, so an
    /// ambiguous signal is never chosen.
    /// </summary>
    internal static NativePhysicalManualSignal? DirectedRestrictedSignal(
        NativePhysicalRestrictedVisit visit,
        ImmutableArray<NativePhysicalManualSignal> signals)
    {
        var matches = signals.Where(signal =>
                signal.NodeId == visit.NodeId &&
                signal.IncomingEdgeId == visit.IncomingEdgeId &&
                signal.OutgoingEdgeId == visit.OutgoingEdgeId)
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Returns a filtered copy; the stored decision keeps every requirement, so releases can be
    /// recomputed from it.
    /// </summary>
    private static NativeRestrictedSpeedDecision ActiveRestrictedDecision(
        NativeRestrictedSpeedDecision decision, NativePhysicalRestrictedState state)
    {
        // A sequence requirement that has produced its human report must not
        // rematch the sustained object and block the next branch report.
        return decision with {
            Requirements = decision.Requirements
                .Where(row => !state.ReleasedRuleIds.Contains(row.RuleId))
                .ToImmutableArray()
        };
    }

    /// <summary>
    /// Adds the RuleIds chosen by release to the encounter's released list and retires the
    /// encounter once a matched decision has nothing left unreleased.
    /// </summary>
    private static void ReleaseRestricted(
        PhysicalRestrictedEncounter current,
        Func<NativeRestrictedRequirement, bool> release)
    {
        // Sorted and de-duplicated so the comparison below ignores order: released [b] plus newly
        // chosen a becomes [a, b].
        var released = current.Decision.Requirements
            .Where(release)
            .Select(row => row.RuleId)
            .Concat(current.State.ReleasedRuleIds)
            .Distinct()
            .Order()
            .ToImmutableArray();
        // No new releases means no change mark and no state write.
        if (released.SequenceEqual(current.State.ReleasedRuleIds)) return;
        current.Changed();
        current.State = current.State with {
            ReleasedRuleIds = released
        };
        // Only a decision known to match retires on full release; an unknown match keeps the
        // encounter open.
        if (current.Decision.Matched == true &&
            current.Decision.Requirements.All(row => released.Contains(row.RuleId)))
        {
            current.Revoke();
            current.State = current.State with { Stage = "retired" };
        }
    }

    /// <summary>
    /// Requirement tuples are compared in order, so the same rules in another order count as a
    /// different decision; signal facts are not compared.
    /// </summary>
    private static bool SameRestrictedDecision(
        NativeRestrictedSpeedDecision first, NativeRestrictedSpeedDecision second) =>
        first.Matched == second.Matched && first.Reason == second.Reason &&
        first.Provenance.SelectedCatalogDigest ==
            second.Provenance.SelectedCatalogDigest &&
        first.Requirements.Select(row => (row.RuleId, row.OverrideId,
            row.ActionParamsJson)).SequenceEqual(second.Requirements.Select(row => (
                row.RuleId, row.OverrideId, row.ActionParamsJson)));

    /// <summary>
    /// Copies signal facts into state; the catalog digest comes from the encounter's decision, so
    /// the decision must be set first.
    /// </summary>
    private static void UpdateRestrictedFacts(
        PhysicalRestrictedEncounter current, NativeSignalRuleFacts facts)
    {
        current.State = current.State with {
            Aspect = facts.Aspect,
            AspectName = facts.AspectName,
            SignalMaximumSpeedMph = facts.MaxSpeedMph,
            SignalIsStop = facts.IsStop,
            SignalIsAbsolute = facts.IsAbsolute,
            SignalHeld = facts.Held,
            SignalSystemCode = facts.SystemCode,
            CatalogDigest = current.Decision.Provenance.SelectedCatalogDigest
        };
    }

    /// <summary>
    /// Captures one open encounter of a claimed train as the admission a movement must pass: the
    /// encounter's signal (or trigger target) and edges, whether it was already passed, the clear
    /// distance to it on this capture's path, the still-active decision, the reported evidence, the
    /// encounter's proof and any hold it records. The decision is evaluated again at admission time
    /// on the same facts and scope, so a changed rule source refuses the move.
    /// </summary>
    private NativePhysicalRestrictedAdmission CaptureRestrictedEncounter(
        PhysicalTrainControl train,
        bool forward,
        NativePhysicalWorldSnapshot worldState,
        PhysicalRestrictedEncounter current,
        ImmutableArray<NativePhysicalRestrictedVisit> visits,
        DateTimeOffset at)
    {
        // The scope carries rules, source state, evaluation scope and owner so the Reevaluate
        // delegate can repeat the evaluation later.
        var state = current.State;
        var scope = new RestrictedEvaluationScope
        {
            rules = RestrictedRules,
            sourceState = state,
            scope = RestrictedScope(state.SignalId, at),
            current = current,
            owner = this,
        };
        // Passed encounters no longer measure distance; their admission reports zero and no
        // stopping distance.
        var passed = state.Stage == "passed";
        // The encounter's own target as this capture meets it again; only a measured visit moves
        // the recorded distance.
        var visit = visits.FirstOrDefault(row => row.NodeId == state.SignalId &&
            (state.IncomingEdgeId == Guid.Empty || row.IncomingEdgeId == state.IncomingEdgeId));
        // An unknown distance on the visit keeps the last recorded one rather than clearing it.
        if (!passed && visit is { DistanceKnown: true }) current.Distance = visit.DistanceMm;
        // The first signal past the encounter's own that this path meets directed at the train.
        scope.nextSignal = visits.Where(scope.IsOtherSignal).Select(scope.SignalFor)
            .FirstOrDefault(signal => signal is not null);
        // DesignatedTargetKnown is only ever true or null, never false.
        var evidence = new NativeRestrictedMovementEvidence(
            StopCompleted: current.StopReported,
            RemainingVisibleDistanceMm: current.RemainingVisible,
            AvailableStoppingDistanceMm: passed ? null : current.Distance,
            NextSignalKnown: scope.nextSignal is not null,
            DesignatedTargetKnown: state.DesignatedRunId is not null ? true : null);
        // Kept on the encounter so later steps can see the evidence this admission was built from.
        current.CapturedEvidence = evidence;
        return new NativePhysicalRestrictedAdmission(
            state.EncounterId,
            state.SignalId,
            state.IncomingEdgeId,
            state.OutgoingEdgeId,
            passed,
            passed ? 0 : current.Distance,
            ActiveRestrictedDecision(current.Decision, state),
            evidence,
            current.Proof,
            current.Reason)
        {
            Reevaluate = scope.Evaluate,
            OperatingClock = () => PhysicalOperatingTime(OwnerNow()),
        };
    }

    /// <summary>
    /// Each train is redacted for the given actor under gate, so encounter state cannot change
    /// mid-projection.
    /// </summary>
    internal PhysicalControlSnapshot ProjectRestrictedObserver(
        PhysicalControlSnapshot snapshot, Guid? actor)
    {
        lock (gate)
            return snapshot with {
                Trains = snapshot.Trains.Select(new ControlRedactionScope { actor = actor, owner = this }.Redact).ToImmutableArray()
            };
    }

    /// <summary>
    /// An observer needs a non-empty id, active control with no authorization refusal, and to be
    /// the operator, the train's non-Npc actor, or a conductor assigned to it or to its ground work
    /// that does not require assignment.
    /// </summary>
    private bool RestrictedObserver(PhysicalTrainControl train, Guid actor) =>
        actor != Guid.Empty && controlActive && !controlEnding &&
        controlAuthorization?.Invoke() is null &&
        (actor == controlOperator ||
         (actor == train.Actor && train.ActorOrigin != "Npc") ||
         physicalConductors?.Capture().Any(row =>
             row.TrainId == train.Definition.TrainId &&
             (row.AssignedOperatorId == actor ||
              (row.GroundWork is { AssignmentRequired: false } work &&
               work.AssignedOperatorId == actor))) == true);

    /// <summary>
    /// Approach encounters come first, then by encounter id, so the order is stable between
    /// snapshots.
    /// </summary>
    private ImmutableArray<PhysicalRestrictedSnapshot>
        RestrictedSnapshots(PhysicalTrainControl train) =>
        restrictedEncounters.Values.Where(row =>
                row.State.TrainId == train.Definition.TrainId &&
                row.State.Stage is "approach" or "passed")
            .OrderBy(row => row.State.Stage == "approach" ? 0 : 1)
            .ThenBy(row => row.State.EncounterId)
            .Select(value => RestrictedSnapshot(train, value)).ToImmutableArray();

    /// <summary>
    /// Builds the display view from the active decision, hiding released requirements.
    /// </summary>
    private PhysicalRestrictedSnapshot RestrictedSnapshot(
        PhysicalTrainControl train, PhysicalRestrictedEncounter value)
    {
        var state = value.State;
        var decision = ActiveRestrictedDecision(value.Decision, state);
        var stopped = PhysicalTrainStopped(train);
        // The signal id is shown only for signal-triggered encounters; block-entry encounters show
        // their own target as the block, and others the train's current block.
        return new PhysicalRestrictedSnapshot(
            state.EncounterId, state.Revision, state.TriggerType == "SignalAspectChanged"
                ? state.SignalId : null,
            state.TriggerType == "TrainEnteredBlock"
                ? state.SignalId : train.Position.BlockId, input.Definition.Nodes
                .FirstOrDefault(row => row.Id == state.SignalId)?.Name ?? state.SignalId.ToString("D"),
            state.Stage, decision.Requirements.Any(row => row.Parameters.StopFirst == true),
            decision.Requirements.Any(row => row.Parameters.VisibleDistanceFraction is not null ||
                row.Parameters.PrepareToStop || row.Parameters.PassagePermission is not null),
            decision.Requirements.Select(row => row.Parameters.MaximumSpeedMph).Min(),
            state.Stage == "approach" ? value.Distance : null, value.Stopping,
            value.RemainingVisible, value.StopReported ? "human-report" : null,
            value.StopReporter, value.StopAt,
            value.VisibilityReporter is null ? null : "human-report",
            value.VisibilityReporter, value.VisibilityAt, value.TargetTrain,
            stopped && CanAcceptRestrictedStop(state.TriggerType, state.Stage),
            stopped, true, decision.Requirements.Select(row => row.Citation)
                .Where(text => !string.IsNullOrWhiteSpace(text)).Distinct().ToImmutableArray(),
            restrictedSavePending
                ? "restricted_state_save_required"
                : value.Reason ?? value.Decision.Reason) {
            // Renewal eligibility is computed fresh for each snapshot.
            CanRenewPassedStop = CanRenewPassedStop(train, value)
        };
    }

    /// <summary>
    /// Requirements are sorted by RuleId then OverrideId before hashing, so list order does not
    /// change the lowercase SHA-256 hex; match result and reason are not part of it.
    /// </summary>
    internal static string RestrictedRequirementFingerprint(
        NativeRestrictedSpeedDecision decision) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
            decision.Provenance.SelectedCatalogDigest,
            Requirements = decision.Requirements.OrderBy(row => row.RuleId)
                .ThenBy(row => row.OverrideId).Select(row => new {
                    row.RuleId, row.RulebookId, row.OverrideId,
                    row.TriggerType, row.ActionParamsJson
                })
        }))).ToLowerInvariant();

    /// <summary>
    /// Reports without a stored fingerprint never match.
    /// </summary>
    internal static bool HistoricalRestrictedStopMatches(
        PhysicalRestrictedReportEvent report, NativeRestrictedSpeedDecision current) =>
        report.SourceRequirementSha256 is { } fingerprint &&
        fingerprint == RestrictedRequirementFingerprint(current);

    /// <summary>
    /// The saved recovery record must be a passed record for this encounter with the same
    /// direction, catalog, formation revision and exact position as now, and the decision must
    /// match.
    /// </summary>
    private bool CanRenewPassedStop(PhysicalTrainControl train, PhysicalRestrictedEncounter value)
    {
        var saved = value.Recovery;
        if (saved is not { Stage: "passed", PassedAtUtc: { } passedAt } ||
            saved.EncounterId != value.State.EncounterId ||
            saved.Forward != train.Forward ||
            saved.CatalogDigest != value.Decision.Provenance.SelectedCatalogDigest ||
            value.Decision.Matched != true ||
            !PhysicalTrainStopped(train) || train.Position.Reason is not null ||
            saved.FormationRevision != NativePhysicalOperatingEquipment.FormationRevision(
                input.Definition, world.Capture()) ||
            saved.PositionBlockId != train.Position.BlockId ||
            saved.PositionEntryEdgeId != train.Position.BlockEntryEdgeId ||
            saved.PositionEdgeId != train.Position.EdgeId ||
            saved.PositionOffsetMm != train.Position.OffsetMm ||
            saved.PositionForwardAlongEdge != train.Position.ForwardAlongEdge)
            return false;
        // Only the newest lifecycle event may pair a human clear with a stop.
        // A stale pair stays in the audit ledger without restoring authority.
        var latest = saved.Reports.LastOrDefault(row =>
            row.EncounterId == saved.EncounterId &&
            row.Kind is "stopped-here" or "revoke");
        // A fresh evaluation at the current operating time, not the stored decision, is what the
        // stop report must still answer.
        var at = PhysicalOperatingTime(OwnerNow());
        var current = RestrictedRules.Evaluate(
            RestrictedFactsFor(value.State, at),
            at, RestrictedScope(value.State.SignalId, at));
        // Renewal needs the newest stop-or-revoke event to be a stop made no later than the pass
        // and fingerprinted against requirements identical to today's; a revoke as the newest
        // event, or a stop after passing, refuses.
        return latest is { Kind: "stopped-here" } &&
            latest.AtUtc <= passedAt && current.Matched == true &&
            HistoricalRestrictedStopMatches(latest, current);
    }
}
