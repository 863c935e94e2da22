/*
 * Immutable record that groups the catalog's members, principals and assignments as immutable
 * arrays, so all three are passed around as one value.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudCrewCatalogSnapshot(
    ImmutableArray<CloudCrewCatalogMember> Members,
    ImmutableArray<CloudCrewPrincipal> Principals,
    ImmutableArray<CloudCrewAssignment> Assignments);
