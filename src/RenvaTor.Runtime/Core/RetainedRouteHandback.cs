namespace RenvaTor.Runtime.Core;

/// <summary>
/// The claim a route held before it was handed back to the planner. RestoreRetained accepts it only
/// from the runtime that made it, while the route still holds the very Idle state the handback left.
/// </summary>
internal sealed record RetainedRouteHandback(
    InterlockingRouteRuntime Source,
    Guid RouteId,
    RouteClaimState Saved,
    RouteClaimState ReleasedState,
    InterlockingRouteRuntime.RouteOperatingRuleRestrictionRecord? Restriction);
