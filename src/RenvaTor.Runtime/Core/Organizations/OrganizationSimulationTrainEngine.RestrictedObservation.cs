/*
 * Tracks restricted-speed encounters for a train: it asks the restricted-speed rules about blocks
 * and turnouts ahead, admits or refuses passage, and after each tick marks encounters passed and
 * drops requirements whose release condition has been met. The observe methods build rule facts
 * through the two decision helpers and hand the result to ObserveRestrictedDecision and
 * CheckRestricted, recording a refusal on the shared RestrictedTick plan. CommitRestrictedTick
 * runs after movement, using the crossed signals and traversed spans, and rewrites
 * train.RestrictedEncounters. The two capture methods turn the surviving encounters into
 * observations and checkpoints.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    private void CommitRestrictedTick(Train train, RestrictedTick plan, double moved, IReadOnlyList<NativeSimulationGoverningSignalSpeed> crossed, IReadOnlyList<NativeSimulationTrackSpan>? traversed = null, int effectiveStep = 0)
    {
        // Visibility counts down by the distance moved and is floored at zero, so an overshoot
        // never goes negative.
        if (train.ScenarioVisibilityMm is { } visibility) train.ScenarioVisibilityMm = Math.Max(0, visibility - moved);
        foreach (var item in plan.Encounters)
        {
            if (item.VisibleDistanceMm is { } itemVisibility) item.VisibleDistanceMm = Math.Max(0, itemVisibility - moved);
            // A block encounter is passed once the train's current block is the target; a turnout
            // encounter is passed once a traversed span runs on the encounter's outgoing edge.
            if ((item.Saved.TriggerType == "TrainEnteredBlock" && train.CurrentBlockId == item.Saved.TargetId)
                || (item.Saved.TriggerType == "TurnoutPositionChanged"
                    && traversed?.Any(span => span.EdgeId == item.Saved.OutgoingEdgeId) == true))
            {
                // The existing PassedTick is kept, so only the first tick that passes the
                // encounter is recorded, as the next tick number.
                item.Saved = item.Saved with { Passed = true, PassedTick = item.Saved.PassedTick ?? tickSequence + 1 };
            }
            if (crossed.Any(row => row.SignalNodeId == item.Saved.TargetId
                    && row.OutgoingEdgeId == item.Saved.OutgoingEdgeId))
                item.Saved = item.Saved with { Passed = true, PassedTick = item.Saved.PassedTick ?? tickSequence + 1 };
            if (item.Saved.Passed)
            {
                // Requirements are only released after the encounter is passed; RuleIds is then
                // rebuilt in sorted order from what remains.
                item.Requirements = item.Requirements.Where(requirement => !ReleasedRestricted(
                    train, item, requirement, crossed, effectiveStep)).ToImmutableArray();
                item.Saved = item.Saved with
                {
                    RuleIds = item.Requirements.Select(row => row.RuleId).Order().ToImmutableArray()
                };
                // The prepared stop signal is cleared once no remaining requirement waits for a
                // next signal.
                if (item.Requirements.All(requirement => requirement.Parameters.ExpectedNextSignal is null))
                    item.Saved = item.Saved with { PreparedStopSignalNodeId = null, PreparedStopOutgoingEdgeId = null };
            }
        }
        // Encounters that were never seen, or that have no requirements left, are dropped from the
        // train.
        train.RestrictedEncounters = plan.Encounters.Where(item => item.Seen && !item.Requirements.IsEmpty).ToList();
    }
    private bool ReleasedRestricted(Train train, RestrictedEncounter item, NativeRestrictedRequirement requirement,
        IReadOnlyList<NativeSimulationGoverningSignalSpeed> crossed, int effectiveStep)
    {
        // If the target signal was not crossed this tick, crossing stays -1 and Skip(0) searches
        // every crossed row.
        var crossing = -1;
        for (var index = 0; index < crossed.Count; index++) if (crossed[index].SignalNodeId == item.Saved.TargetId
                && crossed[index].OutgoingEdgeId == item.Saved.OutgoingEdgeId)
                { crossing = index; break; }
        // Example: crossed = [target, B] gives crossing 0, so only B is checked; B differs from
        // the target, and with no prepared stop signal that is enough, so nextSignal is true. With
        // a prepared stop set, B must match both its node and its outgoing edge.
        var nextSignal = crossed.Skip(crossing + 1).Any(row => row.SignalNodeId != item.Saved.TargetId
            && (item.Saved.PreparedStopSignalNodeId is not { } prepared
                || (row.SignalNodeId == prepared && row.OutgoingEdgeId == item.Saved.PreparedStopOutgoingEdgeId)));
        // The designated target releases only on a step of at most one, and only when it is
        // another train that is engineless, has a footprint and is in freight contact with this
        // train.
        var designated = effectiveStep <= 1 && item.Saved.DesignatedTargetId is { } designatedId
            && trains.TryGetValue(designatedId, out var designatedTrain) && designatedTrain.Id != train.Id
            && Engineless(designatedTrain) && designatedTrain.Footprint.Count != 0
            && FreightContact(train, Standing(designatedTrain), out _, out _, out _, out _);
        // An unrecognised ReleaseAt value yields false, so that requirement is kept.
        return requirement.Parameters.ReleaseAt switch
        {
            "NextSignal" => nextSignal,
            "DesignatedTarget" => designated,
            "NextSignalOrDesignatedTarget" => nextSignal || designated,
            "BlockExit" => !Occupied(train).Contains(item.Saved.TargetId),
            "TurnoutClear" => train.Footprint.All(span => edges[span.EdgeId].SourceNodeId != item.Saved.TargetId
                && edges[span.EdgeId].TargetNodeId != item.Saved.TargetId),
            "RequestEnd" => train.RequestedStep <= 1,
            _ => false
        };
    }
    /// <summary>
    /// Each requirement is shown as "number: name (citation)"; the stop kind is "none" until the
    /// stop completes, then historical or live standstill.
    /// </summary>
    private ImmutableArray<SimulationRestrictedObservation> CaptureRestricted(Train train) => train.RestrictedEncounters.Select(item => new
        SimulationRestrictedObservation(item.Saved.EncounterId, item.Saved.Generation, item.Saved.TriggerType, item.Saved.TargetId,
        item.Saved.Passed ? "passed" : "approach", item.StopCompleted, item.VisibleDistanceMm, item.Reporter, item.Missing,
        item.Requirements.Select(row => row.RuleNumber + ": " + row.Name + " (" + row.Citation + ")").ToImmutableArray(),
        !item.StopCompleted ? "none" : item.HistoricalStop ? "historical-simulation-stop" : "simulation-standstill")).ToImmutableArray();
    private void RecordRestrictedVirtualPoint(TurnoutIdentity id)
    {
        // The shared revision counter is checked, so an overflow throws instead of wrapping; each
        // record gets a fresh, larger revision.
        restrictedVirtualPointObservations[id] = checked(++restrictedPointRevision);
        // Turnout speeds are invalidated because they depend on these observations.
        InvalidateTurnoutSpeed();
    }
    private NativeRestrictedSpeedDecision? RestrictedBlockDecision(Guid block, DateTimeOffset at, NativeRuleEvaluationBudget budget)
    {
        if (restrictedSpeedRules is null) return null;
        // The rule input is a record of the form block: { id, features }, with the id as a
        // hyphenated GUID; features are added only when the node's config yields them.
        var values = new Dictionary<string, NativeRuleExpressionValue> { ["id"] = NativeRuleExpressionValue.String(block.ToString("D")) };
        if (NativeRestrictedBlockFeatures.Read(nodes.GetValueOrDefault(block)?.ConfigJson) is { } features)
            values["features"] = NativeRuleExpressionValue.List(features.Select(NativeRuleExpressionValue.String));
        var facts = new NativeRestrictedRuleFacts("TrainEnteredBlock", block, NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record([
                new KeyValuePair<string, NativeRuleExpressionValue>("block", NativeRuleExpressionValue.Record(values))]), at));
        return restrictedSpeedRules.Evaluate(facts, at, MovementRuleScope(block, at), budget);
    }
    private string? ObserveRestrictedBlock(Train train, RestrictedTick plan, Guid block, Guid? outgoing, double distance, DateTimeOffset at,
        NativeRuleEvaluationBudget budget, bool entered)
    {
        // Nodes that are not blocks take no part in restricted speed and return no refusal.
        if (!blocks.Contains(block)) return null;
        NativeRestrictedSpeedDecision? decision;
        try { decision = RestrictedBlockDecision(block, at, budget); }
        catch (InvalidDataException error) { plan.Refusal = error.Message; return error.Message; }
        var encounter = ObserveRestrictedDecision(train, plan, decision, "TrainEnteredBlock", block, null, null, distance, entered);
        // Only an approach, not an entry already made, is checked for passage, with step 2 and the
        // outgoing edge length as the limit (0 when there is no outgoing edge).
        if (encounter is not null && !entered)
        {
            var maximum = outgoing is { } edgeId && edges.TryGetValue(edgeId, out var edge) ? edge.LengthMm : 0;
            var movement = CheckRestricted(train, encounter, 2, maximum);
            encounter.Missing = movement.MissingObligations;
            if (!movement.Permitted) return movement.Reason;
            encounter.PassageAdmitted = true;
        }
        // The plan's refusal is returned so a refusal set while observing the decision still stops
        // the train.
        return plan.Refusal;
    }
    private string? ObserveRestrictedTurnouts(Train train, RestrictedTick plan, RuntimeGraphEdge edge, double distance, DateTimeOffset at,
        NativeRuleEvaluationBudget budget)
    {
        if (restrictedSpeedRules is null) return null;
        foreach (var requirement in edge.RequiredTurnoutStates)
        {
            // A required turnout that cannot be resolved refuses the whole edge with a fixed
            // reason code.
            if (!TryTurnout(requirement.TurnoutCellId, out var target)) return "restricted_speed_turnout_target_required";
            var revision = restrictedVirtualPointObservations.GetValueOrDefault(target);
            // A recorded revision means feedback is confirmed; with none the value is left unknown
            // (null), not false.
            bool? confirmed = revision > 0 ? true : null;
            var decision = RestrictedTurnoutDecision(target.NodeId, confirmed, at, budget);
            var encounter = ObserveRestrictedDecision(train, plan, decision, "TurnoutPositionChanged", target.NodeId, edge.Id, null, distance, false);
            // The first refusal on any turnout ends the loop, so later turnouts on the edge are
            // not observed.
            if (plan.Refusal is not null) return plan.Refusal;
            if (encounter is not null)
            {
                // The feedback state and revision are saved with the encounter, with a missing
                // revision stored as null.
                encounter.Saved = encounter.Saved with { TurnoutFeedbackConfirmed = confirmed, TurnoutObservationRevision = revision <= 0 ? null : revision };
                var movement = CheckRestricted(train, encounter, 2, edge.LengthMm);
                encounter.Missing = movement.MissingObligations;
                if (!movement.Permitted) return movement.Reason;
                encounter.PassageAdmitted = true;
            }
        }
        return null;
    }
    private NativeRestrictedSpeedDecision? RestrictedTurnoutDecision(Guid target, bool? confirmed, DateTimeOffset at, NativeRuleEvaluationBudget budget)
    {
        if (restrictedSpeedRules is null) return null;
        var values = new Dictionary<string, NativeRuleExpressionValue> { ["id"] = NativeRuleExpressionValue.String(target.ToString("D")) };
        // feedbackConfirmed is only included when known, so rules can tell unknown feedback from a
        // known value.
        if (confirmed is { } observed) values["feedbackConfirmed"] = NativeRuleExpressionValue.Boolean(observed);
        var facts = new NativeRestrictedRuleFacts("TurnoutPositionChanged", target, NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record([
                new KeyValuePair<string, NativeRuleExpressionValue>("turnout", NativeRuleExpressionValue.Record(values))]), at));
        return restrictedSpeedRules.Evaluate(facts, at, MovementRuleScope(target, at), budget);
    }
    private bool RestrictedOccupiedEnvelope(Train train)
    {
        // The envelope counts as occupied only for a freight approach cut that exists and was left
        // by this train or is shared with its conductor.
        if (FreightApproachCut(train) is not { } cutId || !trains.TryGetValue(cutId, out var cut)
            || (LeftBy(cut) != train.Id && !ConductorCutSharing(train, cut)))
            return false;
        var rolling = cut.Equipment.Select(car => car.RollingStockId).ToArray();
        // Any ground, passenger or inspection refusal on the cut's rolling stock rules the
        // envelope out.
        return GroundEquipmentRefusal(rolling) is null
            && PassengerEquipmentRefusal(rolling, train.Id) is null
            && InspectionProtectionRefusal(rolling) is null;
    }
    private ImmutableArray<NativeSimulationRestrictedCheckpoint> CaptureRestrictedHistory(Train train) => train.RestrictedEncounters.Select(item =>
        item.Saved with { HistoricalStopCompleted = item.StopCompleted, CapturedTick = Math.Max(tickSequence, item.Saved.CapturedTick) }).ToImmutableArray();
}
