/*
 * Restores saved restricted-speed encounters onto a train, evaluates speed warnings for every
 * block each train touches, and supports run-to moves by checking block claims, capturing a
 * train's footprint and reversing a stopped train in place. Schedule legs are resolved by bounded
 * depth-first searches over the track graph (nodes, edges, adjacency, blocks), where every edge
 * must pass ScheduleGeometry's turnout-plan check. The search budget is passed by ref and written
 * back, so several resolutions in a row share one ceiling. Methods that read or change trains take
 * the gate lock; the private search helpers take no lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns true with nothing added when there is nothing saved, otherwise false as soon as any
    /// row fails validation. Each accepted row is re-evaluated against the current rule catalog
    /// before it is appended to the train's encounters.
    /// </summary>
    private bool TryRestoreRestricted(Train train, ImmutableArray<NativeSimulationRestrictedCheckpoint> saved, int schema)
    {
        if (saved.IsDefaultOrEmpty) return true;
        // A schema below 3, more than 64 rows, or no loaded restricted-speed rules rejects the
        // whole set.
        if (schema < 3 || saved.Length > 64 || restrictedSpeedRules is null) return false;
        var encounterIds = new HashSet<Guid>();
        // One replay instant and one shared evaluation budget are used for every row, so all rows
        // are judged at the same moment and under one cost ceiling.
        var now = movementOperatingClock();
        var budget = new NativeRuleEvaluationBudget(1_000_000);
        foreach (var row in saved)
        {
            // Ticks must satisfy ObservedTick <= StoppedTick/PassedTick <= CapturedTick. For
            // example, observed 10, stopped 12, passed 15, captured 20 passes, but a stop at 25
            // fails. Generation cannot be long.MaxValue because it is incremented below. Formation
            // revision and catalog digest must match the live state, and rule ids must be
            // non-empty, distinct and at most 4096.
            if (row is null || row.EncounterId == Guid.Empty || !encounterIds.Add(row.EncounterId) ||
                row.Generation <= 0 || row.Generation == long.MaxValue ||
                row.ObservedTick <= 0L || row.CapturedTick < row.ObservedTick ||
                row.StoppedTick is long observedStop && (observedStop < row.ObservedTick || observedStop > row.CapturedTick) ||
                row.Passed != row.PassedTick.HasValue ||
                row.PassedTick is long observedPass && (observedPass < row.ObservedTick || observedPass > row.CapturedTick) ||
                row.HistoricalStopCompleted &&
                (row.StoppedTick.HasValue is false ||
                 row.TriggerType == "SignalAspectChanged" && row.PassedTick.HasValue &&
                     row.StoppedTick > row.PassedTick) ||
                row.TargetId == Guid.Empty || row.OutgoingEdgeId == Guid.Empty ||
                row.DesignatedTargetId == Guid.Empty || row.Forward != train.Forward ||
                row.PreparedStopSignalNodeId.HasValue != row.PreparedStopOutgoingEdgeId.HasValue ||
                row.PreparedStopSignalNodeId == Guid.Empty ||
                row.PreparedStopOutgoingEdgeId == Guid.Empty ||
                row.FormationRevision != formationState.Revision ||
                row.SourceDigest != restrictedSpeedRules.Provenance.SelectedCatalogDigest ||
                row.RuleIds.IsDefaultOrEmpty || row.RuleIds.Length > 4096 ||
                row.RuleIds.Any(id => id == Guid.Empty) ||
                row.RuleIds.Distinct().Count() != row.RuleIds.Length ||
                row.TriggerType is not ("SignalAspectChanged" or "TrainSpeedChanged" or
                    "TrainEnteredBlock" or "TurnoutPositionChanged"))
                return false;
            // A prepared stop must name a Signal node other than the target, and its outgoing edge
            // must exist and touch that node at either end. The null-forgiving access is valid
            // because the earlier check requires both ids to be present together.
            if (row.PreparedStopSignalNodeId is Guid stopNode &&
                (stopNode == row.TargetId || !nodes.TryGetValue(stopNode, out var stopSignal) ||
                 stopSignal.Kind != RuntimeGraphNodeKind.Signal ||
                 !edges.TryGetValue(row.PreparedStopOutgoingEdgeId!.Value, out var stopEdge) ||
                 stopEdge.SourceNodeId != stopNode &&
                 stopEdge.TargetNodeId != stopNode))
                return false;
            // TrainSpeedChanged rows never get a decision, so they are restored with no
            // requirements.
            ImmutableArray<NativeRestrictedRequirement> requirements = ImmutableArray<NativeRestrictedRequirement>.Empty;
            if (row.TriggerType == "SignalAspectChanged")
            {
                var observed = row.Signal;
                // The persisted signal observation must describe the same target node and outgoing
                // edge as the row, and both must still exist in the graph.
                if (observed is null || !observed.CanPersist ||
                    observed.SignalNodeId != row.TargetId ||
                    observed.OutgoingEdgeId != row.OutgoingEdgeId ||
                    !nodes.ContainsKey(row.TargetId) ||
                    !edges.ContainsKey(observed.OutgoingEdgeId))
                    return false;
                var decision = RestrictedSignalDecision(observed, now, budget);
                // Recompute from authored facts only against the caller's
                // replay clock.  A checkpoint cannot manufacture a timeless rule
                // by serializing the previous special internal instant.
                if (decision is null || decision.Matched != true ||
                    !decision.Requirements.Where(item => row.RuleIds.Contains(item.RuleId))
                        .Select(item => item.RuleId).Order()
                        .SequenceEqual(row.RuleIds))
                    return false;
                requirements = [.. decision.Requirements.Where(item => row.RuleIds.Contains(item.RuleId))];
            }
            else
            {
                // Non-signal triggers must not carry a signal observation.
                if (row.Signal is not null || !nodes.ContainsKey(row.TargetId)) return false;
                NativeRestrictedSpeedDecision? decision = null;
                if (row.TriggerType == "TrainEnteredBlock")
                    decision = RestrictedBlockDecision(row.TargetId, now, budget);
                if (row.TriggerType == "TurnoutPositionChanged")
                {
                    // Turnout feedback and observation revision must be both present or both
                    // absent, a present revision must be positive, and the target must be the node
                    // of some known turnout.
                    if (row.TurnoutFeedbackConfirmed.HasValue !=
                            row.TurnoutObservationRevision.HasValue ||
                        row.TurnoutObservationRevision is <= 0L ||
                        turnouts.Keys.All(id => id.NodeId != row.TargetId)) return false;
                    decision = RestrictedTurnoutDecision(
                        row.TargetId, row.TurnoutFeedbackConfirmed, now, budget);
                }
                // Same sorted rule-id match as the signal branch, applied only when a decision was
                // computed.
                if (decision is not null &&
                    (decision.Matched != true ||
                     !decision.Requirements.Where(item => row.RuleIds.Contains(item.RuleId))
                        .Select(item => item.RuleId).Order().SequenceEqual(row.RuleIds)))
                    return false;
                if (decision is not null)
                    requirements = [.. decision.Requirements.Where(item => row.RuleIds.Contains(item.RuleId))];
            }
            // The restored copy gets generation + 1 and always requires a fresh observation.
            // Visibility and reporter are cleared, and the stop counts as completed only if the
            // train had both passed and completed the historical stop.
            train.RestrictedEncounters.Add(new()
            {
                Saved = row with { Generation = row.Generation + 1L },
                Requirements = requirements,
                StopCompleted = row.Passed && row.HistoricalStopCompleted,
                HistoricalStop = row.Passed && row.HistoricalStopCompleted,
                ObservationRenewalRequired = true,
                VisibleDistanceMm = null,
                Reporter = null,
                Missing = ["restricted_speed_observation_renewal_required"]
            });
        }
        return true;
    }

    /// <summary>
    /// Produces one decision per train per distinct block it occupies or is current in. Speed is
    /// the modeled speed, and the fact source is null when no speed can be modeled. The block limit
    /// comes from the definition's block designations. One budget covers every train evaluated in
    /// this call.
    /// </summary>
    internal List<(NativeSpeedWarningDecision Decision, string TrainName, string BlockName)> ObserveSpeedWarnings(
        NativeSpeedWarningRules rules, DateTimeOffset observedAt, DateTimeOffset operatingAt, long version)
    {
        lock (gate)
        {
            var budget = new NativeRuleEvaluationBudget(1_000_000);
            var decisions = new List<(NativeSpeedWarningDecision, string, string)>();
            foreach (var train in trains.Values)
            {
                var measured = CivilModelSpeedMph(train, train.EffectiveStep, train.Forward);
                // The current block is appended so it is evaluated even when the occupied set
                // omits it. Empty ids are dropped, and Distinct avoids evaluating a block twice.
                foreach (var block in Occupied(train).Append(train.CurrentBlockId).Where(id => id != Guid.Empty).Distinct())
                {
                    var name = nodes.GetValueOrDefault(block);
                    var facts = new NativeSpeedWarningFacts(
                        train.Id, block, measured, measured is null ? null : "simulation-model",
                        BlockDesignations.For(definition).SpeedLimit(block).Mph, observedAt, version);
                    // When no node exists for the block, its name falls back to the Guid in "D"
                    // format.
                    decisions.Add((rules.Evaluate(facts, operatingAt, MovementRuleScope(block, operatingAt), budget), train.Name, name?.Name ?? block.ToString("D")));
                }
            }
            return decisions;
        }
    }

    /// <summary>
    /// Only applies when the train's schedule has a direct-path objective leg; otherwise it returns
    /// null. Any block the span would occupy that the train does not already occupy must be claimed
    /// by this train in the current dispatch movement. With no dispatch movement, such a block
    /// counts as not held.
    /// </summary>
    private string? RunToUnheld(Train train, NativeSimulationTrackSpan span)
    {
        if (train.Schedule is not { } owning ||
            owning.Plan.At(owning.ObjectiveLegIndex).Leg.DirectPath is null) return null;
        var caller = Occupied(train);
        foreach (var block in Occupied(new[] { span }, train.CurrentBlockId))
            if (!caller.Contains(block) &&
                (dispatchMovement is not { } movement ||
                 !movement.ClaimedBlocks.TryGetValue(block, out var holders) || !holders.Contains(train.Id)))
                return RunToBlockNotHeld;
        return null;
    }

    /// <summary>
    /// Returns null for an unknown train or an empty footprint. The head edge is taken from the
    /// last span.
    /// </summary>
    internal NativeSimulationRunToFootprint? CaptureRunToFootprint(Guid trainId)
    {
        lock (gate)
            return trains.TryGetValue(trainId, out var train) && train.Footprint.Count > 0
                ? new(train.CurrentBlockId, train.Footprint[^1].EdgeId,
                    [.. Occupied(train)],
                    [.. train.Footprint.Select(span => span.EdgeId)])
                { Spans = [.. train.Footprint] }
                : null;
    }

    /// <summary>
    /// Returns null after reversing the train, or the first refusal code. The checks run in order:
    /// placement, schedule ownership, hostler ownership, movement, then location and junction
    /// clearance.
    /// </summary>
    internal string? ReverseRunToTrain(Guid trainId, Guid blockId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train) || train.Footprint.Count == 0 ||
                train.CurrentBlockId == Guid.Empty) return "simulation_schedule_run_to_train_not_placed";
            if (train.Schedule is not null) return "simulation_schedule_train_owned";
            if (HostlerOwnershipRefusal(train.Id) is { } hostlerRefusal)
                return hostlerRefusal;
            // Steps 0 and 1 are tolerated, and a dispatch point being committed blocks reversal.
            if (train.RequestedStep > 1 || train.EffectiveStep > 1 || committingDispatchPoint)
                return "simulation_schedule_run_to_reversing";
            // The train must be in the requested block, and no span may reach a junction at either
            // end of its edge.
            if (train.CurrentBlockId != blockId || train.Footprint.Any(span => new[] { edges[span.EdgeId].SourceNodeId, edges[span.EdgeId].TargetNodeId }
                    .Any(node => nodes.TryGetValue(node, out var candidate) && candidate.Kind == RuntimeGraphNodeKind.Junction && ReachesNode(span, node))))
                return "simulation_schedule_run_to_reverse_not_clear";
            // The body is reversed, both actual and requested direction are flipped, and both
            // steps are zeroed. The current block is then recomputed, with the old one passed as
            // the hint.
            train.Footprint = ReverseBody(train.Footprint.ToImmutableArray()).ToList();
            train.Forward = train.RequestedForward = !train.Forward;
            train.RequestedStep = train.EffectiveStep = 0;
            train.CurrentBlockId = FindCurrentBlock(train.Footprint, train.CurrentBlockId);
            return null;
        }
    }

    /// <summary>
    /// Validates a fresh copy of a dispatch path without moving a train, changing
    /// reservations or publishing state.
    /// </summary>
    internal NativeSimulationSchedulePathResult PreflightSchedulePath(
        Guid trainId, IReadOnlyList<NativeSimulationScheduleLeg> legs, bool allowPartialFirstLeg = false)
        => PreflightSchedulePathCore(trainId, legs, allowPartialFirstLeg, false);

    /// <summary>
    /// Finds the one path that starts with a partial span on edgeId from offset and then meets the
    /// ordered block or entrance nodes in sequence, with ordered[0] treated as already reached. It
    /// returns null with a reason on exhaustion, ambiguity, any edge refusal or no match, and
    /// writes back the remaining search budget.
    /// </summary>
    private ImmutableArray<NativeSimulationTrackSpan>? ResolveScheduleLeg(
        Guid edgeId,
        double offset,
        bool along,
        Guid[] ordered,
        SignalRoutePlan? route,
        Guid? entranceNode,
        System.Collections.Generic.IReadOnlySet<Guid>? entranceDepartures,
        ref int remainingSearch,
        out string? reason,
        SignalRoutePlan? approachProtection = null,
        System.Collections.Generic.IReadOnlySet<Guid>? onlyEdges = null)
    {
        var first = edges[edgeId];
        // Travelling along the edge, the first span ends at LengthMm; against it, the span ends at
        // 0.
        var firstTo = along ? first.LengthMm : 0d;
        reason = null;
        if (!along && !first.IsBidirectional)
        {
            reason = "simulation_direction_not_allowed";
            return null;
        }
        // Planned points are required on the first edge only when its span has length. An offset
        // already at the end yields a zero-length span and skips that check.
        if (!ScheduleGeometry(first, route, out reason, Math.Abs(firstTo - offset) > Epsilon, approachProtection)) { reason ??= "simulation_schedule_path_unresolved"; return null; }
        var path = new List<NativeSimulationTrackSpan> { new(edgeId, offset, firstTo) };
        var node = along ? first.TargetNodeId : first.SourceNodeId;
        var next = 1;
        // If the first node reached is a boundary other than the start, it must be ordered[1] and
        // consumes that slot.
        if ((blocks.Contains(node) || node == entranceNode) && node != ordered[0])
        {
            if (node != ordered[next])
            {
                reason = "simulation_schedule_direction_mismatch";
                return null;
            }
            next++;
        }

        // Capacity 2 suffices because the search stops once a second solution proves the path
        // ambiguous.
        var solutions = new List<ImmutableArray<NativeSimulationTrackSpan>>(capacity: 2);
        var visited = new HashSet<Guid> { edgeId };
        // A current leg has a 64-edge body budget.  Planning/run-to preserves a
        // bounded simple path; the same ceiling still guards every topology search.
        int budget = remainingSearch; string? unresolved = null;
        var designations = BlockDesignations.For(definition);
        bool trailingRefused = false;
        // Backtracking search that mutates the shared path and visited sets; next is the index of
        // the ordered node still expected.
        void Search(Guid nodeId, Guid previousEdge, int next)
        {
            // One limit covers both route replanning and later point arming:
            // search-node expansions, not just completed paths, are finite.
            // Exhaustion is deliberately distinct from ordinary unresolved.
            if (--budget < 0) return;
            if (solutions.Count > 1) return;
            if (next == ordered.Length)
            {
                // Without a route, a completed path counts only when exactly one span has length,
                // for example a zero-length first span followed by one full edge.
                if (route is null && path.Count(span => Math.Abs(span.ToMm - span.FromMm) > Epsilon) != 1) return;
                solutions.Add(path.ToImmutableArray());
                return;
            }
            // Span cap is 64, raised to 512 when the search is restricted to onlyEdges.
            if (path.Count >= (onlyEdges is null ? 64 : 512)) { unresolved = "simulation_schedule_path_limit"; return; }
            if (nodes[nodeId].Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper) return;
            foreach (var edge in adjacency[nodeId])
            {
                // Count every adjacency hop, including visited and invalid ones.
                if (--budget < 0) return;
                if (solutions.Count > 1) return;
                if (edge.Id == previousEdge || visited.Contains(edge.Id)) continue;
                if (!edge.IsBidirectional && edge.SourceNodeId != nodeId) continue;
                if (onlyEdges is not null && !onlyEdges.Contains(edge.Id)) continue;
                // At the entrance node, only the mast's facing departures may be taken.
                if (nodeId == entranceNode && entranceDepartures?.Contains(edge.Id) != true) continue;
                var target = edge.SourceNodeId == nodeId ? edge.TargetNodeId : edge.SourceNodeId;
                // Reaching any boundary other than the expected one prunes this branch.
                if ((blocks.Contains(target) || target == entranceNode) && target != ordered[next]) continue;
                // Approach protection applies only up to the entrance's place in the sequence. If
                // the entrance is not in ordered, IndexOf gives -1 and no protection applies.
                var localProtection = entranceNode is Guid entrance && next <= Array.IndexOf(ordered, entrance)
                    ? approachProtection : null;
                // A plan mismatch returns false with a null reason, so the branch is pruned
                // without recording a reason.
                if (!ScheduleGeometry(edge, route, out var edgeReason, true, localProtection)) { unresolved ??= edgeReason; continue; }
                if (nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction &&
                    !JunctionTraversal.Admits(nodeId, edges.GetValueOrDefault(previousEdge), edge,
                        TryTurnout, JunctionTraversal.AdmittedOnPath))
                { unresolved ??= "simulation_path_alignment_required"; continue; }
                // A trailing-only point may be the planned vertex of a train
                // that enters on its moving blade.  Anywhere else it remains an
                // explicit first locator/claim refusal, never a silent search
                // fallback or trial-and-retry.
                if (nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction &&
                    designations.TrailingPointOnly(nodeId) &&
                    JunctionTraversal.Facing(nodeId, edges.GetValueOrDefault(previousEdge), edge, TryTurnout))
                { trailingRefused = true; continue; }
                var source = edge.SourceNodeId == nodeId;
                // Each span runs in travel direction: 0 to LengthMm from the source node, LengthMm
                // to 0 from the target.
                path.Add(new NativeSimulationTrackSpan(edge.Id, source ? 0 : edge.LengthMm, source ? edge.LengthMm : 0));
                visited.Add(edge.Id);
                // The expected index advances only when the target is a block or the entrance.
                Search(target, edge.Id, (!blocks.Contains(target) && target != entranceNode) ? next : next + 1);
                visited.Remove(edge.Id);
                path.RemoveAt(path.Count - 1);
            }
        }
        Search(node, edgeId, next);
        remainingSearch = budget;
        // Precedence is exhaustion, then ambiguity, then any recorded edge refusal (even alongside
        // one solution), then no solution.
        if (budget < 0) { reason = "simulation_schedule_path_limit"; return null; }
        if (solutions.Count > 1) { reason = "simulation_schedule_path_ambiguous"; return null; }
        if (unresolved is not null) { reason = unresolved; return null; }
        if (solutions.Count == 0)
        { reason = trailingRefused ? "turnout_trailing_point_only" : "simulation_schedule_path_unresolved"; return null; }
        return solutions[0];
    }

    /// <summary>
    /// Returns the ids of edges leaving the mast's node on its facing side. The resolver works on
    /// string ids, so adjacency and all nodes are converted each call and the results parsed back.
    /// </summary>
    private IReadOnlySet<Guid> ScheduleEntranceDepartures(SignalMastDefinition mast)
    {
        var topologyEdges = adjacency[mast.NodeId].Select(edge => new SignalTopologyEdge(
            edge.Id.ToString("D"), edge.SourceNodeId.ToString("D"), edge.TargetNodeId.ToString("D"),
            edge.SourcePortName, edge.TargetPortName, edge.RequiredTurnoutStates)).ToArray();
        var topologyNodes = nodes.Values.ToDictionary(
            node => node.Id.ToString("D"),
            node => new SignalTopologyNode(node.Id.ToString("D"), node.Kind, node.GridX, node.GridY));
        return SignalMastFacingResolver.FirstHops(
                new(mast.MastId.ToString("D"), mast.NodeId.ToString("D"), mast.FacingPort, mast.Role, mast.IsAdvance, mast.HeadCount),
                topologyEdges, topologyNodes)
            .Select(edge => Guid.Parse(edge.Id)).ToHashSet();
    }

    /// <summary>
    /// Counts prefixes from start, leaving only through departures and never passing the boundary,
    /// that end on headEdge with the boundary as its far node. It succeeds only with exactly one
    /// such prefix, no edge refusal and budget left.
    /// </summary>
    private bool SchedulePrefixReachesHead(
        Guid start, Guid boundary, IReadOnlySet<Guid> departures, Guid headEdge,
        bool along, SignalRoutePlan? route, ref int remainingSearch, out string? reason)
    {
        int found = 0, budget = remainingSearch;
        var visited = new HashSet<Guid>();
        string? unresolved = null;
        void Search(Guid nodeId, Guid? incomingEdgeId, int blocksCrossed)
        {
            if (--budget < 0 || found > 1) return;
            if (nodeId == boundary) return;
            var kind = nodes[nodeId].Kind;
            if (kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper) return;
            // Counts block nodes entered through an edge, so the start node is never counted.
            if (incomingEdgeId is { } incoming && blocks.Contains(nodeId)) blocksCrossed++;
            foreach (var edge in adjacency[nodeId])
            {
                if (--budget < 0 || found > 1) return;
                if (edge.Id == incomingEdgeId) continue;
                if (!edge.IsBidirectional && edge.SourceNodeId != nodeId) continue;
                if (nodeId == start && !departures.Contains(edge.Id)) continue;
                if (visited.Contains(edge.Id)) continue;
                if (!ScheduleGeometry(edge, route, out var edgeReason))
                {
                    unresolved ??= edgeReason;
                    continue;
                }
                if (nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction &&
                    !JunctionTraversal.Admits(nodeId, incomingEdgeId is Guid arrived ? edges[arrived] : null,
                        edge, TryTurnout, JunctionTraversal.AdmittedOnPath))
                {
                    unresolved ??= "simulation_path_alignment_required"; continue;
                }
                var target = edge.SourceNodeId == nodeId ? edge.TargetNodeId : edge.SourceNodeId;
                // The head edge is only counted, never walked past or marked visited, so it can be
                // matched once per distinct approach.
                if (edge.Id == headEdge)
                {
                    // Matching the head edge alone is not enough for either side.
                    // Count the whole prefix in exactly the candidate direction:
                    // ahead must lead to its authored advance mast after n-1
                    // complete blocks; behind must lead, through the local signal,
                    // to the rear block being measured.
                    var headTarget = along ? edges[headEdge].TargetNodeId : edges[headEdge].SourceNodeId;
                    bool advanceLimit = boundary != headTarget && target == boundary;
                    bool localLimit = target == boundary && blocksCrossed == 0 &&
                        nodes[target].Kind == RuntimeGraphNodeKind.Signal;
                    if (advanceLimit || localLimit) found++;
                    continue;
                }
                visited.Add(edge.Id);
                Search(target, edge.Id, blocksCrossed);
                visited.Remove(edge.Id);
            }
        }
        Search(start, null, 0);
        remainingSearch = budget;
        // Exhaustion outranks ambiguity, which outranks a recorded edge refusal.
        reason = budget < 0 ? "simulation_schedule_path_limit" : found > 1
            ? "simulation_schedule_path_ambiguous" : unresolved;
        return reason is null && found == 1;
    }

    /// <summary>
    /// Checks one edge: it needs a known length, plain endpoint kinds, and for each required
    /// turnout state an agreeing entry in the route or approach-protection plan. It returns false
    /// with a null reason when a plan sets the point the other way.
    /// </summary>
    private bool ScheduleGeometry(
        RuntimeGraphEdge edge,
        SignalRoutePlan? route,
        out string? reason,
        bool requirePlannedPoints = true,
        SignalRoutePlan? approachProtection = null)
    {
        reason = null;
        if (RequiresBlockLength(edge)) { reason = "simulation_edge_length_required"; return false; }
        // Relies on the enum order: every kind from Turnout through Relay, plus Unknown, refuses
        // the edge.
        if (new[] { nodes[edge.SourceNodeId].Kind, nodes[edge.TargetNodeId].Kind }.Any(kind => kind is >= RuntimeGraphNodeKind.Turnout and <= RuntimeGraphNodeKind.Relay or RuntimeGraphNodeKind.Unknown))
        { reason = "simulation_path_alignment_required"; return false; }
        foreach (var constraint in edge.RequiredTurnoutStates)
        {
            if (!TryTurnout(constraint.TurnoutCellId, out var point)) { reason = "simulation_schedule_point_plan_required"; return false; }
            // Required states are matched case-insensitively. Closed and straight mean Normal,
            // thrown and diverging mean Reverse, and anything else is refused.
            var expected = constraint.RequiredState.ToLowerInvariant() switch
            {
                "normal" or "closed" or "straight" => "Normal",
                "reverse" or "thrown" or "diverging" => "Reverse",
                _ => null
            };
            if (expected is null) { reason = "simulation_schedule_point_plan_required"; return false; }
            // Without planned points, only resolvable turnouts and recognizable states are
            // checked.
            if (!requirePlannedPoints) continue;
            string? required = null;
            if (route?.Turnouts.TryGetValue(point, out var routeRequired) == true) required = routeRequired;
            // Where route and approach protection both set a point, they must agree, and
            // protection then supplies the requirement.
            if (approachProtection?.Turnouts.TryGetValue(point, out var protectedRequired) == true)
            {
                if (required is not null && required != protectedRequired)
                {
                    reason = "simulation_schedule_point_plan_required"; return false;
                }
                required = protectedRequired;
            }
            if (required is null) { reason = "simulation_schedule_point_plan_required"; return false; }
            if (expected != required) return false;
        }
        return true;
    }
}
