/*
 * Persisted organization session state. It has four JSON-required properties: schema version,
 * layout id, revision and engineer jobs. The dispatcher assignment and the per-role collections
 * are optional, and the collections start as empty arrays.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Durable organization layer so every station/consist/request has explicit agency.</summary>
internal sealed record OrganizationOperatingSessionState(
    [property: System.Text.Json.Serialization.JsonRequired] int SchemaVersion,
    [property: System.Text.Json.Serialization.JsonRequired] System.Guid LayoutId,
    [property: System.Text.Json.Serialization.JsonRequired] long Revision,
    [property: System.Text.Json.Serialization.JsonRequired] ImmutableArray<OrganizationEngineerJobState> Jobs)
{
    internal const int CurrentSchemaVersion = 18;
    /// <summary>
    /// Has no initializer, so it stays null when not set.
    /// </summary>
    public OrganizationDispatcherAssignmentState? Dispatcher { get; init; }
    /// <summary>
    /// Empty rather than default(ImmutableArray), because a default ImmutableArray throws on
    /// enumeration. This lets states built or read without these properties still be queried.
    /// </summary>
    public ImmutableArray<RenvaTor.Runtime.Contracts.SimulationDispatcherRequest> DispatcherRequests { get; init; } = ImmutableArray<RenvaTor.Runtime.Contracts.SimulationDispatcherRequest>.Empty;
    public ImmutableArray<OrganizationConductorJobState> ConductorJobs { get; init; } = ImmutableArray<OrganizationConductorJobState>.Empty;
    public ImmutableArray<OrganizationYardmasterJobState> YardmasterJobs { get; init; } = ImmutableArray<OrganizationYardmasterJobState>.Empty;
    public ImmutableArray<OrganizationHostlerJobState> HostlerJobs { get; init; } = ImmutableArray<OrganizationHostlerJobState>.Empty;
    public ImmutableArray<OrganizationCrewDutyTenureState> CrewDuty { get; init; } = ImmutableArray<OrganizationCrewDutyTenureState>.Empty;
}
