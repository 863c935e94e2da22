/*
 * Two immutable records hold a conductor job's organization state and its optional passenger
 * sub-state as JSON-serializable data. Each has a single public constructor whose parameter names
 * match its properties, so System.Text.Json can bind values through it, and properties outside the
 * constructor are set afterwards through their init accessors. The conductor record always carries
 * twelve core values and may carry freight, passenger and other sub-states. Changes are made with
 * `with` expressions rather than mutation.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Conductor-owned organization state.</summary>
internal sealed record OrganizationConductorJobState
{
    /// <summary>
    /// Parameters are PascalCase so they match the property names, which lets System.Text.Json bind
    /// JSON values to this constructor when deserializing.
    /// </summary>
    public OrganizationConductorJobState(
        Guid ConductorJobId,
        Guid EngineerJobId,
        Guid TrainId,
        string Stage,
        Guid? LastAssignedOperatorId,
        long AssignmentGeneration,
        bool BriefingReviewed,
        bool ConsistConfirmed,
        string ConsistSha256,
        ImmutableArray<SimulationConductorEquipment> Equipment,
        ImmutableArray<SimulationConductorEvent> Events,
        string HoldText)
    {
        this.ConductorJobId = ConductorJobId;
        this.EngineerJobId = EngineerJobId;
        this.TrainId = TrainId;
        this.Stage = Stage;
        this.LastAssignedOperatorId = LastAssignedOperatorId;
        this.AssignmentGeneration = AssignmentGeneration;
        this.BriefingReviewed = BriefingReviewed;
        this.ConsistConfirmed = ConsistConfirmed;
        this.ConsistSha256 = ConsistSha256;
        this.Equipment = Equipment;
        this.Events = Events;
        this.HoldText = HoldText;
    }

    /// <summary>
    /// With JsonRequired, deserialization throws if this key is missing from the JSON, which makes
    /// older or partial payloads fail instead of silently taking default values.
    /// </summary>
    [JsonRequired] public Guid ConductorJobId { get; init; }
    [JsonRequired] public Guid EngineerJobId { get; init; }
    [JsonRequired] public Guid TrainId { get; init; }
    [JsonRequired] public string Stage { get; init; }
    /// <summary>
    /// Because this property is both required and nullable, the key must be present in the JSON but
    /// its value may be null.
    /// </summary>
    [JsonRequired] public Guid? LastAssignedOperatorId { get; init; }
    [JsonRequired] public long AssignmentGeneration { get; init; }
    [JsonRequired] public bool BriefingReviewed { get; init; }
    [JsonRequired] public bool ConsistConfirmed { get; init; }
    [JsonRequired] public string ConsistSha256 { get; init; }
    [JsonRequired] public ImmutableArray<SimulationConductorEquipment> Equipment { get; init; }
    [JsonRequired] public ImmutableArray<SimulationConductorEvent> Events { get; init; }
    [JsonRequired] public string HoldText { get; init; }
    /// <summary>
    /// These three sub-states may be missing from the JSON and then stay null. When null, they are
    /// still written out as null, unlike Freight and Passenger below.
    /// </summary>
    public OrganizationGroundWorkState? GroundWork { get; init; }
    public OrganizationStationCargoState? StationCargo { get; init; }
    public OrganizationConductorServiceEquipmentState? ServiceEquipment { get; init; }
    /// <summary>
    /// When Freight is null, its key is left out of the output entirely instead of being written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationConductorFreightState? Freight { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OrganizationConductorPassengerState? Passenger { get; init; }

    /// <summary>
    /// Only the twelve constructor values are returned, so any sub-states must be read through
    /// their properties.
    /// </summary>
    public void Deconstruct(
        out Guid ConductorJobId,
        out Guid EngineerJobId,
        out Guid TrainId,
        out string Stage,
        out Guid? LastAssignedOperatorId,
        out long AssignmentGeneration,
        out bool BriefingReviewed,
        out bool ConsistConfirmed,
        out string ConsistSha256,
        out ImmutableArray<SimulationConductorEquipment> Equipment,
        out ImmutableArray<SimulationConductorEvent> Events,
        out string HoldText)
    {
        ConductorJobId = this.ConductorJobId;
        EngineerJobId = this.EngineerJobId;
        TrainId = this.TrainId;
        Stage = this.Stage;
        LastAssignedOperatorId = this.LastAssignedOperatorId;
        AssignmentGeneration = this.AssignmentGeneration;
        BriefingReviewed = this.BriefingReviewed;
        ConsistConfirmed = this.ConsistConfirmed;
        ConsistSha256 = this.ConsistSha256;
        Equipment = this.Equipment;
        Events = this.Events;
        HoldText = this.HoldText;
    }
}

/// <summary>Dependent conductor passenger state.</summary>
internal sealed record OrganizationConductorPassengerState
{
    /// <summary>
    /// This constructor follows the same binding rule as the conductor record: each parameter name
    /// matches its property.
    /// </summary>
    public OrganizationConductorPassengerState(
        ImmutableArray<SimulationPassengerCapacity> Capacity,
        ImmutableArray<SimulationPassengerProgress> Groups,
        ImmutableArray<int> ClearedStops)
    {
        this.Capacity = Capacity;
        this.Groups = Groups;
        this.ClearedStops = ClearedStops;
    }

    [JsonRequired] public ImmutableArray<SimulationPassengerCapacity> Capacity { get; init; }
    [JsonRequired] public ImmutableArray<SimulationPassengerProgress> Groups { get; init; }
    [JsonRequired] public ImmutableArray<int> ClearedStops { get; init; }
    /// <summary>
    /// Defaulting to Empty means a payload without this key yields an empty array. Otherwise it
    /// would be a default ImmutableArray, whose IsDefault is true and which throws when enumerated.
    /// </summary>
    public ImmutableArray<SimulationPassengerParkedCut> ParkedCuts { get; init; } =
        ImmutableArray<SimulationPassengerParkedCut>.Empty;
    public ImmutableArray<Guid> UnsecuredCoachIds { get; init; } = ImmutableArray<Guid>.Empty;
    public OrganizationBaggageState? Baggage { get; init; }
    /// <summary>
    /// This value stays null whenever the key is absent, with no index being implied.
    /// </summary>
    public int? SecuredForSwitchingLegIndex { get; init; }
    public ImmutableArray<OrganizationStationPassengerState> Stations { get; init; } =
        ImmutableArray<OrganizationStationPassengerState>.Empty;
    public ImmutableArray<OrganizationTicketBookState> TicketBooks { get; init; } =
        ImmutableArray<OrganizationTicketBookState>.Empty;

    /// <summary>
    /// Only the three required arrays are returned. ParkedCuts, Stations, TicketBooks and the other
    /// optional members are not included.
    /// </summary>
    public void Deconstruct(
        out ImmutableArray<SimulationPassengerCapacity> Capacity,
        out ImmutableArray<SimulationPassengerProgress> Groups,
        out ImmutableArray<int> ClearedStops)
    {
        Capacity = this.Capacity;
        Groups = this.Groups;
        ClearedStops = this.ClearedStops;
    }
}
