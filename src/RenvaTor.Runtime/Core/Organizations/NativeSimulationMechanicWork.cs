/*
 * Records one simulated mechanic work order for a locomotive: its kind, system area and events,
 * read from JSON.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
/// <summary>
/// Deserialization fails on unknown or missing members.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationMechanicWork([property: JsonRequired] Guid WorkOrderId, [property: JsonRequired] Guid LocomotiveId, [property: JsonRequired] string WorkKind,
    [property: JsonRequired] string SystemArea, [property: JsonRequired] ImmutableArray<SimulationMechanicEvent> Events);
