/*
 * Validates inner physical-operations requests before they are acted on. ValidRequest checks the
 * outer startup context, the revision rule for the path and the ground context, then the profile
 * and command shape each path allows. ValidCommand handles commands by action family. For most
 * families it rebuilds a copy holding only that family's permitted fields and compares it with the
 * original by record equality, so any extra field makes the command invalid. It then hands the
 * command to that family's own protocol validator. Families are tested in a fixed order, and a
 * shared text-command check handles whatever action is left.
 */
using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Inner sealed command/query envelopes within the bounded physical operations exchange.</summary>
public static class PhysicalOperationsProtocol
{
    /// <summary>Current inner audit read path.</summary>
    public const string ReadPath = "/api/v1/organization-files/physical-operations/read";
    /// <summary>Current inner exclusive-lifecycle start/resume path.</summary>
    public const string StartPath = "/api/v1/organization-files/physical-operations/start";
    /// <summary>Current inner point-of-use operation path.</summary>
    public const string CommandPath = "/api/v1/organization-files/physical-operations/command";
    /// <summary>Current inner explicit fail-closed shutdown/removal path.</summary>
    public const string EndPath = "/api/v1/organization-files/physical-operations/end";
    /// <summary>Maximum inner request encoding bytes.</summary>
    public const int MaximumRequestBytes = 65536;
    /// <summary>Maximum inner response encoding bytes.</summary>
    public const int MaximumResponseBytes = 4456448;
    /// <summary>
    /// Only the start and command paths give true; the read path, the end path and any other string
    /// give false.
    /// </summary>
    public static bool IsPositive(string path) =>
        path is StartPath or CommandPath;
    /// <summary>Validates required outer Startup context and mutually exclusive operation material.</summary>
    public static bool ValidRequest(PhysicalOperationsRequest value, string path)
    {
        // Rejects when the startup session id is missing or the startup fails its own read-path
        // validation. The read path must carry revision 0, while every other path needs 1 through
        // long.MaxValue - 1, so long.MaxValue is refused. Ground-order actions must bring a
        // well-formed Ground, and every other action, including no command at all, must bring
        // none. Because && binds tighter than ||, each ground clause is checked as its own group.
        if (value?.Startup?.ExpectedSessionId is null ||
            !PhysicalStartupProtocol.ValidRequest(value.Startup, "/api/v1/organization-files/physical-startup/read") ||
            (path == ReadPath
                ? value.ExpectedRevision != 0
                : value.ExpectedRevision is < 1 or long.MaxValue) ||
            value.Command?.Action is "protect-ground-order" or "execute-ground-order" &&
                (value.Ground is not
                 {
                     // The property pattern requires all three generations to be positive and a
                     // position to be present. It captures the edge and offset so the checks after
                     // the pattern can test them.
                     EngineerAssignmentGeneration: > 0,
                     ConductorAssignmentGeneration: > 0,
                     ExpectedControlRevision: > 0,
                     Position:
                     {
                         // Offsets run from 0 to 1,000,000 mm inclusive and must be finite, so
                         // NaN, infinities and values such as 1,000,000.5 fail. An empty edge id
                         // also fails.
                         EdgeId: var edge,
                         OffsetMm: var offset
                     }
                 } || edge == System.Guid.Empty || !double.IsFinite(offset) || offset is < 0 or > 1_000_000) ||
            value.Command?.Action is not ("protect-ground-order" or "execute-ground-order") &&
                value.Ground is not null)
            return false;
        // The read and end paths allow neither a profile nor a command. Since the ground check
        // needs a ground-order command, Ground must be null on these paths as well. The start path
        // needs the profile "Arcade" or "OperatingSession" and no command. The command path needs
        // no profile and a command that passes ValidCommand. Any unknown path is invalid.
        return path switch
        {
            ReadPath or EndPath => value.Profile is null && value.Command is null,
            StartPath => value.Profile is "Arcade" or "OperatingSession" && value.Command is null,
            CommandPath => value.Profile is null && value.Command is { } command && ValidCommand(command),
            _ => false
        };
    }

    /// <summary>
    /// Dispatcher request, reply and close are not listed here; ValidCommand gives them their own
    /// branch.
    /// </summary>
    public static bool IsDispatcherAction(string? action) =>
        action is "assign-dispatcher" or "release-dispatcher" or "take-over-dispatcher";
    /// <summary>
    /// Two of these actions, allocate and secure-parked-coaches, are validated entirely by
    /// SimulationPassengerProtocol. The rest get their field checks in ValidCommand.
    /// </summary>
    public static bool IsPassengerAction(string? action) =>
        action is "save-conductor-passengers" or "board-conductor-passengers" or
            "alight-conductor-passengers" or "clear-conductor-platform" or
            "secure-conductor-platform-for-switching" or "allocate-conductor-passengers" or
            "secure-conductor-parked-coaches";

    /// <summary>
    /// This check and the other family checks below leave membership to the matching simulation
    /// protocol class.
    /// </summary>
    public static bool IsStationPassengerAction(string? action) =>
        SimulationStationPassengerProtocol.IsAction(action);

    public static bool IsTicketAction(string? action) =>
        SimulationTicketBookProtocol.IsAction(action);

    public static bool IsBaggageAction(string? action) =>
        SimulationBaggageProtocol.IsAction(action);

    public static bool IsCargoAction(string? action) =>
        SimulationStationCargoProtocol.IsAction(action);

    public static bool IsServiceCutAction(string? action) =>
        action == "secure-conductor-service-cut";

    public static bool IsHostlerAction(string? action) =>
        SimulationHostlerProtocol.IsAction(action);
    public static bool IsYardmasterAction(string? action) =>
        SimulationYardmasterProtocol.IsAction(action);

    /// <summary>
    /// The nine lifecycle names are joined with every conductor-side family. In ValidCommand those
    /// families return in earlier branches, so only the lifecycle names still reach this test
    /// there.
    /// </summary>
    public static bool IsConductorAction(string? action) =>
        action is "create-conductor" or "cancel-conductor" or "claim-conductor" or "ready-conductor" or
            "review-conductor-briefing" or "confirm-conductor-consist" or "hold-conductor" or
            "release-conductor" or "complete-conductor" || IsPassengerAction(action) ||
            IsStationPassengerAction(action) || IsTicketAction(action) || IsBaggageAction(action) ||
            IsCargoAction(action) || IsServiceCutAction(action) ||
            SimulationGroundProtocol.IsAction(action);

    /// <summary>
    /// Text must be non-blank, at most 240 UTF-16 units long and free of control characters and
    /// surrogates. So "Hold at yard\n" fails, and so does any character outside the Basic
    /// Multilingual Plane.
    /// </summary>
    public static bool ValidText(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 240 &&
        !value.Any(c => char.IsControl(c) || char.IsSurrogate(c));

    /// <summary>Validates exactly one JSON-wire-portable shared command.</summary>
    public static bool ValidCommand(SimulationOperationsCommand value)
    {
        // These rules hold for every family: a non-empty session and job, and a revision from 1
        // through long.MaxValue - 1.
        if (value is null || value.SessionId == System.Guid.Empty ||
            value.ExpectedRevision is < 1 or long.MaxValue || value.JobId == System.Guid.Empty)
            return false;
        // Coordinator ground actions are tested before the general ground actions, so they take
        // the coordinator validator.
        if (PhysicalGroundProtocol.IsCoordinatorAction(value.Action))
            return PhysicalGroundProtocol.ValidCoordinatorCommand(value);
        if (SimulationGroundProtocol.IsAction(value.Action))
            return SimulationGroundProtocol.ValidCommand(value);
        // A conductor's switching work names its conductor job; only the save carries the order plan and only the execute
        // the execution (they fell to the shared text check below, which refused both).
        if (SimulationConductorFreightProtocol.IsAction(value.Action))
            return value.ConductorJobId is { } freightJob && freightJob != System.Guid.Empty && freightJob != value.JobId &&
                   value == new SimulationOperationsCommand(value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                       ConductorJobId: freightJob) { FreightPlan = value.FreightPlan, FreightExecution = value.FreightExecution } &&
                   (value.FreightPlan is not null) == (value.Action == SimulationConductorFreightProtocol.SaveOrders) &&
                   (value.FreightExecution is not null) == (value.Action == SimulationConductorFreightProtocol.Execute);
        if (IsStationPassengerAction(value.Action))
        {
            // Record equality compares every property. Because the copy carries only the listed
            // fields, a command that also sets any other field, such as Text or a cargo id, is
            // unequal and is rejected before delegation.
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                ConductorJobId: value.ConductorJobId)
            {
                StationJobId = value.StationJobId,
                StationAssignmentGeneration = value.StationAssignmentGeneration,
                StationPlan = value.StationPlan,
                StationReport = value.StationReport
            };
            return value == normalized && SimulationStationPassengerProtocol.ValidCommand(value);
        }
        if (IsTicketAction(value.Action))
        {
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                ConductorJobId: value.ConductorJobId)
            {
                TicketBookId = value.TicketBookId,
                TicketAssignmentGeneration = value.TicketAssignmentGeneration,
                TicketPlan = value.TicketPlan,
                TicketGroupId = value.TicketGroupId,
                TicketId = value.TicketId,
                TicketCollectionEvidence = value.TicketCollectionEvidence,
                TicketReconciliation = value.TicketReconciliation
            };
            return value == normalized && SimulationTicketBookProtocol.ValidCommand(value);
        }
        // Baggage keeps TicketAssignmentGeneration only for "issue-baggage-check". Every other
        // baggage action must leave it null, or the equality check fails.
        if (IsBaggageAction(value.Action))
        {
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                ConductorJobId: value.ConductorJobId)
            {
                BaggageJobId = value.BaggageJobId,
                BaggageAssignmentGeneration = value.BaggageAssignmentGeneration,
                BaggagePlan = value.BaggagePlan,
                BaggageCheckPlan = value.BaggageCheckPlan,
                BaggageCheckId = value.BaggageCheckId,
                BaggageRollingStockId = value.BaggageRollingStockId,
                BaggageEvidence = value.BaggageEvidence,
                BaggagePresentedCheckNumber = value.BaggagePresentedCheckNumber,
                TicketAssignmentGeneration = value.Action == "issue-baggage-check"
                    ? value.TicketAssignmentGeneration : null
            };
            return value == normalized && SimulationBaggageProtocol.ValidCommand(value);
        }
        // The service-cut action may carry only ServiceCutId beyond the common fields. It is
        // checked by the cargo protocol's secure-cut rule, not its general command rule.
        if (IsServiceCutAction(value.Action))
        {
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                ConductorJobId: value.ConductorJobId)
            {
                ServiceCutId = value.ServiceCutId
            };
            return value == normalized &&
                   SimulationStationCargoProtocol.ValidSecureCut(value);
        }
        if (IsCargoAction(value.Action))
        {
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                ConductorJobId: value.ConductorJobId)
            {
                CargoJobId = value.CargoJobId,
                CargoAssignmentGeneration = value.CargoAssignmentGeneration,
                CargoPlan = value.CargoPlan,
                CargoConsignmentId = value.CargoConsignmentId,
                CargoRollingStockId = value.CargoRollingStockId,
                CargoHandledPieces = value.CargoHandledPieces,
                CargoEvidence = value.CargoEvidence,
                CargoPresentedReference = value.CargoPresentedReference,
                CargoRecipient = value.CargoRecipient
            };
            return value == normalized && SimulationStationCargoProtocol.ValidCommand(value);
        }
        if (IsPassengerAction(value.Action))
        {
            // Passenger occupancy and two-phase cut evidence are first-class, exact
            // fields.  They deliberately do not ride in Text, and text-only actions
            // cannot smuggle passenger/cut evidence.
            SimulationOperationsCommand normalized = new(
                value.SessionId,
                value.ExpectedRevision,
                value.Action,
                value.JobId,
                ConductorJobId: value.ConductorJobId)
            {
                PassengerPlan = value.PassengerPlan,
                PassengerGroupId = value.PassengerGroupId,
                PassengerAllocations = value.PassengerAllocations,
                PassengerCutId = value.PassengerCutId
            };
            // A passenger action must name a non-empty conductor job that differs from JobId. It
            // may not carry a schedule, train or text.
            if (value != normalized || value.ConductorJobId is not { } conductorJobId ||
                conductorJobId == System.Guid.Empty ||
                conductorJobId == value.JobId ||
                value.ScheduleId is not null || value.TrainId is not null ||
                value.Text is not null) return false;
            // These two actions may carry allocations or a cut id, and their remaining rules come
            // from SimulationPassengerProtocol.
            if (value.Action is "allocate-conductor-passengers" or
                    "secure-conductor-parked-coaches")
                return SimulationPassengerProtocol.ValidCommand(value);
            // Every other passenger action must leave both allocations and the cut id empty.
            if (value.PassengerAllocations is not null || value.PassengerCutId is not null)
                return false;
            // Saving creates a new group, so it sends a valid plan and no group id.
            if (value.Action == "save-conductor-passengers")
                return value.PassengerGroupId is null &&
                       SimulationPassengerProtocol.ValidPlan(value.PassengerPlan);
            // Boarding and alighting advance an existing group.  Platform cut/clear
            // carries no ID material.
            return value.PassengerPlan is null && (value.Action
                    is "board-conductor-passengers" or "alight-conductor-passengers"
                ? value.PassengerGroupId is { } groupId && groupId != System.Guid.Empty
                : value.PassengerGroupId is null);
        }
        if (IsHostlerAction(value.Action))
        {
            // Unlike the conductor families, hostler commands may carry TrainId and Text but no
            // ConductorJobId.
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                TrainId: value.TrainId, Text: value.Text) { HostlerPlan = value.HostlerPlan,
                HostlerAssignmentGeneration = value.HostlerAssignmentGeneration,
                HostlerRollingStockId = value.HostlerRollingStockId,
                HostlerService = value.HostlerService };
            return value == normalized && SimulationHostlerProtocol.ValidCommand(value);
        }
        if (IsYardmasterAction(value.Action))
        {
            // Yardmaster commands keep Text and an engineer generation, with no train or conductor
            // job.
            SimulationOperationsCommand normalized = new(
                value.SessionId, value.ExpectedRevision, value.Action, value.JobId,
                Text: value.Text) { YardmasterJobId = value.YardmasterJobId,
                    YardmasterAssignmentGeneration = value.YardmasterAssignmentGeneration,
                    YardmasterPlan = value.YardmasterPlan,
                    InspectionId = value.InspectionId,
                    EngineerAssignmentGeneration = value.EngineerAssignmentGeneration };
            return value == normalized && SimulationYardmasterProtocol.ValidCommand(value);
        }
        // Every remaining action may use only the plain text-command fields. Any plan, evidence or
        // family id still set makes the command invalid at the next comparison.
        SimulationOperationsCommand text = new(
            value.SessionId,
            value.ExpectedRevision,
            value.Action,
            value.JobId,
            value.ScheduleId,
            value.TrainId,
            value.Text,
            value.NpcPersonaId,
            value.NpcEra,
            value.DispatcherRequestId,
            ConductorJobId: value.ConductorJobId);
        if (value != text) return false;
        // A human request to the dispatcher, its reply and its close name the request; the request
        // and reply carry text, the close none.
        if (value.Action is "request-dispatcher" or "reply-dispatcher" or "close-dispatcher-request")
            return value.DispatcherRequestId is { } request && request != System.Guid.Empty &&
                   value.ConductorJobId is null && value.ScheduleId is null && value.TrainId is null &&
                   value.NpcPersonaId is null && value.NpcEra is null &&
                   (value.Action == "close-dispatcher-request" ? value.Text is null : ValidText(value.Text));
        // Only those three carry a request id.
        if (value.DispatcherRequestId is not null) return false;
        // The assign action needs a non-empty persona and an era of 1 to 32 characters with no
        // control characters; a 33-character era fails. Release and take-over must leave both
        // persona and era null. None of the three may carry a job, schedule, train or text.
        if (IsDispatcherAction(value.Action))
            return value.ConductorJobId is null && value.ScheduleId is null &&
                   value.TrainId is null && value.Text is null &&
                   (value.Action != "assign-dispatcher" || value.NpcPersonaId is not null &&
                    value.NpcPersonaId != System.Guid.Empty && !string.IsNullOrWhiteSpace(value.NpcEra) &&
                    value.NpcEra.Length <= 32 && !value.NpcEra.Any(char.IsControl)) &&
                   (value.Action == "assign-dispatcher" || value.NpcPersonaId is null && value.NpcEra is null);
        // Persona and era belong to dispatcher actions only.
        if (value.NpcPersonaId is not null || value.NpcEra is not null) return false;
        // A conductor lifecycle action needs a non-empty conductor job that differs from JobId.
        // Hold, complete and cancel require valid text, ready allows optional valid text, and the
        // rest allow no text.
        if (IsConductorAction(value.Action))
            return value.ConductorJobId is { } operationId && operationId != System.Guid.Empty &&
                   operationId != value.JobId && value.ScheduleId is null && value.TrainId is null &&
                   (value.Action is "hold-conductor" or "complete-conductor" or "cancel-conductor"
                    ? ValidText(value.Text) : value.Action == "ready-conductor"
                    ? value.Text is null || ValidText(value.Text) : value.Text is null);
        // From here on only the basic job actions remain, and they never name a conductor job.
        if (value.ConductorJobId is not null) return false;
        // Create needs non-empty schedule and train ids plus text. Note needs text only. The six
        // state actions carry nothing extra, and any unknown action is invalid.
        return value.Action switch
        {
            "create" => value.ScheduleId is { } schedule && schedule != System.Guid.Empty &&
                         value.TrainId is { } train && train != System.Guid.Empty && ValidText(value.Text),
            "note" => value.ScheduleId is null && value.TrainId is null && ValidText(value.Text),
            "arrive" or "cancel" or "claim" or "release" or "continue" or "complete" =>
                value.ScheduleId is null && value.TrainId is null && value.Text is null,
            _ => false
        };
    }
}
