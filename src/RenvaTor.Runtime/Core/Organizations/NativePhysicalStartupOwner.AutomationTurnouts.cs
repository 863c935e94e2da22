/*
 * Carries out automation actions that move physical turnouts: single points, three-way turnouts
 * expanded into leg commands, and turnout sets held as a path. Both action methods validate the
 * request first. They then take the mutation semaphore and, briefly, worldObservation plus the
 * gate lock to check refusals and publish dispatchStop and dispatchPending. The hardware commands
 * run afterwards, outside the lock, through SetPhysicalPointAsync. Every exit retires the
 * invocation's proof, and each finally clears the published dispatch only if it still belongs to
 * this call, then completes the pending task and releases mutation.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Manual turnouts end as a pending manual switch request; driven ones are commanded leg by leg
    /// and then read back.
    /// </summary>
    async Task<NativeAutomationRuleActionOutcome> PhysicalTurnoutActionAsync(NativePhysicalAutomationActions.Request request, NativePhysicalAutomationInvocation invocation)
    {
        NativeAutomationRuleAction action=request.Action;
        // The action must name a turnout, one of the four listed positions, and a target id equal
        // to that turnout's node id. Refusals before the try retire the proof themselves, because
        // no finally covers them yet.
        if(action.TurnoutId is not TurnoutIdentity point||action.TurnoutPosition is not TurnoutPosition position||position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse or TurnoutPosition.Left or TurnoutPosition.Right)||action.TargetId!=point.NodeId)
            {invocation.Proof.Retire();return new("refused","automation_tree_action_binding_invalid");}
        var turnouts=TurnoutDefinitions;
        IReadOnlyList<(TurnoutIdentity Point,TurnoutPosition Position)> commands;
        // On a three-way turnout, Reverse is refused and any other position expands into leg
        // commands.
        if(ThreeWayTurnout.IsThreeWay(point,turnouts.ContainsKey))
        {
            if(position==TurnoutPosition.Reverse){invocation.Proof.Retire();return new("refused","turnout_three_way_leg_required");}
            commands=ThreeWayTurnout.Commands(point.NodeId,position);
            // A manual leg refuses the whole move before any leg command is sent.
            if(commands.Any(row=>turnouts.TryGetValue(row.Point,out RuntimeTurnoutDefinition? leg)&&leg.ControlType==TurnoutControlType.Manual)){invocation.Proof.Retire();return new("refused","turnout_three_way_manual_points_each");}
        }
        else
        {
            // A plain turnout yields exactly one command, and Left and Right are refused for it.
            if(position is TurnoutPosition.Left or TurnoutPosition.Right){invocation.Proof.Retire();return new("refused","turnout_not_three_way");}
            commands=[(point,position)];
        }
        // mutation stays held across the hardware awaits until the finally, while worldObservation
        // and gate are held only for the checks below.
        await mutation.WaitAsync(observationStop.Token).ConfigureAwait(false);
        // RunContinuationsAsynchronously keeps code awaiting dispatchPending from running inline
        // inside this method's finally when TrySetResult is called.
        TaskCompletionSource dispatchCompleted=new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Linked so that stopping observationStop cancels these commands, while whoever holds
        // dispatchStop can cancel only this dispatch.
        using var dispatchStoppable=CancellationTokenSource.CreateLinkedTokenSource(observationStop.Token);
        try
        {
            ObservationWaitSeam?.Invoke();
            await worldObservation.WaitAsync(dispatchStoppable.Token).ConfigureAwait(false);
            try
            {
                lock(gate)
                {
                    // Returns from inside the try still pass through the finally, which retires
                    // the proof and releases mutation.
                    string? refusal=PhysicalAutomationInvocationRefusal(invocation);
                    if(refusal!=null)return new("refused",refusal);
                    if(!TurnoutDefinitions.TryGetValue(point,out RuntimeTurnoutDefinition? definition))return new("refused","native_physical_turnout_unknown");
                    // A manual turnout is not driven. After the contention, movement-rule and
                    // duplicate-request checks, a direct manual request is created and the
                    // automation request is stored under its request id.
                    if(definition.ControlType==TurnoutControlType.Manual)
                    {
                        if(PhysicalPointRefusal(point,true,null)is string contention)return new("refused",contention);
                        DateTimeOffset at=PhysicalOperatingTime(OwnerNow());
                        NativeTurnoutMovementDecision decision=turnoutMovementRules.Evaluate(CurrentPointFacts(point,position),at,TurnoutRuleScope(point,at),null);
                        // Anything other than an explicit false for Rejected refuses the move.
                        if(decision.Rejected!=false)return new("refused",decision.Reason);
                        if(world.ManualTurnouts.Snapshot().Requests.Any(row=>row.TurnoutId==point))return new("refused","manual_switch_request_conflict");
                        ManualSwitchRequest manual=world.ManualTurnouts.Direct(Scope.RuntimeId,point,position,invocation.Actor,null,5d,1d);
                        automationManualPoints.Add(manual.RequestId,request);
                        SyncDispatchRequests();
                        world.RecordDispatchState(CaptureDispatchState());
                        return new("pending","native_physical_manual_report_required",manual.RequestId);
                    }
                    // Publishing the linked source and the task under gate exposes this in-flight
                    // dispatch to other code that takes the same lock.
                    dispatchStop=dispatchStoppable;
                    dispatchPending=dispatchCompleted.Task;
                }
            }finally{worldObservation.Release();}
            string? failure=null;
            List<(TurnoutIdentity Point,TurnoutPosition Position,long CommandVersion)> rows=[];
            foreach((TurnoutIdentity target,TurnoutPosition targetPosition) in commands)
            {
                // Holds the point's observation version before the command, or 0 when there are no
                // control points or no entry, and passes it to PointsSetReadback with the row.
                long commandVersion=controlPoints?.Snapshot().Positions.GetValueOrDefault(target)?.ObservationVersion??0;
                bool onUncertain=false,offUncertain=false;
                failure=await SetPhysicalPointAsync(new(ScheduleStartup(),DispatchSnapshot().Revision,target.ToString(),null,targetPosition.ToString(),null),dispatchStoppable.Token,null,invocation,(on,off)=>{onUncertain=on;offUncertain=off;},null,null).ConfigureAwait(false);
                // An uncertain result ends the loop at once: this leg is included, later legs are
                // never sent, and the readback is built from the rows so far.
                if(onUncertain||offUncertain)
                {
                    rows.Add((target,targetPosition,commandVersion));
                    return PointsSetReadback(request,invocation,rows,offUncertain,failure);
                }
                // A definite failure stops before the later legs and leaves the failed leg
                // unrecorded. For example, if the first of two leg commands fails, rows stays
                // empty and the result is refused with the correlation id.
                if(failure!=null)break;
                rows.Add((target,targetPosition,commandVersion));
            }
            await SavePhysicalDispatchAsync().ConfigureAwait(false);
            return failure==null?PointsSetReadback(request,invocation,rows,false,null):new("refused",failure,invocation.CorrelationId);
        }
        finally
        {invocation.Proof.Retire();lock(gate){if(ReferenceEquals(dispatchPending,dispatchCompleted.Task)){dispatchPending=null;dispatchStop=null;}}dispatchCompleted.TrySetResult();mutation.Release();}
    }
    /// <summary>
    /// Clearing a set works under gate alone; applying one holds a path over the set's points and
    /// commands each of them.
    /// </summary>
    async Task<NativeAutomationRuleActionOutcome> PhysicalTurnoutSetActionAsync(NativePhysicalAutomationActions.Request request, NativePhysicalAutomationInvocation invocation)
    {
        NativeAutomationRuleAction action=request.Action;
        // An unknown set id gives no-change, not refused.
        if(!input.Definition.TurnoutSets.Sets.TryGetValue(action.TargetId,out RuntimeTurnoutSet? set)){invocation.Proof.Retire();return new("no-change","turnout_set_unknown");}
        if(action.ActionType=="ClearTurnoutSet")
        {
            lock(gate)
            {
                bool held=dispatchRoutes?.CapturePathHolds().ContainsKey(set.Id)==true;
                dispatchRoutes?.ReleasePathHold(set.Id);
                turnoutSetReadbacks.Remove(set.Id);
                // Reports committed if the set was marked active or still had a path hold. For
                // example, a false state with a hold present still gives committed.
                bool changed=turnoutSetStates.GetValueOrDefault(set.Id)||held;
                turnoutSetStates[set.Id]=false;
                invocation.Proof.Retire();
                return new(changed?"committed":"no-change", null);
            }
        }
        await mutation.WaitAsync(observationStop.Token).ConfigureAwait(false);
        TaskCompletionSource dispatchCompleted=new(TaskCreationOptions.RunContinuationsAsynchronously);
        using var dispatchStoppable=CancellationTokenSource.CreateLinkedTokenSource(observationStop.Token);
        try
        {
            ObservationWaitSeam?.Invoke();
            await worldObservation.WaitAsync(dispatchStoppable.Token).ConfigureAwait(false);
            try
            {
                lock(gate)
                {
                    string? refusal=PhysicalAutomationInvocationRefusal(invocation);
                    if(refusal!=null)return new("refused",refusal);
                    // A set already marked active gives no-change.
                    if(turnoutSetStates.GetValueOrDefault(set.Id))return new("no-change", null);
                    if(dispatchRoutes==null)return new("refused","native_physical_dispatch_unavailable");
                    foreach(RuntimeTurnoutSetPoint point in set.Turnouts)
                    {
                        // Every point is checked before the hold is taken, so a missing or
                        // contended point leaves no hold behind; the reason names the point.
                        if(!TurnoutDefinitions.ContainsKey(point.Point))return new("no-change","turnout_set_turnout_missing:"+point.Point);
                        if(PhysicalPointRefusal(point.Point,false,null)is string contention)return new("no-change",contention+":"+point.Point);
                    }
                    // A non-null result is the hold's refusal reason.
                    string? held=dispatchRoutes.AcquirePathHold(Scope.RuntimeId,set.Id,"turnout-set:"+set.Id.ToString("D"),[],[.. set.Turnouts.Select(row=>(row.Point,row.Position))],FrozenSet<Guid>.Empty,null,false,null);
                    if(held!=null)return new("no-change",held);
                    // The state is set to false and the old readback dropped before commanding; a
                    // success writes only a new readback entry.
                    turnoutSetStates[set.Id]=false;
                    turnoutSetReadbacks.Remove(set.Id);
                    dispatchStop=dispatchStoppable;
                    dispatchPending=dispatchCompleted.Task;
                }
            }finally{worldObservation.Release();}
            List<(TurnoutIdentity Point,TurnoutPosition Position,long CommandVersion)> rows=[];
            bool offUncertain=false;
            foreach(RuntimeTurnoutSetPoint point in set.Turnouts)
            {
                bool pointOnUncertain=false,pointOffUncertain=false;
                long commandVersion=controlPoints?.Snapshot().Positions.GetValueOrDefault(point.Point)?.ObservationVersion??0;
                string? result=await SetPhysicalPointAsync(new(ScheduleStartup(),DispatchSnapshot().Revision,point.Point.ToString(),null,point.Position.ToString(),null),dispatchStoppable.Token,null,invocation,(on,off)=>{pointOnUncertain=on;pointOffUncertain=off;},set.Id,null).ConfigureAwait(false);
                // A definite failure on any point releases the hold and names that point. An
                // uncertain result, even with a failure message, keeps the point in the rows and
                // moves on to the next one.
                if(result!=null&&!pointOnUncertain&&!pointOffUncertain)
                {
                    lock(gate){dispatchRoutes?.ReleasePathHold(set.Id);turnoutSetStates[set.Id]=false;}
                    return new("no-change",result+":"+point.Point);
                }
                rows.Add((point.Point,point.Position,commandVersion));
                // The flag accumulates across points, so a single uncertain off side marks the
                // whole readback as uncertain.
                offUncertain|=pointOffUncertain;
            }
            lock(gate)turnoutSetReadbacks[set.Id]=new(set.Id,rows,offUncertain);
            await SavePhysicalDispatchAsync().ConfigureAwait(false);
            // Committed is returned with the correlation id once the readback is stored and
            // dispatch is saved.
            return new("committed",null,invocation.CorrelationId);
        }
        finally
        {invocation.Proof.Retire();lock(gate){if(ReferenceEquals(dispatchPending,dispatchCompleted.Task)){dispatchPending=null;dispatchStop=null;}}dispatchCompleted.TrySetResult();mutation.Release();}
    }
}
