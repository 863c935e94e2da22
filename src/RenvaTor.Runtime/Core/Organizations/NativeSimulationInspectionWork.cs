/*
 * Declares the JSON shape of one inspection work item. All four properties are required, and
 * unknown members are rejected during deserialization.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationInspectionWork(
    [property: JsonRequired] Guid InspectionId, [property: JsonRequired] Guid TrainId,
    [property: JsonRequired] ImmutableArray<SimulationConductorEquipment> Equipment,
    [property: JsonRequired] ImmutableArray<SimulationInspectionEvent> Events);
