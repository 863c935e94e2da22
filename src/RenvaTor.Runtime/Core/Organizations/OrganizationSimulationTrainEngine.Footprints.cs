/*
 * Builds, checks and probes the track footprint of simulated trains. BuildFootprint walks
 * backwards from a train's head through NextEdge, and RequirementsAllow gates every edge on its
 * node kinds and turnout positions. FindCurrentBlock and Occupied turn the resulting spans into
 * block identities, and Blocked weighs those blocks against track work, dispatch claims,
 * obstacles, freight and other trains. MovementFacts takes the gate lock and runs ProbeLocked,
 * which walks ahead of the head until it finds a stop reason, the walk limit or a schedule
 * destination. EvaluateMovementRejection passes per-block facts to the movement rules for steps
 * above 1.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Consumes `length` from the head backwards and returns the spans rear-first, or null with a
    /// reason. With `along`, the body lies toward lower millimetres from headMm. Example: a 1000 mm
    /// edge, headMm 300, along, length 500 uses 300 (span 0→300), leaves 200, then continues from
    /// the source node onto the next edge.
    /// </summary>
    List<NativeSimulationTrackSpan>? BuildFootprint(RuntimeGraphEdge edge, double headMm, bool along, double length, out string? reason)
    {
        reason = null;
        var spans = new List<NativeSimulationTrackSpan>(); var visited = new HashSet<Guid>();
        while (length > Epsilon)
        {
            // The visited set stops the walk from looping around a closed circuit, and the count
            // caps how many edges a single footprint may cover.
            if (spans.Count >= MaximumFootprintEdges || !visited.Add(edge.Id)) { reason = "simulation_footprint_limit"; return null; }
            if (RequiresBlockLength(edge)) {
                reason = "simulation_edge_length_required"; return null;
            }
            if (!RequirementsAllow(edge, out reason)) {
                return null;
            }
            // `available` is the distance from the head to the end of this edge that lies behind
            // it in the walk direction.
            double available = along ? headMm : edge.LengthMm - headMm,used = Math.Min(length,available);
            if (used > Epsilon) {
                // FromMm is the rear side and ToMm the head side, so ToMm > FromMm means the train
                // faces toward the edge's target node.
                spans.Add(new(edge.Id,along?headMm-used:headMm + used,headMm));
            }
            length -= used;
            if (length <= Epsilon) { break; };
            Guid endpoint = along ? edge.SourceNodeId : edge.TargetNodeId;
            // Passing backwards=true makes a one-way neighbour acceptable only if it ends at this
            // node.
            var next = NextEdge(edge.Id,endpoint,true,out reason);
            // A specific reason from NextEdge is kept, and the generic fit reason is only a
            // fallback.
            if (next is null) { reason ??= "simulation_train_does_not_fit";return null; }
            // If the next edge ends at the shared node, the walk continues from its far end
            // (LengthMm) toward lower millimetres; otherwise it starts at 0.
            edge = next; along = edge.TargetNodeId == endpoint; headMm = along ? edge.LengthMm : 0;
        }
        spans.Reverse(); return spans;
    }
    /// <summary>
    /// Returns the single admissible continuation at a node, or null with a reason. Ends and
    /// bumpers stop the walk, and node kinds without a fixed alignment refuse it. Two admissible
    /// candidates are refused as ambiguous rather than picking one.
    /// </summary>
    RuntimeGraphEdge? NextEdge(Guid currentEdge,Guid nodeId,bool backwards,out string? reason)
    {
        reason = null; var node = nodes[nodeId];
        if (node.Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper) {
            reason = "simulation_track_end";return null;
        }
        if (node.Kind is RuntimeGraphNodeKind.Bridge or RuntimeGraphNodeKind.Yard or RuntimeGraphNodeKind.StagingTrack or RuntimeGraphNodeKind.Turntable or RuntimeGraphNodeKind.Unknown) {
            reason = "simulation_path_alignment_required";return null;
        }
        RuntimeGraphEdge? next = null;string? rejected = null; var current = edges[currentEdge];
        foreach (var edge in adjacency[nodeId])
        {
            // On one-way edges the direction decides which endpoint must be this node: the target
            // when walking backwards, the source when walking forwards.
            if (edge.Id == currentEdge || (!edge.IsBidirectional && (backwards ? edge.TargetNodeId != nodeId : edge.SourceNodeId != nodeId))) { continue; }
            // The last failing requirement reason is kept, so it can be reported if no candidate
            // survives.
            if (!RequirementsAllow(edge, out var faceReason)) { rejected = faceReason; continue; }
            // At junctions the traversal from the current edge to the candidate must also be
            // admitted. The junction reason is recorded only when no requirement reason has been
            // recorded yet.
            if (node.Kind == RuntimeGraphNodeKind.Junction && !JunctionTraversal.Admits(
                nodeId, current, edge, TryTurnout, e => RequirementsAllow(e, out _)
            ))
            { rejected ??= "simulation_path_alignment_required"; continue; }
            if (next is not null) {
                reason = "simulation_path_ambiguous";return null;
            }
            next = edge;
        }
        // With no candidate, a recorded rejection takes precedence over the plain track-end
        // reason.
        reason = next is null ? rejected ?? "simulation_track_end" : null;return next;
    }
    bool RequirementsAllow(RuntimeGraphEdge edge,out string? reason)
    {
        return RequirementsAllow(edge,null,out reason);
    }
    /// <summary>
    /// For the head edge, turnout requirements are enforced only at the node ahead, at nodes that
    /// are not endpoints of this edge, or at nodes ReachesNode reports for the head. A requirement
    /// at the endpoint behind the head is otherwise skipped.
    /// </summary>
    bool HeadRequirementsAllow(NativeSimulationTrackSpan head,out string? reason)
    {
        var edge = edges[head.EdgeId];
        // The head's facing comes from the span's direction: increasing millimetres face the
        // target node.
        var ahead = head.ToMm > head.FromMm ? edge.TargetNodeId : edge.SourceNodeId;
        return RequirementsAllow(edge,node => node == ahead || (node != edge.SourceNodeId &&
            node != edge.TargetNodeId) || ReachesNode(head,node),out reason);
    }
    /// <summary>
    /// `governs` filters which turnout nodes are checked, and null checks all of them. An
    /// unparseable requirement still fails, because the filter applies only to parsed identities.
    /// </summary>
    bool RequirementsAllow(RuntimeGraphEdge edge,Func<Guid,bool>? governs,out string? reason)
    {
        reason = null;
        // An edge touching a bridge, yard, staging track, turntable or unknown node is never
        // admitted, matching the node refusals in NextEdge.
        if (new[]{nodes[edge.SourceNodeId].Kind,nodes[edge.TargetNodeId].Kind}.Any(kind => kind is
            RuntimeGraphNodeKind.Bridge or RuntimeGraphNodeKind.Yard or RuntimeGraphNodeKind.StagingTrack
            or RuntimeGraphNodeKind.Turntable or RuntimeGraphNodeKind.Unknown)) {
            reason = "simulation_path_alignment_required"; return false;
        }
        foreach (var requirement in edge.RequiredTurnoutStates) {
            var parsed = TryTurnout(requirement.TurnoutCellId,out var id);
            if (parsed && governs is not null && !governs(id.NodeId)) {
                continue;
            }
            // A turnout that is absent from the state map, or whose position is Unknown, cannot
            // satisfy any requirement.
            if (!parsed || !turnouts.TryGetValue(id, out var current) || current is TurnoutPosition.Unknown) {
                reason = "simulation_turnout_position_required";return false;
            }
            // State names match case-insensitively. Any unrecognised name maps to Unknown and
            // fails as an alignment refusal.
            var required = requirement.RequiredState.ToLowerInvariant() switch { "normal" or "closed" or "straight" => TurnoutPosition.Normal, "reverse" or "thrown" or "diverging" => TurnoutPosition.Reverse, _ => TurnoutPosition.Unknown };
            if (required is TurnoutPosition.Unknown || current != required) {
                reason = "simulation_turnout_alignment_required"; return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Parses a turnout reference and remaps a cell identifier to its graph node through cellNodes.
    /// Success requires the final node to exist in `nodes`, and `id` holds the parsed value even
    /// when the result is false.
    /// </summary>
    bool TryTurnout(string text, out TurnoutIdentity id)
    {
        if (!TurnoutIdentity.TryParse(text, out id)) {
            return false;
        }
        if (cellNodes.TryGetValue(id.NodeId, out var graphNode)) {
            id = new(graphNode,id.Points);
        }
        return nodes.ContainsKey(id.NodeId);
    }
    /// <summary>
    /// Scans from the head span back to the rear. Per span it prefers, in order: a head block the
    /// span ends exactly on; the previous block when it bounds the head span; a rear block; and,
    /// with no previous block, a head block. Example: a forward span ending at LengthMm on a block
    /// target returns that target.
    /// </summary>
    Guid FindCurrentBlock(IReadOnlyList<NativeSimulationTrackSpan> footprint, Guid previous)
    {
        for (int index = footprint.Count - 1; index >= 0; index--)
        {
            var span = footprint[index];var edge = edges[span.EdgeId];bool forward = span.ToMm > span.FromMm;
            var head = forward ? edge.TargetNodeId : edge.SourceNodeId;var rear = forward ? edge.SourceNodeId : edge.TargetNodeId;
            if (blocks.Contains(head) && Math.Abs(span.ToMm - (forward ? edge.LengthMm : 0)) <= Epsilon) {
                return head;
            }
            if (index == footprint.Count - 1 && previous != Guid.Empty && (previous == head || previous == rear)) {
                return previous;
            }
            if (blocks.Contains(rear)) {
                return rear;
            }
            if (previous == Guid.Empty && blocks.Contains(head)) {
                return head;
            }
        }
        // When no span bounds any block, the previous block is kept.
        return previous;
    }
    HashSet<Guid> Occupied(Train train)
    {
        return Occupied(train.Footprint,train.CurrentBlockId,train.LegacyBlocks);
    }
    /// <summary>
    /// A union of legacy blocks, the current block and every block endpoint of each spanned edge.
    /// Both ends count even when a span covers only part of its edge.
    /// </summary>
    HashSet<Guid> Occupied(IEnumerable<NativeSimulationTrackSpan> footprint,Guid current,IEnumerable<Guid>? legacy=null){var result=new HashSet<Guid>(legacy??[]);if(current!=Guid.Empty){result.Add(current);}foreach(var span in footprint){var edge=edges[span.EdgeId];if(blocks.Contains(edge.SourceNodeId)){result.Add(edge.SourceNodeId);}if(blocks.Contains(edge.TargetNodeId)){result.Add(edge.TargetNodeId);}}return result;}
    /// <summary>
    /// Checks run in a fixed order, and the first failure supplies the reason. Track work wins over
    /// dispatch claims, which win over obstacles, freight and other trains.
    /// </summary>
    bool Blocked(Guid trainId,IReadOnlyList<NativeSimulationTrackSpan> footprint,Guid current,out string? reason,
        bool allowFreightSharing=false, Guid? freightTarget=null, Guid? ignoredCut = null,
        Guid? conductorJobId = null) {
        reason=null;var occupied=Occupied(footprint,current);
        string? trackWork = TrackWorkMovementRefusal(occupied);
        if (trackWork is not null) {
            reason = trackWork; return true;
        }
        if (DispatchBlocks(trainId,occupied)) {
            reason="simulation_route_claimed_by_other_train";return true;
        }
        if (occupied.Any(obstacles.ContainsKey)) {
            reason="simulation_block_obstructed";return true;
        }
        if (FreightBlocked(
            trainId,footprint,current,allowFreightSharing,freightTarget,ignoredCut,out reason,
            conductorJobId
        )) {
            return true;
        }
        var mover = trains.GetValueOrDefault(trainId);
        foreach(var other in trains.Values)
        {
            if (other.Id == trainId) {
                continue;
            }
            // Trains allowed to share are refused only when their bodies actually overlap, not
            // merely because they share blocks.
            if (MayShare(trainId,other.Id)) {
                if (FreightBodiesOverlap(footprint,other.Footprint)) {
                    reason="simulation_train_collision_boundary"; return true;
                }
                continue;
            }
            // Block and span checks are skipped only when the other train has a footprint and
            // either that train is engineless or the mover is a known engineless train.
            if (other.Footprint.Count==0 || (!Engineless(other) && (mover is null || !Engineless(mover))))
            { if(occupied.Overlaps(Occupied(other)))
                    {reason="block_occupied_by_other_train";return true;}
                foreach(var mine in footprint){foreach(var theirs in other.Footprint){
                    // On a shared edge, ranges within 1 mm count as touching. For example, 0–100
                    // against 101–200 collides because 101 ≤ 100 + 1.
                    if(mine.EdgeId==theirs.EdgeId && Math.Min(mine.FromMm,mine.ToMm)<=Math.Max(theirs.FromMm,theirs.ToMm)+1
                        && Math.Min(theirs.FromMm,theirs.ToMm)<=Math.Max(mine.FromMm,mine.ToMm)+1)
                    {reason="simulation_train_collision_boundary";return true;}
                }}
            }
        }
        return false;
    }
    /// <summary>
    /// Removes excess length from the rear, which is index 0. With spans of 300 and 500 and a
    /// length of 600, the 200 excess shortens the first span by moving its FromMm 200 toward ToMm.
    /// An excess that equals a whole span, within Epsilon, drops that span.
    /// </summary>
    static void TrimRear(List<NativeSimulationTrackSpan> footprint,double length)
    {
        double total=footprint.Sum(span=>Math.Abs(span.ToMm-span.FromMm))-length;
        while(total>Epsilon && footprint.Count>0){var span=footprint[0];double span_length=Math.Abs(span.ToMm-span.FromMm);
            if(total>=span_length-Epsilon){footprint.RemoveAt(0);total-=span_length;}
            else{footprint[0]=span with{FromMm=span.FromMm+Math.Sign(span.ToMm-span.FromMm)*total}; return;}
        }
    }
    /// <summary>
    /// A missing train or one without a current block reports no block, and a train with no
    /// footprint reports its block without a probe.
    /// </summary>
    internal NativeSimulationMovementFacts MovementFacts(Guid trainId) {
        lock (gate) {
            if (!trains.TryGetValue(trainId, out var train) || train.CurrentBlockId == Guid.Empty) {
                return new(null, false, null);
            }
            if (train.Footprint.Count == 0) {
                return new(train.CurrentBlockId, false, null);
            }
            return new(train.CurrentBlockId, true, ProbeLocked(train));
        }
    }
    /// <summary>
    /// Train, hostler, dispatch hold, withdrawn-block and schedule-permission refusals all return
    /// as Immediate before any track is walked.
    /// </summary>
    TrainMovementProbe ProbeLocked(Train train) {
        string? trainRefusal = TrainMovementRefusal(train);
        if (trainRefusal is not null) {
            return new(trainRefusal) { Immediate = true };
        }
        var hostlerRefusal = HostlerMovementRefusal(train);
        if (hostlerRefusal is not null) {
            return new(hostlerRefusal) { Immediate = true };
        }
        if (dispatchMovement?.HoldReason is { } dispatchHold) {
            return new(dispatchHold) { Immediate = true };
        }
        var dispatchMove = dispatchMovement;
        if (dispatchMove?.WithdrawnDispatcherBlocks is { Count: > 0 } withdrawn &&
            Occupied(train).Overlaps(withdrawn)) {
            return new("dispatcher_assignment_changed") { Immediate = true };
        }
        var schedule = train.Schedule;
        if (schedule is not null && schedule.PermittedThroughLegIndex < schedule.ObjectiveLegIndex) {
            return new("simulation_schedule_permission_required") { Immediate = true };
        }
        // When the train is reversing from standstill, the spans are read back to front with From
        // and To swapped, so the old rear becomes the head.
        var forwardFootprint = train.Forward == train.RequestedForward || train.EffectiveStep > 1
            ? train.Footprint
            : train.Footprint.AsEnumerable().Reverse().Select(span => new NativeSimulationTrackSpan(
                span.EdgeId, span.ToMm, span.FromMm
            )).ToList();
        bool candidateForward = train.EffectiveStep > 1 ? train.Forward : train.RequestedForward;
        var motion = ResolveMotion(train, 2, candidateForward, false);
        string? driveRefusal = DriveRefusal(train);
        if (driveRefusal is not null) {
            return new(driveRefusal) { Immediate = true };
        }
        if (!double.IsFinite(motion.Stopping) || motion.Speed <= 0) {
            return new("simulation_speed_profile_unresolved") { Immediate = true };
        }
        // The required clear distance is the stopping distance plus one clock period of travel
        // plus 1. With stopping 500, speed 200 and a 0.1 s period, that is 521.
        double needed = motion.Stopping+motion.Speed*FixedStepClock.Period.TotalSeconds+1;
        var head = forwardFootprint[^1];
        var edge = edges[head.EdgeId];
        bool forward = head.ToMm > head.FromMm;
        if (!forward && !edge.IsBidirectional) {
            return new("simulation_direction_not_allowed") { Immediate = true };
        }
        var mine = Occupied(forwardFootprint, train.CurrentBlockId, train.LegacyBlocks);
        double distance = 0;double at = head.ToMm;var visited=new HashSet<Guid>();int repeat=0;
        long scheduleLeg=train.Schedule?.LegIndex??0;int scheduleSpan=train.Schedule?.SpanIndex??0;
        Guid? callOn = null;
        // When the head stands exactly at the entry node of its edge, that node's signal and
        // call-on are checked before the walk starts.
        if(Math.Abs(at-(forward?0:edge.LengthMm))<=Epsilon){var boundaryNode=forward?edge.SourceNodeId:edge.TargetNodeId;
            if(!DispatchSignal(boundaryNode,edge.Id,ref repeat,out string? boundaryStop,null,out _,null,0,null,null,null,null,train))
            {return Stop(boundaryStop??"simulation_signal_stop",null,boundaryNode);}
            if (CallOnAt(boundaryNode, edge.Id, train)){callOn=boundaryNode;}
        }
        // Walks at most 64 edges ahead. Each edge is checked, projected from the current position
        // to its far end, and then followed to the next edge.
        for(int limit=0;limit<64;limit++)
        {
            // Cab-car / locomotive-run envelope: a lead or trail hostler is admissible
            // only while it stays inside its admitted settled-track route.
            if (hostlerOwners.TryGetValue(train.Id, out var hostlerEnvelope)
                && !hostlerEnvelope.EdgeIds.Contains(edge.Id))
            {
                return Stop("simulation_hostler_terminal_boundary", null);
            }
            if(!visited.Add(edge.Id)) { break; }
            // Reaching an edge already under the train's own body is treated as a collision
            // boundary.
            if (edge.Id != head.EdgeId && forwardFootprint.Any(span => span.EdgeId == edge.Id)) {
                return Stop("simulation_train_collision_boundary", null);
            }
            if (RequiresBlockLength(edge))
            {
                return Stop("simulation_edge_length_required", null);
            }
            // Only the head edge uses the head-aware requirement check. Edges further ahead must
            // satisfy every turnout requirement.
            if (!(edge.Id == head.EdgeId ? HeadRequirementsAllow(head,out var admittance)
                : RequirementsAllow(edge,out admittance)))
            {
                return Stop(admittance ?? "simulation_turnout_position_required",null);
            }
            double end = forward ? edge.LengthMm : 0;
            var projected = new NativeSimulationTrackSpan(edge.Id, at, end);
            // The projected span is tested with freight sharing allowed.
            if (Blocked(train.Id,[projected],train.CurrentBlockId,out var conflict,
                true, null, null,null)) {
                // Settled occupancy names its block, but a conflicting train can use terminal addresses that
                // are route-graph nodes rather than block identities. Report the nearest occupied authority.
                var nearestConflict = Occupied([projected], train.CurrentBlockId)
                    .Where(id => trains.Values.Any(other => other.Id != train.Id
                    && Occupied(other).Contains(id)))
                    .OrderBy(id => edge.SourceNodeId==id||edge.TargetNodeId==id?0:1)
                    .Cast<Guid?>().FirstOrDefault();
                return Stop(conflict??"simulation_block_obstructed",nearestConflict);
            }
            // `distance` accumulates clear track, which becomes the probe's stopping distance when
            // a later check fails.
            distance += Math.Abs(end-at);
            var node = forward ? edge.TargetNodeId : edge.SourceNodeId;
            // Scheduled trains follow their schedule. The leg and span indexes advance by
            // reference, so later edges continue from the same point in the schedule.
            var next = train.Schedule is null
                ? NextEdge(edge.Id,node,false,out var scheduleRefusal)
                : ScheduleNextEdge(train,edge.Id,node,ref scheduleLeg,ref scheduleSpan,out _,out scheduleRefusal);
            // Reaching the schedule destination ends the probe with no stop reason.
            if (next is null){return scheduleRefusal == "simulation_schedule_destination"
                ? new(null){CallOnSignalId=callOn}
                : Stop(scheduleRefusal??"simulation_track_end",null);}
            if(!DispatchSignal(node,next.Id,ref repeat,out string? nextStop,null,out _,null,0,null,null,null,null,train))
            {return Stop(nextStop??"simulation_signal_stop",null,node);}if(CallOnAt(node,next.Id,train)){callOn??=node;}
            // Direction on the next edge depends on which end meets the node, and the position
            // restarts at that entry end.
            edge=next;forward=edge.SourceNodeId==node;at=forward?0:edge.LengthMm;
        }
        // Hitting the walk limit or revisiting an edge yields a clear probe.
        return new(null){CallOnSignalId = callOn};
        // A stop with near-zero distance is Immediate, meaning the obstruction is at the head
        // itself.
        TrainMovementProbe Stop(string reason,Guid? block,Guid? signalNode=null)=>new(reason)
            {BlockId=block,SignalId=signalNode,StoppingAllowanceMm=needed,Distance=distance,Immediate=distance<=1e-6,StoppingKnown=true,CallOnSignalId=callOn};
    }
    string? EvaluateMovementRejection(Train train,int candidateStep,bool forward,DateTimeOffset at) {
        return EvaluateMovementRejectionWithBudget(train, candidateStep, forward, at, new(1_000_000));
    }
    string? EvaluateMovementRejectionWithBudget(Train train,int candidateStep,bool forward,DateTimeOffset at,
        NativeRuleEvaluationBudget budget) {
        // The first tick is the existing dispatch-relevance authority. Candidate predicates govern every
        // speed transition inside an active move through the same owner authority.
        if(candidateStep<=1 || trainMovementRules is null) { return null; }
        foreach (var facts in CaptureTrainMovementFacts(train, candidateStep, forward)) {
            var decision = trainMovementRules.EvaluateSimulation(facts, at, MovementRuleScope(facts.BlockId, at),
                budget);
            // Only an explicit false passes. Both rejected and unresolved decisions stop the move,
            // with a hook reason when none is given.
            if (decision.Rejected != false) {
                return decision.Reason ?? NativeTrainMovementRules.Hook.Reason(decision.Rejected == true
                    ? "rejected" : "unresolved");
            }
        }
        return null;
    }
    IEnumerable<NativeSimulationTrainMovementFacts> CaptureTrainMovementFacts(Train train,int candidateStep,
        bool forward) {
        // `projected` is set only when the speed, stopping distance, scale and projected value are
        // all finite and in range; otherwise it is null.
        var scale=speeds.GetScaleRatioForLoco(train.LocomotiveId);var motion=ResolveMotion(train,candidateStep,forward,true);double speed=motion.Speed;
        double projectedSpeed=speed*scale/447.04;
        decimal? projected=double.IsFinite(speed)&&speed>0&&double.IsFinite(motion.Stopping)
            &&motion.Stopping>=0&&motion.Stopping<double.MaxValue&&double.IsFinite(projectedSpeed)
            &&projectedSpeed>0&&projectedSpeed<(double)decimal.MaxValue&&double.IsFinite(scale)&&scale>=1
            ?(decimal)projectedSpeed:null;
        decimal? length=double.IsFinite(train.LengthMm)&&train.LengthMm>0&&train.LengthMm<(double)decimal.MaxValue
            ?(decimal)train.LengthMm:null;
        // A saved consist row takes precedence over the roster. If its identifier is unparseable
        // or empty, the result is null with no roster fallback.
        var consistId=baseline.Consists.FirstOrDefault(row=>row.TrainId==train.Id) is {} savedConsist
            ?Guid.TryParse(savedConsist.ConsistId,out var parsedConsist)&&parsedConsist!=Guid.Empty
            ?(Guid?)parsedConsist:null
            :definition.Roster.Consists.FirstOrDefault(row=>row.TrainId==train.Id)?.Id;
        // One fact is produced per occupied block plus the current block. Empty identifiers are
        // dropped, and the blocks are ordered so rules run in a stable sequence.
        foreach(var block in Occupied(train).Append(train.CurrentBlockId).Where(id=>id!=Guid.Empty).Distinct()
            .Order())
        {
            yield return new(train.Id,consistId,block,train.CurrentBlockId,projected,
                BlockDesignations.For(definition).SpeedLimit(block).Mph,length,train.RequestedStep,candidateStep);
        }
    }
    /// <summary>
    /// Division and subdivision are filled, and marked known, only when the territory catalog
    /// resolves the block without a refusal reason.
    /// </summary>
    NativeRuleScope MovementRuleScope(Guid block,DateTimeOffset at) {
        // A movement scope is its train block plus containing authority when that relationship is known.
        Guid? division = null, subdivision = null;var refused = false;
        if (definition.OperatingTerritories is { } catalog) {
            var selected = catalog.Resolve(block, definition.DefaultSignalingSystemCode);
            if (selected.RefusalReason is null) {
                division = selected.DivisionId; subdivision = selected.SubdivisionId; refused = true;
            }
        }
        // Taking two cells is enough to tell a unique cell from several, and the cell identifier
        // is set only when exactly one cell maps to the block.
        var cells = cellNodes.Where(row => row.Value == block).Select(row => row.Key).Take(2).ToArray();
        return new(movementOrganizationId, definition.LayoutId, DateOnly.FromDateTime(at.UtcDateTime),
            division, subdivision, cellId: cells.Length == 1 ? cells[0] : null, elementInstanceId: block,
            divisionKnown: refused, subdivisionKnown: refused);
    }
}
