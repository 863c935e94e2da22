/*
 * Handles manual turnout reports in a dispatch simulation and tracks signal holds left behind by
 * NPC dispatchers. A report is checked in turn against the actor, the authored turnout, path
 * holds, route claims and the train layer. An accepted report goes to the train layer along with a
 * deferred history update, and a route waiting on that manual throw may then be activated. Refused
 * reports are still appended to the manual history. Saved NPC protection comes back as historical
 * rows, which a human can take over, or inherited rows, and CaptureNpcProtection merges both with
 * live NPC holds for saving.
 */
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime {
    /// <summary>
    /// Returns null when the point may be thrown to the position, otherwise a refusal code. A path
    /// hold only blocks a different position.
    /// </summary>
    private string? ManualRouteRefusal(TurnoutIdentity point,TurnoutPosition position,SimulationManualSwitchRequest? direction) {
        var hold=routes.CapturePathHolds().Values.FirstOrDefault(row=>row.Points.ContainsKey(point));
        if(hold is not null&&hold.Points[point]!=position) return"simulation_turnout_path_held";
        // Only claims whose phase still claims resources, and whose plan includes this turnout,
        // are checked.
        foreach(var(route,claim)in routes.Snapshot().Claims.Where(row=>RouteClaimPolicy.ClaimsResources(row.Value.Phase)&&plans[row.Key].Turnouts.ContainsKey(point))){
            // The request counts as owning the claim only if it belongs to this session and this
            // route and is still Pending or TimedOut.
            var ownsPending=direction?.SessionId==scope.SessionId&&direction.RouteId==route&&direction.State is"Pending"or"TimedOut";
            // An owning request passes only while the route waits in HeldPendingManual and its
            // plan wants this exact position. Any other covering claim refuses, so a single
            // blocking claim is enough to stop the throw.
            if(!ownsPending||claim.Phase!=SignalRoutePhase.HeldPendingManual||plans[route].Turnouts[point]!=position.ToString())
                return "simulation_turnout_route_claimed";
        }
        return null;
    }
    /// <summary>
    /// Returns null when the report is accepted, otherwise a refusal or capacity code. A refused
    /// report is stored too, unless storing it would break the history capacity.
    /// </summary>
    private string ReportManualPoint(SimulationDispatchCommand command,ManualSwitchActor suppliedActor,string? actorRefusal) {
        // Everything after this line relies on the protocol check having passed and the resource
        // id naming a turnout.
        if(!SimulationManualSwitchProtocol.Valid(command)||!TurnoutIdentity.TryParse(command.ResourceId,out var point))return"simulation_dispatch_command_invalid";
        var intent=command.ManualReport!;var position=Enum.Parse<TurnoutPosition>(command.Position!);
        // Dispatcher-role reports always act as the virtual operator and skip the actor checks.
        var actor=intent.Role=="Dispatcher"?virtualOperator:suppliedActor;
        var refusal=intent.Role=="Dispatcher"?null:actorRefusal??(actor is null?"simulation_manual_assignment_required":null);
        // A matching request must agree on id, turnout and position. A report without a RequestId
        // never matches one.
        var request=manualHistory.Requests.FirstOrDefault(row=>intent.RequestId is Guid id&&row.RequestId==id&&row.TurnoutId==point.ToString()&&row.Position==position.ToString());
        // A request that is already attested can't be attested again, so it is treated as absent.
        if(request?.State=="Attested")request=null;
        // Order of checks: a turnout that isn't authored is invalid, an authored one that isn't
        // manual is refused, and a manual one whose named request no longer matches is refused as
        // changed.
        if(refusal is null)refusal=authoredTurnouts.ContainsKey(point)?IsAuthoredManual(point)?intent.RequestId is not null&&request is null?"simulation_manual_request_changed":null:"simulation_manual_not_manual":"simulation_turnout_invalid";
        refusal??=ManualRouteRefusal(point,position,request);
        refusal??=trains.CanSetDispatchTurnout(point);
        // The sequence number is the history length plus one, and the subject falls back to the
        // virtual operator when there is no actor.
        var report=new SimulationManualSwitchReport(manualHistory.Reports.Length+1,scope.SessionId,time.GetUtcNow(),Guid.Parse(actor?.SubjectId??virtualOperator.SubjectId),intent.Role,intent.JobId,intent.AssignmentGeneration,point.ToString(),position.ToString(),intent.RequestId,request is not null,true,null,intent.Evidence);
        // Only the matched request, from this session and still Pending or TimedOut, flips to
        // Attested. All other requests are copied unchanged.
        var attested=ImmutableArray.ToImmutableArray(manualHistory.Requests.Select(row=>row==request&&row.SessionId==scope.SessionId&&row.State is"Pending"or"TimedOut"?row with{State="Attested"}:row));
        var prospective=manualHistory with{Requests=attested,Reports=manualHistory.Reports.Add(report)};
        // A refused report is stored without attesting anything, and is marked with its reason.
        var stored=refusal is null?prospective:manualHistory with{Reports=manualHistory.Reports.Add(report with{Accepted=false,Reason=refusal})};
        // Capacity is checked on the history that would be stored, before any state changes, so a
        // full history returns its code and leaves everything untouched.
        var capacity=ManualCapacity(stored,512);
        if(capacity is not null)return capacity;
        if(refusal is null){
            // A context is passed only for a cancelled request, rebuilt as a ManualSwitchRequest
            // in the Cancelled state.
            var context=request?.State=="Cancelled"?new ManualSwitchRequest(request.RequestId,point,position,request.RouteId,request.DirectedBy.ToString("D"),0,TimeSpan.FromMinutes(1),ManualSwitchRequestState.Cancelled):null;
            dirty=true;PublishMovement();
            // The new history is handed over as a callback instead of being assigned here, so the
            // commit happens inside the train call.
            var result=trains.ReportDispatchTurnout(point,position,manual,epoch,actor,intent.RequestId,context,()=>manualHistory=prospective);
            refusal=result.Reason;
            if(result.Accepted){
                // After acceptance the requests are synced and routes are swept, so the claim
                // phases read next reflect the throw.
                SyncManualRequests();routes.Sweep(epoch);
                var claims=routes.Snapshot().Claims;
                // Activation is tried only for this session's request whose route became Locked,
                // isn't a schedule route, and has a parseable train id and a tenure.
                if(request?.SessionId==scope.SessionId&&request.RouteId is Guid requested
                    &&claims[requested].Phase==SignalRoutePhase.Locked
                    &&!scheduleRoutes.ContainsKey(requested)
                    &&Guid.TryParse(claims[requested].TrainId,out var trainId)
                    &&claims[requested].TenureId is Guid operationTenure) {
                    var counter=new NativeRuleEvaluationBudget(1_000_000);
                    if(npcClaims.TryGetValue(requested,out var assigned)){
                        string? assignmentRefusal=null;
                        // The NPC claim must still belong to this route registry and to the same
                        // route and train. The assignment must also still be current and must not
                        // refuse the route.
                        if(!ReferenceEquals(assigned.Owner,routes)||assigned.RouteId!=requested||assigned.TrainId!=claims[requested].TrainId)
                            assignmentRefusal="dispatcher_route_claim_changed";
                        else if(!assigned.Assignment.IsCurrent)
                            assignmentRefusal="dispatcher_assignment_changed";
                        else
                            assignmentRefusal=assigned.Assignment.Refusal(epoch,definition.LayoutId,"route",requested.ToString("D"));
                        // Any refusal restricts the route under the current tenure instead of
                        // activating it.
                        if(assignmentRefusal is not null)RestrictRoute(requested,operationTenure,assignmentRefusal,null);
                        else {
                        // The dispatcher rules are tested against a synthesized route command at
                        // the current core revision.
                        var activationCommand=new SimulationDispatchCommand(scope.SessionId,CaptureCore().Revision,"route",requested.ToString("D"),trainId,null);
                        var ruleRefusal=DispatcherRuleRefusal(assigned.Assignment,activationCommand);
                        if(ruleRefusal is not null)RestrictRoute(requested,operationTenure,ruleRefusal,null);
                        else{
                            var activationRefusal=RouteOperatingRuleRefusal(requested,trainId,"Npc",counter,out var activationDecision);
                            if(activationRefusal is not null)RestrictRoute(requested,operationTenure,activationRefusal,activationDecision);
                            else{
                            var activation=routes.ActivateDispatcher(epoch,assigned);
                            // The restriction is cleared only when the claim is Active under the
                            // same tenure, so a tenure that changed meanwhile keeps its
                            // restriction.
                            if(activation.Accepted&&activation.Completed) {var active=routes.Snapshot().Claims[requested];if(active?.Phase==SignalRoutePhase.Active&&active.TenureId is Guid ownedOperation&&ownedOperation==operationTenure)ClearReconciledRouteRestriction(requested,operationTenure);}
                        }}}
                    } else if(routes.DispatcherOwned(requested)) RestrictRoute(requested,operationTenure,"dispatcher_route_claim_changed",null);
                    else if(!routes.AutomationOwned(requested))
                    {
                        // A route with no NPC claim: a dispatcher-owned one is restricted, an
                        // automation-owned one is left alone, and any other is checked and
                        // activated as a human route.
                        var activationRefusal=RouteOperatingRuleRefusal(requested,trainId,"Human",counter,out var activationDecision);
                        if(activationRefusal is not null)RestrictRoute(requested,operationTenure,activationRefusal,activationDecision);
                        else{
                        var activation=routes.Activate(epoch,requested,claims[requested].TrainId);
                        if(activation.Accepted&&activation.Completed) {var active=routes.Snapshot().Claims[requested];if(active?.Phase==SignalRoutePhase.Active&&active.TenureId is Guid ownedOperation&&ownedOperation==operationTenure)ClearReconciledRouteRestriction(requested,operationTenure);}
                    }}
                }
                // The report counts as accepted even when the later route activation was
                // restricted.
                return null;
            }
        }
        // A train-layer rejection with no reason gets a generic refusal code.
        var rejection=report with{Accepted=false,Reason=refusal??"simulation_manual_report_refused"};
        var storedRejection=manualHistory with{Reports=manualHistory.Reports.Add(rejection)};
        // This second capacity check guards the train-layer rejection path. The history may have
        // changed during the train call.
        if(ManualCapacity(storedRejection,0)is string limit)return limit;
        manualHistory=manualHistory with{Reports=manualHistory.Reports.Add(rejection)};
        dirty=true;
        return rejection.Reason;
    }
    /// <summary>
    /// Validates against this runtime's definition, its binding ids and its authored turnouts.
    /// </summary>
    private void ValidateDispatchState(OrganizationSimulationDispatchState? state) => ValidateDispatchState(state,definition,id=>bindings.ContainsKey(id),authoredTurnouts);
    /// <summary>
    /// Rebuilds signal holds from saved NPC protection. A null state restores nothing.
    /// </summary>
    private void RestoreNpcProtection(OrganizationSimulationDispatchState? state) {
        foreach(var hold in state?.NpcSignalHolds??[]) {
            // Rows already taken over by a human get fresh holds under the human hold owner and
            // are tracked as inherited.
            if(hold.TakenOverByHumanId is not null) {
                var inherited=hold.SignalNodeIds.Select(id=>signals.Holds.Acquire(holdOwner,id,"simulation_dispatcher_hold",Guid.NewGuid())).ToImmutableArray();
                inheritedHumanHolds.AddRange(inherited);
                inheritedNpcProtection.Add(new(hold,inherited));
                continue;
            }
            // Other rows get their own owner, which acquires the holds and is then withdrawn. The
            // owner and tokens are kept so TakeOverHistoricalDispatcher can transfer them later.
            var owner=signals.Holds.OpenOwner(new SignalHoldOwnerBinding(hold.PrincipalId,hold.AssignmentId,hold.AssignmentGeneration,hold.TerritoryId,hold.DelegationGeneration,hold.SignalNodeIds));
            var tokens=hold.SignalNodeIds.Select(id=>signals.Holds.Acquire(owner,id,"simulation_dispatcher_hold",Guid.NewGuid())).ToImmutableArray();
            signals.Holds.WithdrawOwner(owner);
            historicalNpcProtection.Add(new(hold,owner,tokens));
        }
    }
    /// <summary>
    /// Rows with the same identity and takeover are merged into one row with distinct, sorted
    /// signals, for example {B,A} and {A,C} become {A,B,C}. Inherited rows keep only tokens still
    /// in inheritedHumanHolds, and rows left with no signals are dropped.
    /// </summary>
    private ImmutableArray<OrganizationSimulationDispatchState.NpcSignalHold> CaptureNpcProtection() =>
        ImmutableArray.ToImmutableArray(historicalNpcProtection.Select(row=>row.State)
            .Concat(npcHolds.Where(row=>row.Value.Tokens.Count!=0).Select(row=>ProtectionState(row.Key.Binding,row.Value.Tokens.Keys)))
            .Concat(inheritedNpcProtection.Select(row=>row.State with{SignalNodeIds=ImmutableArray.ToImmutableArray(row.Tokens.Where(inheritedHumanHolds.Contains).Select(token=>token.SignalNodeId).Order())}))
            .Where(row=>!row.SignalNodeIds.IsEmpty)
            .GroupBy(row=>(row.PrincipalId,row.AssignmentId,row.AssignmentGeneration,row.TerritoryId,row.DelegationGeneration,row.TerritorySourceSha256,row.TakenOverByHumanId))
            .Select(group=>group.First() with{SignalNodeIds=ImmutableArray.ToImmutableArray(group.SelectMany(row=>row.SignalNodeIds).Distinct().Order())})
            .OrderBy(row=>row.AssignmentId).ThenBy(row=>row.AssignmentGeneration).ThenBy(row=>row.TerritoryId).ThenBy(row=>row.PrincipalId).ThenBy(row=>row.TakenOverByHumanId));
    private static OrganizationSimulationDispatchState.NpcSignalHold ProtectionState(DispatcherAssignmentBinding binding,IEnumerable<Guid> signalIds)
        => new(binding.PrincipalId,binding.AssignmentId,binding.AssignmentGeneration,binding.TerritoryId,binding.DelegationGeneration,binding.TerritorySourceSha256,null,ImmutableArray.ToImmutableArray(signalIds.Order()));
    /// <summary>
    /// Records holds a human took over from a live NPC assignment, stamped with the human hold
    /// owner's principal.
    /// </summary>
    private void RecordInheritedNpcHolds(DispatcherAssignmentBinding binding,IReadOnlyList<SignalHoldToken> transferred) {
        var tokens=ImmutableArray.ToImmutableArray(transferred);inheritedHumanHolds.AddRange(tokens);
        inheritedNpcProtection.Add(new(ProtectionState(binding,tokens.Select(token=>token.SignalNodeId))with{TakenOverByHumanId=holdOwner.Binding.PrincipalId},tokens));
    }
    private bool HistoricalDispatcherHoldsSignal(Guid signal)=>historicalNpcProtection.Any(row=>row.State.SignalNodeIds.Contains(signal));
    /// <summary>
    /// Moves every historical row for the exact assignment and generation to the human hold owner.
    /// Returns null on success or a refusal code.
    /// </summary>
    internal string? TakeOverHistoricalDispatcher(Guid assignmentId,long assignmentGeneration) {
        lock(gate) {
            if(retired)return"simulation_dispatch_retired";
            if(holdOwner is null||assignmentId==Guid.Empty||assignmentGeneration<=0)return"dispatcher_historical_protection_unknown";
            // Copied to an array so rows can be removed while looping.
            var rows=historicalNpcProtection.Where(row=>row.State.AssignmentId==assignmentId&&row.State.AssignmentGeneration==assignmentGeneration).ToArray();
            if(rows.Length==0)return"dispatcher_historical_protection_unknown";
            foreach(var row in rows) {
                // Each row's owner transfers its holds, and the row moves from the historical list
                // to the inherited list.
                var transferred=ImmutableArray.ToImmutableArray(signals.Holds.Transfer(row.Owner,holdOwner,Guid.NewGuid()));
                inheritedHumanHolds.AddRange(transferred);
                inheritedNpcProtection.Add(new(row.State with{TakenOverByHumanId=holdOwner.Binding.PrincipalId},transferred));
                historicalNpcProtection.Remove(row);
            }
            dirty=true;PublishMovement();return null;
        }
    }
    /// <summary>
    /// Throws InvalidOperationException when adding the signal would make the saved dispatch state
    /// invalid. Nothing is changed.
    /// </summary>
    private void RequireNpcProtectionCapacity(DispatcherAssignmentLease assignment,Guid signal) {
        var first=CaptureNpcProtection();
        var candidate=ProtectionState(assignment.Binding,[signal]);
        // At most one untaken-over row can match, because CaptureNpcProtection merges rows with
        // equal keys.
        var existing=first.SingleOrDefault(row=>row.PrincipalId==candidate.PrincipalId&&row.AssignmentId==candidate.AssignmentId&&row.AssignmentGeneration==candidate.AssignmentGeneration&&row.TerritoryId==candidate.TerritoryId&&row.DelegationGeneration==candidate.DelegationGeneration&&row.TerritorySourceSha256==candidate.TerritorySourceSha256&&row.TakenOverByHumanId is null);
        first=existing is null?first.Add(candidate):first.Replace(existing,existing with{SignalNodeIds=[.. existing.SignalNodeIds.Add(signal).Distinct().Order()]});
        // Only InvalidDataException is converted to the capacity error. Other exceptions pass
        // through.
        try{ValidateDispatchState(ProposedDispatchState(null,first,null,null,null));}
        catch(InvalidDataException){throw new InvalidOperationException("dispatcher_protection_capacity");}
    }
}
