/*
 * Holds and trims the route legs a schedule run has found, keeps start-gate retries, and picks
 * onward branches in path-graph schedules. HoldFoundLeg first shrinks the run's earlier holds
 * through ShrinkFoundLegs and then asks dispatch for the new leg through TakeFoundLeg. A
 * points-behind-train refusal, or one that BlockedAhead accepts, becomes a waiting-route stage
 * instead of a failure. Gate retries live in gateRetries: RetryGate records one only if a
 * saved-state snapshot that includes it still fits, AdvanceGateRetries counts it down and calls
 * Start again, and Restore and Validate screen retries loaded from saved state. ChooseBranch and
 * ChooseTraversalBranch test legs with BranchProbe and, when an onward path is admitted, replan
 * the train, release routes outside the new plan and store the new path on the run.
 */
using NorraTia.Domain.Enums.RenvaTor; using System.Collections.Concurrent; using System.Collections.Generic;
using System.Collections.Immutable; using System.Collections.ObjectModel;
using System; using System.IO; using RenvaTor.Runtime.Contracts;
using System.Linq; namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class OrganizationSimulationScheduleRuntime
{
/// <summary>
/// An index outside FoundLegs yields null, so callers walking the longer Legs array can simply skip
/// legs that have no found path.
/// </summary>
private static RunToPath FoundLeg(AuthoredScheduleDefinition schedule,int index)
=>index<0||index>=schedule.FoundLegs.Length?null:schedule.FoundLegs[index];
// The leg a run currently works on: the leg in motion, or, while the train is
// dwelling at a destination, the next leg.
private static int CurrentLeg(OrganizationSimulationScheduleRunState state)
=>(state.Stage is "dwell" or "departure-delay")?state.LegIndex+1:state.LegIndex;
/// <summary>
/// A null return means either that the leg is held or that the run must wait, and waiting tells the
/// two apart. A non-null return is a refusal that is not a wait, and it is also written to the
/// run's Reason.
/// </summary>
private string HoldFoundLeg(Run run,RunToPath way,out bool waiting)
{
waiting=false;
// Shrink before founding, so what the new leg needs is judged fresh.
ShrinkFoundLegs(run);
var reason=TakeFoundLeg(run,way);
if(reason is null)return null;
// Only the points-behind-train refusal and reasons that BlockedAhead accepts count as waits. Any
// other reason ends here.
if(reason!="schedule_found_leg_points_behind_train"&&!BlockedAhead(reason))
{run.State=run.State with{Reason=reason};return reason;}
waiting=true;
// The points-behind reason is stored unchanged, while other blocked reasons are reworded through
// WaitingReason.
run.State=run.State with{Stage="waiting-route",Reason=reason=="schedule_found_leg_points_behind_train"?reason:WaitingReason(run,reason)};return null;
}
private string TakeFoundLeg(Run run,RunToPath way)
{
var held=dispatch.RunToPathPoints(run.State.RunId);
// If this run already holds a turnout in a different position from the one the new leg wants, the
// refusal is given before dispatch is asked.
if(way.Turnouts.Any(row=>held.TryGetValue(row.Identity,out var had)&&had!=row.Position))return"schedule_found_leg_points_behind_train";
// The look-ahead window covers exactly the leg's own blocks and turnouts.
return dispatch.HoldRunToPath(run.State.RunId,run.State.TrainId,way,new RunToLookAhead.Window(way.Blocks,way.Turnouts),null);
}
/// <summary>Releases every block the train has since stood clear of and every point it
/// has passed over, but only those no remaining leg still needs.</summary>
private void ShrinkFoundLegs(Run run)
{
var state=run.State;if(!TryScheduleOf(state,out var schedule)||schedule.FoundLegs.IsDefaultOrEmpty)return;
var footprint=trains.CaptureRunToFootprint(state.TrainId);if(footprint is null)return;
var heldPoints=dispatch.RunToPathPoints(state.RunId);
// This set starts with the blocks the train stands on and then gains the still-needed blocks of
// every remaining leg. It is the block set handed to ShrinkRunToPath.
var freed=new HashSet<Guid>(footprint.Blocks);
var needed=new HashSet<(TurnoutIdentity Turnout,TurnoutPosition Position)>();
// The leg in motion keeps only what remains ahead of the train.
var current=CurrentLeg(state);
var inMotion=state.Stage is "moving" or "arriving";
for(var leg=current;leg<schedule.Legs.Length;leg++)
{
var way=FoundLeg(schedule,leg);if(way is null)continue;
// On the leg in motion, only blocks from the head onward count. For example, with blocks [A,B,C]
// and the head on B, IndexOf gives 1, so B and C are kept. A head that is not on the leg gives -1,
// which is clamped to 0, so the whole leg counts.
var blockFrom=inMotion&&leg==current?Math.Max(0,way.Blocks.IndexOf(footprint.HeadBlockId)):0;
var edgeFrom=inMotion&&leg==current?Math.Max(0,way.Edges.IndexOf(footprint.HeadEdgeId)):0;
freed.UnionWith(way.Blocks.Skip(blockFrom));
var edges=way.Edges.Skip(edgeFrom).ToHashSet();
// A turnout is needed only when its node is an endpoint of an edge still ahead on some remaining
// leg.
var touched=definition.Edges.Where(edge=>edges.Contains(edge.Id))
.SelectMany(edge=>new[]{edge.SourceNodeId,edge.TargetNodeId}).ToHashSet();
// A turnout is needed together with the position the leg wants, so a held point in another
// position is not kept by this rule.
needed.UnionWith(way.Turnouts.Where(row=>touched.Contains(row.Identity.NodeId)));
}
// The train occupies the fragment it overlaps and stands short of the rest; a node
// a partially-overlapped edge does not reach keeps its point with the train.
var edgesById=definition.Edges.ToDictionary(edge=>edge.Id);
var standing=new HashSet<Guid>();
foreach(var span in footprint.Spans)
if(edgesById.TryGetValue(span.EdgeId,out var edge))
{
// A 1 mm tolerance decides whether a span reaches an edge's node. On a 500 mm edge, a span from
// 0.4 to 499.5 reaches both the source and the target node.
if(Math.Min(span.FromMm,span.ToMm)<=1d)standing.Add(edge.SourceNodeId);
if(Math.Max(span.FromMm,span.ToMm)>=edge.LengthMm-1d)standing.Add(edge.TargetNodeId);
}
// A held point is kept if the train stands at its node, or if a remaining leg needs it at exactly
// the held position.
var points=heldPoints.Where(row=>standing.Contains(row.Key.NodeId)
||needed.Contains((row.Key,row.Value))).Select(row=>row.Key).ToArray();
dispatch.ShrinkRunToPath(state.RunId,[..freed],points);
}
private string RetryGate(AuthoredScheduleDefinition schedule,Guid? trainId,int speedStep,ScheduleStartGateVerdict gate,string refused,OrganizationSimulationScheduleGateRetry retrying)
{
// Every path returns refused unchanged. The method's only effect is whether a retry gets recorded.
if(!gate.Retries||schedule.TryAgainSeconds<=0)return refused;
var windowMs=schedule.TryAgainSeconds*1000L;
// A retry with the same window keeps counting attempts, and checked makes an overflow throw. A
// changed or absent window starts a fresh record at one attempt with the whole window remaining.
var retry=retrying is not null&&retrying.WindowMs==windowMs
?retrying with{Attempts=checked(retrying.Attempts+1L),LastRefusal=refused}
:new OrganizationSimulationScheduleGateRetry(schedule.Id,trainId,speedStep,windowMs,windowMs,1L,0,refused);
// The elapsed part of the window is passed in. When no delay comes back, no retry is kept.
if(NativeScheduleStartRules.RetryDelayMs(retry.WindowMs-retry.RemainingWindowMs,retry.WindowMs,startRandom)is not{}delay)return refused;
retry=retry with{RemainingRetryTicks=RetryTicks(delay)};
// A schema-15 snapshot with the new retry appended is tested first. If it would not fit, the retry
// is dropped.
var history=new OrganizationSimulationScheduleState(15,definition.LayoutId,runs.Values.Select(run=>run.State).ToImmutableArray())
{Queued=queued.Count!=0?[..queued]:default,Retrying=[..gateRetries,retry]};
if(!HistoryFits(history,Chains))return refused;
gateRetries.Add(retry);revision++;
return refused;
}
private void AdvanceGateRetries()
{
if(gateRetries.Count==0||retired||paused)return;
// The loop walks a copy because Start can change the list, and IndexOf finds the entry again after
// earlier removals have shifted positions. Retired and paused are checked again on every pass.
foreach(var retry in gateRetries.ToArray())
{
if(retired||paused)return;
var index=gateRetries.IndexOf(retry);
// Each call is one tick: it takes 100 ms off the window and one retry tick off, and neither goes
// below zero. A 30000 ms window reads 29500 after five ticks.
var next=retry with{RemainingWindowMs=Math.Max(0L,retry.RemainingWindowMs-100L),RemainingRetryTicks=Math.Max(0,retry.RemainingRetryTicks-1)};
if(next.RemainingRetryTicks!=0){gateRetries[index]=next;continue;}
gateRetries.RemoveAt(index);revision++;
// The counted-down record is passed to Start so that a further refusal can continue it.
Start(next.ScheduleId,next.TrainId,next.SpeedStep,next);
}
}
private SimulationScheduleStartRetryObservation GateRetryObservation(Guid scheduleId)
{
var retry=gateRetries.FirstOrDefault(row=>row.ScheduleId==scheduleId);
return retry is null?null:new SimulationScheduleStartRetryObservation(retry.WindowMs,retry.RemainingWindowMs,retry.Attempts,retry.RemainingRetryTicks,retry.LastRefusal);
}
/// <summary>
/// A null trainId withdraws every retry.
/// </summary>
private void WithdrawGateRetries(Guid? trainId){if(gateRetries.RemoveAll(row=>trainId is not{}id||row.TrainId==id)>0)revision++;}
private string WithdrawWaitingStarts(Guid scheduleId)
{
if(!schedules.ContainsKey(scheduleId))return"simulation_schedule_unknown";
// The + operator evaluates both removals. NoWaitingStart is returned only when neither list held
// an entry for the schedule.
if(gateRetries.RemoveAll(row=>row.ScheduleId==scheduleId)
+queued.RemoveAll(row=>row.ScheduleId==scheduleId)==0)return NoWaitingStart;
foreach(var key in startRefusals.Where(row=>row.Value.ScheduleId==scheduleId).Select(row=>row.Key).ToArray())
startRefusals.Remove(key);
return null;
}
private void RestoreGateRetries(OrganizationSimulationScheduleState history)
{
// Returns when history is null or Retrying is default.
if(history?.Retrying.IsDefault!=false)return;
// A retry is dropped if its schedule no longer exists or the schedule's retry seconds no longer
// match its window.
gateRetries.AddRange(history.Retrying.Where(row=>schedules.TryGetValue(row.ScheduleId,out var schedule)
&&schedule.TryAgainSeconds*1000L==row.WindowMs));
}
private static void ValidateGateRetries(OrganizationSimulationScheduleState history)
{
if(history.Retrying.IsDefault)return;
// Attempts can be at most one more than the whole seconds elapsed. With a 30000 ms window and
// 27000 ms remaining, that allows up to 4. A refusal must be 1–120 characters of lowercase
// letters, digits or underscores. Each schedule may appear only once and must not have a run in
// the starting stage.
if(history.SchemaVersion<13||history.Retrying.Length>4096||
history.Retrying.Any(row=>row is null||row.ScheduleId==Guid.Empty||row.TrainId==Guid.Empty||row.SpeedStep is<2 or>128||
row.WindowMs is<1000L or>MaximumStartWindowMs||row.WindowMs%1000L!=0||
row.RemainingWindowMs<0||row.RemainingWindowMs>row.WindowMs||row.RemainingWindowMs%100L!=0||row.Attempts<1||
row.Attempts>1L+(row.WindowMs-row.RemainingWindowMs)/1000L||row.RemainingRetryTicks<1||
row.RemainingRetryTicks>MaximumRetryTicks||
row.RemainingRetryTicks>RetryTicks(row.WindowMs)||
row.LastRefusal is not({Length:>0 and<=120}and var refusal)||refusal.Any(c=>c is not((>='a' and<='z')or(>='0' and<='9')or'_')))||
history.Retrying.Select(row=>row.ScheduleId).Distinct().Count()!=history.Retrying.Length||
history.Retrying.Any(row=>history.Runs.Any(run=>run.ScheduleId==row.ScheduleId&&run.Stage=="starting")))throw new InvalidDataException("simulation_schedule_state_invalid");
}
internal ScheduleStartRefusal StartRefusal(Guid trainId){lock(gate)return startRefusals.GetValueOrDefault(trainId);}
// The points a run announced as a choice it could not take.
internal ImmutableArray<Guid> BlockedBranches(Guid trainId){lock(gate)return runs.Values.FirstOrDefault(row=>row.State.TrainId==trainId&&!Terminal(row.State.Stage))is{}run&&run.State.Reason==BranchesBlocked?run.BlockedBranches:[];}
private void NoteStartRefusal(AuthoredScheduleDefinition schedule,Guid? trainId,string reason,int? tcMessage=null)
{
// Only a train-description mismatch, not-in-start-block, or a native gate reason with the
// simulation_ prefix is recorded.
if(trainId is not Guid id||reason is null||reason is not(TrainDescriptionMismatch or NotInStartBlock)
&&!NativeScheduleStartRules.Gates.Any(gate=>$"simulation_{gate.Reason}"==reason))return;
// At the cap, trains that already have an entry can still be updated, but no new trains are added.
if(!startRefusals.ContainsKey(id)&&startRefusals.Count>=MaximumStartRefusals)return;
startRefusals[id]=new ScheduleStartRefusal(schedule.Id,Label(schedule.Name),reason,
reason==TrainDescriptionMismatch?schedule.TrainDescription?.Name:null){TcMessage=tcMessage};
}
/// <summary>
/// The first path with no RunReason makes the schedule valid. Otherwise the first finding is
/// returned, and with no paths at all the forward-path reason is used.
/// </summary>
private string GraphDefinitionReason(AuthoredScheduleDefinition schedule)
{
string reason=null;
foreach(var path in AuthoredSchedulePathGraph.Paths(schedule,null,null,MaximumQueuedStarts))
{
var findings=RunReason(AuthoredSchedulePathGraph.Definition(schedule,path));
if(findings is null){return null;}
reason??=findings;
}
return reason??"simulation_schedule_forward_path_required";
}
private Func<AuthoredScheduleLeg,bool> BranchProbe(AuthoredScheduleDefinition schedule,Guid trainId,Guid? runId)
{
var members=new Dictionary<Guid,Guid>();
// TryAdd keeps the first block for a member ID that appears more than once.
foreach(var member in schedule.Members)members.TryAdd(member.MemberId,member.BlockId);
var occupancy=dispatch.Judge(trains.CaptureSimulatedDetectors()).Blocks.ToDictionary(row=>row.BlockId);
return WithEntryConditions(schedule,leg=>{
if(!members.TryGetValue(leg.ToMemberId,out var targetBlock))return false;
if(occupancy.TryGetValue(targetBlock,out var observed))
if(!observed.OccupancyKnown||(observed.Occupied&&(observed.TrainIds.IsDefaultOrEmpty||observed.TrainIds.Any(id=>id!=trainId))))return false;
return dispatch.ScheduleBranchRefusal(runId,trainId,leg.RouteId,targetBlock) is null;
});
}
private string ChooseBranch(Run run)
{
var state=run.State;
// Branches are chosen only for graph schedules past leg 0 without a traversal, cycle or shuttle.
// Anything else clears the blocked state.
if(state.Path is not{}path||state.LegIndex==0||state.Traversal is not null||state.Cycle is not null||state.Shuttle is not null||
!schedules.TryGetValue(state.ScheduleId,out var schedule)||!schedule.PathGraph||
AuthoredSchedulePathGraph.Resolve(schedule,path.StartMemberId,path.LinkIndexes) is not{}conduct)
{run.BlockedBranches=[];run.PlannedBranchRefused=false;return null;}
var probe=BranchProbe(schedule,state.TrainId,state.RunId);
var taken=AuthoredSchedulePathGraph.ChooseOnward(schedule,conduct,state.LegIndex,
run.PlannedBranchRefused,probe,onward=>
{
// The path the run is already on is reported as blocked and never taken again.
if(onward.LinkIndexes.SequenceEqual(conduct.LinkIndexes))return AuthoredScheduleBranchAdmission.Blocked;
var definition=GraphSlice(schedule,onward);
if(RunReason(definition)is not null)return AuthoredScheduleBranchAdmission.Unusable;
var replanned=trains.RerouteScheduleTraversal(state.RunId,state.TrainId,TraversalLegs(definition),(int)state.LegIndex);
if(replanned.Plan is null)return AuthoredScheduleBranchAdmission.Unusable;
run.Plan=replanned.Plan;
var onwardRoutes=replanned.Plan.Legs.SelectMany(row=>row.ProtectionRouteIds).ToImmutableHashSet();
// Routes that protect no leg of the replanned path are released.
dispatch.ReleaseScheduleRoutesExcept(state.RunId,state.ScheduleId,state.TrainId,onwardRoutes);
run.State=run.State with{LegCount=definition.Legs.Length,Path=new(onward.StartMemberId,onward.LinkIndexes)};
run.PlannedBranchRefused=false;
BranchDevelopment(schedule,onward,state.RunId,state.TrainId,(int)state.LegIndex);
revision++;return AuthoredScheduleBranchAdmission.Taken;
},out var blocked);
if(taken is not null){run.BlockedBranches=[];run.PlannedBranchRefused=false;return null;}
run.BlockedBranches=blocked;
run.State=state with{Reason=BranchesBlocked};
return BranchesBlocked;
}
/// <summary>Once a branch is taken, the run's found-leg holds are narrowed to what the onward path
/// still needs, as the physical owner forgets the found legs of the path it left.</summary>
private void BranchDevelopment(AuthoredScheduleDefinition schedule,AuthoredScheduleGraphPath onward,Guid runId,Guid trainId,int legIndex)
{if(runs.TryGetValue(runId,out var run))ShrinkFoundLegs(run);}
private void ChooseTraversalBranch(Run run)
{
var state=run.State;
if(state.Path is not{}path||state.Traversal is null||state.Cycle is not null||state.Shuttle is not null||run.Plan is null||
!schedules.TryGetValue(state.ScheduleId,out var schedule)||!schedule.PathGraph)
{
run.BlockedBranches=[];return;
}
var walk=AuthoredSchedulePathGraph.Resolve(schedule,path.StartMemberId,path.LinkIndexes);
// The permission gives the current occurrence, how far the train may reach and whether it is
// holding.
if(walk is null||trains.CaptureScheduleTraversalPermission(state.RunId,state.TrainId)is not var (_,current,reach,holding))
{
run.BlockedBranches=[];return;
}
// Occurrences are scanned up to the forward window's end, capped at the walk's last leg.
var last=Math.Min(ForwardWindowEnd(run,true),(long)(walk.Legs.Length-1));
var probe=BranchProbe(schedule,state.TrainId,state.RunId);
for(var occurrence=current;occurrence<=last;occurrence++)
{
if(occurrence<1)continue;
// Leg 0 is skipped, and so are occurrences within reach unless the train is holding.
if(occurrence<=reach&&!holding)continue;
var at=(int)occurrence;
var leg=walk.Legs[at];
// A leg whose route the run already owns is the train's own hold, not a choice.
if(!holding&&leg.RouteId is{}hold&&dispatch.OwnsScheduleRoute(state.RunId,state.ScheduleId,state.TrainId,hold))
continue;
// A leg the probe accepts is skipped unless it is the occurrence refused before.
if(run.RefusedOccurrence!=occurrence&&probe(leg))continue;
var onward=AuthoredSchedulePathGraph.ChooseOnward(schedule,walk,at,true,probe,candidate=>
{
if(candidate.LinkIndexes.SequenceEqual(walk.LinkIndexes))return AuthoredScheduleBranchAdmission.Blocked;
var definition=GraphSlice(schedule,candidate);
if(RunReason(definition)is not null)return AuthoredScheduleBranchAdmission.Unusable;
var replanned=trains.RerouteScheduleTraversal(state.RunId,state.TrainId,TraversalLegs(definition),at);
if(!replanned.Success)return AuthoredScheduleBranchAdmission.Unusable;
run.Plan=replanned.Plan;
var onwardRoutes=replanned.Plan.Legs.SelectMany(row=>row.ProtectionRouteIds).ToImmutableHashSet();
dispatch.ReleaseScheduleRoutesExcept(state.RunId,state.ScheduleId,state.TrainId,onwardRoutes,true,false);
run.State=run.State with{LegCount=definition.Legs.Length,
Path=new(candidate.StartMemberId,candidate.LinkIndexes)};
run.RefusedOccurrence=null;revision++;
return AuthoredScheduleBranchAdmission.Taken;
},out var probedBlocked);
// Only the first leg the probe rejects is handled. Its blocked branches are kept only when no
// onward path was taken.
run.BlockedBranches=onward is null?probedBlocked:[];
return;
}
run.BlockedBranches=[];
}
internal void ConfigureSchedulePolicyRules(OrganizationRuntimeLayoutCapture capture,Func<DateTimeOffset> operatingTime)
{
ArgumentNullException.ThrowIfNull(capture,nameof(capture));
ArgumentNullException.ThrowIfNull(operatingTime,nameof(operatingTime));
// The capture must carry the same definition object this runtime was built with.
if(!ReferenceEquals(capture.Definition,definition))throw new InvalidDataException("schedule_policy_capture_changed");
lock(gate)
{
// Rules can be bound only once. A second call throws, even with equal arguments.
if(policyTime is not null)throw new InvalidOperationException("schedule_policy_rules_already_bound");
policyRules=new NativeSchedulePolicyRules(capture);policyTime=operatingTime;
}
}
internal NativeSchedulePolicyRules SchedulePolicyRules {get{lock(gate)return PolicyRules;}}
/// <summary>
/// Without bound rules, the product defaults for the layout are created on first use and cached.
/// </summary>
private NativeSchedulePolicyRules PolicyRules=>policyRules??=NativeSchedulePolicyRules.ProductDefaults(definition.LayoutId);
}
