/*
 * Models a track layout as an immutable graph and answers manual-movement questions over it:
 * whether a position on an edge is valid, where movement from a position ends, and why it stops.
 * Walk steps edge by edge from a position. At each node, Next picks the single onward edge after
 * filtering by direction, lengthless blocks, turnout constraints and junction rules, and Choose
 * breaks ties by alignment. PointGate splits an edge's unmet turnout constraints into those that
 * forbid moving along it and those that forbid passing its far node. All lookups share frozen maps
 * built once in the constructor, plus a lazily computed set of blocks whose length is refused.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace RenvaTor.Runtime.Core;

internal sealed class NativePhysicalManualGraph
{
	/// <summary>
	/// Returned when a constraint's cell text cannot be resolved to a layout node, or when the
	/// turnout has no confirmed, known position in the supplied map.
	/// </summary>
	internal const string PointUnconfirmed = "native_physical_manual_point_unconfirmed";
	/// <summary>
	/// Walk stops after 128 edges with reason native_physical_manual_path_limit if distance
	/// remains, and it rejects requests above MaximumDistanceMm as invalid. Epsilon is the
	/// tolerance for treating a remaining length as zero.
	/// </summary>
	internal const int MaximumPathEdges=128;internal const double MaximumDistanceMm=1_000_000;internal const double Epsilon=.000001;
	/// <summary>
	/// Maps each node id to every distinct edge touching it at either end, so a self-loop edge
	/// appears once.
	/// </summary>
	private readonly System.Collections.Frozen.FrozenDictionary<System.Guid, RuntimeGraphEdge[]> adjacency;
	/// <summary>
	/// Maps a turnout cell id to the node that owns it, and TryPoint uses it to redirect identities
	/// that name a cell. When several turnout rows share a cell, the first row kept by DistinctBy
	/// wins.
	/// </summary>
	private readonly System.Collections.Frozen.FrozenDictionary<System.Guid, System.Guid> cellNodes;
	/// <summary>
	/// Computed on first use: the blocks whose geometry refuses a length, with each block's refusal
	/// reason.
	/// </summary>
	private readonly System.Lazy<(System.Collections.Frozen.FrozenSet<System.Guid>,System.Collections.Frozen.FrozenDictionary<System.Guid,string>)> lengthless;
	internal LayoutRuntimeDefinition Layout { get; }
	internal System.Collections.Frozen.FrozenDictionary<System.Guid,RuntimeGraphNode> Nodes { get; }
	internal System.Collections.Frozen.FrozenDictionary<System.Guid,RuntimeGraphEdge> Edges { get; }
	internal System.Collections.Frozen.FrozenSet<System.Guid> BlockIds { get; }
	internal NativePhysicalManualGraph(LayoutRuntimeDefinition layout)
	{
		Layout=layout;
		Nodes=layout.Nodes.ToFrozenDictionary(node=>node.Id);
		Edges=layout.Edges.ToFrozenDictionary(edge=>edge.Id);
		BlockIds=layout.Blocks.Select(block=>block.BlockId).ToFrozenSet();
		// Every edge must reference existing nodes at both ends or construction fails; later
		// indexers such as Nodes[...] rely on this.
		if(Edges.Values.Any(edge=>!Nodes.ContainsKey(edge.SourceNodeId)||!Nodes.ContainsKey(edge.TargetNodeId)))throw new System.IO.InvalidDataException("native_physical_manual_graph_invalid");
		var links=Edges.Values.SelectMany(edge=>new[]{(edge.SourceNodeId,edge),(edge.TargetNodeId,edge)}).ToLookup(pair=>pair.Item1,pair=>pair.Item2);
		// A node with no edges gets an empty array, because a lookup on a missing key yields an
		// empty sequence.
		adjacency=Nodes.Keys.ToFrozenDictionary(id=>id,id=>links[id].DistinctBy(edge=>edge.Id).ToArray());
		cellNodes=RuntimeTurnoutDefinitions.Build(layout).Values.Where(row=>row.CellId is not null).DistinctBy(row=>row.CellId!.Value).ToFrozenDictionary(row=>row.CellId!.Value,row=>row.Id.NodeId);
		lengthless=new(()=>{var refusals=BlockIds.Select(id=>(Id:id,Reason:NativePhysicalBlockGeometry.LengthRefusal(layout,id))).Where(row=>row.Reason is not null).ToFrozenDictionary(row=>row.Id,row=>row.Reason!);return(refusals.Keys.ToFrozenSet(),refusals);});
	}
	/// <summary>
	/// On an unmeasured edge the only valid offset is 0; on a measured edge it must lie in [0,
	/// LengthMm]. For example, offset 500 on a 500 mm edge is valid and 500.1 is not.
	/// </summary>
	internal bool ValidPosition(System.Guid edgeId,double offset)=>Edges.TryGetValue(edgeId,out var edge)&&double.IsFinite(offset)&&offset>=0&&(edge.IsMeasured?offset<=edge.LengthMm:offset==0);
	private string? LengthlessAhead(RuntimeGraphEdge edge,bool alongMovement,out System.Guid? block)
	{
		block=null;if(edge.IsMeasured)return null;var(ids,refusals)=lengthless.Value;
		// Passes the node that movement heads toward, so travelling against the edge checks from
		// its source end.
		block=NativePhysicalBlockGeometry.LengthlessEntered(edge,alongMovement?edge.TargetNodeId:edge.SourceNodeId,System.Guid.Empty,ids);
		return block is {} id?refusals[id]:null;
	}
	internal string? AlignmentReason(RuntimeGraphEdge edge,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points)
	{
		foreach(var constraint in edge.RequiredTurnoutStates){var reason=ConstraintReason(constraint,points,out _);if(reason is not null)return reason;}return null;
	}
	private string? ConstraintReason(RuntimeTurnoutConstraint constraint,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points,out System.Guid? node)
	{
		// An unparsable cell reference leaves node null, so PointGate files the failure under its
		// first slot.
		node=null;if(!TryPoint(constraint.TurnoutCellId,out var id))return PointUnconfirmed;
		node=id.NodeId;
		if(!points.TryGetValue(id,out var current)||!current.Confirmed||current.Position==TurnoutPosition.Unknown)return PointUnconfirmed;
		// Unrecognised required-state text maps to Unknown, which the next line always reports as
		// misaligned.
		var want=constraint.RequiredState.ToLowerInvariant() switch{"normal" or "closed" or "straight"=>TurnoutPosition.Normal,"reverse" or "thrown" or "diverging"=>TurnoutPosition.Reverse,_=>TurnoutPosition.Unknown};
		return want!=TurnoutPosition.Unknown&&current.TurnoutId==id&&current.Position==want?null:"native_physical_manual_point_misaligned";
	}
	/// <summary>
	/// The first element blocks moving onto the edge from entryNode; the second blocks passing
	/// through its far node. Each element is null when nothing in that category fails.
	/// </summary>
	internal(string?,string?)PointGate(RuntimeGraphEdge edge,System.Guid entryNode,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points,System.Guid? cleared=null)
	{
		string?exit=null,entry=null;var exitNode=edge.SourceNodeId==entryNode?edge.TargetNodeId:edge.SourceNodeId;
		// A failing constraint located at the far node goes to the second slot, and all others,
		// including unlocated ones, go to the first. Constraints owned by the cleared node are
		// ignored. For a self-loop the far node equals entryNode, so every failure lands in the
		// first slot. Only the first reason per slot is kept.
		foreach(var constraint in edge.RequiredTurnoutStates){var reason=ConstraintReason(constraint,points,out var node);if(reason is null)continue;if(node is {} owned&&owned==cleared)continue;if(node is {} located&&located==exitNode&&exitNode!=entryNode){entry??=reason;continue;}exit??=reason;}
		return(exit,entry);
	}

	internal double RemainingAlong(System.Guid edgeId,double offset,bool alongMovement)
	{
		// An invalid position yields 0, so AtOutgoingEndpoint treats it as being at an end, and
		// TryOutgoingAnchor then reaches TryContinue, which reports it as invalid.
		if(!ValidPosition(edgeId,offset))return 0;
		var edge=Edges[edgeId];
		// Example: on a 500 mm edge at offset 200, 300 remain along the edge and 200 remain
		// against it.
		return alongMovement?edge.LengthMm-offset:offset;
	}
	internal bool AtOutgoingEndpoint(System.Guid edgeId,double offset,bool alongMovement)=>RemainingAlong(edgeId,offset,alongMovement)<=Epsilon;
	internal string? CurrentSegmentReason(System.Guid edgeId,bool alongMovement)=>!Edges.TryGetValue(edgeId,out var edge)?"native_physical_manual_position_invalid":(edge.IsBidirectional||alongMovement?null:"native_physical_manual_track_direction");
	internal bool TryOutgoingAnchor(System.Guid edgeId,double offset,bool alongMovement,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points,out System.Guid outgoingEdgeId,out double outgoingOffset,out bool outgoingAlong,out string? reason)
	{
		outgoingEdgeId=edgeId;outgoingOffset=offset;outgoingAlong=alongMovement;reason=null;
		// When the position is not yet at the end it moves toward, the call succeeds with the
		// input position unchanged; only at that end does it try to step onto the next edge.
		return!AtOutgoingEndpoint(edgeId,offset,alongMovement)||TryContinue(edgeId,offset,alongMovement,points,out outgoingEdgeId,out outgoingOffset,out outgoingAlong,out _,out reason);
	}
	internal bool TryContinue(System.Guid edgeId,double offset,bool alongMovement,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points,out System.Guid nextEdgeId,out double nextOffset,out bool nextAlong,out System.Guid crossedNodeId,out string? reason)
	{nextEdgeId=edgeId;nextOffset=offset;nextAlong=alongMovement;crossedNodeId=System.Guid.Empty;reason=null;
		// Does not itself require the position to be at the edge's end; it checks direction, a
		// lengthless block ahead and the far-node turnouts before asking Next for the onward edge.
		if(!ValidPosition(edgeId,offset)){reason="native_physical_manual_position_invalid";return false;}
		var edge=Edges[edgeId];if(!edge.IsBidirectional&&!alongMovement){reason="native_physical_manual_track_direction";return false;}
		if(LengthlessAhead(edge,alongMovement,out _) is {} lengthless){reason=lengthless;return false;}
		if(PointGate(edge,alongMovement?edge.SourceNodeId:edge.TargetNodeId,points).Item2 is {} entry){reason=entry;return false;}
		var node=alongMovement?edge.TargetNodeId:edge.SourceNodeId;
		var next=Next(edgeId,node,points,out reason,out _);
		// The next edge is entered at the crossed node, at offset 0 if that node is its source and
		// otherwise at its full length, with nextAlong set to match.
		if(next is null)return false;nextEdgeId=next.Id;nextAlong=next.SourceNodeId==node;nextOffset=nextAlong?0:next.LengthMm;crossedNodeId=node;return true;
	}
	internal NativePhysicalManualPath? Walk(System.Guid edgeId,double offset,bool alongMovement,double distance,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points,System.Guid? cleared=null)
	{
		var segments=System.Collections.Immutable.ImmutableArray.CreateBuilder<NativePhysicalManualPathSegment>();var crossings=System.Collections.Immutable.ImmutableArray.CreateBuilder<NativePhysicalPositionCrossing>();double remaining=distance,traveled=0;System.Guid? reasonNode=null;string?reason=null;
		// An invalid start or distance returns an empty path whose remaining distance is the full
		// request.
		if(!ValidPosition(edgeId,offset)||!double.IsFinite(distance)||distance<0||distance>MaximumDistanceMm)return new(System.Collections.Immutable.ImmutableArray<NativePhysicalManualPathSegment>.Empty,edgeId,offset,alongMovement,0,distance,System.Collections.Immutable.ImmutableArray<NativePhysicalPositionCrossing>.Empty,"native_physical_manual_position_invalid");
		// A zero distance skips the loop and returns an empty path with no reason.
		for(int hops=0;remaining>Epsilon&&hops<MaximumPathEdges;hops++)
		{
			var e=Edges[edgeId];if(!e.IsBidirectional&&!alongMovement){reason="native_physical_manual_track_direction";break;}
			// Only the first edge is checked here; Next already screens later edges for lengthless
			// blocks.
			if(hops==0&&LengthlessAhead(e,alongMovement,out var block) is {} lengthlessReason){reason=lengthlessReason;reasonNode=block;break;}
			// The cleared node excuses its turnouts only on the starting edge.
			var pointGate=PointGate(e,alongMovement?e.SourceNodeId:e.TargetNodeId,points,hops==0?cleared:null);
			if(pointGate.Item1 is {} blocked){reason=blocked;break;}
			var available=alongMovement?e.LengthMm-offset:offset;var step=Math.Min(available,remaining);
			// Example: on a 500 mm edge at offset 200 moving along it with 100 mm to go, available
			// is 300 and step is 100. The target is 300 and end is false, so the walk stops
			// mid-edge. With 400 mm to go, a step of 300 reaches the end and 100 mm carry onto the
			// next edge.
			var target=offset+(alongMovement?step:-step);var end=available-step<=Epsilon;var node=alongMovement?e.TargetNodeId:e.SourceNodeId;
			segments.Add(new(edgeId,offset,target,end?node:null));remaining-=step;traveled+=step;offset=target;
			if(!end)break;
			if(pointGate.Item2 is {} entryReason){reason=entryReason;break;}
			// A crossing is recorded even when no onward edge exists, with a null outgoing edge,
			// so the reached node still appears.
			var next=Next(edgeId,node,points,out reason,out reasonNode,hops==0?cleared:null);crossings.Add(new(node,edgeId,next?.Id,traveled));
			if(next is null)break;
			edgeId=next.Id;alongMovement=next.SourceNodeId==node;offset=alongMovement?0:next.LengthMm;
		}
		// Distance left with no other reason means the edge-count limit was hit.
		if(remaining>Epsilon&&reason is null)reason="native_physical_manual_path_limit";
		return new(segments.ToImmutable(),edgeId,offset,alongMovement,traveled,Math.Max(0,remaining),crossings.ToImmutable(),reason){ReasonNodeId=reason is null?null:reasonNode};
	}
	/// <summary>
	/// A position counts as ahead only when it is outside any block and has either passed-ahead
	/// crossings or a crossing onto an unmeasured edge.
	/// </summary>
	internal bool AheadOfTrain(NativePhysicalPositionEstimate position)=>position.BlockId is null&&(!position.PassedAhead.IsDefaultOrEmpty||position.Crossings.Any(row=>row.OutgoingEdgeId is {} id&&Edges.TryGetValue(id,out var edge)&&!edge.IsMeasured));
	/// <summary>
	/// A default PassedAhead array is treated as empty before the current crossings are appended.
	/// </summary>
	internal IEnumerable<NativePhysicalPositionCrossing>PassedWhileAhead(NativePhysicalPositionEstimate position)=>!AheadOfTrain(position)?[]:(position.PassedAhead.IsDefault?System.Collections.Immutable.ImmutableArray<NativePhysicalPositionCrossing>.Empty:position.PassedAhead).Concat(position.Crossings);
	internal bool MovesAgainstAhead(NativePhysicalPositionEstimate position,bool forward)=>PassedWhileAhead(position).Any(row=>row.OutgoingEdgeId is {} id&&Edges.TryGetValue(id,out var edge)&&!edge.IsMeasured&&row.TravelForward!=forward);

	/// <summary>
	/// True only when the whole distance can be walked with no stop reason and no cleared node.
	/// </summary>
	internal bool WayOnClear(System.Guid edgeId,double offsetMm,bool alongMovement,double distanceMm,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points)
	{var path=Walk(edgeId,offsetMm,alongMovement,distanceMm,points);return path is not null&&path.Reason is null&&path.RemainingMm<=Epsilon;}

	private RuntimeGraphEdge? Next(System.Guid incoming,System.Guid nodeId,System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity,ManualTurnoutPosition> points,out string? reason,out System.Guid? reasonNode,System.Guid? cleared=null)
	{
		var node=Nodes[nodeId];reason=null;reasonNode=null;
		// Movable or unknown nodes are never crossed here.
		if(node.Kind is RuntimeGraphNodeKind.SwitchMachine or RuntimeGraphNodeKind.Transfer or RuntimeGraphNodeKind.TurntableAngle or RuntimeGraphNodeKind.ManualOperationRequired or RuntimeGraphNodeKind.Unknown){reason="native_physical_manual_movable_alignment_required";return null;}
		// The incoming edge's turnouts located at this node must be met before any onward edge is
		// considered.
		var entry=Edges[incoming];if(PointGate(entry,entry.SourceNodeId==nodeId?entry.TargetNodeId:entry.SourceNodeId,points,cleared).Item2 is {} entered){reason=entered;return null;}
		var admitted=new System.Collections.Generic.List<RuntimeGraphEdge>();string?lengthlessReason=null;System.Guid? lengthlessNode=null;
		foreach(var candidate in adjacency[nodeId])
		{
			// Skips the edge being left and any one-way edge that does not start at this node.
			if(candidate.Id==incoming||!candidate.IsBidirectional&&candidate.SourceNodeId!=nodeId)continue;
			// Each rejection overwrites reason, so when nothing is admitted the last rejection is
			// reported.
			if(LengthlessAhead(candidate,candidate.SourceNodeId==nodeId,out var block) is {} lengthlessAhead){reason=lengthlessReason=lengthlessAhead;lengthlessNode=block;continue;}
			if(PointGate(candidate,nodeId,points).Item1 is {} blocked){reason=blocked;continue;}
			// At a junction a candidate is kept only if JunctionTraversal.Admits accepts it for
			// this entry edge. Admits is given TryPoint for resolving cells and a predicate that
			// holds when the edge's turnouts located at this node are met.
			if(node.Kind==RuntimeGraphNodeKind.Junction&&!JunctionTraversal.Admits(nodeId,entry,candidate,TryPoint,edge=>PointGate(edge,edge.SourceNodeId==nodeId?edge.TargetNodeId:edge.SourceNodeId,points).Item2 is null)){reason="native_physical_manual_point_binding_required";continue;}
			admitted.Add(candidate);
		}
		var selected=Choose(admitted,edge=>AlignmentReason(edge,points),ref reason,"native_physical_manual_path_ambiguous","native_physical_manual_track_end");
		// The block id is reported only when the final reason is the lengthless one.
		reasonNode=selected is null&&reason is not null&&reason==lengthlessReason?lengthlessNode:null;
		return selected;
	}
	internal static RuntimeGraphEdge? Choose(System.Collections.Generic.List<RuntimeGraphEdge> admitted,System.Func<RuntimeGraphEdge,string?> alignment,ref string? reason,string ambiguous,string none)
	{
		// A single candidate is taken without an alignment check. With none, an earlier rejection
		// reason is kept, or else the none reason is used. Among several, exactly one aligned edge
		// wins; if none is aligned, the first candidate's misalignment is reported, and two or
		// more aligned give ambiguous.
		if(admitted.Count==1){reason=null;return admitted[0];}
		if(admitted.Count==0){reason??=none;return null;}
		var aligned=admitted.Where(edge=>alignment(edge)is null).ToArray();
		if(aligned.Length==1){reason=null;return aligned[0];}
		reason=aligned.Length==0?alignment(admitted[0]):ambiguous;
		return null;
	}
	private bool TryPoint(string text,out TurnoutIdentity id)
	{
		if(!TurnoutIdentity.TryParse(text,out id))return false;
		// A parsed id that names a turnout cell is rewritten to the cell's owning node, keeping
		// its Points part.
		if(cellNodes.TryGetValue(id.NodeId,out var node))id=new(node,id.Points);
		// Fails when the resulting node is not in the layout, although id is still assigned.
		return Nodes.ContainsKey(id.NodeId);
	}
}
