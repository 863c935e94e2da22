/*
 * Tracks restricted-movement encounters for one physical train: it captures them from block
 * entries, turnout requirements and speed requests, moves them forward as the train crosses
 * signals and turnouts, and releases or revokes them. Each encounter lives in
 * restrictedEncounters, and ReleaseRestricted is handed a predicate that picks which of its
 * requirements to release, such as NextSignal, TurnoutClear, DesignatedTarget, RequestEnd or
 * BlockExit. Crossing batches go through CommitRestrictedCrossings, which first marks turnout
 * heads exited so that RetireClearedRestrictedTurnouts can later release TurnoutClear. Detector
 * passages are matched against a captured route and either replayed as crossings or used to revoke
 * the train's live encounters.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Moves signal-triggered encounters of this train along from approach to passed, and releases
    /// passed ones at the next control signal. State is read again for every crossing, so one batch
    /// can both pass the encounter's own signal and reach a later control signal that releases it.
    /// </summary>
    private void CommitRestrictedCrossings(
        PhysicalTrainControl train,
        IEnumerable<NativePhysicalPositionCrossing> crossings)
    {
        // Runs first so that turnout encounters get TurnoutHeadExited from the same batch before
        // anything is retired.
        AdvanceRestrictedTurnouts(train, crossings);
        // The filter is evaluated once into an array before the loop changes encounter stages.
        foreach (var encounter in restrictedEncounters.Values.Where(row =>
            row.State.TrainId == train.Definition.TrainId &&
            row.State.TriggerType == "SignalAspectChanged" &&
            row.State.Stage is "approach" or "passed").ToArray())
        {
            foreach (var crossing in crossings)
            {
                // A crossing matches the encounter's own signal only when the node and both edges
                // agree, which tells apart passes through the same node from different directions.
                if (crossing.NodeId == encounter.State.SignalId &&
                    crossing.IncomingEdgeId == encounter.State.IncomingEdgeId &&
                    crossing.OutgoingEdgeId == encounter.State.OutgoingEdgeId)
                {
                    // A second crossing of the same signal leaves an already passed encounter
                    // untouched, keeping its first PassedAtUtc.
                    if (encounter.State.Stage != "approach")
                        continue;
                    encounter.Changed();
                    encounter.State = encounter.State with { Stage = "passed", PassedAtUtc = OwnerNow() };
                    encounter.Distance = 0;
                    continue;
                }

                // After the encounter has passed its signal, only a crossing that matches a
                // control signal limit on node and both edges can release it; any other crossing
                // is ignored.
                if (encounter.State.Stage != "passed" ||
                    !controlSignalLimits.Any(signal => signal.NodeId == crossing.NodeId &&
                        signal.IncomingEdgeId == crossing.IncomingEdgeId &&
                        signal.OutgoingEdgeId == crossing.OutgoingEdgeId))
                {
                    continue;
                }
                ReleaseRestricted(encounter,
                    row => row.Parameters.ReleaseAt is "NextSignal" or "NextSignalOrDesignatedTarget");
                // Once retired, later crossings in the batch have nothing left to release.
                if (encounter.State.Stage == "retired")
                    break;
            }
        }
    }

    /// <summary>
    /// Turns a detector report into crossings along the route the train must have taken since the
    /// previous estimate. If the route can't explain the detection, the train's encounters are
    /// revoked rather than guessed.
    /// </summary>
    private void ReconcileRestrictedDetectorPassage(
        PhysicalTrainControl train,
        NativePhysicalPositionEstimate previous,
        Guid detectedBlock,
        Guid incomingEdge,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        BlockOccupancyTick pass)
    {
        // The restricted path helper is built lazily once and reused for later detector passages.
        physicalRestrictedPath ??= new NativePhysicalRestrictedPath(input.Definition);
        var path = physicalRestrictedPath.Capture(
            previous, train.Forward, points, NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition, world.Capture(pass), train.Definition.TrainId));
        // Takes the first route entry that enters the detected block over the reported incoming
        // edge. For example, if that entry is at index 2, entries 0 to 2 become crossings.
        var matched = Array.FindIndex(
            path.ToArray(),
            row => row.NodeId == detectedBlock && row.IncomingEdgeId == incomingEdge);
        if (matched < 0)
        {
            // Without a match the encounters' positions can't be trusted, so every non-retired
            // encounter of the train is revoked with a fixed reason.
            foreach (var encounter in restrictedEncounters.Values.Where(row =>
                row.State.TrainId == train.Definition.TrainId &&
                row.State.Stage != "retired"))
            {
                encounter.Revoke();
                encounter.Reason = "restricted_detector_passage_unknown";
            }
            return;
        }
        // Each crossing's distance is the previous estimate's distance since anchor plus the route
        // offset. For example, 4000 mm plus 350 mm gives 4350 mm.
        var crossings = ImmutableArray.ToImmutableArray(path
            .Take(matched + 1)
            .Select(row => new NativePhysicalPositionCrossing(row.NodeId, row.IncomingEdgeId,
                row.OutgoingEdgeId, previous.DistanceSinceAnchorMm + row.DistanceMm)));
        ApplyPhysicalSignalCrossings(train, crossings, points, pass);
        // Reads train.Position as it stands after the crossings were applied, and re-anchors every
        // live encounter there. Visibility data taken before the jump is cleared, so it has to be
        // reported again.
        foreach (var encounter in restrictedEncounters.Values.Where(row =>
            row.State.TrainId == train.Definition.TrainId && row.State.Stage != "retired"))
        {
            encounter.Changed();
            encounter.AnchorId = train.Position.AnchorId;
            encounter.Travel = train.Position.DistanceSinceAnchorMm;
            encounter.RemainingVisible = null;
            encounter.VisibilityReporter = null;
            encounter.VisibilityAt = null;
        }
    }

    /// <summary>
    /// Marks a turnout encounter once the train's head leaves the last edge of its recorded turnout
    /// path. The exit node is that edge's target when the traversal ran forward, otherwise its
    /// source.
    /// </summary>
    private void AdvanceRestrictedTurnouts(
        PhysicalTrainControl train,
        IEnumerable<NativePhysicalPositionCrossing> crossings)
    {
        foreach (var encounter in restrictedEncounters.Values.Where(row =>
            row.State.TrainId == train.Definition.TrainId &&
            row.State.TriggerType == "TurnoutPositionChanged" &&
            row.State.Stage != "retired" && !row.State.TurnoutPath.IsEmpty))
        {
            var lastPath = encounter.State.TurnoutPath[^1];
            var edge = input.Definition.Edges.FirstOrDefault(value => value.Id == lastPath.EdgeId);
            // An edge missing from the definition leaves the encounter unmarked instead of failing
            // the batch.
            if (edge is null) continue;
            var outgoing = lastPath.Forward ? edge.TargetNodeId : edge.SourceNodeId;
            if (crossings.Any(crossing => crossing.IncomingEdgeId == lastPath.EdgeId && crossing.NodeId == outgoing))
            {
                encounter.Changed();
                encounter.State = encounter.State with { TurnoutHeadExited = true };
            }
        }
    }

    /// <summary>
    /// Releases TurnoutClear requirements once the whole train body has left the turnout path. This
    /// is only tried when the head has exited, the train length is measured, the position is
    /// settled and no recovery is pending.
    /// </summary>
    private void RetireClearedRestrictedTurnouts(
        PhysicalTrainControl train, NativePhysicalWorldSnapshot state)
    {
        var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(
            input.Definition, state, train.Definition.TrainId);
        if (length is not double trainLength || train.Position.Reason is not null ||
            train.Position.AwaitingBlockEntry)
            return;
        foreach (var encounter in restrictedEncounters.Values.Where(row =>
            row.State.TrainId == train.Definition.TrainId &&
            row.State.TriggerType == "TurnoutPositionChanged" && row.State.Stage != "retired" &&
            row.Recovery is null && row.State.TurnoutHeadExited && !row.State.TurnoutPath.IsEmpty &&
            row.Decision.Requirements.Any(requirement =>
                requirement.Parameters.ReleaseAt == "TurnoutClear")))
        {
            bool clear;
            // Inside a block the rear is found by stepping back one train length against the
            // direction of travel. For example, offset 500, length 300, forward gives rear 200,
            // which is clear if it is a valid position strictly inside the block.
            if (train.Position.BlockId is { } blockId &&
                train.Position.BlockEntryEdgeId is { } entryEdge)
            {
                var geometry = new NativePhysicalBlockGeometry(input.Definition);
                var rear = train.Position.OffsetMm - (train.Position.ForwardAlongEdge
                    ? trainLength : -trainLength);
                // The 0.000001 mm margins keep a rear that sits exactly on a block boundary from
                // counting as clear.
                clear = geometry.ValidPosition(blockId, entryEdge, rear) &&
                    rear > 0.000001 &&
                    rear < geometry.Blocks[blockId].LengthMm - 0.000001;
            }
            else
            {
                // Outside a block the body is rebuilt along edges. It is clear only when the graph
                // reports nothing ahead of the train and no body edge lies on the turnout path.
                try
                {
                    var body = new NativePhysicalFreightGeometry(input.Definition).Reconstruct(
                        train.Position.EdgeId, train.Position.OffsetMm,
                        train.Position.ForwardAlongEdge, trainLength, ControlPointPositions());
                    clear = !controlEstimator!.Graph.AheadOfTrain(train.Position) &&
                        !body.LiesOn(encounter.State.TurnoutPath.Select(part => part.EdgeId));
                }
                catch (InvalidDataException) { clear = false; }
            }
            if (clear)
                ReleaseRestricted(encounter,
                    requirement => requirement.Parameters.ReleaseAt == "TurnoutClear");
        }
    }

    /// <summary>
    /// Releases designated-target requirements when the stopped train sits on the exact stop point
    /// of the scheduled run leg the encounter was bound to.
    /// </summary>
    private void RetireReachedRestrictedTargets(PhysicalTrainControl train)
    {
        if (!PhysicalTrainStopped(train) || train.Position.Reason is not null)
            return;
        foreach (var encounter in restrictedEncounters.Values.Where(row =>
            row.State.TrainId == train.Definition.TrainId && row.State.Stage == "passed" &&
            row.Recovery is null && row.State.DesignatedRunId.HasValue &&
            row.Decision.Requirements.Any(requirement =>
                requirement.Parameters.ReleaseAt is "DesignatedTarget"
                    or "NextSignalOrDesignatedTarget")))
        {
            // Every part of the binding must still agree: the run exists and belongs to this
            // train, and the leg index, entry edge and stop offset all match. The train must also
            // be on that edge within 0.000001 mm, so 1200 against 1200.0000004 releases while
            // 1200.001 does not.
            if (!scheduleRuns.TryGetValue(encounter.State.DesignatedRunId!.Value, out var run) ||
                run.Train != train || run.Index != encounter.State.DesignatedLegIndex ||
                run.Leg.EntryEdgeId != encounter.State.DesignatedEdgeId ||
                run.Leg.StopTarget?.StopOffsetMm != encounter.State.DesignatedOffsetMm ||
                train.Position.EdgeId != encounter.State.DesignatedEdgeId ||
                encounter.State.DesignatedOffsetMm is not double offset ||
                Math.Abs(train.Position.OffsetMm - offset) > 0.000001)
                continue;
            ReleaseRestricted(encounter,
                requirement => requirement.Parameters.ReleaseAt is "DesignatedTarget"
                    or "NextSignalOrDesignatedTarget");
        }
    }

    /// <summary>
    /// Records nothing until the encounters are loaded and at least one exists. States are ordered
    /// by TrainId so the recorded order doesn't depend on dictionary order.
    /// </summary>
    private void RecordRestrictedHistory()
    {
        if (!restrictedLoaded || restrictedEncounters.Count == 0) return;
        world.RecordRestrictedMovement(restrictedEncounters.Values
            .Select(row => row.State).OrderBy(row => row.TrainId).ToImmutableArray());
    }

    /// <summary>
    /// Keeps speed-request encounters in line with the blocks of the current request, one phase at
    /// a time, either candidate or requested.
    /// </summary>
    private void CaptureRestrictedMovementRules(
        PhysicalTrainControl train,
        ImmutableArray<(NativeTrainMovementFacts Train, NativeRuleScope Scope)> worlds,
        DateTimeOffset at, bool candidate = false)
    {
        // Loads encounters first so that the release filter and new captures see stored
        // encounters.
        LoadRestricted();
        var phase = candidate ? "candidate" : "requested";
        var targets = worlds.Select(row => row.Train.BlockId).ToHashSet();
        // For speed-triggered encounters SignalId holds the block the rule was captured for.
        // Encounters whose block is no longer requested in this phase have their RequestEnd
        // requirements released.
        foreach (var encounter in restrictedEncounters.Values
            .Where(row => row.State.TrainId == train.Definition.TrainId &&
                row.State.TriggerType == "TrainSpeedChanged" &&
                row.State.ContextPhase == phase && row.State.Stage != "retired" &&
                !targets.Contains(row.State.SignalId) &&
                row.Decision.Requirements.Any(requirement =>
                    requirement.Parameters.ReleaseAt == "RequestEnd")))
            ReleaseRestricted(encounter,
                requirement => requirement.Parameters.ReleaseAt == "RequestEnd");
        // Captures only after the release pass, so encounters for blocks still requested are not
        // released by this call.
        foreach (var pair in worlds)
            CaptureRestrictedTrigger(train, new(
                "TrainSpeedChanged", pair.Train.BlockId,
                pair.Train.ToContext(at)), pair.Scope, at, phase);
    }

    /// <summary>
    /// Raises rule triggers for the block the train now occupies and for every turnout required by
    /// the edges it visited or stands on. It then fills in the turnout path of a new turnout
    /// encounter so that its head exit and clearance can be tracked.
    /// </summary>
    private void CaptureRestrictedTerritory(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state,
        ImmutableArray<NativePhysicalRestrictedVisit> visits,
        DateTimeOffset at)
    {
        if (state.Trains.GetValueOrDefault(train.Definition.TrainId)?.Placement.CurrentBlockId is
            { } blockId)
        {
            // Entering a block releases BlockExit requirements of this train's encounters tied to
            // another block.
            foreach (var encounter in restrictedEncounters.Values
                .Where(row => row.State.TrainId == train.Definition.TrainId &&
                    row.State.SignalId != blockId))
                ReleaseRestricted(encounter,
                    requirement => requirement.Parameters.ReleaseAt == "BlockExit");
            var definition = input.Definition.Nodes.FirstOrDefault(node => node.Id == blockId);
            // The block id is exposed to rules as a lowercase hyphenated GUID, looked up with
            // case-insensitive keys.
            var variables = new Dictionary<string, NativeRuleExpressionValue>(
                StringComparer.OrdinalIgnoreCase) { ["id"] = NativeRuleExpressionValue.String(blockId.ToString("D")) };
            string? blockFeatureFailure = null;
            // An unreadable block feature config doesn't stop the capture; its message goes along
            // as factRefusal, and the features variable is left out.
            try
            {
                if (NativeRestrictedBlockFeatures.Read(definition?.ConfigJson) is { } features)
                    variables["features"] = NativeRuleExpressionValue.List(
                        features.Select(NativeRuleExpressionValue.String));
            }
            catch (InvalidDataException exception) { blockFeatureFailure = exception.Message; }
            var fact = new NativeRestrictedRuleFacts("TrainEnteredBlock", blockId,
                NativeRuleExpressionContext.Create(
                    NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(
                        StringComparer.OrdinalIgnoreCase)
                    {
                        ["block"] = NativeRuleExpressionValue.Record(variables),
                    }), at));
            CaptureRestrictedTrigger(train, fact, RestrictedScope(blockId, at), at,
                factRefusal: blockFeatureFailure);
        }
        // Runs after the block trigger, so clearance is judged at the position as it stands after
        // block entry.
        RetireClearedRestrictedTurnouts(train, state);
        var edgeIds = visits.Select(row => row.IncomingEdgeId).ToHashSet();
        // Guid.Empty marks no current edge, so it is not added.
        if (train.Position.EdgeId != Guid.Empty) edgeIds.Add(train.Position.EdgeId);
        var actualPoints = controlPoints!.Snapshot().Positions;
        foreach (var edge in input.Definition.Edges.Where(edge => edgeIds.Contains(edge.Id)))
            foreach (var required in edge.RequiredTurnoutStates)
            {
                // Requirements whose turnout id can't be parsed are skipped without raising a
                // trigger.
                if (!TurnoutIdentity.TryParse(required.TurnoutCellId, out var identity))
                    continue;
                // A defined turnout equal to the parsed identity replaces it, so lookups and facts
                // use the definition's own Id.
                if (TurnoutDefinitions.Values.FirstOrDefault(definition => definition.Id.Equals(identity)) is { } definitionValue)
                    identity = definitionValue.Id;
                var actual = actualPoints.GetValueOrDefault(identity);
                var manual = world.ManualTurnouts.Snapshot().Positions.GetValueOrDefault(identity);
                // Hardware feedback counts only with an input epoch and an observation version
                // above zero. Otherwise a manual report gives human-report, and neither gives
                // unconfirmed. feedbackConfirmed is null unless the evidence is hardware.
                var evidenceKind = actual?.InputEpoch is not null && actual.ObservationVersion > 0
                    ? "hardware-feedback"
                    : manual?.ReportedBy is not null ? "human-report" : "unconfirmed";
                var turnout = new Dictionary<string, NativeRuleExpressionValue>(
                        StringComparer.OrdinalIgnoreCase)
                    {
                        ["id"] = NativeRuleExpressionValue.String(identity.ToString()),
                        ["feedbackConfirmed"] = evidenceKind == "hardware-feedback"
                            ? NativeRuleExpressionValue.Boolean(actual.Confirmed)
                            : NativeRuleExpressionValue.Null,
                        ["evidenceKind"] = NativeRuleExpressionValue.String(evidenceKind),
                    };
                var turnoutFact = new NativeRestrictedRuleFacts("TurnoutPositionChanged", identity.NodeId,
                    NativeRuleExpressionContext.Create(
                        NativeRuleExpressionValue.Record(
                            new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
                            {
                                ["turnout"] = NativeRuleExpressionValue.Record(turnout),
                            }), at));
                CaptureRestrictedTrigger(
                    train, turnoutFact, RestrictedScope(identity.NodeId, at), at);
                // Only the first encounter for this turnout and train that still has an empty path
                // is filled, and a filled path is never overwritten. Each traversal comes from a
                // visit whose incoming edge requires this turnout, and records the required state.
                if (restrictedEncounters.Values.FirstOrDefault(row => row.State.TrainId == train.Definition.TrainId &&
                    row.State.TurnoutPath.IsEmpty && row.State.TriggerType == "TurnoutPositionChanged" &&
                    row.State.Stage != "retired" && row.State.SignalId == identity.NodeId) is { } created &&
                    created.State.TurnoutPath.IsEmpty)
                    created.State = created.State with
                    {
                        TurnoutPath = ImmutableArray.ToImmutableArray(visits
                            .Where(visit => input.Definition.Edges.FirstOrDefault(
                                edgeValue => edgeValue.Id == visit.IncomingEdgeId) is { } edge &&
                                    edge.RequiredTurnoutStates.Any(required =>
                                        TurnoutIdentity.TryParse(required.TurnoutCellId, out var pathIdentity) &&
                                        pathIdentity.Equals(identity)))
                            .Select(visit => new NativeSignalTurnoutTraversal(
                                identity.ToString(),
                                visit.IncomingEdgeId,
                                input.Definition.Edges.First(edgeValue =>
                                    edgeValue.Id == visit.IncomingEdgeId).SourceNodeId == visit.NodeId,
                                input.Definition.Edges.First(edgeValue =>
                                    edgeValue.Id == visit.IncomingEdgeId).RequiredTurnoutStates.First(pathRequired =>
                                        TurnoutIdentity.TryParse(pathRequired.TurnoutCellId, out var pathIdentity) &&
                                        pathIdentity.Equals(identity)).RequiredState)))
                    };
            }
    }
}
