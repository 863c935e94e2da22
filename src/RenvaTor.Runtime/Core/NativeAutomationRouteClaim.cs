using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The receipt for one route an automation rule claimed for one train under one claim key: the
/// interlocking that holds the claim, the dispatch runtime that issued the call, and the
/// correlation id the rule's outcome reports.
/// </summary>
internal sealed class NativeAutomationRouteClaim
{
    public NativeAutomationRouteClaim(
        InterlockingRouteRuntime owner,
        OrganizationSimulationDispatchRuntime issuer,
        Guid routeId,
        string trainId,
        string claimKey,
        Guid correlationId)
    {
        Owner = owner;
        Issuer = issuer;
        RouteId = routeId;
        TrainId = trainId;
        ClaimKey = claimKey;
        CorrelationId = correlationId;
    }

    internal InterlockingRouteRuntime Owner { get; }

    internal OrganizationSimulationDispatchRuntime Issuer { get; }

    internal Guid RouteId { get; }

    internal string TrainId { get; }

    internal string ClaimKey { get; }

    internal Guid CorrelationId { get; }

    /// <summary>The automation rule that holds the claim.</summary>
    internal Guid RuleId { get; init; }
}
