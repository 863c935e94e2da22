/*
 * Holds parked service cuts and unsecured unit ids as an immutable record, and JSON input must
 * supply both arrays or deserialization fails.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationConductorServiceEquipmentState(
    [property: JsonRequired]
    ImmutableArray<SimulationServiceParkedCut> ParkedCuts,
    [property: JsonRequired]
    ImmutableArray<Guid> UnsecuredUnitIds)
{
    /// <summary>
    /// Built from the Empty arrays rather than default ones, because a default ImmutableArray
    /// throws when it is enumerated.
    /// </summary>
    internal static OrganizationConductorServiceEquipmentState Empty { get; } = new(
        ImmutableArray<SimulationServiceParkedCut>.Empty,
        ImmutableArray<Guid>.Empty);
}
