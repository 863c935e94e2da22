namespace RenvaTor.Runtime.Core;

/// <summary>
/// A route handed back to the planner: the release result and, when accepted, the token that
/// restores the released claim.
/// </summary>
internal sealed record RouteHandbackResult(
    RouteRuntimeResult Result,
    RetainedRouteHandback? Token);
