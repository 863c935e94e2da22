/*
 * Checks station cargo commands before they are applied. ValidCommand accepts one of ten action
 * names, requires a cargo job id distinct from the job and conductor ids, and then picks the
 * fields that action must or must not carry. ValidPlan and ValidConsignment check the plan that
 * only Create carries. Common rejects fields that belong to other operations protocols, so a
 * command can carry only one protocol's fields. ValidSecureCut handles a conductor service-cut
 * action, which must carry none of the cargo fields listed in HasFields.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Validation rules for station work that conveys authored consignments to their destination.</summary>
public static class SimulationStationCargoProtocol
{
    /// <summary>
    /// Upper bound on the number of capacity entries in a plan; ValidPlan rejects a longer Capacity
    /// array.
    /// </summary>
    public const int MaximumUnits = 32;
    public const int MaximumConsignments = 16;
    /// <summary>
    /// Shared ceiling for a unit's MaximumPieces, a consignment's Pieces and a command's
    /// CargoHandledPieces.
    /// </summary>
    public const int MaximumPieces = 10_000;
    public const int MaximumEvents = 192;
    public const int MaximumTextLength = 240;
    /// <summary>
    /// The ten action names accepted by IsAction; "secure-conductor-service-cut" is not among them
    /// and is checked only by ValidSecureCut.
    /// </summary>
    public const string Create = "create-station-cargo-work";
    public const string Claim = "claim-station-cargo-work";
    public const string Release = "release-station-cargo-work";
    public const string Receive = "receive-station-cargo";
    public const string Tag = "tag-station-cargo";
    public const string BeginHandling = "begin-station-cargo-handling";
    public const string Load = "load-station-cargo";
    public const string Unload = "unload-station-cargo";
    public const string Secure = "secure-station-cargo-equipment";
    public const string Handoff = "handoff-station-cargo";

    public static bool IsAction(string action) => action is Create or Claim or Release or Receive or Handoff or Tag or BeginHandling or Load or Unload or Secure;

    public static bool Text(string? value) => SimulationTicketBookProtocol.Text(value, false);

    /// <summary>
    /// Storage-mail must travel as sacks or pouches and express as parcels or crates; any other
    /// kind or pairing fails. Legs must move forward and stay below 64, so origin -1 with
    /// destination 0 passes, but origin 3 with destination 3 fails.
    /// </summary>
    public static bool ValidConsignment(SimulationStationCargoConsignment? row) =>
        row is not null && row.ConsignmentId != Guid.Empty &&
        ((row.Kind == "storage-mail" && row.Unit is "sack" or "pouch") || (row.Kind == "express" && row.Unit is "parcel" or "crate")) &&
        Text(row.Reference) && Text(row.Sender) && Text(row.Recipient) && Text(row.Description) &&
        row.Pieces is >= 1 and <= MaximumPieces && row.OriginLegIndex >= -1 && row.DestinationLegIndex > row.OriginLegIndex && row.DestinationLegIndex < 64;

    /// <summary>
    /// Capacity rolling-stock ids must be unique, and so must consignment ids. References must also
    /// be unique under ordinal comparison, so "A1" and "a1" count as different references.
    /// </summary>
    public static bool ValidPlan(SimulationStationCargoPlan? plan) =>
        plan is not null && !plan.Capacity.IsDefaultOrEmpty && plan.Capacity.Length <= MaximumUnits &&
        plan.Capacity.All(unit => unit is not null && unit.RollingStockId != Guid.Empty && unit.MaximumPieces is >= 1 and <= MaximumPieces) &&
        plan.Capacity.Select(unit => unit.RollingStockId).Distinct().Count() == plan.Capacity.Length &&
        !plan.Consignments.IsDefaultOrEmpty && plan.Consignments.Length <= MaximumConsignments && plan.Consignments.All(ValidConsignment) &&
        plan.Consignments.Select(row => row.ConsignmentId).Distinct().Count() == plan.Consignments.Length &&
        plan.Consignments.Select(row => row.Reference).Distinct(StringComparer.Ordinal).Count() == plan.Consignments.Length;

    /// <summary>
    /// True when any cargo-specific field is set, including the plan and assignment generation.
    /// </summary>
    public static bool HasFields(SimulationOperationsCommand c) => c.CargoJobId is not null || c.CargoAssignmentGeneration is not null || c.CargoPlan is not null ||
        c.CargoConsignmentId is not null || c.CargoRollingStockId is not null || c.CargoHandledPieces is not null || c.CargoEvidence is not null ||
        c.CargoPresentedReference is not null || c.CargoRecipient is not null;

    /// <summary>
    /// Create carries only a plan and no generation. Every other action carries a generation from 0
    /// to long.MaxValue - 1 and no plan. Claim and Release carry nothing else. BeginHandling and
    /// Secure name only rolling stock. Load names a consignment, a piece count and rolling stock.
    /// Receive, Tag, Unload and Handoff name a consignment and piece count without rolling stock.
    /// Tag and Handoff also need a presented reference, and only Handoff has a recipient.
    /// </summary>
    public static bool ValidCommand(SimulationOperationsCommand? c) =>
        c is not null && IsAction(c.Action) && c.CargoJobId is not null && c.CargoJobId != Guid.Empty && c.CargoJobId != c.JobId && c.CargoJobId != c.ConductorJobId && Common(c) &&
        (c.Action == Create ? ValidPlan(c.CargoPlan) && c.CargoAssignmentGeneration is null && EmptySelection(c) :
         c.CargoPlan is null && c.CargoAssignmentGeneration is >= 0 and < long.MaxValue &&
         (c.Action is Claim or Release ? EmptySelection(c) :
          Text(c.CargoEvidence) &&
          ((c.Action is BeginHandling or Secure) ? c.CargoRollingStockId is not null && c.CargoRollingStockId != Guid.Empty && c.CargoConsignmentId is null && c.CargoHandledPieces is null && c.CargoPresentedReference is null && c.CargoRecipient is null :
           c.CargoConsignmentId is not null && c.CargoConsignmentId != Guid.Empty && c.CargoHandledPieces is >= 1 and <= MaximumPieces &&
           (c.Action == Load ? c.CargoRollingStockId is not null && c.CargoRollingStockId != Guid.Empty && c.CargoPresentedReference is null && c.CargoRecipient is null :
            c.CargoRollingStockId is null && (c.Action is Tag or Handoff ? Text(c.CargoPresentedReference) : c.CargoPresentedReference is null) &&
            (c.Action == Handoff ? Text(c.CargoRecipient) : c.CargoRecipient is null)))));

    /// <summary>
    /// Passing true to Common is what lets ServiceCutId be set here; ValidCommand calls Common
    /// without it, so cargo commands need ServiceCutId to be null.
    /// </summary>
    public static bool ValidSecureCut(SimulationOperationsCommand c) =>
        c.Action == "secure-conductor-service-cut" && c.ServiceCutId is not null && c.ServiceCutId != Guid.Empty && !HasFields(c) && Common(c, true);

    /// <summary>
    /// ExpectedRevision must be at least 1 and below long.MaxValue. A conductor job id is always
    /// required and must differ from JobId. Every schedule, NPC, freight, yardmaster, hostler,
    /// passenger, station, ticket-book and baggage field must be absent.
    /// </summary>
    private static bool Common(SimulationOperationsCommand c, bool service = false) => c.SessionId != Guid.Empty && c.ExpectedRevision is >= 1 and < long.MaxValue && c.JobId != Guid.Empty &&
        c.ConductorJobId is not null && c.ConductorJobId != Guid.Empty && c.ConductorJobId != c.JobId && (service || c.ServiceCutId is null) &&
        c.ScheduleId is null && c.TrainId is null && c.Text is null && c.NpcPersonaId is null && c.NpcEra is null && c.DispatcherRequestId is null &&
        c.FreightPlan is null && c.FreightExecution is null && c.YardmasterJobId is null && c.YardmasterAssignmentGeneration is null && c.YardmasterPlan is null &&
        c.InspectionId is null && c.EngineerAssignmentGeneration is null && c.HostlerPlan is null && c.HostlerAssignmentGeneration is null && c.HostlerRollingStockId is null &&
        c.HostlerService is null && c.PassengerPlan is null && c.PassengerGroupId is null && c.PassengerAllocations is null && c.PassengerCutId is null &&
        c.StationJobId is null && c.StationAssignmentGeneration is null && c.StationPlan is null && c.StationReport is null && !SimulationTicketBookProtocol.HasFields(c) && !SimulationBaggageProtocol.HasFields(c);

    /// <summary>
    /// Evidence is included here, so Create, Claim and Release must not carry any.
    /// </summary>
    private static bool EmptySelection(SimulationOperationsCommand c) => c.CargoConsignmentId is null && c.CargoRollingStockId is null && c.CargoHandledPieces is null &&
        c.CargoEvidence is null && c.CargoPresentedReference is null && c.CargoRecipient is null;
}

/// <summary>A station conveyance lane, its equipment capacity, handling progress, and allowed actions.</summary>
public sealed record SimulationStationCargoWork(Guid CargoJobId, ImmutableArray<SimulationStationCargoCapacity> Capacity, ImmutableArray<SimulationStationCargoProgress> Items,
    ImmutableArray<SimulationBaggageHandling> Handling, Guid? AssignedOperatorId, long AssignmentGeneration, bool AssignmentRequired, ImmutableArray<SimulationStationCargoEvent> Events,
    ImmutableArray<string> AllowedActions, string? Reason);

/// <summary>An event carrying exactly one station passenger report.</summary>
public sealed record SimulationStationPassengerEvent(long Sequence, Guid SessionId, long Tick, string Kind, Guid OperatorId, long AssignmentGeneration, SimulationStationPassengerReport Report, long? AcceptedReportSequence);
