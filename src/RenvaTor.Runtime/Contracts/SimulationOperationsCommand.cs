/*
 * Defines one immutable command shape that carries a session, an expected revision, an action
 * string and a job, plus many optional fields grouped by name prefix (Ground, Cargo, Baggage,
 * Passenger, Freight, Yardmaster, Hostler, Station, Ticket). The positional members are set
 * through the constructor. Every grouped member is init-only and is filled with an object
 * initializer or a with expression. When serialized with System.Text.Json, each grouped member
 * that is null is left out of the JSON, so a command lists only the optional fields a caller
 * actually set.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// As a sealed record, it compares by value across all positional and init-only members, and a with
/// expression always yields this exact type. The trailing constructor parameters default to null so
/// callers may omit them. Unlike the members below, they carry no ignore attribute, so a null among
/// them is still written as a JSON null.
/// </summary>
public sealed record SimulationOperationsCommand(
    Guid SessionId,
    long ExpectedRevision,
    string Action,
    Guid JobId,
    Guid? ScheduleId = null,
    Guid? TrainId = null,
    string? Text = null,
    Guid? NpcPersonaId = null,
    string? NpcEra = null,
    Guid? DispatcherRequestId = null,
    Guid? ConductorJobId = null)
{
    /// <summary>
    /// WhenWritingNull affects only output: on reading, a missing property simply stays null, and
    /// an explicit null in the input ends up the same way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? GroundJobId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? GroundAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GroundRole { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? GroundOrderId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GroundEvidence { get; init; }

    /// <summary>
    /// GroundExecution uses the same execution type as FreightExecution further down, so the same
    /// shape can be sent under either group's property name.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationConductorFreightExecution? GroundExecution { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CargoJobId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CargoAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationStationCargoPlan? CargoPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CargoConsignmentId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CargoRollingStockId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CargoHandledPieces { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CargoEvidence { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CargoPresentedReference { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CargoRecipient { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ServiceCutId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? BaggageJobId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BaggageAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationBaggagePlan? BaggagePlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationBaggageCheckPlan? BaggageCheckPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? BaggageCheckId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? BaggageRollingStockId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaggageEvidence { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaggagePresentedCheckNumber { get; init; }

    /// <summary>
    /// The nullable wrapper lets this be omitted from JSON when null, while an empty allocation
    /// array is still written as []. Record equality compares ImmutableArray values by their
    /// underlying array reference, so two commands holding equal allocations in separate arrays are
    /// not equal.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<SimulationPassengerAllocation>? PassengerAllocations { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? PassengerCutId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationConductorFreightPlan? FreightPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationConductorFreightExecution? FreightExecution { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? YardmasterJobId { get; init; }

    /// <summary>
    /// Each assignment generation is a nullable long, so an unset value (omitted from JSON) stays
    /// distinct from an explicit 0, which is written out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? YardmasterAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationYardmasterPlan? YardmasterPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? InspectionId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? EngineerAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationHostlerPlan? HostlerPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? HostlerAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? HostlerRollingStockId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostlerService { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationPassengerPlan? PassengerPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? PassengerGroupId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? StationJobId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? StationAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationStationPassengerPlan? StationPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationStationPassengerReport? StationReport { get; init; }

    /// <summary>
    /// The ticket book, group and ticket identifiers are independent nullable members, and nothing
    /// in this record requires them to be set together. A caller may supply any subset, for example
    /// only TicketId with TicketCollectionEvidence, and the JSON will then contain just those two.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TicketBookId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? TicketAssignmentGeneration { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationTicketBookPlan? TicketPlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TicketGroupId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TicketId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TicketCollectionEvidence { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationTicketReconciliation? TicketReconciliation { get; init; }
}
