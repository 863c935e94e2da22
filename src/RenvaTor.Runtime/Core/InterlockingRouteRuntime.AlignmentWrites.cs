/*
 * Runs the alignment phase of the interlocking runtime. It sweeps held routes toward completion,
 * checks an in-flight alignment again before each hardware write, and then finishes or unwinds
 * that alignment. Checks run under the shared gate lock. Where manual, powered or occupancy state
 * matters, they also run inside manual.ExecuteExclusive with the current batch and route view. The
 * write callbacks and the async alignment run only after the lock is released. Each write slot is
 * mapped to its alignment in writeReservations, so that drains and conflict checks can find a
 * route's in-flight writes.
 */
using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
internal sealed partial class InterlockingRouteRuntime
{
    /// <summary>
    /// The sweep result and the held selections are captured under the lock, and AlignAsync is
    /// awaited after it is released, since C# does not allow await inside a lock. Selections are
    /// attempted one at a time in claim-key order. Cancellation stops the loop quietly, so the
    /// result holds only the attempts already made. When powered is null, no selection is
    /// attempted.
    /// </summary>
    internal async Task<RouteSweepResult> SweepAsync(Guid epoch, CancellationToken cancellation=default, IReadOnlyDictionary<Guid,NativePhysicalRouteAdmission>? admissions=null){ RouteRuntimeResult automatic; HeldCompletionSelection[] selections; lock(gate){ RequireCurrent(epoch); automatic=SweepCore(); selections=powered is null ? [] : claims.OrderBy(row=>row.Key).Select(row=>TryCaptureHeldSelection(row,false)).Where(selection=>selection.HasValue).Select(selection=>selection!.Value).ToArray(); } List<RouteAlignmentResult> attempts=[]; foreach(var selection in selections){ if(cancellation.IsCancellationRequested) break; attempts.Add(new(selection.RouteId,await AlignAsync(epoch,selection.RouteId,"",null,null,0,1,true,cancellation,selection,admissions?.GetValueOrDefault(selection.RouteId)).ConfigureAwait(false))); } return new(automatic,attempts.AsReadOnly()); }
    /// <summary>
    /// A refused attestation returns at once, without a sweep. Otherwise the results are merged in
    /// this order: attestation routes, automatic sweep, then each powered attempt.
    /// </summary>
    internal async Task<RouteAttestationResult> AttestAsync(Guid epoch,TurnoutIdentity id,TurnoutPosition position,ManualSwitchActor actor,Guid? requestId=null,CancellationToken cancellation=default){ var report=Attest(epoch,id,position,actor,requestId); if(!report.Report.Accepted) return report; var sweep=await SweepAsync(epoch,cancellation).ConfigureAwait(false); var all=new[]{report.Routes,sweep.Automatic}.Concat(sweep.Powered.Select(p=>p.Result)).ToArray(); return new(report.Report,Combine(all)); }

    /// <summary>
    /// The merged result is accepted only when every part is accepted. The reason comes from the
    /// first refused part. For example, with results accepted, accepted, refused("x"), the merge
    /// gives Accepted=false and Reason "x". An empty list would give an accepted result with no
    /// reason. All lists are concatenated in input order.
    /// </summary>
    private static RouteRuntimeResult Combine(IReadOnlyList<RouteRuntimeResult> results)=>new(results.All(r=>r.Accepted),results.FirstOrDefault(r=>!r.Accepted)?.Reason,Array.AsReadOnly(results.SelectMany(r=>r.Transitions).ToArray()),Array.AsReadOnly(results.SelectMany(r=>r.SwitchRequests).ToArray()),Array.AsReadOnly(results.SelectMany(r=>r.Releases).ToArray()))
    {HardwareWrites=Array.AsReadOnly(results.SelectMany(r=>r.HardwareWrites).ToArray()),UnboundMirrors=Array.AsReadOnly(results.SelectMany(r=>r.UnboundMirrors).ToArray()),WriteDrains=Array.AsReadOnly(results.SelectMany(r=>r.WriteDrains).ToArray()),RetirementDrains=Array.AsReadOnly(results.SelectMany(r=>r.RetirementDrains).ToArray())};

    internal Func<Task>? AlignmentDispatchedSeam{get;set;}

    /// <summary>
    /// A null failure is replaced by a fresh AlignmentReason, so a result can only be acquired or
    /// completed against a still-current alignment. Transitions already recorded in changes are not
    /// added twice. A refused new alignment that still owns its claim is unwound. If the manual
    /// owner is active, the route is released and its pending writes are attached as a drain. If
    /// not, the runtime is retired instead. A refused held completion keeps its claim.
    /// </summary>
    private RouteRuntimeResult FinishAlignment(RouteAlignment alignment,ManualSwitchActor? actor,double minutes,double ratio,string? failure,List<RouteTransition> changes,List<RouteHardwareWrite> writes) { lock(gate){ RouteRuntimeResult result; try { failure??=AlignmentReason(alignment); result=failure is null?manual.ExecuteExclusive(RuntimeEpoch,()=>alignment.CompletingHeld ? CompleteCurrentAlignmentFinish(alignment,actor,minutes,ratio,changes) : Acquire(alignment,actor,minutes,ratio)):RouteRuntimeResult.Refuse(failure); changes.AddRange(result.Transitions.Except(changes)); } catch(Exception e) when(e is InvalidOperationException or InvalidDataException){ result=RouteRuntimeResult.Refuse(e.Message); } if(!result.Accepted){ if(active&&!alignment.CompletingHeld&&ReferenceEquals(claims[alignment.RouteId],alignment.Claim)){ if(manual.Snapshot().Active){ Release(alignment.RouteId,changes,new(),null); result=WithWriteDrain(result,CaptureWriteDrain(alignment.RouteId)); } else result=result with { RetirementDrains=Array.AsReadOnly([Retire()]) }; } } return result with { Transitions=changes.AsReadOnly(), HardwareWrites=writes.AsReadOnly() }; } }

    /// <summary>
    /// The command must match a batch item on id, address, position and version exactly. Both the
    /// route write slot and the manual write slot must be obtained. If the manual slot is
    /// unavailable, the route slot is given back. The reservation is recorded so that drains and
    /// conflict checks can see this write. write() runs outside the lock while both slots are held,
    /// and both are disposed when it returns. An InvalidOperationException raised after the manual
    /// owner lapsed becomes a stale refusal; other exceptions free the slots and are rethrown.
    /// </summary>
    internal LocoNetPulseDispatch UseAlignmentGuard(RouteAlignment alignment,PoweredTurnoutCommand command,Func<LocoNetPulseDispatch> write){ HardwareWriteUse? routeUse=null,manualUse=null; lock(gate){ var availabilityFailure=AlignmentReason(alignment); if(availabilityFailure!=null) return LocoNetPulseDispatch.Refuse(availabilityFailure); if(!alignment.Batch.Items.Any(i=>i.Device.Id==command.Id&&i.Device.Address==command.Address&&i.Device.Position==command.Position&&i.Device.Version==command.Version)) return LocoNetPulseDispatch.Refuse("route_turnout_target_mismatch"); if(!manual.Snapshot().Active) return LocoNetPulseDispatch.Refuse("route_manual_owner_stale"); try{ var reason=manual.ExecuteExclusive(RuntimeEpoch,()=>{ if(alignment.CompletingHeld&&PendingManual(definitions[alignment.RouteId]).Length>0) return "route_manual_unconfirmed"; PruneWriteReservations(); routeUse=writes.TryEnter(); if(routeUse==null) return "route_write_capacity_exceeded"; manualUse=manual.TryTrackAdmittedRouteWrite(RuntimeEpoch); if(manualUse==null){ routeUse.Dispose(); return "route_manual_write_capacity_exceeded"; } writeReservations.Add(routeUse,alignment); InvalidateApproachPreparation(); return null; }); if(reason!=null) return LocoNetPulseDispatch.Refuse(reason); } catch(InvalidOperationException) when(!manual.Snapshot().Active){ manualUse?.Dispose(); routeUse?.Dispose(); return LocoNetPulseDispatch.Refuse("route_manual_owner_stale"); } catch { manualUse?.Dispose(); routeUse?.Dispose(); throw; } } using(routeUse) using(manualUse) return write(); }
    /// <summary>
    /// The alignment is checked again inside the batch and occupancy scopes, because those scopes
    /// supply the view that the clearance check uses. TryTrackRouteInputs reports its refusal
    /// through the out value, which is null when tracking succeeds. Its dependencies are disposed
    /// on any refusal, and are otherwise held only for the duration of write().
    /// </summary>
    internal HardwareWriteResult WriteWhileRouteClear(RouteAlignment alignment,SensorInputTenure output,Func<HardwareWriteResult> write){ HardwareWriteUseGroup? dependencies=null; lock(gate){ var availabilityFailure=AlignmentReason(alignment); if(availabilityFailure!=null) return HardwareWriteResult.Refuse(availabilityFailure); try{ var reason=manual.ExecuteExclusive(RuntimeEpoch,()=>powered.UseBatchCurrent(alignment.Batch,()=>occupancy.UseCurrentRouteView(view=>{ var route=definitions[alignment.RouteId]; var claim=alignment.Claim; var failure=AlignmentReason(alignment); if(failure!=null) return failure; if(alignment.CompletingHeld&&PendingManual(route).Length>0) return "route_manual_unconfirmed"; var clear=ClearReason(route,view,claim.TrainId,claim.AllowedOccupiedBlock,darkPermissiveRoutes.Contains(alignment.RouteId)); if(clear!=null) return clear; dependencies=powered.TryTrackRouteInputs(alignment,output,out var tracked); return tracked; }),failure=>failure)); if(reason!=null){ dependencies?.Dispose(); return HardwareWriteResult.Refuse(reason); } } catch(InvalidOperationException) when(!manual.Snapshot().Active){ dependencies?.Dispose(); return HardwareWriteResult.Refuse("route_manual_owner_stale"); } catch { dependencies?.Dispose(); throw; } } using(dependencies) return write(); }
    /// <summary>
    /// Applies the same checks as WriteWhileRouteClear, and also requires the route's hardware
    /// inputs to be current. Only then is the mirrored position recorded against the batch. Returns
    /// null on success.
    /// </summary>
    private string ApplyUnboundMirror(RouteAlignment alignment,TurnoutIdentity id,TurnoutPosition position){ lock(gate){ var failure=AlignmentReason(alignment); if(failure!=null) return failure; return manual.ExecuteExclusive(RuntimeEpoch,()=>powered.UseBatchCurrent(alignment.Batch,()=>occupancy.UseCurrentRouteView(view=>{ var route=definitions[alignment.RouteId]; var claim=alignment.Claim; var reason=AlignmentReason(alignment); if(reason!=null) return reason; if(alignment.CompletingHeld&&PendingManual(route).Length>0) return "route_manual_unconfirmed"; var clear=ClearReason(route,view,claim.TrainId,claim.AllowedOccupiedBlock,darkPermissiveRoutes.Contains(alignment.RouteId)); if(clear!=null) return clear; if(!powered.RouteInputsCurrent(alignment)) return "route_hardware_input_stale"; powered.RecordUnboundMirror(alignment.Batch,id,position); return null; }),refusal=>refusal)); } }
    /// <summary>
    /// Checks run in a fixed order and the first failure wins. A completing start needs the claim
    /// in HeldPendingManual, while a fresh start needs Idle. Block-end locking applies only to
    /// fresh starts.
    /// </summary>
    private string? StartReason(Guid epoch,Guid routeId,bool completing,string train,NativePhysicalRouteAdmission? admission) { if(!Current(epoch)) return "route_runtime_stale"; if(HoldReason is {} held) return held; if(!definitions.TryGetValue(routeId,out var route)||route.RefusalReason!=null) return DefinitionRefusal(route); if(alignments.ContainsKey(routeId)) return "route_alignment_in_progress"; if(directionAdmissions.ContainsKey(routeId)) return "route_direction_in_progress"; if(claims[routeId].Phase!=(completing?SignalRoutePhase.HeldPendingManual:SignalRoutePhase.Idle)) return "route_already_claimed"; if(!completing&&BlockEndLockReason(routeId) is {} blocked) return blocked; return PhysicalAdmissionReason(routeId,train,completing,admission); }
    /// <summary>
    /// An alignment is stale unless this same runtime instance still holds it and the same claim
    /// object, and movementVersion has not advanced. Identity is compared by reference, so an equal
    /// but replaced claim still counts as stale. After the dispatcher, physical and switch checks,
    /// the method returns the cancellation reason or the global hold reason. It returns null only
    /// when none of these apply.
    /// </summary>
    private string? AlignmentReason(RouteAlignment alignment) { if(!active||!ReferenceEquals(alignment.Source,this)||!ReferenceEquals(alignments.GetValueOrDefault(alignment.RouteId),alignment)||!claims.TryGetValue(alignment.RouteId,out var currentClaim)||!ReferenceEquals(currentClaim,alignment.Claim)||alignment.MovementVersion!=movementVersion) return "route_alignment_stale"; if(alignment.Dispatcher is {} dispatcherLease){ if(!ReferenceEquals(dispatcherClaims.GetValueOrDefault(alignment.RouteId)?.Assignment,dispatcherLease)) return "dispatcher_route_claim_changed"; if(PhysicalDispatcherReason(dispatcherLease,definitions[alignment.RouteId]) is {} dispatcherFailure) return dispatcherFailure; } var physicalReason=PhysicalAdmissionReason(alignment.RouteId,alignment.Claim.TrainId,alignment.CompletingHeld,alignment.OperatingAdmission); if(physicalReason is not null) return physicalReason; var switchReason=this.SwitchHeld(definitions[alignment.RouteId]); if(switchReason is not null) return switchReason; return alignment.Cancellation.IsCancellationRequested?"route_alignment_cancelled":HoldReason; }

    private string? PhysicalAdmissionReason(Guid routeId,string train,bool completing,NativePhysicalRouteAdmission? admission){
        // Admission is checked only when this runtime requires it.
        if(!physicalRouteAdmissionRequired) return null;
        if(admission is null||!admission.Matches(this,routeId,train)) return "route_operating_admission_invalid";
        // A fresh start with no claim tenure is admitted here without the tenure and restriction
        // checks. A completion always needs a tenure.
        Guid tenure; if(claims.TryGetValue(routeId,out var claim)&&claim.TenureId is {} current) tenure=current; else if(completing) return "route_operating_admission_invalid"; else return null;
        // An admission bound to a tenure is valid only for that same tenure.
        if(admission.ClaimTenure is {} admitted&&admitted!=tenure) return "route_operating_admission_invalid";
        // A restriction on this tenure for this route refuses with its own reason, unless the
        // admission reconciles an owned claim.
        if(operatingRuleRestrictions.TryGetValue(tenure,out var restriction)&&restriction.RouteId==routeId&&!admission.ReconcilesOwnedClaim) return restriction.Reason;
        return null;
    }

    /// <summary>
    /// Occupancy is checked first. Route conflicts are checked only when the blocks are clear.
    /// </summary>
    private string? ClearReason(SignalRoutePlan route,RouteOccupancyView view,string train,Guid? origin,bool darkPermissive=false) { if(!Blocked(route,view,train,origin,darkPermissive)) return Conflict(route,train); return "route_blocks_occupied_or_unknown"; }
    /// <summary>
    /// An empty train is accepted, but whitespace-only is not. A non-null origin must be non-empty,
    /// needs a named train, and must be one of the route's blocks. For example, ("", null) is
    /// valid, while ("", block) and ("T1", a block outside the route) are not.
    /// </summary>
    private static bool ValidRequest(SignalRoutePlan route,string train,Guid? origin)=>train is not null&&(train.Length==0||!string.IsNullOrWhiteSpace(train))&&origin!=Guid.Empty&&(origin==null||(train.Length>0&&route.Blocks.Contains(origin.Value)));

    /// <summary>
    /// Turnout IDs with no definition are ignored.
    /// </summary>
    private bool HasPowered(SignalRoutePlan route) => route.Turnouts.Keys.Any(id => turnouts.TryGetValue(id,out var definition)&&definition.ControlType==TurnoutControlType.Powered);

    // Exactly the route's known manual turnout reservations not already confirmed in deterministic ID order.
    private KeyValuePair<TurnoutIdentity,TurnoutPosition>[] PendingManual(SignalRoutePlan route) { var positions=manual.Snapshot().Positions; return route.Turnouts.Where(p=>turnouts.TryGetValue(p.Key,out var definition)&&definition.ControlType==TurnoutControlType.Manual&&!Confirmed(positions,p.Key,p.Value)).OrderBy(p=>p.Key.ToString(),StringComparer.Ordinal).Select(p=>new KeyValuePair<TurnoutIdentity,TurnoutPosition>(p.Key,Enum.Parse<TurnoutPosition>(p.Value))).ToArray(); }

    internal HardwareWriteDrain CaptureWriteDrain()=>writes.Capture();
    /// <summary>
    /// Throws for an unknown route. Spent slots are pruned first, so only this route's unfinished
    /// writes are captured.
    /// </summary>
    internal HardwareWriteDrain CaptureWriteDrain(Guid routeId) { lock(gate){ if(!definitions.ContainsKey(routeId)) throw new InvalidDataException("route_definition_invalid"); PruneWriteReservations(); return writes.Capture(writeReservations.Where(p=>p.Value.RouteId==routeId).Select(p=>p.Key).ToArray()); } }
    /// <summary>
    /// Entries whose use has completed are dropped from both reservation maps. The keys are copied
    /// to an array before any removal.
    /// </summary>
    private void PruneWriteReservations(){ foreach(var spent in writeReservations.Keys.Where(use=>use.Completion.IsCompleted).ToArray()) writeReservations.Remove(spent); foreach(var spent in directPointReservations.Keys.Where(use=>use.Completion.IsCompleted).ToArray()) directPointReservations.Remove(spent); }
    /// <summary>
    /// Existing drains are kept, and the new one is appended last.
    /// </summary>
    private static RouteRuntimeResult WithWriteDrain(RouteRuntimeResult result,HardwareWriteDrain drain)=> result with { WriteDrains=Array.AsReadOnly(result.WriteDrains.Append(drain).ToArray())};

    /// <summary>
    /// A reservation on this same route blocks only when it belongs to an earlier claim. Other
    /// routes are checked in route-id order, and the first conflict wins. Any direct point write on
    /// a machine this route uses is a turnout conflict.
    /// </summary>
    private string? ReservationConflict(SignalRoutePlan route,string trainId) { PruneWriteReservations(); foreach(var active in writeReservations.Values.OrderBy(a=>a.RouteId)) { if(active.RouteId==route.Id) { if(!ReferenceEquals(claims[route.Id],active.Claim)) return "route_alignment_in_progress"; continue; } var reason=ConflictWith(route,trainId,definitions[active.RouteId],active.Claim.TrainId); if(reason is not null) return reason; } foreach(var id in directPointReservations.Values) if(UsesMachine(route,id)) return "route_turnout_conflict"; return null; }
    /// <summary>
    /// Block overlap is ignored only when both routes carry the same non-empty train. Turnouts
    /// conflict when they share a machine but ask for different positions. For example, Normal
    /// against Reverse conflicts, while Normal against Normal does not.
    /// </summary>
    private string? ConflictWith(SignalRoutePlan route,string trainId,SignalRoutePlan other,string otherTrain)
    { if(route.Conflicts.Contains(other.Id)||other.Conflicts.Contains(route.Id)) return "route_explicit_conflict"; if(trainId.Length==0||otherTrain!=trainId) { if(route.Blocks.Overlaps(other.Blocks)) return "route_block_claim_conflict"; } return route.Turnouts.Any(p=>other.Turnouts.Any(q=>machines.Same(p.Key,q.Key)&&q.Value!=p.Value))?"route_turnout_conflict":null; }
}
