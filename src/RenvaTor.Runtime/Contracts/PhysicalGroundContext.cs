namespace RenvaTor.Runtime.Contracts;

/// <summary>Complete fresh bridge protection supplied with a driver ground-order command.</summary>
public sealed record PhysicalGroundContext(
    long EngineerAssignmentGeneration,
    long ConductorAssignmentGeneration,
    long ExpectedControlRevision,
    PhysicalFreightPosition Position);
