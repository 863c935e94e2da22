using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner:IWiThrottleHostedOwner
{
 /// <summary>
 /// Runs the action on its own task and records it under the gate as ActionTask before awaiting it,
 /// so the task can be observed while it is still running. run.Work tracks the wrapper.
 /// </summary>
 void QueueScheduleWork(PhysicalAutomaticRun run,Func<Task> action)=>run.Work=Task.Run(async()=>{var task=Task.Run(action);lock(gate)run.ActionTask=task;await task.ConfigureAwait(false);}); async Task AcquireScheduleRouteAsync(PhysicalAutomaticRun run)
 {var id=run.Leg.RouteId!.Value;lock(gate){if(run.Status!="waiting-route"||run.Stop.IsCancellationRequested||controlHold!=null)return;
   // Refuses the route if another live run not under a control hold either holds this same route
   // claim for its own consist, or runs a graph path whose blocks overlap this run's cruise blocks
   // (forward leg) or held blocks (reverse leg). The overlap check is skipped when the other run's
   // actor is the physical-automation actor.
   if(scheduleRuns.Values.Any(other=>other!=run&&!other.Terminal&&other.ControlHold is null&&((other.OwnedRoute==id&&RouteClaimPolicy.ClaimsResources(dispatchRoutes!.Snapshot().Claims[id].Phase)&&dispatchRoutes.Snapshot().Claims[id].TrainId==other.Plan.ConsistId.ToString("D"))||(other.GraphPath!=null&&other.Actor!=ControlActor(command:"physical-automation")&&SpontaneousPhysicalClosedBlocks(world.Capture().Definition.Sessions[other.Plan.TrainId],other.PassWorld!).Overlaps(run.Leg.Forward?other.GraphPath.CruiseBlockIds:other.GraphPath.HeldBlockIds))))){run.Reason="native_physical_schedule_route_in_use";run.PlannedBranchRefused=run.GraphPath!=null;return;}
   // A claim this run already owns for its own consist is reused as is. Any other
   // resource-claiming phase refuses the route. Otherwise the route is recorded as owned before
   // the awaited acquire, so a concurrent pass under the gate sees it as taken.
   var claim=dispatchRoutes!.Snapshot().Claims[id]; if(run.OwnedRoute==id&&RouteClaimPolicy.ClaimsResources(claim.Phase)&&claim.TrainId==run.Plan.ConsistId.ToString("D")){} else if(RouteClaimPolicy.ClaimsResources(claim.Phase)){run.Reason="native_physical_schedule_route_in_use";run.PlannedBranchRefused=run.GraphPath!=null;return;} else run.OwnedRoute=id;}
  var startup=ScheduleStartup();
  Func<Task<string?>> acquire=()=>control!.ExecuteReportedPhysicalScheduleRouteAsync(startup,id,false,run.Actor,AutomationAuthorization,run.Stop.Token,automationId:run.Id,refusal:()=>run.Stop.IsCancellationRequested?"automation_rule_action_interrupted":run.AutomationInvocation!.Refusal());
  var seam=Volatile.Read(ref scheduleRouteSeam);
  // A test seam, when set, wraps the real acquire and can decide whether and how it runs. It is
  // read with Volatile.Read so that a swap from another thread is seen.
  var reason=await(seam is null?acquire():seam(id,false,acquire)).ConfigureAwait(false);
 // On refusal, ownership is dropped only if the claim no longer holds resources. A refusal that
 // still left a claim keeps OwnedRoute so that a later release can clear it. A wire-busy refusal
 // does not mark the planned branch as refused.
 lock(gate){if(reason!=null){if(!RouteClaimPolicy.ClaimsResources(dispatchRoutes!.Snapshot().Claims[id].Phase)){run.OwnedRoute=null;run.PlannedBranchRefused=run.GraphPath!=null&&!IsWireBusy(reason);}run.Reason=reason;}else run.PlannedBranchRefused=false;scheduleDirty=true;}
 }
 NativePhysicalControlEvaluation ScheduleSafetyCeilingLocked(PhysicalAutomaticRun run,BlockOccupancyTick pass,NativePhysicalWorldSnapshot passWorld)=>EvaluateControl(run.Train!,run.Cruise,run.Leg.Forward,pass,false,NativePhysicalMovementRead.StartupUncertain,null,NativePhysicalPositionEstimator.CommandLeadSeconds,passWorld);
 NativePhysicalWorldSnapshot CeilingPassWorldLocked(BlockOccupancyTick pass){ApplyLiveInspectionProtection();ApplyLiveHostlerProtection();return CaptureWorld(pass);}
 async Task DriveScheduleTrainAsync(PhysicalAutomaticRun run,int desired)
 {var receipt=await CommandControlAsync(new PhysicalControlRequest(ScheduleStartup(),run.Plan.TrainId,desired,null,run.Leg.Forward,false),"/api/v1/organization-files/physical-control/drive",run.Actor,run.Stop.Token,run.Id,run.AutomationInvocation is null?null:()=>run.Stop.IsCancellationRequested?"automation_rule_action_interrupted":run.AutomationInvocation.Refusal()).ConfigureAwait(false);bool stale=false;
  // A stale-proof refusal on a train whose motion is known does not pause the schedule. The drive
  // is marked for retry and the train is not stopped. Any other refusal pauses the train's
  // schedules, and the stop command follows outside the lock.
  lock(gate){if(run.Terminal||run.Status=="paused")return;if(!receipt.Success&&StaleProofRefusal(receipt.ErrorMessage)&&!run.Train!.MotionUncertain)
    {stale=true;run.Reason=receipt.ErrorMessage;run.DriveProofRetry=true;}
   else if(!receipt.Success) PausePhysicalSchedules(run.Plan.TrainId,receipt.ErrorMessage??"native_physical_schedule_drive_refused",false); else run.DriveProofRetry=false;
   // Records that the ceiling's standing stop took effect, but only when a zero step was applied
   // under the same braking state that set the reason.
   if(receipt.Success&&desired==0&&run.Train!.Applied==0&&run.CeilingStoodReason!=null&&run.CeilingStoodBraking==run.Braking)run.CeilingStoodZero=true;
   // Keeps the command id and owner time of an accepted zero-step drive for this train. This is
   // the evidence that the train was commanded to stand.
   if(receipt.Success&&desired==0&&run.Train!.Applied==0&&receipt.Receipt is {Action:"drive",AppliedSpeedStep:0,Status:"accepted"} zero&&zero.TrainId==run.Plan.TrainId){run.ZeroReceipt=zero.CommandId;run.ZeroAt=OwnerNow();}
  }
  if(!receipt.Success&&!stale)
  await StopScheduleTrainAsync(run).ConfigureAwait(false);
 }
 async Task StopScheduleTrainAsync(PhysicalAutomaticRun run)
 {string? reason;lock(gate)reason=run.Reason;await StopControlAsync(new PhysicalControlRequest(ScheduleStartup(),run.Plan.TrainId,null,null,true,false),"/api/v1/organization-files/physical-control/stop-train",run.Actor,reason).ConfigureAwait(false);}
 async Task ReleaseScheduleRouteAsync(PhysicalAutomaticRun run,bool runEnds=false)
 {RouteRuntimeResult? mutation=null;
  lock(gate)
  {if(run.DirectPath!=null&&dispatchRoutes!=null)
   {var hadHold=dispatchRoutes.CapturePathHolds().ContainsKey(run.Id);dispatchRoutes.ReleasePathHold(run.Id);if(hadHold)scheduleDirty=true;}
   // Found legs are released only when the run ends or its last leg is done. Releasing them on
   // intermediate legs would drop them while the plan still needs them.
   if(runEnds||LastLegIndex(run)+1==run.Plan.Legs.Length)ReleaseFoundLegs(run);
   if(run.OwnedRoute is not{} released||dispatchRoutes==null)return;
   if(RouteClaimPolicy.ClaimsResources(dispatchRoutes.Snapshot().Claims[released].Phase))mutation=dispatchRoutes.ReleaseForSchedule(Scope.RuntimeId,released,run.Plan.ConsistId.ToString("D"),run.Id,[]);}
  var reason=mutation is null?null:await DrainPhysicalRouteAsync(mutation).ConfigureAwait(false);
  // After draining, the route is cleared only if its claim no longer holds resources. If it still
  // holds them, the run reports native_physical_schedule_route_release_pending unless the drain
  // returned its own reason.
  lock(gate){if(run.OwnedRoute is {} residual&&!RouteClaimPolicy.ClaimsResources(dispatchRoutes!.Snapshot().Claims[residual].Phase))run.OwnedRoute=null;run.Reason=reason??(run.OwnedRoute is null?null:"native_physical_schedule_route_release_pending");scheduleDirty=true;}
 }
 RenvaTor.Runtime.Contracts.PhysicalStartupRequest ScheduleStartup()=>new(Scope.MountId,Scope.LayoutId,Scope.CatalogRevision,Scope.DefinitionRevision,Scope.RuntimeId,SessionId);
 internal static string? ScheduleMotionRefusal(int appliedStep,NativePhysicalPositionEstimate position)=>NativeObservedMotion.Read(appliedStep,position) switch
 {NativeObservedMotion.Reading.Moving=>StopBeforeClaim,NativeObservedMotion.Reading.Unknown=>PositionUnknown,_=>null};
 internal PhysicalScheduleSnapshot ScheduleSnapshot()
 {lock(gate){
   if(!scheduleHistoryLoaded)
   {scheduleHistory=[..world.ReadPhysicalSchedules().Select(static row=>row with{Successor=row.Status is "pending"or"blocked"or"waiting"or"reacquiring"or"waiting-route"or"paused"or"pausing"?null:row.Successor,DestinationObservation=row.Status is "pending"or"blocked"or"waiting"or"reacquiring"or"waiting-route"or"paused"or"pausing"?null:row.DestinationObservation})];scheduleHistoryLoaded=true;}
  var catalog=input.Definition.AuthoredSchedules;var nodes=input.Definition.Nodes.ToDictionary(row=>row.Id,row=>row.Label);var schedules=catalog.Schedules.Select(definition=>new PhysicalScheduleDefinition(definition.ScheduleId,definition.TrainId,definition.RevisionNumber,definition.RevisionId,definition.DepartureTick,definition.DepartureSeconds,definition.DepartureTimeZoneId,definition.CatalogPhasingTicks,definition.Legs.Select(leg=>new PhysicalScheduleLegProjection(leg.DestinationBlockId,leg.RouteId,nodes.GetValueOrDefault(leg.DestinationBlockId,leg.DestinationBlockId),leg.CruiseLimit,leg.DwellTicks,leg.Forward,leg.EntryCheckTickZero,leg.ConfirmationTicks,leg.BoundaryHoldIsSpecified,leg.BoundaryHoldTicks,leg.TravelDifferentialTicks,leg.Stale)).ToImmutableArray()) with{Label=definition.Label,Enabled=definition.Enabled}).ToImmutableArray();
  // Runs that are undeparted direct paths are left out of the reported run list.
  var snapshot=new PhysicalScheduleSnapshot(ControlSnapshot(),scheduleRevision,world.Capture().SavedRevision,catalog.IsPresent,schedules,scheduleHistory.AddRange(scheduleRuns.Values.Where(row=>!row.UndepartedDirectPath).Select(ScheduleRunSnapshot)),scheduleReceipt,controlHold)with{CatalogReason=catalog.UnsupportedReason};
  // Hides the whole schedule catalog rather than truncating it when there are more than 500
  // schedules, more than 4096 legs in total, or a serialized size over 1.25 MiB (1,310,720 bytes).
  // The reason becomes native_physical_schedule_catalog_capacity and run history is kept.
  if(schedules.Length>500||schedules.Sum(row=>row.Legs.Length)>4096||JsonSerializer.SerializeToUtf8Bytes(snapshot,AccountProtocol.Json).Length>1024*1024+256*1024)snapshot=snapshot with{Schedules=[],CatalogReason="native_physical_schedule_catalog_capacity"};return snapshot;}
 }
 internal async Task<PhysicalScheduleResult> StartScheduleAsync(PhysicalScheduleRequest request,Guid actor,Func<string>? authorization,CancellationToken cancellation=default,NativePhysicalAutomationInvocation? automationInvocation=null)=>(await StartScheduleOrQueueAsync(request,actor,authorization,cancellation,automationInvocation,false).ConfigureAwait(false)).Item1;internal async Task<PhysicalScheduleResult> RunToScheduleAsync(PhysicalScheduleRequest request,Guid actor,Func<string>? authorization,CancellationToken cancellation=default)=>
  RenvaTor.Runtime.Contracts.PhysicalScheduleProtocol.ValidRequest(request,"/api/v1/organization-files/physical-schedules/run-to") && request.DestinationBlockId is {} runTo?(await StartScheduleOrQueueAsync(request,actor,authorization,cancellation,null,false,null,runTo).ConfigureAwait(false)).Item1:ScheduleRefused("physical_schedule_request_invalid");
 NativePhysicalPositionEstimate? ScheduleAnchor(PhysicalScheduleRequest request,SoftwareConsistDefinition definition,PhysicalTrainControl? current)
 {if(request.EdgeId is null)return current?.Position;
  var edge=input.Definition.Edges.SingleOrDefault(row=>row.Id==request.EdgeId);
  var placement=ImmutableDictionary.GetValueOrDefault(world.Capture().Trains,definition.TrainId)?.Placement;
  // An explicit anchor needs a known edge, an offset within 0 to the edge length, a facing, and a
  // placement occupying one of the edge's end nodes. Otherwise the result is null rather than
  // falling back to the current position.
  if(edge==null||request.OffsetMm is not {} offset||offset<0||offset>edge.LengthMm||request.FacingIncreasing is null||placement==null||!(placement.OccupiedBlockIds.Contains(edge.SourceNodeId)||placement.OccupiedBlockIds.Contains(edge.TargetNodeId)))return null;
  // Prefers the connected power unit at position 0. If there is none, the first connected unit is
  // used, and First throws when no unit is connected.
  var unit=definition.PowerUnits.FirstOrDefault(row=>row.Position==0&&!row.WithoutConnection)??definition.PowerUnits.First(row=>!row.WithoutConnection);
  return controlEstimator!.Anchor(definition.TrainId,unit.LocoId,edge.Id,offset,request.FacingIncreasing.Value,OwnerNow());
 }
 HashSet<Guid> SpontaneousPhysicalClosedBlocks(SoftwareConsistDefinition train,NativePhysicalWorldSnapshot state)
 {var dark=input.Definition.Blocks.Where(row=>row.IsDarkTerritory).Select(row=>row.BlockId).ToHashSet();
  // A block is closed if its state is unknown and it is not dark territory, or if it is known,
  // occupied and not held by this consist alone. Unknown dark-territory blocks stay open.
  var closed=state.Blocks.Values.Where(row=>(!row.Known&&!dark.Contains(row.BlockId))||(row.Known&&row.Occupied&&!BlockTrains.Alone(ImmutableDictionary.GetValueOrDefault(state.PhysicalOccupants,row.BlockId),train.ConsistId))).Select(row=>row.BlockId).ToHashSet();
  closed.UnionWith(state.FreightProtection.ProtectedBlockIds);
  closed.UnionWith(state.TrackWorkProtection.ProtectedBlockIds);
  if(dispatchRoutes==null)return closed;
  var consist=train.ConsistId.ToString("D");
  // Adds the blocks of other consists' resource-holding claims, but only for routes that have a
  // dispatch plan.
  foreach(var claim in dispatchRoutes.Snapshot().Claims.Where(row=>RouteClaimPolicy.ClaimsResources(row.Value.Phase)&&row.Value.TrainId!=consist&&DispatchPlans.ContainsKey(row.Key)))closed.UnionWith(DispatchPlans[claim.Key].Blocks);
  foreach(var hold in dispatchRoutes.CapturePathHolds().Values.Where(row=>row.TrainId!=consist))closed.UnionWith(hold.Blocks);
  return closed;
 }
 PhysicalScheduleRun ScheduleRunSnapshot(PhysicalAutomaticRun run)
 {ImmutableArray<string> actions=run.Terminal?(run.Successor?.Status is "pending"or"waiting"?["cancel"]:[]):run.Status=="paused"||(run.Status=="waiting-route"&&run.OwnedRoute!=null)?["resume","cancel"]:["cancel"];
  var snapshot=new PhysicalScheduleRun(run.Id,run.Plan.ScheduleId,run.Plan.TrainId,run.Status,run.Index,run.Plan.Legs.Length,ImmutableDictionary.GetValueOrDefault(world.Capture().Trains,run.Plan.TrainId)?.Placement.CurrentBlockId,run.Leg.DestinationBlockId,run.OwnedRoute,(int)Math.Ceiling(run.DelayMs),run.Cruise,run.Arrival,actions,run.Reason);
  snapshot.RunToDestinationBlockId=run.IsRunTo?run.DirectPath?.RequestedDestinationBlockId:null;
  snapshot.Successor=ObservePhysicalSuccessor(run);
  snapshot.MarkerNotes=MarkerNotes(run);
  return snapshot;
 }
 PhysicalScheduleResult ScheduleRefused(string reason,Guid? block=null)=>new(false,ScheduleSnapshot(),reason)
 {BlockId=block};
}
