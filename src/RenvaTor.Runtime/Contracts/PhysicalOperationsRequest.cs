namespace RenvaTor.Runtime.Contracts;

/// <summary>Authenticated, envelope-free inner operations request value.</summary>
public sealed record PhysicalOperationsRequest(
    PhysicalStartupRequest Startup,
    long ExpectedRevision = 0,
    string? Profile = null,
    SimulationOperationsCommand? Command = null,
    PhysicalGroundContext? Ground = null);
