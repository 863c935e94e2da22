/*
 * Holds one ground job's persisted work state as an immutable record serialized with
 * System.Text.Json, keyed by the ground job id.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Every property is JsonRequired, so deserializing input that omits any of them, even the nullable
/// last operator id, throws.
/// </summary>
internal sealed record OrganizationGroundWorkState([property: JsonRequired] Guid GroundJobId,
    [property: JsonRequired] string Role, [property: JsonRequired] string SourceOrdersSha256,
    [property: JsonRequired] Guid? LastAssignedOperatorId, [property: JsonRequired] long AssignmentGeneration,
    [property: JsonRequired] ImmutableArray<SimulationGroundOrderProgress> Orders,
    [property: JsonRequired] SimulationGroundProtection Protection,
    [property: JsonRequired] ImmutableArray<SimulationGroundEvent> Events);
