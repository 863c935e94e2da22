/*
 * Saves a crew paperwork PDF and sends station passenger and cargo actions for the simulation
 * session. Each async method captures the session, job and account identities before its first
 * await. After each await it checks `disposed` and compares the current scope, session and
 * selected job against those captured values before changing any state. Paperwork state lives in
 * `paperworkBusy`, `crewPaperworkMessage` and `paperworkNoticeJobId`, and `NotifyPaperwork` is
 * raised after each change. The station methods build a `SimulationOperationsCommand` stamped with
 * the current operations revision, run it through `BeginCommand`, and turn the response into a
 * message.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{

    /// <summary>
    /// Asks for a save location, normalizes it, checks the selection again, exports, and checks the
    /// receipt. Every exit reached while not disposed clears `paperworkBusy` and notifies.
    /// </summary>
    private async Task SaveCrewPaperworkAsync()
    {
        // These values are captured before any await so later comparisons can detect that the user
        // switched session, job, context or account while the picker or export was running.
        var job = SelectedEngineerJob;
        var sessionId = session.SessionId;
        var jobId = job.JobId;
        var account = Context.Account;
        var context = Context;
        var suggestion = CrewPaperworkPresentation.SuggestedFileName(Context.LayoutName, job.ScheduleName);
        paperworkBusy = true;
        crewPaperworkMessage = "Choose where to save the crew packet.";
        // Ties the notice to this job, so the message is linked to the job that started the save.
        paperworkNoticeJobId = jobId;
        NotifyPaperwork();
        string? path;
        try
        {
            path = await savePdfPicker(suggestion, lifetime.Token);
            // A picker that completes after the lifetime token was cancelled is sent to the
            // cancellation branch, so no later work runs.
            lifetime.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as a silent abort: the message is cleared instead of showing
            // an error.
            if (!disposed) { paperworkBusy = false; crewPaperworkMessage = ""; NotifyPaperwork(); }
            return;
        }
        catch (InvalidOperationException ex) when (ex.Message == "crew_paperwork_picker_unavailable" || ex.Message == "crew_paperwork_output_path_invalid")
        {
            // The two known picker error codes are passed straight to `Explain`, so the user sees
            // the specific reason.
            if (!disposed) { paperworkBusy = false; crewPaperworkMessage = CrewPaperworkPresentation.Explain(ex.Message); NotifyPaperwork(); }
            return;
        }
        catch
        {
            // Any other picker failure is reported as an unavailable picker.
            if (!disposed) { paperworkBusy = false; crewPaperworkMessage = CrewPaperworkPresentation.Explain("crew_paperwork_picker_unavailable"); NotifyPaperwork(); }
            return;
        }
        if (disposed) return;
        // A null path means the dialog was dismissed, which clears the prompt without an error.
        if (path is null) { paperworkBusy = false; crewPaperworkMessage = ""; NotifyPaperwork(); return; }
        path = CrewPaperworkValidation.NormalizeOutputPath(path);
        // This check runs before export so that nothing is written for a session, job, context
        // object or account that is no longer selected.
        if (!ScopeCurrent || session?.SessionId != sessionId || SelectedEngineerJob?.JobId != jobId || Context != context || Context.Account != account)
        {
            paperworkBusy = false; crewPaperworkMessage = CrewPaperworkPresentation.Explain("auth_account_changed"); NotifyPaperwork(); return;
        }
        // A null path after normalization is reported as an invalid path. A client without
        // `ICrewPaperworkClient` is reported as paperwork being unavailable.
        if (!(path is not null && client is ICrewPaperworkClient exporter))
        {
            paperworkBusy = false; crewPaperworkMessage = CrewPaperworkPresentation.Explain(path is null ? "paperwork_path_invalid" : "paperwork_unavailable"); NotifyPaperwork(); return;
        }
        // The organization, mount and layout ids come from the current `Context`, which the check
        // above matched against the captured one. The session and job ids are the captured ones.
        var request = new CrewPaperworkExportRequest(
            "virtual", Context.OrganizationId, Context.MountId, Context.LayoutId,
            sessionId, jobId, path, true);
        CrewPaperworkExportResult result;
        try
        {
            result = await exporter.ExportCrewPaperworkAsync(request, lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            if (!disposed) { paperworkBusy = false; crewPaperworkMessage = ""; NotifyPaperwork(); }
            return;
        }
        catch
        {
            // Any non-cancellation export failure is reported as an uncertain outcome, not as a
            // definite failure.
            if (!disposed) { paperworkBusy = false; crewPaperworkMessage = CrewPaperworkPresentation.Explain("account_outcome_uncertain"); NotifyPaperwork(); }
            return;
        }
        if (disposed) return;
        // This repeats the scope, session, job and account check for the time spent awaiting the
        // export.
        if (!ScopeCurrent || session?.SessionId != sessionId || SelectedEngineerJob?.JobId != jobId || Context.Account != account)
        {
            paperworkBusy = false; crewPaperworkMessage = CrewPaperworkPresentation.Explain("auth_account_changed"); NotifyPaperwork(); return;
        }
        // A success is downgraded to `account_payload_invalid` when the result does not match the
        // request, or when the receipt path differs from the normalized path that was sent.
        if (result.Success && (!CrewPaperworkValidation.Matches(result, request) || result.Receipt?.OutputPath != path))
            result = new CrewPaperworkExportResult(false, null, "account_payload_invalid");
        paperworkBusy = false;
        paperworkNoticeJobId = jobId;
        crewPaperworkMessage = result.Success
            ? CrewPaperworkPresentation.Saved(result.Receipt!.OutputPath) : CrewPaperworkPresentation.Explain(result.ErrorMessage);
        NotifyPaperwork();
    }

    /// <summary>
    /// Sends one station passenger action and reports its outcome in `stationPassengerMessage`.
    /// </summary>
    private async Task StationPassengerAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Each action is gated by its `Can…` property. An unknown action, or a false gate, returns
        // without sending anything.
        if (!(action switch
            {
                "create-station-passenger-work" => CanCreateStationPassenger,
                "claim-station-passenger-work" => CanClaimStationPassenger,
                "report-station-passengers" => CanSendStationPassengerReport,
                "release-station-passenger-work" => CanReleaseStationPassenger,
                "accept-station-passengers" => CanAcceptStationPassenger,
                _ => false
            })) return;
        // The conductor job is captured so that a reply arriving after the user switched jobs is
        // ignored.
        var previous = SelectedConductorJob;
        var work = SelectedStationPassengerWork;
        var create = action == "create-station-passenger-work";
        // Create generates a fresh station job id and a plan with no assignment generation. The
        // other actions target the existing work by its id and generation. Only the report action
        // carries a report.
        var intent = new SimulationOperationsCommand(
            session.SessionId, session.Operations.Revision, action,
            previous.EngineerJobId, ConductorJobId: previous.ConductorJobId)
        {
            StationJobId = create ? Guid.NewGuid() : work.StationJobId,
            StationAssignmentGeneration = create ? null : work.AssignmentGeneration,
            StationPlan = create ? new(StationPassengerStop.LegIndex, StationPassengerRoleValue) : null,
            StationReport = action == "report-station-passengers" ? StationPassengerDraftReport() : null
        };
        SimulationSessionResult? response = null;
        stationPassengerMessage = "Waiting for the station passenger action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(intent), intent.SessionId, false);
        // If anything changed during the await, this returns without touching the message or
        // notifying.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        // Success also requires that the returned session is the current session object and that
        // `observed` is set.
        if (response?.Success == true && response.Session == session && observed)
        {
            // The dirty flag is cleared only if the draft still equals what was sent. Groups
            // edited during the await keep it set.
            if (intent.StationReport is { } submitted && StationPassengerDraftReport().Groups.SequenceEqual(submitted.Groups)) stationPassengerDirty = false;
            stationPassengerMessage = action switch
            {
                "create-station-passenger-work" => "Station passenger work saved. Take its assignment to report attendance.",
                "claim-station-passenger-work" => "Station assignment saved. Enter the actual attendance and accommodations for every boarding group.",
                "report-station-passengers" => "Passenger report saved and sent to the Conductor. Attendance is not accepted or boarded yet.",
                "release-station-passenger-work" => "Station assignment released. The latest saved report remains available to the Conductor.",
                _ => "The Conductor's acceptance is saved."
            };
        }
        else stationPassengerMessage = response is null || response.Success
            ? "The station passenger outcome is unknown. Refresh trip work before choosing again."
            : ExplainStationPassenger(response.ErrorMessage);
        NotifyStationPassenger();
    }

    /// <summary>
    /// Sends one station cargo or service-cut action and reports its outcome in `cargoMessage`.
    /// </summary>
    private async Task StationCargoAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!(action switch
            {
                "create-station-cargo-work" => CanCreateCargoWork,
                "claim-station-cargo-work" => CanClaimCargoWork,
                "release-station-cargo-work" => CanReleaseCargoWork,
                "receive-station-cargo" => CanReceiveCargo,
                "tag-station-cargo" => CanTagCargo,
                "begin-station-cargo-handling" => CanBeginCargoHandling,
                "load-station-cargo" => CanLoadCargo,
                "unload-station-cargo" => CanUnloadCargo,
                "secure-station-cargo-equipment" => CanSecureCargo,
                "handoff-station-cargo" => CanHandoffCargo,
                "secure-conductor-service-cut" => CanSecureServiceCut,
                _ => false
            })) return;
        var previous = SelectedConductorJob;
        var create = action == "create-station-cargo-work";
        var secureCut = action == "secure-conductor-service-cut";
        // Portion actions carry a consignment and a handled piece count. Equipment actions are
        // these plus begin-handling and secure-equipment, and all of them send trimmed evidence.
        var portionAction = action is "receive-station-cargo" or "tag-station-cargo" or "load-station-cargo" or "unload-station-cargo" or "handoff-station-cargo";
        var equipmentAction = portionAction || action is "begin-station-cargo-handling" or "secure-station-cargo-equipment";
        // The service-cut action sends no cargo job or generation, only `ServiceCutId`. Create
        // sends the copied capacity and consignment drafts under a new cargo job id.
        var intent = new SimulationOperationsCommand(
            session.SessionId, session.Operations.Revision, action,
            previous.EngineerJobId, ConductorJobId: previous.ConductorJobId)
        {
            CargoJobId = secureCut ? null : (create ? Guid.NewGuid() : CargoWork.CargoJobId),
            CargoAssignmentGeneration = secureCut || create ? null : CargoWork.AssignmentGeneration,
            CargoPlan = create ? new([.. cargoCapacityDraft], [.. cargoConsignmentDraft]) : null,
            CargoConsignmentId = portionAction ? CurrentCargoItem.Consignment.ConsignmentId : null,
            CargoHandledPieces = portionAction ? (int)CargoHandledPieces!.Value : null,
            CargoRollingStockId = action is "begin-station-cargo-handling" or "load-station-cargo" or "secure-station-cargo-equipment" ? CurrentCargoUnit.Equipment.RollingStockId : null,
            CargoEvidence = equipmentAction ? CargoEvidence.Trim() : null,
            CargoPresentedReference = action is "tag-station-cargo" or "handoff-station-cargo" ? CargoPresentedReference.Trim() : null,
            CargoRecipient = action == "handoff-station-cargo" ? CargoPresentedRecipient.Trim() : null,
            ServiceCutId = secureCut ? CurrentServiceCut.CutId : null
        };
        SimulationSessionResult? response = null;
        cargoMessage = "Waiting for the action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(intent), intent.SessionId, false);
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        // Unlike the passenger path, success here does not also require `observed`.
        if (response?.Success == true && response.Session == session)
        {
            cargoMessage = secureCut
                ? "Conductor pickup clearance acknowledged and saved. Use the existing freight pickup at the actual cut."
                : CargoActionTitle(action) + ", acknowledged and saved.";
            // The drafts are cleared only after a confirmed create, so a failed create keeps the
            // user's entries.
            if (create) { cargoCapacityDraft.Clear(); cargoConsignmentDraft.Clear(); }
            // A field is cleared only if its trimmed text still equals what was sent. For example,
            // evidence sent as "seal 12" and still reading " seal 12 " is cleared, together with
            // the piece count.
            if (equipmentAction && CargoEvidence.Trim() == intent.CargoEvidence) { cargoEvidence = ""; cargoHandledPieces = null; }
            if (intent.CargoPresentedReference is not null && CargoPresentedReference.Trim() == intent.CargoPresentedReference)
                cargoPresentedReference = "";
            if (intent.CargoRecipient is not null && CargoPresentedRecipient.Trim() == intent.CargoRecipient) cargoPresentedRecipient = "";
        }
        else cargoMessage = response is null || response.Success ? "The outcome is unknown. Refresh trip work before choosing again." : ExplainStationCargo(response.ErrorMessage);
        // Notification runs for both success and failure, but not after the early scope return
        // above.
        NotifyStationCargo();
    }
}
/// <summary>
/// One display line for a starting position, with a flag marking lines that need attention. Record
/// equality compares both values.
/// </summary>
public sealed record SimulationStartingPositionLine(string Text, bool NeedsAttention);
