using System;
using System.Collections.Immutable;
namespace RenvaTor.Runtime.Contracts;
/// <summary>
/// The server-owned formation boundary for the exact setup scope.
/// Clients receive the organization file, the loaded train aggregate revision,
/// the vehicle length, and a paged list of members and stock.
/// </summary>
public sealed record PhysicalFormationSnapshot(
    PhysicalStartupRequest Scope,
    Guid OrganizationId,
    Guid TrainId,
    long Revision,
    long SavedRevision,
    double? LengthMm,
    ImmutableArray<SimulationConductorEquipment> Members,
    ImmutableArray<SimulationFormationStock> Stock,
    int Page,
    int PageSize,
    int TotalStock,
    string Search,
    bool CanEdit,
    string? Reason = null);
