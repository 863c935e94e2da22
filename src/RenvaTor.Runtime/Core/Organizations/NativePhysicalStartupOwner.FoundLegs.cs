/*
 * Reserves, aligns, trims and releases the route legs found for an automatic run, and starts a
 * freight coupling move for an operator-controlled train. Per-leg state lives in each run's
 * HeldFoundLegs, AlignedFoundLegs and FoundLegThrown collections. Most changes to that state
 * happen under the gate lock and set scheduleDirty. TakeFoundLegAsync drives one step: it trims
 * the existing hold, reserves the current leg through dispatchRoutes, then leaves the lock to
 * throw that leg's points. A leg counts as ready only once it is both held and aligned.
 * BeginFreightCouplingAsync runs its checks under the worldObservation wait and the gate lock, and
 * changes state only after every check passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Net.Security;
using System.Text.Json;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null when the leg is held, including when it was already held, and otherwise returns
    /// a refusal code.
    /// </summary>
    string HoldFoundLeg(PhysicalAutomaticRun run,int index)
    {
        if(run.HeldFoundLegs.Contains(index))return null!;if(dispatchRoutes is null)return "native_physical_control_inactive";
        var path=run.FoundLegs[index];
        dispatchRoutes.CapturePathHolds().TryGetValue(run.Id,out var held);
        // Refuses if the run's existing hold already fixes a point this leg crosses in the other
        // position, because that point may still be under the train.
        if(held is not null&&path.Turnouts.Any(row=>held.Points.TryGetValue(row.Identity,out var points)&&points!=row.Position))return "schedule_found_leg_points_behind_train";
        var machines=SharedMachines();
        // A path that needs two turnouts driven by one shared machine in different positions can
        // never be aligned, so it is refused before any reservation.
        if(path.Turnouts.Any(row=>path.Turnouts.Any(other=>machines.Same(row.Identity,other.Identity)&&other.Position!=row.Position)))return "turnout_shared_address_conflict";
        var dark=input.Definition.Blocks.Where(row=>row.IsDarkTerritory).Select(row=>row.BlockId).ToHashSet();
        // If the train has no placement in the snapshot, the set of its own blocks is empty rather
        // than null.
        var own=world.Capture().Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement.OccupiedBlockIds.ToHashSet()??new HashSet<Guid>();
        var consist=run.Plan.ConsistId.ToString("D");
        // A coupling-route refusal wins and skips the reservation. Otherwise the first leg
        // acquires a new hold for the run, and later legs extend the hold it already has.
        var refusal=world.CouplingRouteRefusal(run.Plan.TrainId,path.Blocks,out var signalPaths)
            ?? (held is null?dispatchRoutes.AcquirePathHold(Scope.RuntimeId,run.Id,consist,path.Blocks,path.Turnouts,dark,own,true,signalPaths)
                :dispatchRoutes.ExtendPathHold(Scope.RuntimeId,run.Id,consist,path.Blocks,path.Turnouts,dark,own,signalPaths));
        if(refusal is not null)return refusal;
        // The leg is marked held only after the reservation succeeds, so a refused call leaves the
        // run unchanged.
        run.HeldFoundLegs.Add(index);scheduleDirty=true;return null!;
    }
    /// <summary>
    /// Returns null once every point in a held leg reports the required position, or a wait reason
    /// otherwise. Points are sent outside the lock because each command is awaited.
    /// </summary>
    async Task<string?> AlignFoundLegAsync(PhysicalAutomaticRun run,int index)
    {
        RunToPath path;HashSet<TurnoutIdentity> thrown;
        lock(gate)
        {
            // A leg that is not held, or a run being stopped, gets the generic route-waiting
            // reason instead of any commands.
            if(run.Stop.IsCancellationRequested||!run.HeldFoundLegs.Contains(index))return "native_physical_schedule_route_waiting";
            if(run.AlignedFoundLegs.Contains(index))return null;
            path=run.FoundLegs[index];
            // The set of thrown points is stored on the run, so a retry after a failure skips
            // machines already commanded.
            thrown=run.FoundLegThrown.TryGetValue(index,out var known)?known:run.FoundLegThrown[index]=new();
        }
        var machines=SharedMachines();var sent=false;
        // Sorting turnouts by their ordinal identity text makes the order of commands the same on
        // every attempt.
        foreach(var(point,position)in path.Turnouts.OrderBy(row=>row.Identity.ToString(),StringComparer.Ordinal))
        {
            // Skips a point that already reports its position, or that shares a machine with a
            // point already thrown on this leg, because that machine has already been commanded.
            lock(gate)if(run.Stop.IsCancellationRequested)return "native_physical_schedule_route_waiting";
            else if(PointReported(point,position)||machines.AnySame(thrown,point))continue;
            // The spacing delay applies only between commands, not before the first one, and it
            // ends early if the run's stop token is cancelled.
            if(sent)await Task.Delay(controlPoints?.SpacingBefore(point)??RouteTurnoutSpacing.Default,run.Stop.Token).ConfigureAwait(false);sent=true;
            var schedule=ScheduleStartup();var result=await SetPhysicalPointAsync(new(schedule,1,point.ToString(),null,position.ToString()),run.Stop.Token,null,null,null,run.Id,null).ConfigureAwait(false);
            // A failed command ends the pass with a mapped wait reason, and earlier successes stay
            // in the thrown set.
            lock(gate)if(result!=null)return DirectPathWaitReason(result);else thrown.Add(point);
        }
        // Commands that were accepted but not yet confirmed by reported positions leave the thrown
        // set in place, and return the unconfirmed reason so the run keeps waiting.
        lock(gate){if(run.Stop.IsCancellationRequested)return "native_physical_schedule_route_waiting";if(path.Turnouts.Any(row=>!PointReported(row.Identity,row.Position)))return "native_physical_manual_point_unconfirmed";run.AlignedFoundLegs.Add(index);run.FoundLegThrown.Remove(index);scheduleDirty=true;return null;}
    }
    /// <summary>
    /// Advances a run that is waiting for its route by one step. Work happens only while the status
    /// is "waiting-route", the run is not stopping and no control hold exists.
    /// </summary>
    async Task TakeFoundLegAsync(PhysicalAutomaticRun run)
    {
        int index;
        lock(gate)
        {
            if(run.Status!="waiting-route"||run.Stop.IsCancellationRequested||controlHold is not null)return;
            index=run.Index;
            ShrinkFoundLegHold(run,world.Capture());
            // The points-behind-train code is stored as it is, while other refusals go through
            // WaitReason. The reason and dirty flag change only when the text differs.
            var refusal=HoldFoundLeg(run,index);if(refusal!=null){var reason=refusal=="schedule_found_leg_points_behind_train"?refusal:WaitReason(run,refusal);if(run.Reason!=reason){run.Reason=reason;scheduleDirty=true;}return;}
        }
        // The run may change status or stop while the points are being thrown, so both are checked
        // again under the lock before the result is recorded. A null result clears the reason.
        var failure=await AlignFoundLegAsync(run,index).ConfigureAwait(false);
        lock(gate){if(run.Status!="waiting-route"||run.Stop.IsCancellationRequested)return;if(run.Reason!=failure){run.Reason=failure;scheduleDirty=true;}}
    }
    /// <summary>
    /// True while a held leg still has a thrown set and each of its points is either confirmed or
    /// covered by a commanded machine, meaning commands went out but confirmation is pending.
    /// </summary>
    bool FoundLegSettling(PhysicalAutomaticRun run,int index)
    {
        if(!run.HeldFoundLegs.Contains(index)||!run.FoundLegThrown.TryGetValue(index,out var thrown))return false;
        var machines=SharedMachines();
        return run.FoundLegs[index].Turnouts.All(row=>PointReported(row.Identity,row.Position)||machines.AnySame(thrown,row.Identity));
    }
    static bool FoundLegReady(PhysicalAutomaticRun run,int index)=>run.HeldFoundLegs.Contains(index)&&run.AlignedFoundLegs.Contains(index);
    /// <summary>
    /// Trims the run's hold to what the train still needs. The hold keeps the blocks it occupies
    /// plus the held legs' blocks from its current block onward, and the points of the held legs.
    /// </summary>
    void ShrinkFoundLegHold(PhysicalAutomaticRun run,NativePhysicalWorldSnapshot state)
    {
        if(dispatchRoutes is null||run.FoundLegs.IsDefaultOrEmpty||!dispatchRoutes.CapturePathHolds().TryGetValue(run.Id,out var held)
            ||state.Trains.GetValueOrDefault(run.Plan.TrainId)?.Placement is not{}placement)return;
        // Holds for every leg after the current one are dropped, so only the current leg and legs
        // behind the run index stay held and get shrunk below.
        foreach(var leg in run.HeldFoundLegs.Where(leg=>leg>run.Index).ToArray()){run.HeldFoundLegs.Remove(leg);run.AlignedFoundLegs.Remove(leg);run.FoundLegThrown.Remove(leg);}
        // Merges the held legs' blocks in leg order with duplicates removed, so that list
        // positions follow the route.
        var blocks=new List<Guid>();foreach(var leg in run.HeldFoundLegs.Order())foreach(var block in run.FoundLegs[leg].Blocks)if(!blocks.Contains(block))blocks.Add(block);
        var trailingEdge=blocks.IndexOf(placement.CurrentBlockId);
        // With blocks [A,B,C,D] and the current block C, the blocks kept are the occupied ones
        // plus {C,D}. If the current block is not on the route, every route block is kept.
        var keep=placement.OccupiedBlockIds.Union(trailingEdge<0?blocks:blocks.Skip(trailingEdge)).ToHashSet();
        var points=run.HeldFoundLegs.SelectMany(leg=>run.FoundLegs[leg].Turnouts.Select(row=>row.Identity)).ToHashSet();
        // Skips the dispatch call when the hold is already within what should be kept.
        if(held.Blocks.All(keep.Contains)&&held.Points.Keys.All(points.Contains))return;
        if(dispatchRoutes.ShrinkPathHold(Scope.RuntimeId,run.Id,keep,points))scheduleDirty=true;
    }
    /// <summary>
    /// A leg is passed when the train is off all its blocks and each of them reads known and
    /// unoccupied. Otherwise it is passed only when the train rests wholly inside the end block.
    /// </summary>
    bool FoundLegPassed(PhysicalAutomaticRun run,int index,NativePhysicalWorldSnapshot state,RestoredTrainPlacement placement)
    {
        var path=run.FoundLegs[index];if(path.Blocks.All(block=>!placement.OccupiedBlockIds.Contains(block)&&state.Blocks.GetValueOrDefault(block) is{Known:true,Occupied:false}))return true;
        // Resting means no applied step, motion not uncertain, at rest by observed motion, and
        // none of the train's dark blocks with a pending dark passage.
        var control=run.Train;return placement.CurrentBlockId==path.EndBlockId&&placement.OccupiedBlockIds.All(block=>block==path.EndBlockId)&&control.Applied==0&&!control.MotionUncertain
            &&NativeObservedMotion.AtRest(control.Applied,control.Position)&&!OwnDarkBlocks(run.Plan.TrainId,state).Any(darkPassages.ContainsKey);
    }
    /// <summary>
    /// Drops the holding state of legs from index onward and replaces those legs with the given
    /// branch, or with empty slots when there is no branch.
    /// </summary>
    void ForgetFoundLegsFrom(PhysicalAutomaticRun run,int index,ImmutableArray<RunToPath> branch,BlockOccupancyTick pass)
    {
        foreach(var leg in run.HeldFoundLegs.Where(leg=>leg>=index).ToArray()){run.HeldFoundLegs.Remove(leg);run.AlignedFoundLegs.Remove(leg);run.FoundLegThrown.Remove(leg);}
        // Served legs past the current array end become null, so the prefix always has exactly
        // index entries.
        var served=Enumerable.Range(0,index).Select(leg=>leg<run.FoundLegs.Length?run.FoundLegs[leg]:null);
        if(run.FoundLegs.IsDefaultOrEmpty&&branch.IsDefaultOrEmpty)return;
        // With index 2, five planned legs and no branch, the result is [leg0, leg1, null, null,
        // null].
        run.FoundLegs=[..served,..(branch.IsDefaultOrEmpty?Enumerable.Repeat<RunToPath>(null!,run.Plan.Legs.Length-index):branch)];
        ShrinkFoundLegHold(run,world.Capture(pass));
    }
    /// <summary>
    /// Runs with no found legs return at once. Otherwise the whole hold is released and all per-leg
    /// state is cleared.
    /// </summary>
    void ReleaseFoundLegs(PhysicalAutomaticRun run)
    {
        if(run.FoundLegs.IsDefaultOrEmpty)return;
        // The dirty flag is set only if a hold existed before the release.
        if(dispatchRoutes is not null){var changed=dispatchRoutes.CapturePathHolds().ContainsKey(run.Id);dispatchRoutes.ReleasePathHold(run.Id);if(changed)scheduleDirty=true;}
        run.HeldFoundLegs.Clear();run.AlignedFoundLegs.Clear();run.FoundLegThrown.Clear();
    }

    /// <summary>
    /// Validates an operator's report that a train is ready to couple to an engineless cut. Every
    /// refusal returns before any state changes, and success re-anchors the control and records a
    /// pending coupling.
    /// </summary>
    async Task<PhysicalFreightResult> BeginFreightCouplingAsync(
        PhysicalFreightRequest request,
        Guid actor,
        Func<string?>? authorization,
        CancellationToken cancellation)
    {
        // The lock is taken only after this wait completes, and the finally block releases the
        // wait on every return path.
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock(gate)
            {
                RequireAvailable();
                RequireSource();
                RequireResetStopped();
                var authorityRefusal=authorization?.Invoke();
                if(authorityRefusal is not null)return new(false,null,authorityRefusal);
                var refusal=FreightMutationRefusal(request.TrainId,actor);
                if(refusal is not null)return new(false,FreightSnapshot(request,refusal),refusal);
                // Three revision checks reject the request if control, freight or train formation
                // changed since the caller last read them.
                if(request.ExpectedControlRevision!=FreightAdmissionRevision(request.TrainId))
                    return new(false,FreightSnapshot(request),"native_physical_freight_control_changed");
                if(!controls.TryGetValue(request.TrainId,out var operatorControl)||controlSafety is null||controlEstimator is null)
                    return new(false,FreightSnapshot(request),"native_physical_control_claim_required");

                var simulation=world.Capture();
                var formationRevision=FreightFormationRevision(request.TrainId,simulation);
                if(request.Change.ExpectedRevision!=simulation.FreightState.Revision||
                    request.Change.ExpectedFormationRevision!=formationRevision)
                    return new(false,FreightSnapshot(request),
                        "simulation_freight_revision_changed");
                // The cut must be a different, engineless train that currently has a footprint.
                var cut=simulation.Engineless.SingleOrDefault(row=>
                    row.TrainId==request.Change.CutId && row.TrainId!=request.TrainId && !row.Footprint.IsDefaultOrEmpty);
                if(cut is null)
                    return new(false,FreightSnapshot(request),
                        "simulation_freight_cut_unknown");
                var carRefusal=world.PassengerPickupRefusal(request.TrainId,cut.TrainId,null);
                if(carRefusal is not null)return new(false,FreightSnapshot(request,carRefusal),carRefusal);
                var industryRefusal=world.IndustryPickupRefusal(
                    CouplingAccessibleCars(request.TrainId,cut.TrainId,request.Position,simulation));
                if(industryRefusal is not null)
                    return new(false,FreightSnapshot(request,industryRefusal),industryRefusal);
                var measuredLength=NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition,simulation,request.TrainId);
                if(measuredLength is not {} trainLengthMm)
                    return new(false,FreightSnapshot(request),
                        "simulation_train_length_required");
                if(!simulation.Trains.TryGetValue(request.TrainId,out var placement))
                    return new(false,FreightSnapshot(request),
                        "simulation_placement_required");

                var report=request.Position;
                var anchorRoute=input.Definition.Edges.SingleOrDefault(row=>row.Id==report.EdgeId);
                // The reported edge must exist, and one of its end nodes must be among the blocks
                // the train occupies.
                if(anchorRoute is null||!placement.OccupiedBlockIds.Contains(anchorRoute.SourceNodeId)
                    &&!placement.OccupiedBlockIds.Contains(anchorRoute.TargetNodeId))
                    return new(false,FreightSnapshot(request),
                        "native_physical_manual_anchor_block_mismatch");

                try{
                    var geometry=new NativePhysicalFreightGeometry(input.Definition);
                    // Rebuilds the train's extent from the reported edge, offset, direction and
                    // measured length using the current point positions. The result must touch an
                    // occupied block.
                    var measured=geometry.Reconstruct(report.EdgeId,report.OffsetMm,report.ForwardAlongEdge,
                        trainLengthMm,PointPositions());
                    if(!measured.TouchedBlockIds.Any(placement.OccupiedBlockIds.Contains))
                        return new(false,FreightSnapshot(request),
                            "native_physical_freight_position_mismatch");
                }catch(InvalidDataException error){
                    // Geometry failures are returned with the exception message as the reason,
                    // instead of being thrown.
                    return new(false,FreightSnapshot(request),error.Message);
                }

                var prior=operatorControl.Position;
                // The new anchor takes the reported position but keeps the prior estimated speed
                // step and direction.
                var candidate=controlEstimator.Anchor(prior.TrainId,prior.LocomotiveId,report.EdgeId,report.OffsetMm,
                    report.ForwardAlongEdge,OwnerNow())with
                {
                    EstimatedSpeedStep=prior.EstimatedSpeedStep,
                    EstimatedForward=prior.EstimatedForward
                };
                var approach=EvaluateCouplingApproach(operatorControl,candidate,trainLengthMm,simulation,cut.TrainId);
                // The approach must target this exact cut at a known distance of zero or more.
                if(approach.CouplingCutId!=cut.TrainId||approach.CouplingDistanceMm is not {} distanceMm||distanceMm<0)
                    return new(false,FreightSnapshot(request),
                        approach.Reason??"native_physical_freight_coupling_target_invalid");
                // The only reason tolerated here is "native_physical_freight_cut_ahead".
                if(approach.Reason is not null and not "native_physical_freight_cut_ahead")
                    return new(false,FreightSnapshot(request),approach.Reason);
                // The available distance must cover the coupling distance plus MinimumStallLegMm,
                // within a 0.000001 mm tolerance. For example, a distance of 40 needs at least 40
                // + MinimumStallLegMm.
                if(approach.AvailableDistanceMm is {} availableDistanceMm &&
                   availableDistanceMm+0.000001<distanceMm+MinimumStallLegMm)
                    return new(false,FreightSnapshot(request),
                        approach.Reason??"native_physical_freight_coupling_target_invalid");
                // A non-zero distance needs an allowed step of at least 2.
                if(distanceMm>0.000001 && approach.AllowedStep<2)
                    return new(false,FreightSnapshot(request),
                        approach.Reason??"native_physical_freight_coupling_target_invalid");

                // Only here is state changed: the control moves to the reported anchor, its
                // generation is bumped, and the coupling is recorded with the revisions that were
                // checked.
                operatorControl.Position=candidate;
                operatorControl.AnchorSource="operator-report";
                operatorControl.Generation++;
                freightCoupling[request.TrainId]=new(
                    operatorControl,actor,cut.TrainId,controlGeneration,candidate.AnchorId,
                    simulation.FreightState.Revision,formationRevision,ImmutableArray<Guid>.Empty);
                return FreightFrame(true,FreightSnapshot(request), null);
            }
        }
        finally{worldObservation.Release();}
    }
}
