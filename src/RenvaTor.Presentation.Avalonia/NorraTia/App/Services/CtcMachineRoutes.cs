using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// A CTC machine's route definitions, or none together with the reason why.
/// </summary>
public sealed record CtcMachineRoutes(InterlockingRouteDefinitions? Definitions, string Reason)
{
    /// <summary>No route definitions, for the given reason.</summary>
    public static CtcMachineRoutes Unavailable(string reason) => new(null, reason);
}
