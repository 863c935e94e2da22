using System.Collections.Immutable;


namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One deterministic organization spur stop or spot.
/// </summary>
public sealed record IndustrySpotDefinition(
    Guid SpotId,
    Guid IndustryNodeId,
    string Name,
    Guid EdgeId,
    double FromMm,
    double ToMm,
    int CapacityCars,
    ImmutableArray<string> AcceptedCarTypes,
    string Operation,
    string Commodity,
    int MinimumCycles,
    int MaximumCycles);

/// <summary>
/// Authenticated owned-spot listing result for one installed organization.
/// </summary>
public sealed record IndustrySpotsResult(
    bool Success,
    UserAccountSnapshot? Account,
    OrganizationFilesSnapshot? Files,
    IndustrySpotsSnapshot? Catalog,
    string? ErrorMessage = null);
