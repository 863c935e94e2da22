namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Completed read-only route definition exchange. Success carries the route definitions;
/// failure carries a reason code.
/// </summary>
public sealed record InterlockingRouteDefinitionResult(
    bool Success,
    InterlockingRouteDefinitions? Definitions,
    string? Reason);
