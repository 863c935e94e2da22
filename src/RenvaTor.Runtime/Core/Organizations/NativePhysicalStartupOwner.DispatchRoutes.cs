/*
 * Coordinates a physical-layout runtime's manual turnout reports, route activation and signal
 * holds by keeping local caches in step with a shared world model and a control-signal engine.
 * Reports and saves take the `worldObservation` wait handle first and then `gate`; route sweeps
 * and world saves run outside `gate` but still inside the wait handle. `dispatchReports` and
 * `dispatchRequests` are immutable arrays that are replaced whole rather than edited. Hold groups
 * in `physicalNpcHolds` pair a saved hold state with its owner lease and per-signal tokens, and
 * their `SignalNodeIds` are kept as a sorted copy of the token keys.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using RenvaTor.Runtime.Contracts;

using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns up to `MaximumMarkerMisses` distinct aspect names for a signal, comparing
    /// case-insensitively and keeping the first spelling seen, and caches them per signal. Returns
    /// empty while `controlSignals` is null.
    /// </summary>
    private ImmutableArray<string> PhysicalAspectChoices(Guid signal)
    {
        if(controlSignals is null)return ImmutableArray<string>.Empty;
        // The cache is keyed to the engine instance it was filled from; when `controlSignals`
        // becomes a different object the cache is cleared so names from the old engine are not
        // returned.
        if(!ReferenceEquals(aspectChoiceEngine,controlSignals)){aspectChoiceNames.Clear();
            aspectChoiceEngine=controlSignals;}
        if(aspectChoiceNames.TryGetValue(signal,out ImmutableArray<string> names))return names;
        ImmutableArray<string> result=controlSignals.AspectChoices(signal).Select(aspect=>aspect.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaximumMarkerMisses).ToImmutableArray();
        aspectChoiceNames[signal]=result;return result;
    }

    /// <summary>
    /// Opens an owner lease for the actor that covers only this one signal, takes a hold on it, and
    /// stores the actor, lease and token under the signal id. Requires `controlSignals` to be set.
    /// </summary>
    private void AddDispatchHold(Guid id,Guid actor)
    {
        SignalHoldOwnerLease owner=controlSignals!.Holds.OpenOwner(new(actor,SessionId,1,Scope.LayoutId,1,[id]));
        dispatchHolds.Add(id,(actor,owner,controlSignals.Holds.Acquire(owner,id,"native_physical_operator_hold",Guid.NewGuid())));
    }

    /// <summary>
    /// Returns null on success or a reason code. Under `gate` it checks, in order: the turnout
    /// definition and control type, report history capacity, the referenced request, route claims,
    /// direct policy, freight fouling and track work. It then attests the position and, after
    /// leaving the lock, runs a route sweep.
    /// </summary>
    private async Task<string?> ReportPhysicalPointAsync(PhysicalDispatchRequest request,Guid actor,CancellationToken cancellation)
    {
        TurnoutIdentity.TryParse(request.ResourceId,out TurnoutIdentity point);
        TurnoutPosition position=Enum.Parse<TurnoutPosition>(request.Position);
        PhysicalManualSwitchReportIntent intent=request.ManualReport!;
        // Set only after the wait succeeds, so a cancelled wait does not release a slot that was
        // never taken.
        bool observing=false;
        try
        {
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            observing=true;
            ManualTurnoutResult result;
            string? report;
            lock(gate)
            {
                if(!TurnoutDefinitions.TryGetValue(point,out RuntimeTurnoutDefinition? definition))return "native_physical_manual_not_manual";
                // A powered turnout with incomplete output is taken down the acknowledgement path
                // instead of manual attestation.
                if(definition.ControlType==TurnoutControlType.Powered)
                    if(controlPoints?.IncompleteOutputReason(point)is not null)
                        return AcknowledgePhysicalOutput(point,request,actor);
                if(definition.ControlType!=TurnoutControlType.Manual)return"native_physical_manual_not_manual";
                // History is capped at 256 reports. Further reports are refused, and nothing is
                // trimmed.
                if(dispatchReports.Length>=256)return"native_physical_manual_history_capacity";
                SyncDispatchRequests();
                // When the intent names a request, it must match one in this session; otherwise
                // the report is refused as changed.
                PhysicalManualSwitchRequest? matched=intent.RequestId is Guid requestId?
                    dispatchRequests.FirstOrDefault(row=>row.SessionId==SessionId&&row.RequestId==requestId):null;
                if(intent.RequestId is not null&&matched is null)return"native_physical_manual_request_changed";
                InterlockingRouteSnapshot snapshot=dispatchRoutes!.Snapshot();
                // Any route in either of these phases blocks the report unless it is the matched
                // request's route, the request is Pending or TimedOut, the claim is
                // HeldPendingManual, and the route plan wants this turnout in the reported
                // position.
                foreach((Guid route,RouteClaimState claim) in snapshot.Claims.Where(row=>row.Value.Phase==SignalRoutePhase.LockedBehindFreightSignal
                    ||row.Value.Phase==SignalRoutePhase.HeldPendingManual))
                    if(matched is null||matched.RouteId!=route||(matched.State!="Pending"
                        &&matched.State!="TimedOut")||claim.Phase!=SignalRoutePhase.HeldPendingManual
                        ||DispatchPlans[route].Turnouts[point]!=request.Position)
                        return"native_physical_turnout_route_claimed";
                string? policyFailure=DirectTurnoutPolicyRefusal(point,"manual-report");
                if(policyFailure is not null)return policyFailure;
                if(world.Capture().FreightProtection.FouledTurnoutNodeIds.Contains(point.NodeId))
                    return"native_physical_freight_point_fouled";
                if(world.TrackWorkFoulsTurnout(point.NodeId))
                    return"simulation_track_work_protected";
                // Sequence is one past the last report, or 1 when history is empty (last 7 gives
                // 8). The revision is one past the saved revision. The record is built here but
                // appended only if the attestation is accepted.
                PhysicalManualSwitchReport recorded=new(dispatchReports.Length==0?1:dispatchReports[^1].Sequence+1,
                    SessionId,OwnerNow(),actor,point.ToString(),request.Position,intent.RequestId,matched is not null,true,null,
                    intent.Evidence,world.Capture().SavedRevision+1);
                // The attestation runs under the snapshot already checked above rather than a
                // fresh one.
                result=dispatchRoutes.UseCurrentSnapshot(snapshot,()=>world.ManualTurnouts.Attest(Scope.RuntimeId,point,position,
                    new ManualSwitchActor(actor.ToString("D"),"Physical operator",true),intent.RequestId));
                if(result.Accepted)dispatchReports=dispatchReports.Add(recorded);
                // Resynced so request states changed by the attestation show in the local list.
                SyncDispatchRequests();
            }
            if(!result.Accepted)return result.Reason??"native_physical_manual_report_refused";
            // The sweep runs outside `gate` but still inside the wait handle. Routes are activated
            // only when the sweep reports no failure.
            report=await SweepPhysicalRoutesObservedAsync(cancellation).ConfigureAwait(false);
            lock(gate)
            {
                SyncDispatchRequests();
                if(report is null)ActivateReadyPhysicalRoutes();
            }
            return report;
        }
        finally
        {
            if(observing)worldObservation.Release();
        }
    }

    /// <summary>
    /// Runs under the caller's `gate` lock. Clears a powered turnout's incomplete output and
    /// records it as a report with no request id and no match, appended only after the control
    /// points accept it.
    /// </summary>
    private string? AcknowledgePhysicalOutput(TurnoutIdentity point,PhysicalDispatchRequest request,Guid actor)
    {
        PhysicalManualSwitchReportIntent intent=request.ManualReport!;
        // An acknowledgement cannot satisfy a manual request, so an intent that names one is
        // refused.
        if(intent.RequestId is not null)return"native_physical_manual_request_changed";
        if(dispatchReports.Length>=256)return"native_physical_manual_history_capacity";
        if(!controlPoints!.AcknowledgeIncompleteOutput(Scope.RuntimeId,point))return"native_physical_manual_not_manual";
        dispatchReports=dispatchReports.Add(new(dispatchReports.Length==0?1:dispatchReports[^1].Sequence+1,
            SessionId,OwnerNow(),actor,point.ToString(),request.Position,null,false,
            true,null,intent.Evidence,world.Capture().SavedRevision+1));
        return null;
    }

    /// <summary>
    /// Merges the world's manual requests into `dispatchRequests`. Entries matching this session
    /// and request id get their state updated, and unseen requests are appended. Entries are never
    /// removed here, and entries from other sessions are left as they are.
    /// </summary>
    private void SyncDispatchRequests()
    {
        ImmutableArray<PhysicalManualSwitchRequest>.Builder builder=dispatchRequests.ToBuilder();
        foreach(ManualSwitchRequest request in world.ManualTurnouts.Snapshot().Requests)
        {
            int existing=-1;
            for(int i=0;i<builder.Count;i++)
                if(builder[i].SessionId==SessionId&&builder[i].RequestId==request.RequestId){existing=i;break;}
            if(existing>=0)builder[existing]=builder[existing] with{State=request.State.ToString()};
            else
            {
                // Expiry counts from when this owner first sees the request. A 30-second
                // time-to-live seen at time T expires at T plus 30 seconds.
                DateTimeOffset observed=OwnerNow();
                builder.Add(new(SessionId,request.RequestId,request.TurnoutId.ToString(),request.TargetPosition.ToString(),
                    request.RouteId,Guid.Parse(request.DirectedBy),observed,observed+request.TimeToLive,request.State.ToString()));
            }
        }
        dispatchRequests=builder.ToImmutable();
    }

    /// <summary>
    /// Does nothing while a control hold exists, control is inactive, or control is ending.
    /// Candidates are Locked routes that are not rule-restricted, that hold a tenure with no
    /// incomplete output, and whose points are confirmed.
    /// </summary>
    private void ActivateReadyPhysicalRoutes()
    {
        if(controlHold is not null||!controlActive||controlEnding)return;
        InterlockingRouteSnapshot snapshot=dispatchRoutes!.Snapshot();
        foreach((Guid route,RouteClaimState claim) in snapshot.Claims.Where(row=>row.Value.Phase==SignalRoutePhase.Locked&&!snapshot.OperatingRuleRestrictedRoutes.Contains(row.Key)
            &&row.Value.TenureId is Guid tenure&&!dispatchRoutes.HasIncompleteOutput(tenure)&&dispatchRoutes!.RoutePointsConfirmed(row.Key)))
        {
            // A route failing the authority check is restricted with that reason and is not
            // activated.
            string? authorityFailure=PhysicalAutomationRouteAuthorityReason(route);
            if(authorityFailure is not null){RestrictPhysicalRoute(route,claim.TenureId!.Value,authorityFailure,null);continue;}
            // Dispatcher claims are activated through their own call. Plain claims are activated
            // with their train id, and automation claims are left untouched.
            if(snapshot.DispatcherClaims.TryGetValue(route,out DispatcherRouteClaim? dispatcher))
                dispatchRoutes!.ActivateDispatcher(Scope.RuntimeId,dispatcher);
            else if(!snapshot.AutomationClaims.ContainsKey(route))
                dispatchRoutes!.Activate(Scope.RuntimeId,route,claim.TrainId);
        }
    }

    /// <summary>
    /// Drains the automatic result, then each powered alignment in turn. Every result is drained
    /// even after a failure, and the first failure found is the one returned.
    /// </summary>
    private async Task<string?> DrainPhysicalRouteSweepAsync(RouteSweepResult swept)
    {
        string? failure=await DrainPhysicalRouteAsync(swept.Automatic).ConfigureAwait(false);
        foreach(RouteAlignmentResult aligned in swept.Powered)
        {
            string? alignmentFailure=await DrainPhysicalRouteAsync(aligned.Result).ConfigureAwait(false);
            failure??=alignmentFailure;
        }
        return failure;
    }

    /// <summary>
    /// Failure priority: incomplete output first, then the refusal reason (with a default), then
    /// the hardware failure. Write and retirement drains are awaited before returning, whatever the
    /// failure.
    /// </summary>
    private async Task<string?> DrainPhysicalRouteAsync(RouteRuntimeResult result)
    {
        RouteOutputOutcome outcome=await RouteHardwareWrite.SettleAsync(result.HardwareWrites).ConfigureAwait(false);
        string? failure=outcome.Incomplete??(result.Accepted?null:result.Reason??"native_physical_route_refused")??outcome.Failure;
        await Task.WhenAll(result.WriteDrains.Concat(result.RetirementDrains).Select(row=>row.Completion))
            .ConfigureAwait(false);
        return failure;
    }

    /// <summary>
    /// Lists the blocks of every resource-claiming route and every path hold, each tagged with its
    /// subject and readiness. Pass `captured` to reuse an existing world capture.
    /// </summary>
    private ImmutableArray<NativePhysicalManualRouteBlock> PhysicalRouteBlocks(Guid? requestingTrainId=null,
        NativePhysicalWorldSnapshot? captured=null)
    {
        if(dispatchRoutes is null)return ImmutableArray<NativePhysicalManualRouteBlock>.Empty;
        NativePhysicalWorldSnapshot state=captured??world.Capture();
        // Maps consist ids in "D" format to the train id of their placement, so claim train ids
        // can be resolved.
        Dictionary<string,Guid> trainIds=state.Trains.Values.ToDictionary(row=>row.ConsistId.ToString("D"),
            row=>row.Placement.TrainId);
        InterlockingRouteSnapshot snapshot=dispatchRoutes.Snapshot();
        return snapshot.Claims.Where(row=>RouteClaimPolicy.ClaimsResources(row.Value.Phase))
            .SelectMany(row=>
            {
                NativePhysicalRouteSubject subject=ResolvePhysicalRouteSubject(row.Value,trainIds);
                // Readiness needs no movement hold, a Locked or HeldPendingManual phase, no rule
                // restriction, a tenure without incomplete output, and confirmed points.
                bool ready=snapshot.MovementHoldReason is null
                    &&row.Value.Phase is SignalRoutePhase.Locked or SignalRoutePhase.HeldPendingManual
                    &&!snapshot.OperatingRuleRestrictedRoutes.Contains(row.Key)
                    &&row.Value.TenureId is Guid routeTenure&&!dispatchRoutes.HasIncompleteOutput(routeTenure)
                    &&dispatchRoutes!.RoutePointsConfirmed(row.Key);
                NativePhysicalRouteMovementEvaluation? evaluation=null;
                // For an unbound claim with a tenure, the operating rules are checked as if the
                // non-empty requesting train were bound to it. With no requester, no evaluation is
                // produced.
                if(subject.IsUnbound&&requestingTrainId is Guid requester&&requester!=Guid.Empty
                    &&row.Value.TenureId is Guid tenure)
                {
                    string originNode=RememberedPhysicalRouteOrigin(row.Key,row.Value.TenureId);
                    string? refusal=PhysicalRouteRuleRefusal(row.Key,
                        NativePhysicalRouteSubject.Bound(requester),originNode,state,false,
                        out NativeRouteOperatingRuleDecision? rule);
                    // A refusal without a rule decision gets a synthesized denial carrying the
                    // refusal text and empty evidence.
                    if(refusal is not null)evaluation=new(requester,rule??new(false,refusal,
                        routeOperatingRules.Sources.Provenance,ImmutableArray<NativeOperatingRuleEvidence>.Empty,0));
                    else if(rule is not null)evaluation=new(requester,rule);
                }
                return DispatchPlans[row.Key].Blocks.Select(block=>new NativePhysicalManualRouteBlock(
                    block,subject,ready,evaluation));
            })
            .Concat(snapshot.PathHolds.Values.SelectMany(hold=>hold.Blocks.Select(block=>
                new NativePhysicalManualRouteBlock(block,ResolvePhysicalRouteSubject(hold.TrainId,trainIds),
                    snapshot.MovementHoldReason is null,null))))
            .ToImmutableArray();
    }

    private static NativePhysicalRouteSubject ResolvePhysicalRouteSubject(RouteClaimState claim,
        Dictionary<string,Guid> trainIds)=>ResolvePhysicalRouteSubject(claim.TrainId,trainIds);

    /// <summary>
    /// An empty id gives Unbound. An id that maps to a non-empty train and also parses as a
    /// non-empty Guid gives Bound. Anything else, such as a consist absent from the capture, gives
    /// UnresolvedBound.
    /// </summary>
    private static NativePhysicalRouteSubject ResolvePhysicalRouteSubject(string claimTrainId,
        Dictionary<string,Guid> trainIds)
    {
        if(claimTrainId.Length==0)return NativePhysicalRouteSubject.Unbound;
        if(trainIds.TryGetValue(claimTrainId,out Guid trainId)&&trainId!=Guid.Empty
            &&Guid.TryParse(claimTrainId,out Guid consist)&&consist!=Guid.Empty)
            return NativePhysicalRouteSubject.Bound(trainId,consist);
        return NativePhysicalRouteSubject.UnresolvedBound;
    }

    /// <summary>
    /// Takes the wait handle and then `gate`, matching the report path's order. The dispatch state
    /// is recorded under the lock, but the save runs after the lock is released. There is no
    /// cancellation.
    /// </summary>
    private async Task SavePhysicalDispatchAsync()
    {
        await worldObservation.WaitAsync().ConfigureAwait(false);
        try
        {
            lock(gate)
            {
                SyncDispatchRequests();
                world.RecordDispatchState(CaptureDispatchState());
            }
            await SaveObservedWorldAsync().ConfigureAwait(false);
        }
        finally{worldObservation.Release();}
    }

    /// <summary>
    /// Rebuilds saved dispatcher hold groups in order. A missing signal throws, and groups restored
    /// before that point stay in place.
    /// </summary>
    private void RestorePhysicalNpcHolds(NativePhysicalDispatchState saved)
    {
        foreach(OrganizationSimulationDispatchState.NpcSignalHold hold in saved.NpcSignalHolds)
        {
            if(hold.SignalNodeIds.Any(id=>!controlSignals!.Snapshot().ContainsKey(id)))
                throw Invalid("native_physical_signal_hold_definition_changed");
            // A human takeover, when present, owns the lease; otherwise the original principal
            // does.
            Guid owner=hold.TakenOverByHumanId??hold.PrincipalId;
            SignalHoldOwnerLease lease=controlSignals!.Holds.OpenOwner(new(owner,hold.AssignmentId,
                hold.AssignmentGeneration,hold.TerritoryId,hold.DelegationGeneration,hold.SignalNodeIds));
            Dictionary<Guid,SignalHoldToken> tokens=hold.SignalNodeIds.Select(id=>
                controlSignals.Holds.Acquire(lease,id,"native_physical_dispatcher_hold",Guid.NewGuid()))
                .ToDictionary(row=>row.SignalNodeId);
            // Holds not taken over keep their tokens while the owner is withdrawn.
            if(hold.TakenOverByHumanId is null)controlSignals.Holds.WithdrawOwner(lease);
            physicalNpcHolds.Add(new(hold,lease,tokens));
        }
    }

    /// <summary>
    /// Adds or removes one signal hold for a dispatcher assignment, inside the engine's dispatcher
    /// check for the matching permission. The unknown-signal check runs before that call.
    /// </summary>
    private void ChangePhysicalDispatcherHold(DispatcherAssignmentLease assignment,Guid signal,bool hold)
    {
        if(!controlSignals!.Snapshot().ContainsKey(signal))throw Invalid("native_physical_signal_unknown");
        controlSignals.Holds.UseDispatcher(assignment,hold?"hold-signal":"release-signal",signal,()=>
        {
            DispatcherAssignmentBinding binding=assignment.Binding;
            // Only a group with the same assignment and generation that has not been taken over by
            // a human is reused.
            PhysicalNpcHoldGroup? group=physicalNpcHolds.FirstOrDefault(row=>
                row.State.AssignmentId==binding.AssignmentId&&row.State.AssignmentGeneration==binding.AssignmentGeneration
                &&row.State.TakenOverByHumanId is null);
            if(hold&&group is null)
            {
                // At most 128 groups are kept. This check applies only when a new group is needed.
                if(physicalNpcHolds.Count>=128)throw Invalid("native_physical_dispatcher_history_capacity");
                // The lease covers every signal the assignment may hold or release, not just the
                // one requested.
                SignalHoldOwnerLease owner=controlSignals.Holds.OpenOwner(new(binding.PrincipalId,
                    binding.AssignmentId,binding.AssignmentGeneration,binding.TerritoryId,
                    binding.DelegationGeneration,binding.Permissions.Where(row=>row.Permission is "hold-signal"
                    or"release-signal").Select(row=>Guid.Parse(row.ResourceId)).Distinct()));
                // A new group starts with no takeover and an empty signal list, which is filled as
                // tokens are added.
                group=new(new(binding.PrincipalId,binding.AssignmentId,binding.AssignmentGeneration,
                    binding.TerritoryId,binding.DelegationGeneration,binding.TerritorySourceSha256,null,
                    ImmutableArray<Guid>.Empty),owner,new());
                physicalNpcHolds.Add(group);
            }
            // Holding an already-held signal, or releasing one with no group or no token, changes
            // nothing.
            if(hold&&!group!.Tokens.ContainsKey(signal))
            {
                group.Tokens.Add(signal,controlSignals.Holds.Acquire(group.Owner,signal,
                    "native_physical_dispatcher_hold",Guid.NewGuid()));
                group.State=group.State with{SignalNodeIds=group.Tokens.Keys.Order().ToImmutableArray()};
            }
            else if(!hold&&group is not null&&group.Tokens.TryGetValue(signal,out SignalHoldToken token))
            {
                controlSignals.Holds.Release(group.Owner,token);
                group.Tokens.Remove(signal);
                group.State=group.State with{SignalNodeIds=group.Tokens.Keys.Order().ToImmutableArray()};
            }
            return true;
        });
    }

    /// <summary>
    /// Releases the signal from every group taken over by this actor. Returns true if any token was
    /// released.
    /// </summary>
    private bool ReleaseInheritedPhysicalHold(Guid signal,Guid actor)
    {
        bool changed=false;
        foreach(PhysicalNpcHoldGroup group in physicalNpcHolds.Where(row=>
            row.State.TakenOverByHumanId==actor&&row.Tokens.ContainsKey(signal)))
        {
            controlSignals!.Holds.Release(group.Owner,group.Tokens[signal]);
            group.Tokens.Remove(signal);
            group.State=group.State with{SignalNodeIds=group.Tokens.Keys.Order().ToImmutableArray()};
            changed=true;
        }
        return changed;
    }

    /// <summary>
    /// Returns the human who took over the first group holding this signal, or null if there is
    /// none.
    /// </summary>
    private Guid? InheritedPhysicalHoldOwner(Guid signal)=>physicalNpcHolds.FirstOrDefault(row=>
        row.State.TakenOverByHumanId is Guid&&row.Tokens.ContainsKey(signal))?.State.TakenOverByHumanId;
}
