/*
 * Immutable records describe a block stop placement: its distances, reference, expected source
 * hash, geometry markers, who recorded it and when, and an end order giving a home panel and the
 * column and row of each block end. From turns a contract BlockEndOrdering into that end order,
 * and an entry pairs a placement with a reason and an edge-plan flag.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationBlockStopEndOrder(
    Guid PanelId,
    OrganizationBlockStopEndCell End1,
    OrganizationBlockStopEndCell End2)
{
    /// <summary>
    /// Returns null unless the ordering exists, is marked ordered and has a non-empty home panel
    /// id, so any non-null result has a usable PanelId; each end's Col and Row are copied into new
    /// cells.
    /// </summary>
    internal static OrganizationBlockStopEndOrder? From(BlockEndOrdering? ordering) =>
        ordering is { IsOrdered: true, HomePanelId: { } home } && home != Guid.Empty
            ? new OrganizationBlockStopEndOrder(
                home,
                new OrganizationBlockStopEndCell(ordering.End1.Col, ordering.End1.Row),
                new OrganizationBlockStopEndCell(ordering.End2.Col, ordering.End2.Row))
            : null;
}

internal sealed record OrganizationBlockStopEndCell(int Col, int Row);

internal sealed record OrganizationBlockStopPlacement(
    Guid BindingId,
    Guid BlockId,
    int EntryEnd,
    double EntryBeforeBlockMm,
    double ExitBeforeBlockMm,
    string ReferenceKind,
    Guid? ReferenceId,
    double ReferenceBeforeBlockMm,
    OrganizationBlockStopEndOrder EndOrder,
    double? BlockLengthMm,
    string ExpectedSourceSha256,
    bool ExplicitlyReplacesSource,
    ImmutableArray<OrganizationBlockStopGeometryMarker> Markers,
    long DefinitionRevision,
    Guid OperatorId,
    DateTimeOffset RecordedAtUtc);

internal sealed record OrganizationBlockStopPlacementEntry(
    OrganizationBlockStopPlacement Placement,
    string Reason,
    bool FromEdgePlan);
