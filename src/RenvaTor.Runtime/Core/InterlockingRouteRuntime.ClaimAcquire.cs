/*
 * Acquires a route claim for an alignment. It checks the manual-turnout runtime, the alignment,
 * route clearance, hardware inputs and direction admission, then requests any pending manual
 * turnout moves. It then publishes the claim as locked or held pending manual. The whole sequence
 * runs inside the powered batch and the current occupancy route view, and an opened direction
 * admission is ended on every exit.
 */
using System.Collections.Concurrent;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    internal RouteRuntimeResult Acquire(RouteAlignment alignment, ManualSwitchActor? actor,
        double minutes, double ratio)
    {
        List<RouteTransition> changes = [];
        // Every check and the publish below run within this batch scope and one route view; the
        // changes list is filled only by Publish.
        return powered.UseBatchCurrent(alignment.Batch, () => occupancy.UseCurrentRouteView(view =>
        {
            SignalRoutePlan route = definitions[alignment.RouteId];
            RouteClaimState current = alignment.Claim;
            ManualTurnoutSnapshot snapshot = manual.Snapshot();
            // An inactive manual snapshot, or one from another runtime epoch, refuses before any
            // other check runs.
            if (!snapshot.Active || snapshot.RuntimeEpoch != RuntimeEpoch)
                return RouteRuntimeResult.Refuse("turnout_runtime_stale");
            string? alignmentFailure = AlignmentReason(alignment);
            if (alignmentFailure is not null)
                return RouteRuntimeResult.Refuse(alignmentFailure);
            // Clearance is checked for the claim's train, allowing its permitted occupied block;
            // membership in darkPermissiveRoutes is passed as a flag.
            string? failure = ClearReason(route, view, current.TrainId,
                current.AllowedOccupiedBlock, darkPermissiveRoutes.Contains(alignment.RouteId));
            if (failure is not null)
            {
                return RouteRuntimeResult.Refuse(failure);
            }
            if (!powered.RouteInputsCurrent(alignment))
                return RouteRuntimeResult.Refuse("route_hardware_input_stale");
            // These are the turnouts on the route still needing a manual move; completing a held
            // route requires none to remain.
            KeyValuePair<TurnoutIdentity, TurnoutPosition>[] pending = PendingManual(route);
            if (alignment.CompletingHeld && pending.Length != 0)
                return RouteRuntimeResult.Refuse("route_manual_unconfirmed");
            // Admission is opened before the try so the finally ends it on every later exit,
            // including refusals and exceptions.
            DirectionAdmission? direction = BeginDirectionAdmission(alignment.RouteId, current.TrainId,
                current.AllowedOccupiedBlock, out string? admissionFailure, alignment,
                dispatcher: alignment.Dispatcher);
            if (direction is null)
                return RouteRuntimeResult.Refuse(admissionFailure!);
            try
            {
                // Requests are issued only when moves are pending, and a missing actor then throws
                // rather than refusing. Example: two pending turnouts yield requests and the claim
                // becomes HeldPendingManual; none yields an empty list and Locked.
                IReadOnlyList<ManualSwitchRequest> requests = pending.Length != 0
                    ? manual.DirectRouteMany(RuntimeEpoch, pending,
                        actor ?? throw new InvalidDataException("route_actor_required"), alignment.RouteId,
                        minutes, ratio, this, direction)
                    : [];
                // Admission is rechecked after requesting moves; on failure, requests just issued
                // are cancelled if the manual runtime is still active.
                string? lateFailure = DirectionAdmissionReason(direction);
                if (lateFailure is not null)
                {
                    if (requests.Count != 0 && manual.Snapshot().Active)
                    {
                        manual.CancelRoute(RuntimeEpoch, alignment.RouteId);
                    }
                    return RouteRuntimeResult.Refuse(lateFailure);
                }
                DispatcherAssignmentLease? assignment = alignment.Dispatcher;
                RouteRuntimeResult Publish()
                {
                    // With no pending moves the route locks at once; otherwise it waits held pending
                    // manual until the switches are confirmed.
                    Change(alignment.RouteId, RouteClaimState.Live(
                        pending.Length == 0 ? SignalRoutePhase.Locked
                            : SignalRoutePhase.HeldPendingManual, current.TrainId,
                        current.AllowedOccupiedBlock), changes);
                    return new RouteRuntimeResult(true, null, changes.AsReadOnly(), requests, [])
                    {
                        DispatcherClaim = dispatcherClaims.GetValueOrDefault(alignment.RouteId)
                    };
                }
                // With a dispatcher lease, assignment.Publish receives Publish and a
                // dispatcher_assignment_changed refusal as its alternatives.
                RouteRuntimeResult result = assignment is null
                    ? Publish()
                    : assignment.Publish(Publish,
                        () => RouteRuntimeResult.Refuse("dispatcher_assignment_changed"));
                // Manual requests issued for a result that was not accepted are cancelled.
                if (!result.Accepted && requests.Count != 0)
                {
                    manual.CancelRoute(RuntimeEpoch, alignment.RouteId);
                }
                return result;
            }
            finally
            {
                EndDirectionAdmission(direction);
            }
        }), RouteRuntimeResult.Refuse);
    }

    enum ApproachOperation
    {
        Open,
        Acquire,
        Release,
        Withdraw,
        Transfer,
        RetiredRelease,
    }
}
