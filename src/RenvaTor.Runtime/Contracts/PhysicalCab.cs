/*
 * Immutable records for physical cab assignment: a request with startup data and optional
 * identifiers, a snapshot holding assignments, observations, contested units and consists, and a
 * result with a success flag, an optional snapshot and an error message.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Startup, optional IDs and the expected revision are positional; the remaining properties are
/// init-only, set by object initializer or with-expression.
/// </summary>
public sealed record PhysicalCabAssignmentRequest(
    PhysicalStartupRequest Startup,
    Guid? TrainId = null,
    Guid? ObservationId = null,
    long ExpectedAssignmentRevision = 0)
{
    public Guid? EngineerJobId { get; init; }

    public long? EngineerAssignmentGeneration { get; init; }

    public Guid? HostlerJobId { get; init; }

    public long? HostlerAssignmentGeneration { get; init; }

    public int? RealDccAddress { get; init; }

    public Guid? ConnectionId { get; init; }

    public bool TakeoverContested { get; init; }
}

public sealed record PhysicalCabAssignmentSnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    Guid RuntimeId,
    Guid SessionId,
    long Revision,
    long AssignmentRevision,
    ImmutableArray<PhysicalCabAssignment> Assignments,
    ImmutableArray<PhysicalCabObservation> Observations,
    ImmutableArray<PhysicalCabContestedUnit> Contested,
    PhysicalCabAssignmentReceipt? LastCommand,
    string? Reason)
{
    private readonly ImmutableArray<PhysicalCabConsist> consists = ImmutableArray<PhysicalCabConsist>.Empty;

    public ImmutableArray<PhysicalCabConsist> Consists
    {
        get => consists;
        // A default ImmutableArray throws on most member access, so assigning one stores Empty
        // instead; an unset Consists also stays Empty.
        init => consists = value.IsDefault ? ImmutableArray<PhysicalCabConsist>.Empty : value;
    }
}

public sealed record PhysicalCabAssignmentResult(
    bool Success,
    PhysicalCabAssignmentSnapshot? Assignments,
    string? ErrorMessage);
