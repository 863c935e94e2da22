/*
 * Helper objects for the account view model that build, send and settle physical baggage and
 * station cargo commands, plus small holders that test one row against a stored id or object. Each
 * operation object runs in two steps. Begin checks the owner's permission flag for the action,
 * builds a command from the owner's drafts and current selections, records the snapshot, runtime
 * instance and user it was built against, marks the owner busy and starts the request. Complete
 * expects the request's outcome already stored in result; it rejects answers that don't fit the
 * recorded context, applies any returned snapshot, clears inputs that were sent and sets the
 * status message.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using RenvaTor.Presentation.Accounts;
using QRCoder;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    private sealed partial class BaggageLocationByRollingStock
    {
        /// <summary>
        /// True when the row's equipment carries the same rolling stock id as the one held by this
        /// instance.
        /// </summary>
        internal bool Matches(SimulationBaggageLocation row) =>
            row.Equipment.RollingStockId == id;
    }

    /// <summary>
    /// Carries one baggage action through Begin and Complete; the fields written in Begin are read
    /// back in Complete, so one instance serves one send.
    /// </summary>
    private sealed class PhysicalBaggageOperation
    {
        public UserAccountViewModel owner = null!;
        public string action = "";
        /// <summary>
        /// intent, previous, host and actor stay null when Begin returns early, and Complete skips
        /// its response check when intent is null.
        /// </summary>
        public PhysicalOperationsRequest? intent;
        public PhysicalOperationsSnapshot? previous;
        public Guid? host;
        public Guid? actor;
        /// <summary>
        /// Started but not awaited in Begin; the caller awaits it and stores the outcome in result
        /// before calling Complete.
        /// </summary>
        public Task<PhysicalOperationsResult>? request;
        public PhysicalOperationsResult result = null!;

        /// <summary>
        /// Every early return leaves the owner's busy flag and message untouched, so a refused
        /// action has no visible effect.
        /// </summary>
        internal void Begin()
        {
            if (owner.IsStopping) return;
            // Runs before the permission switch so the Can… flags are read after the owner has
            // applied its current state.
            owner.ApplyCurrent();
            // Maps each baggage action name to the owner flag that allows it; any other name
            // yields false and stops here.
            var allowed = action switch
            {
                "create-baggage-work" => owner.CanCreatePhysicalBaggageWork,
                "claim-baggage-work" => owner.CanClaimPhysicalBaggageWork,
                "release-baggage-work" => owner.CanReleasePhysicalBaggageWork,
                "issue-baggage-check" => owner.CanIssuePhysicalBaggageCheck,
                "receive-baggage" => owner.CanReceivePhysicalBaggage,
                "tag-baggage" => owner.CanTagPhysicalBaggage,
                "begin-baggage-handling" => owner.CanBeginPhysicalBaggageHandling,
                "load-baggage" => owner.CanLoadPhysicalBaggage,
                "unload-baggage" => owner.CanUnloadPhysicalBaggage,
                "secure-baggage-equipment" => owner.CanSecurePhysicalBaggage,
                "claim-checked-baggage" => owner.CanDeliverPhysicalBaggage,
                _ => false,
            };
            // The action must be both allowed and a known baggage action, and the owner needs an
            // operations-capable client, a control scope, a conductor and a loaded snapshot.
            if (!allowed ||
                !PhysicalBaggageValidation.IsPhysicalBaggageAction(action) ||
                owner.client is not IPhysicalOperationsClient operationsClient ||
                owner.ControlScope() is not { } scope ||
                owner.PhysicalConductor is not { } conductor ||
                owner.physicalOperations is null)
            {
                return;
            }

            var creating = action == "create-baggage-work";
            var issuing = action == "issue-baggage-check";
            // Evidence text is sent for every handling step but not for create, claim, release or
            // issue.
            var needsEvidence = action is "receive-baggage" or "tag-baggage"
                or "begin-baggage-handling" or "load-baggage" or "unload-baggage"
                or "secure-baggage-equipment" or "claim-checked-baggage";
            // The engineer job comes from the owner's engineer when present, otherwise from the
            // conductor; an empty id aborts the send.
            var engineerJobId = owner.PhysicalEngineer?.JobId ?? conductor.EngineerJobId;
            if (engineerJobId == Guid.Empty) return;

            // The command pins the session id and the inner Operations.Revision. Only fields for
            // this action are filled. For "load-baggage" it gets the existing job id and
            // assignment generation, the current item's check id, the current unit's rolling stock
            // id and trimmed evidence, while the plan, check plan and presented number stay null.
            // Creating gets a fresh job id and a plan from the capacity draft, with no generation.
            var command = new SimulationOperationsCommand(
                owner.physicalOperations.OperatingSessionId!.Value,
                owner.physicalOperations.Operations.Revision,
                action,
                engineerJobId,
                null,
                null,
                null,
                null,
                null,
                null,
                conductor.ConductorJobId)
            {
                BaggageJobId = creating ? Guid.NewGuid() : owner.PhysicalBaggageWork.BaggageJobId,
                BaggageAssignmentGeneration = creating || issuing
                    ? null
                    : owner.PhysicalBaggageWork.AssignmentGeneration,
                BaggagePlan = creating
                    ? new SimulationBaggagePlan(owner.physicalBaggageCapacityDraft.ToImmutableArray())
                    : null,
                BaggageCheckPlan = issuing
                    ? new SimulationBaggageCheckPlan(
                        owner.PhysicalBaggageTicketBook.TicketBookId,
                        owner.PhysicalBaggageSourceTicket.TicketId,
                        owner.PhysicalBaggageCheckNumber.Trim(),
                        (int)owner.PhysicalBaggagePieces!.Value,
                        owner.PhysicalBaggageDescription.Trim())
                    : null,
                TicketAssignmentGeneration = issuing
                    ? owner.PhysicalBaggageTicketBook.AssignmentGeneration
                    : null,
                BaggageCheckId = action is "receive-baggage" or "tag-baggage"
                    or "load-baggage" or "unload-baggage" or "claim-checked-baggage"
                    ? owner.CurrentPhysicalBaggageItem.Check.CheckId
                    : null,
                BaggageRollingStockId = action is "begin-baggage-handling"
                    or "load-baggage" or "secure-baggage-equipment"
                    ? owner.CurrentPhysicalBaggageUnit.Equipment.RollingStockId
                    : null,
                BaggageEvidence = needsEvidence ? owner.PhysicalBaggageEvidence.Trim() : null,
                BaggagePresentedCheckNumber = action is "tag-baggage" or "claim-checked-baggage"
                    ? owner.PhysicalBaggagePresentedCheckNumber.Trim()
                    : null,
            };
            // A command that fails the canonical check is dropped before any owner state changes.
            if (!PhysicalBaggageValidation.CanonicalCommand(command)) return;

            // The request carries the outer snapshot Revision, separate from the
            // Operations.Revision inside the command.
            intent = new PhysicalOperationsRequest(
                scope, owner.physicalOperations.Revision, null, command, null);
            // Snapshot, runtime instance and user are captured here so Complete can tell whether
            // the answer still belongs to the same context.
            previous = owner.physicalOperations;
            host = owner.observation.RuntimeInstanceId;
            actor = owner.observation.Snapshot.UserId;
            // Busy is set and the old message cleared before the send, and NotifyState publishes
            // that before the request begins.
            owner.physicalOperationsBusy = true;
            owner.physicalBaggageMessage = "";
            owner.NotifyState();
            // The owner's stop token cancels the request when the view stops.
            request = operationsClient.SendPhysicalOperationsAsync(
                "/api/v1/organization-files/physical-operations/command",
                intent,
                owner.stop.Token);
        }

        /// <summary>
        /// Called after result has been filled from request; result is not null-checked here.
        /// </summary>
        internal void Complete()
        {
            // When stopping, the result is replaced with "account_view_closed" and nothing else is
            // touched, not even the busy flag.
            if (owner.IsStopping)
            {
                result = new PhysicalOperationsResult(false, null, "account_view_closed");
                return;
            }
            owner.ApplyCurrent();
            owner.physicalOperationsBusy = false;
            // The answer is rejected if the runtime instance changed since Begin, if it doesn't
            // match the request, path, actor and prior snapshot, or if a successful snapshot
            // doesn't acknowledge this exact command.
            if (intent is not null &&
                (host != owner.observation.RuntimeInstanceId ||
                 !PhysicalOperationsValidation.Matches(
                     result,
                     intent,
                     "/api/v1/organization-files/physical-operations/command",
                     actor,
                     previous) ||
                 (result.Success &&
                  result.Operations is { } acknowledged &&
                  !PhysicalBaggageValidation.MatchesAcknowledgement(
                      acknowledged, intent.Command, actor, previous))))
            {
                // The replacement carries no snapshot, so an answer rejected above never reaches
                // ApplyPhysicalOperations.
                result = new PhysicalOperationsResult(false, null, "account_payload_invalid");
            }

            // A snapshot is applied even for a failed command when the result carries one, using
            // the host captured in Begin.
            if (result.Operations is { } operations)
            {
                owner.ApplyPhysicalOperations(operations, host);
                owner.physicalOperationsObserved = true;
            }
            // Inputs are cleared only after success, and only those this command actually sent.
            if (result.Success && intent?.Command is { } command)
            {
                if (command.Action == "create-baggage-work")
                {
                    owner.physicalBaggageCapacityDraft.Clear();
                }
                // Evidence is cleared only if the trimmed field still equals what was sent. If
                // "seal 12" was sent and the user typed "seal 13" during the request, "seal 13"
                // stays.
                if (command.BaggageEvidence is not null &&
                    owner.PhysicalBaggageEvidence.Trim() == command.BaggageEvidence)
                {
                    owner.physicalBaggageEvidence = "";
                }
                if (command.BaggagePresentedCheckNumber is not null &&
                    owner.PhysicalBaggagePresentedCheckNumber.Trim() == command.BaggagePresentedCheckNumber)
                {
                    owner.physicalBaggagePresentedCheckNumber = "";
                }
                // A successful issue resets the check number, description and piece count so the
                // next check starts empty.
                if (command.Action == "issue-baggage-check")
                {
                    owner.physicalBaggageCheckNumber = "";
                    owner.physicalBaggageDescription = "";
                    owner.physicalBaggagePieces = null;
                }
            }
            // Success shows the action title with "and saved."; failure turns the error code into
            // a message.
            owner.physicalBaggageMessage = result.Success
                ? $"{PhysicalBaggageActionTitle(action)} and saved."
                : ExplainPhysicalBaggage(result.ErrorMessage);
            owner.NotifyState();
            owner.NotifyPhysicalPassengerState();
        }
    }

    /// <summary>
    /// Stores the id chosen in each baggage list; each method reports whether one choice row is
    /// that chosen entry.
    /// </summary>
    private sealed class BaggageChoiceSelection
    {
        public Guid? selectedCapacity;
        public Guid? selectedRow;
        public Guid? selectedTicket;
        public Guid? selectedCheck;
        public Guid? selectedUnit;

        internal bool IsSelectedCapacity(SimulationInspectionChoice row) => row.Id == selectedCapacity;

        internal bool IsSelectedRow(SimulationInspectionChoice row) => row.Id == selectedRow;

        internal bool IsSelectedTicket(SimulationInspectionChoice row) => row.Id == selectedTicket;

        internal bool IsSelectedCheck(SimulationInspectionChoice row) => row.Id == selectedCheck;

        internal bool IsSelectedUnit(SimulationInspectionChoice row) => row.Id == selectedUnit;
    }

    /// <summary>
    /// Tests service equipment rows against one parked cut and, for the reservation check, the
    /// owner's conductor.
    /// </summary>
    private sealed class ServiceCutEquipmentMatch
    {
        public SimulationServiceParkedCut cut = null!;
        public UserAccountViewModel owner = null!;

        /// <summary>
        /// A row belongs to the cut when its cut id equals the cut's.
        /// </summary>
        internal bool IsInCut(SimulationServiceEquipmentLocation row) =>
            row.CutId == cut.CutId;

        /// <summary>
        /// Needs both handling flags closed, a reservation by the owner's conductor and the cut's
        /// leg index; owner.PhysicalConductor must be set when this runs.
        /// </summary>
        internal bool IsReservedForCutLeg(SimulationServiceEquipmentLocation row) =>
            !row.BaggageHandlingOpen &&
            !row.CargoHandlingOpen &&
            row.ReservedConductorJobId == owner.PhysicalConductor!.ConductorJobId &&
            row.ServiceLegIndex == cut.LegIndex;
    }

    /// <summary>
    /// Holds one rolling stock id for matching service equipment rows.
    /// </summary>
    private sealed class ServiceEquipmentByRollingStock
    {
        public Guid? id;

        internal bool Matches(SimulationServiceEquipmentLocation row) =>
            row.Equipment.RollingStockId == id;
    }

    /// <summary>
    /// Same two-step flow as the baggage operation for station cargo actions and for securing a
    /// conductor service cut.
    /// </summary>
    private sealed class PhysicalStationCargoOperation
    {
        public UserAccountViewModel owner = null!;
        public string action = "";
        public PhysicalOperationsRequest? intent;
        public PhysicalOperationsSnapshot? previous;
        public Guid? host;
        public Guid? actor;
        /// <summary>
        /// Like the baggage operation, the caller awaits this and stores the outcome in result
        /// before Complete.
        /// </summary>
        public Task<PhysicalOperationsResult>? request;
        public PhysicalOperationsResult result = null!;

        internal void Begin()
        {
            if (owner.IsStopping) return;
            owner.ApplyCurrent();
            // Maps each station cargo action, plus the service cut action, to its owner permission
            // flag; other names give false.
            var allowed = action switch
            {
                "create-station-cargo-work" => owner.CanCreatePhysicalStationCargoWork,
                "claim-station-cargo-work" => owner.CanClaimPhysicalStationCargoWork,
                "release-station-cargo-work" => owner.CanReleasePhysicalStationCargoWork,
                "receive-station-cargo" => owner.CanReceivePhysicalStationCargo,
                "tag-station-cargo" => owner.CanTagPhysicalStationCargo,
                "begin-station-cargo-handling" => owner.CanBeginPhysicalStationCargoHandling,
                "load-station-cargo" => owner.CanLoadPhysicalStationCargo,
                "unload-station-cargo" => owner.CanUnloadPhysicalStationCargo,
                "secure-station-cargo-equipment" => owner.CanSecurePhysicalStationCargo,
                "handoff-station-cargo" => owner.CanHandoffPhysicalStationCargo,
                "secure-conductor-service-cut" => owner.CanSecurePhysicalServiceCut,
                _ => false,
            };
            if (!allowed ||
                !PhysicalStationCargoValidation.IsPhysicalStationCargoAction(action) ||
                owner.client is not IPhysicalOperationsClient operationsClient ||
                owner.ControlScope() is not { } scope ||
                owner.PhysicalConductor is not { } conductor ||
                owner.physicalOperations is null)
            {
                return;
            }

            // Securing a cut carries no cargo job, generation or evidence; only ServiceCutId
            // identifies its target.
            var creating = action == "create-station-cargo-work";
            var securingCut = action == "secure-conductor-service-cut";
            // Consignment actions send the current item's consignment id and handled piece count;
            // evidence also goes with begin-handling and secure-equipment.
            var handlesConsignment = action is "receive-station-cargo" or "tag-station-cargo"
                or "load-station-cargo" or "unload-station-cargo" or "handoff-station-cargo";
            var needsEvidence = handlesConsignment ||
                action is "begin-station-cargo-handling" or "secure-station-cargo-equipment";
            var engineerJobId = owner.PhysicalEngineer?.JobId ?? conductor.EngineerJobId;
            if (engineerJobId == Guid.Empty) return;

            // For "handoff-station-cargo" the command gets the existing job id and generation,
            // consignment id, handled pieces, trimmed evidence, presented reference and recipient,
            // with no rolling stock id. Creating sends a plan built from both the capacity and
            // consignment drafts and a fresh job id.
            var command = new SimulationOperationsCommand(
                owner.physicalOperations.OperatingSessionId!.Value,
                owner.physicalOperations.Operations.Revision,
                action,
                engineerJobId,
                null,
                null,
                null,
                null,
                null,
                null,
                conductor.ConductorJobId)
            {
                CargoJobId = securingCut
                    ? null
                    : creating ? Guid.NewGuid() : owner.PhysicalStationCargoWork.CargoJobId,
                CargoAssignmentGeneration = securingCut || creating
                    ? null
                    : owner.PhysicalStationCargoWork.AssignmentGeneration,
                CargoPlan = creating
                    ? new SimulationStationCargoPlan(
                        owner.physicalStationCargoCapacityDraft.ToImmutableArray(),
                        owner.physicalStationCargoConsignmentDraft.ToImmutableArray())
                    : null,
                CargoConsignmentId = handlesConsignment
                    ? owner.CurrentPhysicalStationCargoItem.Consignment.ConsignmentId
                    : null,
                CargoHandledPieces = handlesConsignment
                    ? (int)owner.PhysicalStationCargoHandledPieces!.Value
                    : null,
                CargoRollingStockId = action is "begin-station-cargo-handling"
                    or "load-station-cargo" or "secure-station-cargo-equipment"
                    ? owner.CurrentPhysicalStationCargoUnit.Equipment.RollingStockId
                    : null,
                CargoEvidence = needsEvidence ? owner.PhysicalStationCargoEvidence.Trim() : null,
                CargoPresentedReference = action is "tag-station-cargo" or "handoff-station-cargo"
                    ? owner.PhysicalStationCargoPresentedReference.Trim()
                    : null,
                CargoRecipient = action == "handoff-station-cargo"
                    ? owner.PhysicalStationCargoPresentedRecipient.Trim()
                    : null,
                ServiceCutId = securingCut ? owner.CurrentPhysicalServiceCut.CutId : null,
            };
            // A command failing the canonical check is dropped before the owner is marked busy.
            if (!PhysicalStationCargoValidation.CanonicalCommand(command)) return;

            intent = new PhysicalOperationsRequest(
                scope, owner.physicalOperations.Revision, null, command, null);
            // Captured for Complete's check that the answer matches this request's context.
            previous = owner.physicalOperations;
            host = owner.observation.RuntimeInstanceId;
            actor = owner.observation.Snapshot.UserId;
            owner.physicalOperationsBusy = true;
            owner.physicalStationCargoMessage = "";
            owner.NotifyState();
            // The request runs under the owner's stop token and is not awaited here.
            request = operationsClient.SendPhysicalOperationsAsync(
                "/api/v1/organization-files/physical-operations/command",
                intent,
                owner.stop.Token);
        }

        internal void Complete()
        {
            // A stopping view yields "account_view_closed" and leaves all owner state alone.
            if (owner.IsStopping)
            {
                result = new PhysicalOperationsResult(false, null, "account_view_closed");
                return;
            }
            owner.ApplyCurrent();
            owner.physicalOperationsBusy = false;
            // Uses the station cargo acknowledgement check; otherwise the same rejection rules as
            // for baggage apply.
            if (intent is not null &&
                (host != owner.observation.RuntimeInstanceId ||
                 !PhysicalOperationsValidation.Matches(
                     result,
                     intent,
                     "/api/v1/organization-files/physical-operations/command",
                     actor,
                     previous) ||
                 (result.Success &&
                  result.Operations is { } acknowledged &&
                  !PhysicalStationCargoValidation.MatchesAcknowledgement(
                      acknowledged, intent.Command, actor, previous))))
            {
                result = new PhysicalOperationsResult(false, null, "account_payload_invalid");
            }

            // Any snapshot left after validation is applied, whether or not the command succeeded.
            if (result.Operations is { } operations)
            {
                owner.ApplyPhysicalOperations(operations, host);
                owner.physicalOperationsObserved = true;
            }
            if (result.Success && intent?.Command is { } command)
            {
                if (command.Action == "create-station-cargo-work")
                {
                    // Both drafts are emptied after a successful create, since both went into the
                    // plan.
                    owner.physicalStationCargoCapacityDraft.Clear();
                    owner.physicalStationCargoConsignmentDraft.Clear();
                }
                if (command.CargoEvidence is not null &&
                    owner.PhysicalStationCargoEvidence.Trim() == command.CargoEvidence)
                {
                    // The handled piece count is cleared together with matching evidence, even for
                    // actions that sent evidence but no pieces.
                    owner.physicalStationCargoEvidence = "";
                    owner.physicalStationCargoHandledPieces = null;
                }
                if (command.CargoPresentedReference is not null &&
                    owner.PhysicalStationCargoPresentedReference.Trim() == command.CargoPresentedReference)
                {
                    owner.physicalStationCargoPresentedReference = "";
                }
                // The recipient is cleared only if the field still holds the value that was sent.
                if (command.CargoRecipient is not null &&
                    owner.PhysicalStationCargoPresentedRecipient.Trim() == command.CargoRecipient)
                {
                    owner.physicalStationCargoPresentedRecipient = "";
                }
            }
            // A secured cut gets a fixed message pointing to the freight pickup; other successes
            // use the action title.
            owner.physicalStationCargoMessage = result.Success
                ? action == "secure-conductor-service-cut"
                    ? "Conductor pickup clearance acknowledged and saved. Use the existing freight pickup at the actual cut."
                    : $"{PhysicalStationCargoActionTitle(action)} and saved."
                : ExplainPhysicalStationCargo(result.ErrorMessage);
            owner.NotifyState();
            owner.NotifyPhysicalPassengerState();
            // Station cargo listeners are notified as well as the shared and passenger state.
            owner.NotifyPhysicalStationCargo();
        }
    }

    /// <summary>
    /// Stores the selected id for each station cargo list plus the origin and destination leg
    /// indexes.
    /// </summary>
    private sealed class StationCargoChoiceSelection
    {
        public Guid? selectedCapacity;
        public Guid? selectedRow;
        public Guid? selectedDraft;
        public Guid? selectedItem;
        public Guid? selectedUnit;
        public Guid? selectedCut;
        public int? origin;
        public int? destination;

        internal bool IsSelectedCapacity(SimulationInspectionChoice row) => row.Id == selectedCapacity;

        internal bool IsSelectedRow(SimulationInspectionChoice row) => row.Id == selectedRow;

        internal bool IsSelectedDraft(SimulationInspectionChoice row) => row.Id == selectedDraft;

        internal bool IsSelectedItem(SimulationInspectionChoice row) => row.Id == selectedItem;

        internal bool IsSelectedUnit(SimulationInspectionChoice row) => row.Id == selectedUnit;

        internal bool IsSelectedCut(SimulationInspectionChoice row) => row.Id == selectedCut;

        /// <summary>
        /// Stops are compared by leg index with the stored origin or destination.
        /// </summary>
        internal bool IsOriginStop(SimulationConductorStop stop) => stop.LegIndex == origin;

        internal bool IsDestinationStop(SimulationConductorStop stop) => stop.LegIndex == destination;
    }

    /// <summary>
    /// Matches cargo capacities to the rolling stock of one service equipment row.
    /// </summary>
    private sealed class CargoCapacityForEquipment
    {
        public SimulationServiceEquipmentLocation row = null!;

        internal bool Matches(SimulationStationCargoCapacity capacity) =>
            capacity.RollingStockId == row.Equipment.RollingStockId;
    }

    private sealed partial class MarkerStopRoomNote
    {
        public string name = "";

        /// <summary>
        /// The leading space lets this sentence be appended to other text, and the zero-based
        /// marker index is shown one-based, so MarkerIndex 0 reads "marker 1"; MarkerIndex must
        /// have a value.
        /// </summary>
        internal string Describe(PhysicalScheduleMarkerNote note) =>
            $" The room to stop in {name} came from its marker {note.MarkerIndex!.Value + 1}'s distance, since the train's place in the block is not otherwise known.";
    }
}
