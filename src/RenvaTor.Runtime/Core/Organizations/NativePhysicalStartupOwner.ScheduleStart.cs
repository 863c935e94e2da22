/*
 * Admits and runs automatic physical schedule runs: it starts a run directly or keeps an owed
 * start in a queue, reserves and releases dispatch routes for run legs, sends drive and stop
 * commands, and builds the schedule snapshot clients read. The shared state (scheduleRuns,
 * physicalQueuedStarts, scheduleRevision, scheduleHistory, scheduleDirty) is read and changed
 * under the gate lock. Starts take the mutation semaphore, then the worldObservation semaphore,
 * then gate, and release them in reverse. Route requests, drains and control commands are awaited
 * outside gate. Their outcome is written back under gate, and scheduleDirty is set so later passes
 * see the change.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner:IWiThrottleHostedOwner
{
 /// <summary>
 /// Runs the action on its own task and records it under the gate as ActionTask before awaiting it,
 /// so the task can be observed while it is still running. run.Work tracks the wrapper until the action ends.
 /// </summary>
 void QueueScheduleWork(PhysicalAutomaticRun run,Func<Task> action)=>run.Work=Task.Run(async()=>{var task=Task.Run(action);lock(gate)run.ActionTask=task;try{await task.ConfigureAwait(false);}finally{lock(gate)run.Work=null;}}); async Task AcquireScheduleRouteAsync(PhysicalAutomaticRun run)
 {var id=run.Leg.RouteId!.Value;lock(gate){if(run.Status!="waiting-route"||run.Stop.IsCancellationRequested||controlHold!=null)return;
   // Acquisition only goes on for a run in "waiting-route" that is not stopping while no control
   // hold stands. Another live, unpaused run that owns the same route blocks it when the dispatch
   // claim still holds resources for that run's consist. PlannedBranchRefused is set only for runs
   // following a graph path.
   if(scheduleRuns.Values.Any(other=>other!=run&&!other.Terminal&&other.Status!="paused"&&other.OwnedRoute==id&&RouteClaimPolicy.ClaimsResources(dispatchRoutes!.Snapshot().Claims[id].Phase)&&dispatchRoutes.Snapshot().Claims[id].TrainId==other.Plan.ConsistId.ToString("D"))){run.Reason="native_physical_schedule_route_in_use";run.PlannedBranchRefused=run.GraphPath!=null;return;}
   // There are three cases. A resource-holding claim for this run's own consist lets the request
   // repeat. Any other resource-holding claim refuses. A claim holding no resources is recorded as
   // owned before the await, so concurrent passes already see the route as taken.
   var claim=dispatchRoutes!.Snapshot().Claims[id]; if(run.OwnedRoute==id&&RouteClaimPolicy.ClaimsResources(claim.Phase)&&claim.TrainId==run.Plan.ConsistId.ToString("D")){} else if(RouteClaimPolicy.ClaimsResources(claim.Phase)){run.Reason="native_physical_schedule_route_in_use";run.PlannedBranchRefused=run.GraphPath!=null;return;} else run.OwnedRoute=id;}
  var startup=ScheduleStartup();
  // The request is a delegate, so the dispatch revision is read when it actually runs, which may
  // be after the seam has delayed it.
  Func<Task<string?>> acquire=()=>RequestPhysicalRouteAsync(new(startup,DispatchSnapshot().Revision,id.ToString("D"),run.Plan.TrainId,null,null),run.Actor,run.Stop.Token,null,null,run,run.AutomationInvocation);
  var seam=Volatile.Read(ref scheduleRouteSeam);
  // When a seam is installed, it gets the route id, false for a leg's own route rather than an
  // ahead one, and the acquire delegate, and decides whether to call it.
  var reason=await(seam is null?acquire():seam(id,false,acquire)).ConfigureAwait(false);
 // On refusal, ownership is dropped only if the claim no longer holds resources, so a claim left
 // live stays recorded for release. Wire-busy refusals do not mark the planned branch as refused.
 // Success clears that mark.
 lock(gate){if(reason!=null){if(!RouteClaimPolicy.ClaimsResources(dispatchRoutes!.Snapshot().Claims[id].Phase)){run.OwnedRoute=null;run.PlannedBranchRefused=run.GraphPath!=null&&!IsWireBusy(reason);}run.Reason=reason;}else run.PlannedBranchRefused=false;scheduleDirty=true;}
 }
 /// <summary>
 /// Reserves one route ahead of the run's current leg through the same schedule route request as
 /// the leg's own route; the test seam sees it as an ahead acquisition. Returns the refusal, or null.
 /// </summary>
 Task<string?> ReserveAheadRouteAsync(PhysicalAutomaticRun run,Guid routeId)
 {var startup=ScheduleStartup();
  // Unlike the leg acquisition, this takes no gate and does no ownership bookkeeping; the caller
  // acts on the returned refusal.
  Func<Task<string?>> acquire=()=>RequestPhysicalRouteAsync(new(startup,DispatchSnapshot().Revision,routeId.ToString("D"),run.Plan.TrainId,null,null),run.Actor,run.Stop.Token,null,null,run,run.AutomationInvocation);
  var seam=Volatile.Read(ref scheduleRouteSeam);
  return seam is null?acquire():seam(routeId,true,acquire);
 }
 /// <summary>
 /// Evaluates the run's train at its cruise step and leg direction with a ceiling movement read and
 /// the estimator's command lead time, against the given pass world.
 /// </summary>
 NativePhysicalControlEvaluation ScheduleSafetyCeilingLocked(PhysicalAutomaticRun run,BlockOccupancyTick pass,NativePhysicalWorldSnapshot passWorld)=>EvaluateControl(run.Train!,run.Cruise,run.Leg.Forward,pass,false,NativePhysicalMovementRead.Ceiling,null,NativePhysicalPositionEstimator.CommandLeadSeconds,passWorld);
 /// <summary>
 /// Both protections are applied before capture, so the captured world already includes live
 /// inspection and hostler protection.
 /// </summary>
 NativePhysicalWorldSnapshot CeilingPassWorldLocked(BlockOccupancyTick pass){ApplyLiveInspectionProtection();ApplyLiveHostlerProtection();return CaptureWorld(pass);}
 /// <summary>
 /// The interruption callback exists only for automation runs. It reports an interrupted action
 /// once the run's stop is requested, and otherwise the invocation's own refusal.
 /// </summary>
 async Task DriveScheduleTrainAsync(PhysicalAutomaticRun run,int desired)
 {var receipt=await CommandControlAsync(new PhysicalControlRequest(ScheduleStartup(),run.Plan.TrainId,desired,null,run.Leg.Forward,false),"/api/v1/organization-files/physical-control/drive",run.Actor,run.Stop.Token,run.Id,run.AutomationInvocation is null?null:()=>run.Stop.IsCancellationRequested?"automation_rule_action_interrupted":run.AutomationInvocation.Refusal(),cabOrigin:false,completedDispatch:null,explicitDirection:false,origin:null,capture:null,runtimeSource:null,runtimeSourceProof:null,retainedCommand:false,brakingCaptureToken:null,board:false).ConfigureAwait(false);bool stale=false;
  // A result that arrives after the run ended or paused is ignored. A stale-proof refusal, while
  // motion is not uncertain, marks the run for a drive retry instead of pausing. Any other failure
  // pauses every schedule of the train.
  lock(gate){if(run.Terminal||run.Status=="paused")return;if(!receipt.Success&&StaleProofRefusal(receipt.ErrorMessage)&&!run.Train!.MotionUncertain)
    {stale=true;run.Reason=receipt.ErrorMessage;run.DriveProofRetry=true;}
   else if(!receipt.Success) PausePhysicalSchedules(run.Plan.TrainId,receipt.ErrorMessage??"native_physical_schedule_drive_refused",false); else run.DriveProofRetry=false;
   // An accepted zero command with zero applied confirms a ceiling stand only when the stand was
   // recorded under the run's current braking object.
   if(receipt.Success&&desired==0&&run.Train!.Applied==0&&run.CeilingStoodReason!=null&&run.CeilingStoodBraking==run.Braking)run.CeilingStoodZero=true;
   // Keeps the command id and owner time of an accepted zero-step drive receipt for this same
   // train.
   if(receipt.Success&&desired==0&&run.Train!.Applied==0&&receipt.Receipt is {Action:"drive",AppliedSpeedStep:0,Status:"accepted"} zero&&zero.TrainId==run.Plan.TrainId){run.ZeroReceipt=zero.CommandId;run.ZeroAt=OwnerNow();}
  }
  // A non-stale failure also stops the train, outside gate, with the reason recorded under gate.
  if(!receipt.Success&&!stale)
  await StopScheduleTrainAsync(run).ConfigureAwait(false);
 }
 async Task StopScheduleTrainAsync(PhysicalAutomaticRun run)
 {string? reason;lock(gate)reason=run.Reason;await StopControlAsync(new PhysicalControlRequest(ScheduleStartup(),run.Plan.TrainId,null,null,true,false),"/api/v1/organization-files/physical-control/stop-train",run.Actor,reason).ConfigureAwait(false);}
 /// <summary>
 /// Releases, in order, a Run to's path hold, the found legs when the run is over, and the owned
 /// route claim. It then settles ownership from the claim's state after the drain.
 /// </summary>
 async Task ReleaseScheduleRouteAsync(PhysicalAutomaticRun run,bool runEnds=false)
 {RouteRuntimeResult? mutation=null;
  // Dirty is set only when a hold actually existed before the release.
  lock(gate)
  {if(run.DirectPath!=null&&dispatchRoutes!=null)
   {var hadHold=dispatchRoutes.CapturePathHolds().ContainsKey(run.Id);dispatchRoutes.ReleasePathHold(run.Id);if(hadHold)scheduleDirty=true;}
   // Found legs go when the caller says the run ends or the current last leg is the plan's final
   // one. For example, a 3-leg plan whose last leg index is 2.
   if(runEnds||LastLegIndex(run)+1==run.Plan.Legs.Length)ReleaseFoundLegs(run);
   if(run.OwnedRoute is not{} released||dispatchRoutes==null)return;
   // Only a claim still holding resources is released. A claim that already holds nothing needs no
   // drain.
   if(RouteClaimPolicy.ClaimsResources(dispatchRoutes.Snapshot().Claims[released].Phase))mutation=dispatchRoutes.ReleaseForSchedule(Scope.RuntimeId,released,run.Plan.ConsistId.ToString("D"),run.Id,[]);}
  var reason=mutation is null?null:await DrainPhysicalRouteAsync(mutation).ConfigureAwait(false);
  // After the drain, ownership clears only if the claim stopped holding resources. A route still
  // held with no drain reason reports a pending release, so the run keeps showing it.
  lock(gate){if(run.OwnedRoute is {} residual&&!RouteClaimPolicy.ClaimsResources(dispatchRoutes!.Snapshot().Claims[residual].Phase))run.OwnedRoute=null;run.Reason=reason??(run.OwnedRoute is null?null:"native_physical_schedule_route_release_pending");scheduleDirty=true;}
 }
 RenvaTor.Runtime.Contracts.PhysicalStartupRequest ScheduleStartup()=>new(Scope.MountId,Scope.LayoutId,Scope.CatalogRevision,Scope.DefinitionRevision,Scope.RuntimeId,SessionId);
 /// <summary>
 /// A moving reading refuses as stop-before-claim and an unknown reading as position-unknown. Any
 /// other reading gives null.
 /// </summary>
 internal static string? ScheduleMotionRefusal(int appliedStep,NativePhysicalPositionEstimate position)=>NativeObservedMotion.Read(appliedStep,position) switch
 {NativeObservedMotion.Reading.Moving=>StopBeforeClaim,NativeObservedMotion.Reading.Unknown=>PositionUnknown,_=>null};
 internal PhysicalScheduleSnapshot ScheduleSnapshot()
 {lock(gate){
   // History is read from the world once. Saved rows whose status is one of the listed in-progress
   // ones lose their successor.
   if(!scheduleHistoryLoaded)
   {scheduleHistory=[..world.ReadPhysicalSchedules().Select(static row=>row with{Successor=row.Status is "pending"or"blocked"or"waiting"or"reacquiring"or"waiting-route"or"paused"or"pausing"?null:row.Successor})];scheduleHistoryLoaded=true;}
  // Grouping by id and taking the first name keeps ToDictionary from throwing on duplicate node
  // ids.
  var catalog=input.Definition.AuthoredSchedules;var nodes=input.Definition.Nodes.GroupBy(row=>row.Id).ToDictionary(group=>group.Key,group=>group.First().Name);
  // Each schedule is listed with its first origin and last destination block, named from the layout's nodes.
  var schedules=catalog.Schedules.Select(definition=>{var start=definition.Legs.IsDefaultOrEmpty?null:definition.Members.FirstOrDefault(member=>member.MemberId==definition.Legs[0].FromMemberId)?.BlockId;var destination=definition.Legs.IsDefaultOrEmpty?null:definition.Members.FirstOrDefault(member=>member.MemberId==definition.Legs[^1].ToMemberId)?.BlockId;
   // A default legs array counts as 0 legs. QueuedStarts counts the owed starts queued for this
   // schedule.
   return new PhysicalScheduleDefinition(definition.Id,definition.Name,definition.Type,definition.RepeatCount,definition.Legs.IsDefault?0:definition.Legs.Length,start,start is {} startBlock?nodes.GetValueOrDefault(startBlock):null,destination,destination is {} destinationBlock?nodes.GetValueOrDefault(destinationBlock):null,definition.UnsupportedReason){QueuedStarts=physicalQueuedStarts.Count(row=>row.ScheduleId==definition.Id)};}).ToImmutableArray();
  // Runs are the loaded history followed by live runs. A Run to still waiting for its route and
  // not yet path-aligned is left out.
  var snapshot=new PhysicalScheduleSnapshot(ControlSnapshot(),scheduleRevision,world.Capture().SavedRevision,catalog.IsPresent,schedules,scheduleHistory.AddRange(scheduleRuns.Values.Where(row=>!(row.IsRunTo&&!row.PathAligned&&row.Status=="waiting-route")).Select(ScheduleRunSnapshot)),scheduleReceipt,controlHold)with{CatalogReason=catalog.UnsupportedReason};
  // Over 500 schedules, over 4096 legs in total, or a serialized snapshot over 1,310,720 bytes
  // (1,048,576 + 262,144) empties only the schedule list and sets a capacity reason; runs and
  // history stay.
  if(schedules.Length>500||schedules.Sum(row=>row.LegCount)>4096||JsonSerializer.SerializeToUtf8Bytes(snapshot,AccountProtocol.Json).Length>1024*1024+256*1024)snapshot=snapshot with{Schedules=[],CatalogReason="native_physical_schedule_catalog_capacity"};return snapshot;}
 }
 /// <summary>
 /// StartScheduleAsync drops the queued flag. RunToScheduleAsync needs a valid request with a
 /// destination block and passes no automation invocation.
 /// </summary>
 internal async Task<PhysicalScheduleResult> StartScheduleAsync(PhysicalScheduleRequest request,Guid actor,Func<string>? authorization,CancellationToken cancellation=default,NativePhysicalAutomationInvocation? automationInvocation=null)=>(await StartScheduleOrQueueAsync(request,actor,authorization,cancellation,automationInvocation,false).ConfigureAwait(false)).Item1;internal async Task<PhysicalScheduleResult> RunToScheduleAsync(PhysicalScheduleRequest request,Guid actor,Func<string>? authorization,CancellationToken cancellation=default)=>
  RenvaTor.Runtime.Contracts.PhysicalScheduleProtocol.ValidRequest(request,"/api/v1/organization-files/physical-schedules/run-to") && request.DestinationBlockId is {} runTo?(await StartScheduleOrQueueAsync(request,actor,authorization,cancellation,null,false,null,runTo).ConfigureAwait(false)).Item1:ScheduleRefused("physical_schedule_request_invalid");
 NativePhysicalPositionEstimate? ScheduleAnchor(PhysicalScheduleRequest request,SoftwareConsistDefinition definition,PhysicalTrainControl? current)
 {if(request.EdgeId is null)return current?.Position;
  var edge=input.Definition.Edges.SingleOrDefault(row=>row.Id==request.EdgeId);
  var placement=ImmutableDictionary.GetValueOrDefault(world.Capture().Trains,definition.TrainId)?.Placement;
  // Null unless the edge exists, the offset lies within 0..LengthMm, facing is given, and the
  // train is placed on a block at either edge end. For example, offset 1300 on a 1200 mm edge
  // gives null.
  if(edge==null||request.OffsetMm is not {} offset||offset<0||offset>edge.LengthMm||request.FacingIncreasing is null||placement==null||!(placement.OccupiedBlockIds.Contains(edge.SourceNodeId)||placement.OccupiedBlockIds.Contains(edge.TargetNodeId)))return null;
  // The lead unit is the connected one at position 0, otherwise the first connected unit.
  var unit=definition.PowerUnits.FirstOrDefault(row=>row.Position==0&&!row.WithoutConnection)??definition.PowerUnits.First(row=>!row.WithoutConnection);
  // Anchors the estimate at the owner's current time.
  return controlEstimator!.Anchor(definition.TrainId,unit.LocoId,edge.Id,offset,request.FacingIncreasing.Value,OwnerNow());
 }
 HashSet<Guid> SpontaneousPhysicalClosedBlocks(SoftwareConsistDefinition train,NativePhysicalWorldSnapshot state)
 {var dark=input.Definition.Blocks.Where(row=>row.IsDarkTerritory).Select(row=>row.BlockId).ToHashSet();
  // Closed blocks start as unknown blocks outside dark territory, plus known occupied blocks that
  // this consist does not hold alone.
  var closed=state.Blocks.Values.Where(row=>(!row.Known&&!dark.Contains(row.BlockId))||(row.Known&&row.Occupied&&!BlockTrains.Alone(ImmutableDictionary.GetValueOrDefault(state.PhysicalOccupants,row.BlockId),train.ConsistId))).Select(row=>row.BlockId).ToHashSet();
  closed.UnionWith(state.FreightProtection.ProtectedBlockIds);
  closed.UnionWith(state.TrackWorkProtection.ProtectedBlockIds);
  // Without dispatch routes, only world-derived closures apply.
  if(dispatchRoutes==null)return closed;
  var consist=train.ConsistId.ToString("D");
  // Blocks of other consists' resource-holding claims are closed only when a dispatch plan for
  // that route is known.
  foreach(var claim in dispatchRoutes.Snapshot().Claims.Where(row=>RouteClaimPolicy.ClaimsResources(row.Value.Phase)&&row.Value.TrainId!=consist&&DispatchPlans.ContainsKey(row.Key)))closed.UnionWith(DispatchPlans[claim.Key].Blocks);
  foreach(var hold in dispatchRoutes.CapturePathHolds().Values.Where(row=>row.TrainId!=consist))closed.UnionWith(hold.Blocks);
  return closed;
 }
 PhysicalScheduleRun ScheduleRunSnapshot(PhysicalAutomaticRun run)
 {ImmutableArray<string> actions=run.Terminal?(run.Successor?.Status is "pending"or"waiting"?["cancel"]:[]):run.Status=="paused"||(run.Status=="waiting-route"&&run.OwnedRoute!=null)?["resume","cancel"]:["cancel"];
  // The delay is rounded up to whole milliseconds, so 12.1 shows as 13.
  var snapshot=new PhysicalScheduleRun(run.Id,run.Plan.ScheduleId,run.Plan.TrainId,run.Status,run.Index,run.Plan.Legs.Length,ImmutableDictionary.GetValueOrDefault(world.Capture().Trains,run.Plan.TrainId)?.Placement.CurrentBlockId,run.Leg.DestinationBlockId,run.OwnedRoute,(int)Math.Ceiling(run.DelayMs),run.Cruise,run.Arrival,actions,run.Reason)
  {RunToDestinationBlockId=run.IsRunTo?run.DirectPath?.RequestedDestinationBlockId:null,
  Successor=ObservePhysicalSuccessor(run),
  MarkerNotes=MarkerNotes(run)};
  return snapshot;
 }
 /// <summary>
 /// gate is a Monitor lock, which is reentrant, so this snapshot can be built while a caller
 /// already holds gate.
 /// </summary>
 PhysicalScheduleResult ScheduleRefused(string reason,Guid? block=null)=>new(false,ScheduleSnapshot(),reason)
 {BlockId=block};

 /// <summary>
 /// Starts one schedule run, or a Run to when a destination block is given. The train is the
 /// request's own or, when it names none, the one the schedule's start blocks hold. A schedule
 /// authored to queue when no train is available keeps the start owed instead of refusing it,
 /// unless the start already comes from that queue. The run begins waiting for its route; the
 /// observation tick reserves, aligns and drives it from there. Returns the result and whether the
 /// start was queued.
 /// </summary>
 private async Task<(PhysicalScheduleResult Result, bool Queued)> StartScheduleOrQueueAsync(
  PhysicalScheduleRequest request, Guid actor, Func<string?>? authorization, CancellationToken cancellation,
  NativePhysicalAutomationInvocation? automationInvocation, bool fromQueue,
  PhysicalScheduleRequestSeed? seed = null, Guid? runToDestination = null, AuthoredTrainDescription? filter = null)
 {
  // Starts are serialized by the mutation semaphore before anything else.
  await mutation.WaitAsync(cancellation).ConfigureAwait(false);
  try
  {
   // Availability and source failures surface as refusals before the world observation is awaited.
   try { RequireAvailable(); RequireSource(); }
   catch (InvalidDataException error) { return (ScheduleRefused(error.Message), false); }
   // Holding worldObservation keeps the captured world steady while the start is admitted.
   await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
   try
   {
    lock (gate)
    {
     // A stale automation invocation refuses first, before authorization is consulted.
     if (automationInvocation is not null && PhysicalAutomationInvocationRefusal(automationInvocation) is { } stale)
      return (ScheduleRefused(stale), false);
     if (authorization?.Invoke() is { } denied) return (ScheduleRefused(denied), false);
     if (!controlActive || controlEnding || controlHold is not null)
      return (ScheduleRefused("native_physical_control_inactive"), false);
     // A queued start checks the scope of the startup it was seeded with.
     if (StartupScopeChanged(seed?.Startup ?? request.Startup)) return (ScheduleRefused("physical_startup_changed"), false);
     // A queued start was admitted against the revision it was queued under; a direct start
     // must name the current one.
     if (!fromQueue && (seed?.Revision ?? request.ExpectedRevision) != scheduleRevision)
      return (ScheduleRefused("physical_schedule_revision_changed"), false);
     // The cruise step must be given and at least 2; step 1 refuses as invalid.
     if (request.SpeedStep is not { } cruise || cruise < 2)
      return (ScheduleRefused("physical_schedule_request_invalid"), false);
     var state = world.Capture();
     NativePhysicalSchedulePlanResult prepared;
     AuthoredScheduleDefinition? schedule = null;
     RunToPath? directPath = null;
     PhysicalTrainControl? train;
     if (runToDestination is { } destination)
     {
      // A Run to needs an existing control for the named train, held by the same actor unless
      // automation starts it.
      if (request.TrainId is not { } runTrain || !controls.TryGetValue(runTrain, out train))
       return (ScheduleRefused("native_physical_control_claim_required"), false);
      if (train.Actor != actor && automationInvocation is null)
       return (ScheduleRefused("native_physical_control_claim_required"), false);
      if (state.Trains.GetValueOrDefault(runTrain)?.Placement is not { } placement)
       return (ScheduleRefused("native_physical_schedule_anchor_required"), false);
      // Of the start-train refusals, only "unavailable" blocks a Run to; any other is ignored.
      if (PhysicalStartTrainRefusal(ScheduleRunToProtocol.DirectPathScheduleId, runTrain, placement.CurrentBlockId, state) is { } busy
       && busy == PhysicalStartTrainUnavailable)
       return (ScheduleRefused(busy), false);
      // Plans a direct path from the train's current block to the destination, within the reversal
      // allowance for its state.
      prepared = NativePhysicalSchedulePlanner.PrepareDirect(input.Definition, train.Definition, train.Position,
       placement.CurrentBlockId, destination, PhysicalReversalAllowance(train.Definition, state), out directPath, out _);
      if (!prepared.Success || directPath is null)
       return (ScheduleRefused(prepared.Reason ?? "native_physical_schedule_run_to_no_path", prepared.BlockId), false);
      // The Run to follows a schedule synthesized from the direct path.
      schedule = RunToDirectSchedule.Build(directPath);
     }
     else
     {
      var scheduleId = request.ScheduleId!.Value;
      schedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == scheduleId);
      if (schedule is null) return (ScheduleRefused("native_physical_schedule_unknown"), false);
      Guid? chosen = request.TrainId;
      string? refusal = null;
      // With no train named, one is chosen from the schedule's start blocks and the optional
      // filter.
      if (chosen is null) chosen = ChoosePhysicalStartTrain(scheduleId, state, out refusal, null, filter);
      if (chosen is null)
      {
       // A start is queued only when it is not itself from the queue, the refusal is the no-train
       // one, and the schedule's policy is to queue.
       if (!fromQueue && refusal == PhysicalNoTrainAvailable
        && schedule.NoTrainAvailable == AuthoredScheduleDefinition.QueueWhenNoTrain)
       {
        // A missing authorization is stored as a delegate that never denies. The revision bump and
        // dirty mark publish the new owed start.
        physicalQueuedStarts.Add(new PhysicalQueuedStart(scheduleId, cruise, actor,
         authorization ?? (() => null), automationInvocation!));
        scheduleRevision++;
        scheduleDirty = true;
        return (new PhysicalScheduleResult(true, ScheduleSnapshot(), null), true);
       }
       return (ScheduleRefused(refusal ?? PhysicalNoTrainAvailable), false);
      }
      var trainId = chosen.Value;
      if (!controls.TryGetValue(trainId, out train))
       return (ScheduleRefused("native_physical_control_claim_required"), false);
      // The actor check applies only to an explicitly named train, not to one chosen here.
      if (request.TrainId is not null && train.Actor != actor && automationInvocation is null)
       return (ScheduleRefused("native_physical_control_claim_required"), false);
      if (state.Trains.GetValueOrDefault(trainId)?.Placement is not { } placement)
       return (ScheduleRefused("native_physical_schedule_anchor_required"), false);
      // The start gate is tested for the forward direction, and its refusal is noted against the
      // schedule and train.
      if (PhysicalStartGate(schedule, ScheduleStartDirection.Forward) is { } startGate)
      {
       NotePhysicalStartRefusal(schedule, trainId, PhysicalReason(startGate), startGate.TcMessage);
       return (ScheduleRefused(PhysicalReason(startGate)), false);
      }
      if (PhysicalStartTrainRefusal(scheduleId, trainId, placement.CurrentBlockId, state) is { } unavailable)
      {
       NotePhysicalStartRefusal(schedule, trainId, unavailable);
       return (ScheduleRefused(unavailable), false);
      }
      // A branch probe is supplied only for path-graph schedules.
      prepared = NativePhysicalSchedulePlanner.Prepare(input.Definition, schedule, train.Definition, train.Position,
       placement.CurrentBlockId, schedule.PathGraph ? PhysicalBranchProbe(schedule, train.Definition, state) : null);
      if (!prepared.Success || prepared.Plan is null)
       return (ScheduleRefused(prepared.Reason ?? PhysicalStartTrainUnavailable, prepared.BlockId), false);
      // Policy may return a revised schedule; a null result refuses with its reason.
      schedule = WithSchedulePolicy(schedule, train.Definition, prepared.Plan.StartBlockId, state, out var policyRefusal);
      if (schedule is null) return (ScheduleRefused(policyRefusal ?? PhysicalStartTrainUnavailable), false);
     }
     var run = new PhysicalAutomaticRun(Guid.NewGuid(), prepared.Plan!, train, actor, cruise)
     {
      AutomationInvocation = automationInvocation!,
      GraphPath = prepared.GraphPath,
      FoundLegs = prepared.FoundLegs,
     };
     // A Run to keeps its path and synthesized template, while an authored run keeps its schedule.
     if (directPath is not null)
     {
      run.DirectPath = directPath;
      run.OperationTemplate = schedule;
     }
     else
     {
      run.Schedule = schedule;
     }
     // Braking is set up for the first leg and the train's lead locomotive.
     run.Braking = new NativePhysicalScheduleBraking(controlSpeeds, run.Leg, run.Plan.TrainId, train.Position.LocomotiveId);
     // The run is added and its receipt recorded as "start" or "run-to"; the observation tick
     // takes it from here.
     scheduleRuns.Add(run.Id, run);
     SetScheduleReceipt(run, runToDestination is null ? "start" : "run-to", actor);
     return (new PhysicalScheduleResult(true, ScheduleSnapshot(), null), false);
    }
   }
   finally { worldObservation.Release(); }
  }
  finally { mutation.Release(); }
 }

 /// <summary>
 /// Starts the owed starts of schedules that queue when no train is available, oldest first and at
 /// most one per schedule each pass. A start whose automation invocation no longer stands is
 /// dropped; one that still finds no train stays owed.
 /// </summary>
 private async Task TryStartQueuedSchedulesAsync()
 {
  PhysicalQueuedStart[] owed;
  lock (gate)
  {
   // Nothing happens while control is inactive, ending or held, or when no start is owed.
   if (!controlActive || controlEnding || controlHold is not null || physicalQueuedStarts.Count == 0) return;
   // Starts whose invocation is refused are purged; any removal bumps the revision.
   if (physicalQueuedStarts.RemoveAll(QueuedStartRefused) > 0) { scheduleRevision++; scheduleDirty = true; }
   // The first entry per schedule in list order is the oldest one, so later starts of the same
   // schedule wait for a later pass.
   owed = [.. physicalQueuedStarts.GroupBy(row => row.ScheduleId).Select(group => group.First())];
  }
  foreach (var start in owed)
  {
   PhysicalScheduleRequestSeed seed;
   // The seed holds the current startup and revision, and the start checks scope against that
   // startup.
   lock (gate) seed = new(ScheduleStartup(), scheduleRevision);
   // The observation stop token cancels pending starts when observation ends.
   var (result, queued) = await StartScheduleOrQueueAsync(
     new PhysicalScheduleRequest(seed.Startup, seed.Revision, start.ScheduleId, null, null, start.SpeedStep),
     start.Actor, start.Authorization, observationStop.Token, start.Invocation, true, seed)
    .ConfigureAwait(false);
   lock (gate)
   {
    // Only a start that launched is no longer owed; a refusal leaves it queued for a later pass.
    if (result.Success && !queued && physicalQueuedStarts.Remove(start))
    {
     scheduleRevision++;
     scheduleDirty = true;
    }
   }
  }
 }
}
