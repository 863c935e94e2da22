/*
 * Carries a dispatcher command's outcome: an acceptance flag, a reason string, and an optional
 * claim linking a route id and train id to their owning runtime and assignment lease.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// Claim defaults to null, so results without a claim need only the flag and reason.
/// </summary>
internal sealed record DispatcherCommandResult(
    bool Accepted,
    string Reason,
    DispatcherRouteClaim Claim = null);

internal sealed class DispatcherRouteClaim
{
    public DispatcherRouteClaim(
        InterlockingRouteRuntime owner,
        DispatcherAssignmentLease assignment,
        Guid routeId,
        string trainId)
    {
        Owner = owner;
        Assignment = assignment;
        RouteId = routeId;
        TrainId = trainId;
    }

    internal InterlockingRouteRuntime Owner { get; }

    internal DispatcherAssignmentLease Assignment { get; }

    internal Guid RouteId { get; }

    internal string TrainId { get; }
}
