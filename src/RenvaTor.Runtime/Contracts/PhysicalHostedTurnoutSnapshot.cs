using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Immutable turnout projection from catalog revision N and simulation revision M.</summary>
public sealed record PhysicalHostedTurnoutSnapshot(
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    Guid RuntimeId,
    Guid SessionId,
    long Revision,
    ImmutableArray<PhysicalHostedTurnoutClient> Clients)
{
    /// <summary>The explanation for the currently bound accepted catalog revision.</summary>
    public string? CatalogReason { get; init; }
}
