/*
 * Keeps the account page's organization-files surfaces in step with the request state, maps
 * failure codes to operator wording, and opens local .rspkg files by two routes: an import for the
 * signed-in authorized organization and a package door for a signed-out workstation. Both routes
 * call the injected picker, check the returned path against the same local rules, then either post
 * their checks and results through UiDispatch.PostTracked or call the client directly; every
 * outcome is returned as a result carrying a reason code instead of an exception. The import is
 * started only if the account observation, the files snapshot and filesIdentityVersion still match
 * the values captured when it was requested. The file also holds helpers for the return-package
 * export and the read-only properties behind cloud layout acquisition progress, retry and install
 * registration.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The cloud account panel of the setup wizard: account details, organization
/// membership, organization switching, organization operational files, and the
/// return package.
/// </summary>
public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Raises change notifications for every files-dependent surface and
    /// command on the page.
    /// </summary>
    private void NotifyFilesState()
    {
        // CanExportForUpload also reads filesRequestBusy, so the return-package surfaces are
        // refreshed on every files change too.
        NotifyReturnPackage();

        // Each name is raised in turn through OnPropertyChanged. nameof keeps the list tied to the
        // real property names, so renaming a property without updating this list fails to compile.
        foreach (string property in new[]
                 {
                     nameof(FileLayouts),
                     nameof(IsFilesBusy),
                     nameof(CanRefreshFiles),
                     nameof(CanChooseOrganization),
                     nameof(ShowMountedFiles),
                     nameof(ShowNoFileLayouts),
                     nameof(HasFilesMessage),
                     nameof(FilesMessage),
                     nameof(SelectedOrganizationText),
                     nameof(SelectedFileLayoutText),
                     nameof(FilesStatusText),
                     nameof(CanOpenFile),
                     nameof(OpenFileTargetText)
                 })
        {
            OnPropertyChanged(property);
        }

        // Raising property changes does not re-query CanExecute on these toolkit commands. Without
        // these calls, buttons bound to them would keep their old enabled state.
        RefreshFilesCommand.NotifyCanExecuteChanged();
        SelectOrganizationCommand.NotifyCanExecuteChanged();
        SelectFileLayoutCommand.NotifyCanExecuteChanged();
        OpenFileCommand.NotifyCanExecuteChanged();

        // Every gate on a physical operation shares the files request and
        // file-layout validity with Files, so the same ordered notification
        // that changes those changes the controls too.
        NotifyHardwareRuntimeState();
        NotifyPhysicalControlState();
        NotifyPhysicalDispatchState();
        NotifyPhysicalScheduleState();
        NotifyPhysicalOperationsState();
        NotifyPhysicalStartupState();
        NotifyMeasurementsState();
        NotifySpeedProfilesState();
        NotifyStopGeometryState();
        NotifyIndustrySpotsState();
        NotifyHardwareConnectionsState();
        NotifyCabAssignmentState();
        NotifySensorCalibrationState();
        NotifyDiscoveredHardwareState();
    }

    /// <summary>
    /// Maps a failure code to the words the operator reads. Any other non-empty
    /// code gets a generic trouble line rather than its raw wire token, which
    /// is only a stable identifier. Only a missing code reads as none.
    /// </summary>
    public static string DescribeFilesReason(string reason)
        => FriendlyFilesReason(reason);

    // Named failure codes first; any other code BlockStopGeometryProtocol
    // knows reads in its layout terms.
    private static string FriendlyFilesReason(string reason) => reason switch
    {
        null => "",
        "organization_files_not_found" or "organization_store_incomplete" =>
            "No layout package for this organization is on this machine yet. Choose one of its layouts below and RenvaTor will download it. Open file remains for a saved file you already have.",
        "organization_layout_not_found" =>
            "That layout is no longer in this organization's files. Refresh its layouts, then choose again.",
        "organization_file_cancelled" =>
            "No file was opened. Your current selection is unchanged.",
        "organization_file_picker_unavailable" =>
            "The file picker could not be opened. Try Open file again.",
        "organization_import_source_path_invalid" =>
            "Choose a local .rspkg file on this device.",
        "organization_files_invalid" or "organization_import_unavailable" =>
            "The file could not be verified or opened. Choose a valid file for this organization.",
        _ when BlockStopGeometryProtocol.LayoutWords(reason) is { } words => words,
        "organization_catalog_revision_conflict" =>
            "The organization's files changed. Refresh them, then choose the file again.",
        "organization_files_request_invalid" or "organization_files_response_invalid" =>
            "That file request was not understood. Refresh the list and try again.",
        "organization_session_active" =>
            "A session is running. End the session before changing the organization or its layout.",
        "organization_predecessor_write_failed" =>
            "The previous organization's unsaved work could not be written, so the change was refused. Try again.",
        "organization_previous_release_failed" =>
            "The selected files are open, but the previous organization's files could not be fully closed.",
        "organization_files_stopping" =>
            "RenvaTor is shutting down its organization files. Wait for it to finish.",
        "organization_files_unavailable" or "organization_operation_failed" =>
            "The organization's files could not be opened on this device. Check the connection and refresh.",
        "organization_mount_changed" =>
            "The open organization changed. Refresh its layouts before choosing one.",
        "auth_account_changed" =>
            "Your account changed. Refresh before choosing an organization or layout.",
        "auth_access_rejected" or "auth_required" =>
            "Sign in again to open your organization's files.",
        "auth_organization_not_permitted" =>
            "Your account does not have access to that organization.",
        "auth_organization_request_invalid" =>
            "That organization was not accepted. Refresh your organizations, then choose again.",
        "auth_organization_switch_unsupported" =>
            "This cloud service does not support organization switching yet.",
        "auth_organization_switch_unavailable" =>
            "The cloud service could not be reached to change organization. You are still signed in — try again in a moment.",
        "auth_rate_limited" =>
            "The cloud service is limiting requests. Wait a moment, then try again.",
        "organization_files_changing" or "auth_account_busy" or "account_busy"
            or "organization_files_busy" =>
            "An account or file change is already running. Wait for it to finish, then retry.",
        "account_unpaired" => "The desktop connection to the backend has not been authorized. Reconnect, then retry.",
        "account_disconnected" => "The local backend is not connected. Wait for it to come back, then retry.",
        "account_cloud_not_configured" => "No cloud service is configured for this installation, so organization files cannot be opened.",
        "account_stopping" => "RenvaTor is shutting down, so the file request was not started.",
        "account_storage_unavailable" => "This device's private storage could not be used. Check the data folder's permissions, then retry.",
        "account_payload_invalid" => "The backend's answer could not be read. Refresh to see which files are open.",
        "account_cleanup_failed" => "The file request finished but could not be fully cleaned up. Refresh before choosing again.",
        "account_view_closed" => "The account screen closed before the file request finished.",
        "account_action_unavailable" => "That file action is not available. Refresh the list and try again.",
        "account_outcome_uncertain" => "The file selection could not be confirmed. Refresh to see which files are open before choosing again.",
        "account_request_interrupted" => "The file request was interrupted. Refresh to check which files are open.",
        _ => UndescribedFilesReason
    };

    // ------------------------------------------------------------------
    // Opening a saved organization file
    // ------------------------------------------------------------------

    /// <summary>Opens a saved file for the current authorized organization.</summary>
    public IAsyncRelayCommand OpenFileCommand { get; private set; } = null!;

    /// <summary>
    /// Needs a picker delegate and a non-empty authorized organization. Guid.Empty counts as no
    /// organization, so the button stays disabled in that case.
    /// </summary>
    public bool CanOpenFile => openFilePicker is not null
        && CanChooseOrganization
        && observation.Snapshot.AuthorizedOrganizationId is { } organization
        && organization != Guid.Empty;

    public string OpenFileTargetText
    {
        get
        {
            // A signed-out page, or one with no authorized organization, shows this prompt instead
            // of naming a target.
            if (!IsSignedIn || observation.Snapshot.AuthorizedOrganizationId is not { } organization)
            {
                return "Select an organization before opening its saved file.";
            }

            // The name comes from the loaded membership rows. If the authorized organization is
            // not among them, for example before the list has been read, the generic wording is
            // used instead.
            string name = organizations.FirstOrDefault(row => row.OrganizationId == organization)?.Name
                          ?? "your current organization";
            return "Open a saved file for " + name + ".";
        }
    }

    /// <summary>Opens a local signed .rspkg for the current authorized organization.</summary>
    public Task<OrganizationFilesResult> OpenFileAsync(CancellationToken cancellationToken = default)
    {
        // Passes no layout and no catalog revision, because an import targets the authorized
        // organization as a whole and not a single layout.
        return BeginFilesAsync(
            FileAction.Import,
            layoutId: null,
            catalogRevision: null,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Chooses through the picker and imports only inside the ordered
    /// qualification window, using the catalog revision of the requested
    /// files when they belong to the authorized organization (zero otherwise).
    /// </summary>
    private async Task<OrganizationFilesResult> PickAndImportFileAsync(
        UserAccountObservation requestedAccount,
        OrganizationFilesSnapshot requestedFiles,
        long requestedVersion,
        CancellationToken cancellationToken)
    {
        // Every catch below returns, so sourcePath is definitely assigned after the try. The
        // linked source cancels when the page's stop token or the caller's token fires.
        string? sourcePath;
        using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(
            stop.Token,
            cancellationToken);
        try
        {
            // Checking before the picker opens means a page that is already stopping never shows
            // the dialog.
            cancelled.Token.ThrowIfCancellationRequested();
            sourcePath = await openFilePicker!(cancelled.Token).ConfigureAwait(false);
            // Cancellation while the dialog was open overrides the chosen path and is treated as a
            // cancelled choice.
            cancelled.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes organization_file_cancelled, which FriendlyFilesReason words as
            // leaving the current selection unchanged.
            return new OrganizationFilesResult(
                false,
                requestedAccount.Snapshot,
                requestedFiles,
                "organization_file_cancelled");
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "organization_import_source_path_invalid")
        {
            // The picker can report a rejected path by throwing InvalidOperationException with
            // exactly this message. The exception is matched by string equality on the message.
            return new OrganizationFilesResult(
                false,
                requestedAccount.Snapshot,
                requestedFiles,
                "organization_import_source_path_invalid");
        }
        catch
        {
            // Any other picker failure becomes organization_file_picker_unavailable, so nothing
            // thrown by the picker escapes this method.
            return new OrganizationFilesResult(
                false,
                requestedAccount.Snapshot,
                requestedFiles,
                "organization_file_picker_unavailable");
        }

        // A null path means the operator dismissed the dialog without choosing a file.
        if (sourcePath is null)
        {
            return new OrganizationFilesResult(
                false,
                requestedAccount.Snapshot,
                requestedFiles,
                "organization_file_cancelled");
        }

        // The picker may have resolved after the page stopped or the directory
        // changed. Reject these values before qualification; if the observation
        // still changes just before enqueue, the final same-directory guard
        // refuses the import as an account change.
        if (string.IsNullOrWhiteSpace(sourcePath)
            || sourcePath.Length > 32_768
            || sourcePath.Contains('\0')
            || !Path.IsPathFullyQualified(sourcePath)
            || !string.Equals(Path.GetExtension(sourcePath), ".rspkg", StringComparison.OrdinalIgnoreCase))
        {
            // Rejected paths include blank ones, those over 32,768 characters, those containing
            // NUL, relative ones such as "pkg\a.rspkg", and other extensions such as
            // "a.rspkg.zip". "C:\x\A.RSPKG" passes, because the extension is compared
            // case-insensitively.
            return new OrganizationFilesResult(
                false,
                requestedAccount.Snapshot,
                requestedFiles,
                "organization_import_source_path_invalid");
        }

        // import stays null unless every check in the posted step passes. The default refusal,
        // auth_account_changed, covers the identity-mismatch branch, which returns without setting
        // refusal.
        Task<OrganizationFilesResult>? import = null;
        string? refusal = "auth_account_changed";
        // The checks and the start of the client call run together inside this posted delegate,
        // and this method waits for that step to finish before going on.
        await UiDispatch.PostTracked(() =>
        {
            // A stop or cancellation that arrives while waiting for the post is reported as a
            // cancelled choice, not as an account change.
            if (IsStopping || cancelled.IsCancellationRequested)
            {
                refusal = "organization_file_cancelled";
                return;
            }

            // After ApplyCurrent, both the applied observation and a fresh ReadCurrent must still
            // match the requested account for the import to go ahead.
            ApplyCurrent();
            UserAccountObservation currentAccount = ReadCurrent();
            // The import is refused if filesIdentityVersion has moved, if either account reading
            // no longer shares the directory account, or if files no longer equals the snapshot
            // captured at request time.
            if (requestedVersion != filesIdentityVersion
                || !SameDirectoryAccount(requestedAccount, observation)
                || !SameDirectoryAccount(requestedAccount, currentAccount)
                || files != requestedFiles)
            {
                return;
            }

            // A busy account, request or organization read refuses the import with
            // auth_account_busy, so only one request runs at a time.
            if (currentAccount.IsBusy || requestBusy || organizationsBusy)
            {
                refusal = "auth_account_busy";
                return;
            }

            // The target is the authorized organization of the account captured at request time,
            // not any organization chosen since.
            Guid authorized = requestedAccount.Snapshot.AuthorizedOrganizationId!.Value;
            // Example: with requested files for organization A at CatalogRevision 7 and A
            // authorized, 7 is sent. If the files belong to organization B, 0 is sent.
            long revision = requestedFiles.OrganizationId == authorized
                ? requestedFiles.CatalogRevision
                : 0;
            import = client.ImportOrganizationFileAsync(
                authorized,
                sourcePath,
                revision,
                cancelled.Token);
        }).ConfigureAwait(false);

        // Returns either the recorded refusal or the client's own result, unchanged.
        return import is null
            ? new OrganizationFilesResult(
                false,
                requestedAccount.Snapshot,
                requestedFiles,
                refusal)
            : await import.ConfigureAwait(false);
    }
    // -------------------------------------------------------------------
    // Opening a file (the no-account door)
    // -------------------------------------------------------------------

    /// <summary>
    /// Opens a signed RenvaTor file without a signed-in account. On success
    /// the service's account observation is applied in one ordered post and the
    /// page returns to the top of its flow.
    /// </summary>
    public IAsyncRelayCommand OpenPackageCommand { get; private set; } = null!;

    /// <summary>The door only on a signed-out workstation with a file picker.</summary>
    public bool ShowOpenPackage => openFilePicker is not null && !IsSignedIn;

    /// <summary>
    /// Open is refused while a file is already opening or a files request is
    /// running.
    /// </summary>
    public bool CanOpenPackage => ShowOpenPackage && CanContactBackend
        && !packageOpening && !filesRequestBusy;

    /// <summary>Plain words for the same door: an organization is not involved.</summary>
    public string OpenPackageLabel => IsPackageOperator ? "Open another file" : "Open a file";

    private void InitializePackageDoorCommands()
    {
        // The command calls OpenPackageAsync with no token, so only the page's stop token can
        // cancel it, and it uses CanOpenPackage as its can-execute test.
        OpenPackageCommand = new AsyncRelayCommand(
            async () => await OpenPackageAsync(),
            () => CanOpenPackage);
    }

    /// <summary>
    /// Chooses the file, opens it, records the result. Never throws; every
    /// outcome - a reading, a refusal, a cancelled choice - is a wire result,
    /// and the completion posts through the same ordered queue the account and
    /// organization-files reads use.
    /// </summary>
    public async Task<OrganizationFilesResult> OpenPackageAsync(
        CancellationToken cancellationToken = default)
    {
        // Refusing here, with account_action_unavailable, covers a direct call made while the door
        // is hidden or busy.
        if (!CanOpenPackage)
        {
            return new OrganizationFilesResult(
                false,
                observation.Snapshot,
                OrganizationFilesSnapshot.Empty,
                "account_action_unavailable");
        }

        // Setting the flag before NotifyState makes CanOpenPackage false, which disables the
        // button while the dialog is open. The flag is cleared in the posted step or, if the post
        // fails, in the catch below.
        packageOpening = true;
        NotifyState();
        using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(
            stop.Token,
            cancellationToken);
        OrganizationFilesResult result;
        try
        {
            // PickAndOpenPackageAsync rethrows cancellation, and the catch below turns it into a
            // cancelled result.
            result = await PickAndOpenPackageAsync(cancelled.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Each branch assigns result, so the method always returns a wire result instead of
            // throwing.
            result = new OrganizationFilesResult(
                false,
                observation.Snapshot,
                OrganizationFilesSnapshot.Empty,
                "organization_file_cancelled");
        }
        catch
        {
            // Never throws: an unexpected local failure while choosing still
            // remains representable wire data.
            result = new OrganizationFilesResult(
                false,
                observation.Snapshot,
                OrganizationFilesSnapshot.Empty,
                "organization_files_unavailable");
        }

        try
        {
            // The outcome is applied to page state only inside this posted step.
            await UiDispatch.PostTracked(() =>
            {
                // The flag is cleared before the stopping check, so a stopping page does not keep
                // it set.
                packageOpening = false;
                // While stopping, the result is still returned to the caller but is not applied to
                // the page.
                if (IsStopping)
                {
                    return;
                }

                ApplyCurrent();
                // The opened files are adopted only when the observation shows a package operator
                // and the files belong to its authorized organization. A successful result that
                // fails these checks falls through, and with no error message it is recorded as
                // organization_files_unavailable.
                if (result.Success && UserAccountOperating.IsPackageOperator(observation.Snapshot)
                    && result.Files.OrganizationId == observation.Snapshot.AuthorizedOrganizationId)
                {
                    // Any warning attached to the files becomes the files error, and the earlier
                    // organization name and operation error are cleared.
                    files = result.Files;
                    filesLoaded = true;
                    filesError = result.Files.Warning;
                    selectedOrganizationName = "";
                    operationError = null;
                    // Return to the top of the flow for the opened file.
                    pageChoice = null;
                    // The page is notified before CompleteLayoutFlow runs, so that step sees the
                    // adopted files.
                    NotifyState();
                    // Files that already carry a selected layout move straight on through
                    // CompleteLayoutFlow.
                    if (files.SelectedLayoutId is not null)
                    {
                        CompleteLayoutFlow();
                    }
                    return;
                }

                // A cancelled choice leaves operationError as it was, so dismissing the picker
                // shows no error.
                if (result.ErrorMessage != "organization_file_cancelled")
                {
                    operationError = result.ErrorMessage ?? "organization_files_unavailable";
                }
                NotifyState();
            }).ConfigureAwait(false);
        }
        catch
        {
            // If the post itself fails, the flag is cleared here so the door is not left disabled.
            packageOpening = false;
            // Only the ordered delivery failed; the result is still returned.
        }

        return result;
    }

    private async Task<OrganizationFilesResult> PickAndOpenPackageAsync(
        CancellationToken cancellationToken)
    {
        string? sourcePath;
        try
        {
            // The token here is the linked token from OpenPackageAsync, so a page stop also ends
            // the dialog.
            sourcePath = await openFilePicker!(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // Rethrowing lets OpenPackageAsync map the cancellation to
            // organization_file_cancelled.
            throw;
        }
        catch
        {
            // Any other picker failure is reported as organization_file_picker_unavailable, with
            // an empty files snapshot.
            return new OrganizationFilesResult(
                false,
                observation.Snapshot,
                OrganizationFilesSnapshot.Empty,
                "organization_file_picker_unavailable");
        }

        // A null path means the dialog was dismissed without a choice.
        if (sourcePath is null)
        {
            return new OrganizationFilesResult(
                false,
                observation.Snapshot,
                OrganizationFilesSnapshot.Empty,
                "organization_file_cancelled");
        }

        // These are the same local path rules as the import route: a full path of at most 32,768
        // characters, with no NUL, ending in .rspkg in any letter case.
        if (string.IsNullOrWhiteSpace(sourcePath)
            || sourcePath.Length > 32_768
            || sourcePath.Contains('\0')
            || !Path.IsPathFullyQualified(sourcePath)
            || !string.Equals(Path.GetExtension(sourcePath), ".rspkg",
                StringComparison.OrdinalIgnoreCase))
        {
            return new OrganizationFilesResult(
                false,
                observation.Snapshot,
                OrganizationFilesSnapshot.Empty,
                "organization_import_source_path_invalid");
        }

        // Only a path that passed the checks above reaches the client, and the client's result is
        // returned as it is.
        return await client.OpenPackageAsync(sourcePath, cancellationToken).ConfigureAwait(false);
    }

    // -------------------------------------------------------------------
    // Return package (remote-assignment path: export -> website -> upload)
    // -------------------------------------------------------------------
    /// <summary>
    /// Exports the edited open layout to a fresh signed return package for the
    /// organization's website. One at a time like every other account request.
    /// </summary>
    public IAsyncRelayCommand ExportForUploadCommand { get; private set; } = null!;

    /// <summary>
    /// Only one export runs at a time. An export in progress, or any files request, disables the
    /// command.
    /// </summary>
    public bool CanExportForUpload
        => ShowExportForUpload && !IsStopping && !exportingForUpload && !filesRequestBusy;

    /// <summary>
    /// The message line is shown only when an export has left wording to display.
    /// </summary>
    public bool HasExportForUploadMessage => exportForUploadMessage is not null;

    public string ExportForUploadMessage => exportForUploadMessage ?? "";

    private void InitializeReturnPackageCommands()
    {
        // The command runs ExportForUploadAsync with no token and is gated by CanExportForUpload.
        ExportForUploadCommand = new AsyncRelayCommand(
            async () => await ExportForUploadAsync(),
            () => CanExportForUpload);
    }


    /// <summary>Operator words for an export result; null where the page shows none.</summary>
    internal static string? ExportForUploadWords(ExportForUploadResult result) => result switch
    {
        { Success: true, Sessions: var sessions, UsageRecords: var usage } =>
            OrganizationReturnProtocol.Saved(sessions, usage)
            + " " + "Upload this file once, when you are done operating offline. To keep operating offline after that, download a fresh layout file."
            + " " + "Crew assignments made on this computer stay on this computer. Record them on the website if they are needed there.",
        { ErrorMessage: "organization_return_cancelled" } =>
            "Not saved. Export again when you are ready.",
        { ErrorMessage: "auth_account_changed" } =>
            "The open layout changed before the file was saved. Export again.",
        { ErrorMessage: "account_view_closed" or "account_action_unavailable" } => null,
        { ErrorMessage: var code } =>
            OrganizationReturnProtocol.Words(code)
            ?? ("The file for upload could not be made (" + (code ?? "unknown") + ")."),
    };

    /// <summary>
    /// A file name for the return package: characters a file name cannot hold
    /// become dashes.
    /// </summary>
    internal static string SuggestedUploadFileName(string layoutName)
    {
        // The set of characters returned by GetInvalidFileNameChars depends on the platform.
        // Slash, backslash and colon are also replaced below, so the name comes out the same on
        // every system.
        char[] invalid = Path.GetInvalidFileNameChars();
        // A blank layout name becomes "Layout". Other names are trimmed only at their ends.
        string stem = string.IsNullOrWhiteSpace(layoutName) ? "Layout" : layoutName.Trim();
        // Example: "Yard: East/West" becomes "Yard- East-West".
        string sanitized = new(stem.Select(c =>
            Array.IndexOf(invalid, c) >= 0 || c is '/' or '\\' or ':' ? '-' : c).ToArray());
        // Example: "Yard: East/West" gives "Yard- East-West for upload.rspkg".
        return sanitized + " for upload.rspkg";
    }

    private static ExportForUploadResult ExportRefused(string reason)
    {
        // The refusal carries a signed-out snapshot holding the reason, a false success flag and
        // zero in both numeric positions.
        UserAccountSnapshot snapshot = new(UserAccountStatus.SignedOut, null, null, null, reason, false);
        return new ExportForUploadResult(false, snapshot, 0, reason, 0);
    }

    private void NotifyReturnPackage()
    {
        // These four surfaces plus the command cover everything the return package shows.
        foreach (string property in new[]
                 {
                     nameof(ShowExportForUpload),
                     nameof(CanExportForUpload),
                     nameof(HasExportForUploadMessage),
                     nameof(ExportForUploadMessage)
                 })
        {
            OnPropertyChanged(property);
        }

        // The export button does not re-read CanExportForUpload without this call.
        ExportForUploadCommand.NotifyCanExecuteChanged();
    }
    // ------------------------------------------------------------------
    // Cloud layout acquisition
    // ------------------------------------------------------------------

    public IAsyncRelayCommand RefreshCloudLayoutsCommand { get; private set; } = null!;
    public IAsyncRelayCommand<CloudLayoutSummary?> AcquireLayoutCommand { get; private set; } = null!;
    public IAsyncRelayCommand RetryAcquisitionCommand { get; private set; } = null!;

    /// <summary>The organization selection button's command.</summary>
    public IAsyncRelayCommand OrganizationContinueCommand { get; private set; } = null!;

    /// <summary>The layout selection button's command.</summary>
    public IAsyncRelayCommand LayoutContinueCommand { get; private set; } = null!;

    /// <summary>
    /// The organization the operator has chosen; null before one is chosen.
    /// Setting it re-evaluates the organization selection button.
    /// </summary>
    public UserOrganizationSummary? SelectedOrganization
    {
        // Reads the backing field directly, with no checks.
        get => selectedOrganization;
        set
        {
            // While stopping, a new selection is ignored. SetProperty returns false for an equal
            // value, so an unchanged selection raises nothing.
            if (IsStopping || !SetProperty(ref selectedOrganization, value))
            {
                return;
            }

            // Only the organization continue button depends on this selection, so only that
            // command is re-queried.
            OrganizationContinueCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>The catalog row the operator has chosen, if any.</summary>
    public CloudLayoutSummary? SelectedCloudLayout
    {
        get => selectedCloudLayout;
        set
        {
            // The same rules as the organization selection apply: ignored while stopping, silent
            // when unchanged.
            if (IsStopping || !SetProperty(ref selectedCloudLayout, value))
            {
                return;
            }

            // Only the layout continue button is re-queried for a new catalog row.
            LayoutContinueCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Whether the organization selection may adopt what it shows: an actual
    /// membership row has been chosen and nothing is being acquired.
    /// </summary>
    public bool CanContinueOrganization => CanChooseOrganization && !IsAcquiring
                                         && selectedOrganization is not null
                                         && organizations.Contains(selectedOrganization);

    /// <summary>
    /// Whether the layout selection may switch to, or download, what it
    /// shows - the layout catalog's chosen entry.
    /// </summary>
    public bool CanContinueLayout => CanRefreshCloudLayouts && !IsAcquiring
                                   && selectedCloudLayout is not null
                                   && acquisition.Layouts.Contains(selectedCloudLayout);

    /// <summary>
    /// The catalog rows are exposed straight from the acquisition state, with no copy made here.
    /// </summary>
    public ImmutableArray<CloudLayoutSummary> CloudLayouts => acquisition.Layouts;

    /// <summary>
    /// The list is shown only when signed in and when there is at least one row.
    /// </summary>
    public bool ShowCloudLayouts => IsSignedIn && !acquisition.Layouts.IsEmpty;

    /// <summary>
    /// An empty catalog counts as "no layouts" only after a read has finished. An empty list before
    /// the first read, or during one, shows nothing.
    /// </summary>
    public bool ShowNoCloudLayouts => IsSignedIn
                                      && acquisitionLoaded
                                      && acquisition.Layouts.IsEmpty
                                      && !acquisitionBusy;

    /// <summary>
    /// Refreshing needs a signed-in, reachable backend, no acquisition, organization or files
    /// request running, and a non-empty authorized organization.
    /// </summary>
    public bool CanRefreshCloudLayouts
        => IsSignedIn
        && CanContactBackend
        && !acquisitionBusy
        && !organizationsBusy
        && !filesRequestBusy
        && observation.Snapshot.AuthorizedOrganizationId is { } organization
        && organization != Guid.Empty;

    /// <summary>
    /// True while a layout acquisition is being read or is running, unless the
    /// page is stopping.
    /// </summary>
    public bool IsAcquiring
        => !IsStopping && (acquisitionBusy || acquisition.IsRunning);

    /// <summary>
    /// The panel stays visible after a failed stage, so the failure can still be read and retried.
    /// </summary>
    public bool ShowAcquisitionProgress
        => IsAcquiring || acquisition.Stage == OrganizationAcquisitionStage.Failed;

    /// <summary>
    /// Byte figures count only while downloading with a positive total, which also keeps
    /// AcquisitionProgress from dividing by zero.
    /// </summary>
    public bool HasAcquisitionBytes
        => acquisition.Stage == OrganizationAcquisitionStage.Downloading
           && acquisition.TotalBytes is > 0;

    public double AcquisitionProgress
    {
        get
        {
            // Outside a download with a known size, the bar reads 0 and is shown as indeterminate
            // instead.
            if (!HasAcquisitionBytes)
            {
                return 0;
            }

            // Multiplying by 100.0 does the sum in double, so large byte counts cannot overflow a
            // long. Example: 5,242,880 of 20,971,520 bytes gives 25.
            double value = acquisition.TransferredBytes * 100.0 / acquisition.TotalBytes;
            // Clamping keeps the bar between 0 and 100, even if the transferred count goes past
            // the total.
            return double.Clamp(value, 0, 100);
        }
    }

    /// <summary>
    /// The bar spins while something is being acquired but no byte total is known yet.
    /// </summary>
    public bool IsAcquisitionProgressIndeterminate => IsAcquiring && !HasAcquisitionBytes;

    /// <summary>
    /// The sized Downloading case comes before the plain one. Example: 3,145,728 of 10,485,760
    /// bytes reads "Downloading 3.0 of 10.0 MB...". The busy line appears only for stages not
    /// listed above.
    /// </summary>
    public string? AcquisitionStatusText
        => acquisition.Stage switch
        {
            OrganizationAcquisitionStage.Acknowledging =>
                "Registering this computer with your organization...",
            OrganizationAcquisitionStage.Requesting =>
                "Asking for this layout's package...",
            OrganizationAcquisitionStage.Queued =>
                "The server has queued this layout's package...",
            OrganizationAcquisitionStage.Packaging =>
                "The server is preparing this layout's package...",
            OrganizationAcquisitionStage.Downloading when acquisition.TotalBytes is > 0 =>
                $"Downloading {Megabytes(acquisition.TransferredBytes)} of "
                + $"{Megabytes(acquisition.TotalBytes)} MB...",
            OrganizationAcquisitionStage.Downloading =>
                "Downloading this layout's package...",
            OrganizationAcquisitionStage.Validating =>
                "Checking the downloaded package...",
            OrganizationAcquisitionStage.Installing =>
                "Opening the layout on this computer...",
            OrganizationAcquisitionStage.Installed =>
                "This layout is ready to use on this computer.",
            OrganizationAcquisitionStage.Failed =>
                "This layout could not be downloaded.",
            _ when acquisitionBusy => "Reading your organization's layouts...",
            _ => ""
        };

    /// <summary>
    /// Any of three sources can supply a message: a local error, a reason code, or a message from
    /// the service.
    /// </summary>
    public bool HasAcquisitionMessage => IsSignedIn
                                         && (acquisitionError is not null
                                             || acquisition.ReasonCode is not null
                                             || acquisition.OperatorMessage is not null);

    /// <summary>
    /// The service's own message comes first, then its reason code, and only then the local
    /// acquisition error.
    /// </summary>
    public string? AcquisitionMessage
        => acquisition.OperatorMessage
           ?? FriendlyAcquisitionReason(acquisition.ReasonCode ?? acquisitionError);

    /// <summary>
    /// A retry aims at the layout last requested here. If none is set it falls back to the
    /// acquisition's layout, and with neither the target is Guid.Empty, which disables retry.
    /// </summary>
    private Guid RetryTarget
        => acquisitionRequestedLayout != Guid.Empty
            ? acquisitionRequestedLayout
            : acquisition.LayoutId ?? Guid.Empty;

    /// <summary>
    /// Retry is offered only when idle, with a concrete target, and when the service allows it or a
    /// local error was recorded.
    /// </summary>
    public bool CanRetryAcquisition
        => IsSignedIn
        && CanContactBackend
        && !acquisitionBusy
        && !IsAcquiring
        && (acquisition.CanRetry || acquisitionError != null)
        && RetryTarget != Guid.Empty;

    /// <summary>
    /// The warning appears only after the state has been read and when a reason for not registering
    /// is known.
    /// </summary>
    public bool ShowInstallNotRegistered
        => IsSignedIn && acquisitionLoaded
           && !acquisition.InstallRegistered
           && acquisition.InstallReason is not null;

    /// <summary>
    /// When not registered and a reason is known, that reason's friendly wording is appended;
    /// otherwise the sentence simply ends.
    /// </summary>
    public string? InstallRegistrationText
        => acquisition.InstallRegistered
            ? "This computer is registered with your organization."
            : "This computer is not registered with your organization yet, so its downloaded layouts are not tied to it"
              + (acquisition.InstallReason is { } reason
                     ? ". " + FriendlyAcquisitionReason(reason)
                     : ".");

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal. The separator follows the current culture, so
    /// 1.5 shows as "1,5" in some locales.
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1_048_576.0).ToString("0.0");

}
