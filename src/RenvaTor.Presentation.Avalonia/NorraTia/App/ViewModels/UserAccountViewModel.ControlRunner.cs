/*
 * Runs two account-view actions that wait on work away from the UI thread: saving a layout export
 * to a file the user chooses, and sending physical train control commands. Both read and check
 * state inside a UiDispatch.PostTracked callback, start the client call there, await it outside
 * the callback, then post back to apply the outcome. Values that may change during the wait are
 * captured before the call and compared afterward: the account observation, mount, layout, runtime
 * instance and control revision. A mismatch becomes a refusal code instead of being applied. Busy
 * flags and messages set in the first callback are reset in the closing one and announced through
 * NotifyReturnPackage or NotifyState.
 */
using System.Globalization;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    private async Task ExportForUploadAsync()
    {
        // Every path that reaches the final dispatch assigns this, either with a refusal code from
        // a guard or catch, or with the client's answer.
        ExportForUploadResult result = default!;
        Guid? mount = null;
        Guid? layout = null;
        var layoutName = "";
        UserAccountObservation? requested = null;
        await UiDispatch.PostTracked(() =>
        {
            // On this early return, mount stays null, so the check after the callback exits before
            // any picker is opened.
            if (IsStopping || !CanExportForUpload) return;
            mount = files.MountId;
            layout = files.SelectedLayoutId;
            layoutName = files.Layouts.IsDefault ? "" :
                files.Layouts.FirstOrDefault(row => row.LayoutId == layout)?.Name ?? "";
            // This keeps the account as it was when the export was requested. It is compared with
            // the current one later, so an export started under one account is not carried out
            // under another.
            requested = observation;
            exportingForUpload = true;
            exportForUploadMessage = "Choose where to save the file for upload.";
            NotifyReturnPackage();
        }).ConfigureAwait(false);
        if (mount is not { } mountId || layout is not { } layoutId) return;
        // This is linked to stop, so closing the view cancels both the picker and the export. It
        // is disposed in finally.
        var cancelled = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        try
        {
            Task<string> selection = null!;
            await UiDispatch.PostTracked(() =>
            {
                // The picker is started on the UI thread, but its task is awaited outside the
                // callback, so the dispatcher is not held while the dialog is open.
                selection = saveUploadPicker(SuggestedUploadFileName(layoutName), cancelled.Token);
            }).ConfigureAwait(false);
            var path = await selection.ConfigureAwait(false);
            Task<ExportForUploadResult>? request = null;
            await UiDispatch.PostTracked(() =>
            {
                if (IsStopping)
                {
                    result = ExportRefused("account_view_closed");
                    return;
                }
                // The user may have switched account, mount or layout while the dialog was open.
                // The state is read again here, and any change refuses the export.
                ApplyCurrent();
                if (!SameLocalAccount(requested, observation) ||
                    files.MountId != mountId || files.SelectedLayoutId != layoutId)
                {
                    result = ExportRefused("auth_account_changed");
                    return;
                }
                if (client is not IOrganizationReturnClient local)
                {
                    result = ExportRefused("account_action_unavailable");
                    return;
                }
                request = local.ExportForUploadAsync(new(mountId, layoutId, path), cancelled.Token);
            }).ConfigureAwait(false);
            // request stays null only when one of the guards above has already set a refusal
            // result.
            if (request is not null) result = await request.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { result = ExportRefused("runtime_request_cancelled"); }
        catch { result = ExportRefused("export_for_upload_failed"); }
        finally { cancelled.Dispose(); }
        // This runs after a refusal, cancellation or failure too, so exportingForUpload is
        // cleared. The message is updated only while the view is still open.
        await UiDispatch.PostTracked(() =>
        {
            exportingForUpload = false;
            if (!IsStopping)
            {
                exportForUploadMessage = ExportForUploadWords(result);
                NotifyReturnPackage();
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// path chooses both the permission that is checked and the client method that is called. Any
    /// path not listed, including the read path, is treated as a read. safety chooses which busy
    /// flag marks the command as in flight.
    /// </summary>
    private async Task RunPhysicalControlAsync(string path, bool safety = false,
        bool functionOn = false, PhysicalControlRequest? restrictedIntent = null,
        Guid? reporter = null)
    {
        PhysicalControlRequest? intent = null;
        PhysicalControlSnapshot? previous = null;
        Guid? host = null;
        Guid? actor = null;
        Task<PhysicalControlResult>? request = null;
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping) return;
            ApplyCurrent();
            var allowed = path switch
            {
                "/api/v1/organization-files/physical-control/claim-train" => CanClaimPhysicalTrain,
                "/api/v1/organization-files/physical-control/drive" => CanDrivePhysicalTrain,
                "/api/v1/organization-files/physical-control/function" => CanSetPhysicalFunction,
                "/api/v1/organization-files/physical-control/stop-train" => CanStopPhysicalTrain,
                "/api/v1/organization-files/physical-control/stop-all" => CanStopAllPhysicalTrains,
                "/api/v1/organization-files/physical-control/end" => CanEndPhysicalControl,
                "/api/v1/organization-files/physical-control/report-restricted" =>
                    CanSubmitPhysicalRestricted(restrictedIntent, reporter),
                _ => CanReadPhysicalControl
            };
            if (!allowed || client is not IPhysicalControlClient control ||
                ControlScope() is not { } scope)
                return;
            // Read, stop-all and end act on the whole scope rather than the selected train, so
            // they send no train id.
            Guid? train = path is "/api/v1/organization-files/physical-control/read"
                or "/api/v1/organization-files/physical-control/stop-all"
                or "/api/v1/organization-files/physical-control/end"
                ? null
                : controlTrain.TrainId;
            intent = new PhysicalControlRequest(scope, train, null, null, true, false);
            // A restricted report sends the caller's restrictedIntent as is, replacing the base
            // intent built above.
            if (path == "/api/v1/organization-files/physical-control/report-restricted")
                intent = restrictedIntent;
            if (path == "/api/v1/organization-files/physical-control/claim-train")
            {
                // The offset is parsed with the invariant culture, so "12.5" gives 12.5 in every
                // locale. The speed and function numbers below use int.Parse with the current
                // culture.
                intent = intent with
                {
                    OffsetMm = double.Parse(controlOffset, CultureInfo.InvariantCulture),
                    FacingIncreasing = controlFacing
                };
                intent = ControlUsesBlockPosition
                    ? intent with
                    {
                        BlockId = ControlBlock.BlockId,
                        BlockEntryEdgeId = controlBlockEntry.ConnectionId
                    }
                    : intent with { EdgeId = controlSection.EdgeId };
            }
            else if (path == "/api/v1/organization-files/physical-control/drive")
                intent = intent with { SpeedStep = int.Parse(controlSpeed), Forward = controlForward };
            else if (path == "/api/v1/organization-files/physical-control/function")
                intent = intent with { Function = int.Parse(controlFunction), FunctionOn = functionOn };
            if (path is "/api/v1/organization-files/physical-control/drive"
                or "/api/v1/organization-files/physical-control/function")
            {
                // A hostler assignment for the control train takes precedence. Engineer job fields
                // are attached only when there is no such assignment and a formal session exists;
                // otherwise neither is sent.
                if (PhysicalHostlerDriveAllowed && PhysicalHostlerForControlTrain is { } hostler)
                    intent = intent with
                    {
                        HostlerJobId = hostler.HostlerJobId,
                        HostlerAssignmentGeneration = hostler.AssignmentGeneration
                    };
                else if (HasPhysicalFormalSession)
                    intent = intent with
                    {
                        EngineerJobId = PhysicalEngineer?.JobId,
                        EngineerAssignmentGeneration = PhysicalEngineer?.AssignmentGeneration
                    };
            }
            // previous, host and actor record the state at send time, so the reply can be checked
            // against what was asked once the await returns.
            previous = physicalControl;
            host = observation.RuntimeInstanceId;
            actor = observation.Snapshot.UserId;
            // Safety commands use their own busy flag, so the two flags track in-flight safety
            // commands and normal commands separately.
            if (safety) controlSafetyBusy = true;
            else controlBusy = true;
            controlMessage = "";
            NotifyState();
            request = path switch
            {
                "/api/v1/organization-files/physical-control/claim-train" =>
                    control.ClaimPhysicalTrainAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-control/report-restricted" =>
                    control.ReportPhysicalRestrictedAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-control/drive" =>
                    control.DrivePhysicalTrainAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-control/function" =>
                    control.SetPhysicalTrainFunctionAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-control/stop-train" =>
                    control.StopPhysicalTrainAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-control/stop-all" =>
                    control.StopAllPhysicalTrainsAsync(intent, stop.Token),
                "/api/v1/organization-files/physical-control/end" =>
                    control.EndPhysicalControlAsync(intent, stop.Token),
                _ => control.ReadPhysicalControlAsync(intent, stop.Token)
            };
        });
        // This is null when any guard failed. No busy flag was set, so there is nothing to reset.
        if (request is null) return;
        var result = await request;
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping)
            {
                // While stopping, the result is replaced and nothing is applied to the view.
                result = new(false, null, "account_view_closed");
                return;
            }
            ApplyCurrent();
            if (safety) controlSafetyBusy = false;
            else controlBusy = false;
            // The reply is rejected when the runtime instance changed during the call, or when
            // PhysicalControlValidation.Matches rejects it for this intent, path, actor and
            // earlier snapshot.
            if (intent is not null && (host != observation.RuntimeInstanceId ||
                !PhysicalControlValidation.Matches(result, intent, path, actor, previous)))
                result = new(false, null, "account_payload_invalid");
            // Revisions only move forward. With a stored revision of 7, a reply at revision 5 is
            // marked superseded and not applied; a reply at 7 or 8 replaces the stored snapshot in
            // the next step.
            if (result.Control is { } answered && physicalControl is not null &&
                answered.Revision < physicalControl.Revision)
                result = new(false, null, "physical_control_response_superseded");
            // A superseded reply has no Control, so it skips this branch. A failed read that was
            // not superseded then marks control as unobserved, while a superseded one keeps the
            // earlier observation.
            if (result.Control is { } current &&
                (physicalControl is null || current.Revision >= physicalControl.Revision))
            {
                physicalControl = current;
                physicalControlHost = host;
                controlObserved = true;
            }
            else if (result.Success && path == "/api/v1/organization-files/physical-control/read" &&
                physicalControl is not { Active: true })
            {
                // This is reached on a successful read that returned no snapshot while the stored
                // one is absent or inactive. The view now knows no control session exists.
                physicalControl = null;
                controlObserved = true;
            }
            else if (!result.Success && path == "/api/v1/organization-files/physical-control/read" &&
                result.ErrorMessage != "physical_control_response_superseded")
                controlObserved = false;
            // The success text depends on the path. Stop-train, stop-all and any unlisted path
            // other than read get the stop text. Failures show ControlReason for the error code.
            controlMessage = result.Success
                ? path == "/api/v1/organization-files/physical-control/end"
                    ? DriveCopy.Ended("Physical manual control ended.", result.Control?.EndReport)
                : path == "/api/v1/organization-files/physical-control/read" ? ""
                : path == "/api/v1/organization-files/physical-control/claim-train"
                    ? "Physical control assigned. No speed command was sent."
                : path == "/api/v1/organization-files/physical-control/drive"
                    ? "Speed command completed."
                : path == "/api/v1/organization-files/physical-control/report-restricted"
                    ? intent?.RestrictedReport?.Kind == "revoke"
                        ? "Reports revoked and Stop requested. A fresh movement request is required."
                        : "Human report recorded for this encounter. No movement command was sent. A fresh throttle request is required."
                : path == "/api/v1/organization-files/physical-control/function"
                    ? "Function command completed."
                : "Stop command completed."
                : ControlReason(result.ErrorMessage);
            NotifyState();
        });
    }
}
