namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which route phases hold track and what each phase admits. A claim holds its resources
/// (blocks, points, conflicts) in every phase from the request until it is released to Idle.
/// </summary>
public static class RouteClaimPolicy
{
    /// <summary>Every phase but Idle (and the unset None) holds the route's blocks, points and conflicts.</summary>
    public static bool ClaimsResources(SignalRoutePhase phase)
        => phase is not (SignalRoutePhase.None or SignalRoutePhase.Idle);

    /// <summary>A claimed route locks its blocks for as long as it holds its resources.</summary>
    public static bool LocksBlocks(SignalRoutePhase phase) => ClaimsResources(phase);

    /// <summary>
    /// A release may be deferred to a schedule only on a route that is set and held for its
    /// train, or on one already waiting for that schedule's release.
    /// </summary>
    public static bool MayScheduleRelease(SignalRoutePhase phase)
        => phase is SignalRoutePhase.Locked or SignalRoutePhase.LockedBehindFreightSignal
            or SignalRoutePhase.Active or SignalRoutePhase.Held or SignalRoutePhase.HeldPendingManual
            or SignalRoutePhase.Retained or SignalRoutePhase.ReleasePending;

    /// <summary>Only a retained route goes back to the planner; RestoreRetained accepts only Retained.</summary>
    public static bool MayHandBackToPlanner(SignalRoutePhase phase) => phase == SignalRoutePhase.Retained;
}
