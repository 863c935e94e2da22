using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

// Conductor-owned performer observation: only the conductor's duties.
// GroundWork, Freight, and Passenger carry the optional work views.
public sealed record SimulationConductorJobObservation(
    Guid ConductorJobId,
    Guid EngineerJobId,
    Guid TrainId,
    string Stage,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    bool BriefingReviewed,
    bool ConsistConfirmed,
    string ConsistSha256,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    ImmutableArray<SimulationConductorEvent> Events,
    ImmutableArray<string> AllowedActions,
    string HoldText,
    string Reason)
{
    /// <summary>
    /// Unlike Freight and Passenger, this property carries no per-property ignore condition, so a
    /// null value follows the serializer options' null handling instead of always being dropped on
    /// write. Being init-only and outside the positional parameters, it is set through an object
    /// initializer or a with expression, not the constructor.
    /// </summary>
    public SimulationGroundWork? GroundWork { get; init; }

    // Station/yard freight work.
    public SimulationStationCargoWork? StationCargo { get; init; }

    // Shop service equipment work.
    public SimulationServiceEquipmentWork? ServiceEquipment { get; init; }

    // The conductor performer summary's stops[] view: the service's stops
    // with their immutable identities. Empty unless set.
    public ImmutableArray<SimulationConductorStop> Stops { get; init; }
        = ImmutableArray<SimulationConductorStop>.Empty;

    // Freight work view of the conductor job; absent for passenger
    // services. Serialized only when present.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SimulationConductorFreightWork? Freight { get; init; }

    // Passenger work view of the conductor job; absent for freight
    // services. Serialized only when present.
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SimulationPassengerWork? Passenger { get; init; }
}
