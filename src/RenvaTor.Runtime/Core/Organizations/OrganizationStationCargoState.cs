/*
 * Serializable cargo state for one station job: capacity, item progress, handling and event lists,
 * plus the last assigned operator and an assignment generation counter.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// JsonRequired on every property makes System.Text.Json deserialization fail when any member is
/// absent, even the nullable LastAssignedOperatorId, which must appear but may be null.
/// </summary>
internal sealed record OrganizationStationCargoState(
    [property: System.Text.Json.Serialization.JsonRequired] Guid CargoJobId,
    [property: System.Text.Json.Serialization.JsonRequired]
    System.Collections.Immutable.ImmutableArray<SimulationStationCargoCapacity> Capacity,
    [property: System.Text.Json.Serialization.JsonRequired]
    System.Collections.Immutable.ImmutableArray<SimulationStationCargoProgress> Items,
    [property: System.Text.Json.Serialization.JsonRequired]
    System.Collections.Immutable.ImmutableArray<SimulationBaggageHandling> Handling,
    [property: System.Text.Json.Serialization.JsonRequired] Guid? LastAssignedOperatorId,
    [property: System.Text.Json.Serialization.JsonRequired] long AssignmentGeneration,
    [property: System.Text.Json.Serialization.JsonRequired]
    System.Collections.Immutable.ImmutableArray<SimulationStationCargoEvent> Events);
