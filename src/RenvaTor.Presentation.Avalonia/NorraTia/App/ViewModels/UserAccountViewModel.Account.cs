using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The account and files layer of the account surface: who is signed in, which organization
/// files are mounted, the page shown, and the files requests (refresh, organization, layout,
/// import) that every other panel's gates build on.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private string selectedOrganizationName = "";
    private string? operationError;
    private bool exportingForUpload;
    private string? exportForUploadMessage;
    private string? demoRailroadMessage;
    private Task? firstRunProbe;
    private Task? hardwareConnectionsOperation;
    private string? hardwareConnectionsMessage;

    /// <summary>Signed in to the cloud account (a package operator is not).</summary>
    public bool IsSignedIn => !IsStopping && observation.Snapshot.Status == UserAccountStatus.SignedIn;

    /// <summary>Operating a package opened from a file, without a cloud sign-in.</summary>
    public bool IsPackageOperator => !IsStopping && observation.Snapshot.IsPackageOperator();

    /// <summary>The backend answers and an instance is known.</summary>
    public bool CanContactBackend => !IsStopping && observation.IsConnected && observation.RuntimeInstanceId is not null;

    /// <summary>An account call or a request of this view is in flight.</summary>
    public bool IsBusy => observation.IsBusy || requestBusy || BusyCount > 0;

    /// <summary>The mounted files belong to the organization the account is authorized for now.</summary>
    public bool ShowMountedFiles =>
        !IsStopping
        && observation.Snapshot.OperatesLocally()
        && files.MountId is not null
        && files.OrganizationId is { } organization
        && organization == observation.Snapshot.AuthorizedOrganizationId;

    /// <summary>A layout of the mounted files is selected, so the surfaces that work on a layout may run.</summary>
    public bool HasOpenLayout => ShowMountedFiles && files.SelectedLayoutId is { } layout
        && !files.Layouts.IsDefault && files.Layouts.Any(row => row.LayoutId == layout);

    public ImmutableArray<OrganizationFileLayout> FileLayouts =>
        ShowMountedFiles && !files.Layouts.IsDefault ? files.Layouts : ImmutableArray<OrganizationFileLayout>.Empty;

    public bool IsFilesBusy => !IsStopping && (filesRequestBusy || packageOpening || files.IsChanging);

    public bool CanRefreshFiles =>
        !IsStopping && CanContactBackend && observation.Snapshot.OperatesLocally() && !IsFilesBusy && !observation.IsBusy;

    public bool CanChooseOrganization =>
        CanRefreshFiles && !organizationsBusy && observation.Snapshot.AuthorizedOrganizationId is { } organization
        && organization != Guid.Empty;

    public bool ShowNoFileLayouts => ShowMountedFiles && filesLoaded && FileLayouts.IsEmpty && !IsFilesBusy;

    public string FilesMessage => operationError is { Length: > 0 } failed ? DescribeFilesReason(failed)
        : filesError is { Length: > 0 } warning ? DescribeFilesReason(warning) : "";

    public bool HasFilesMessage => FilesMessage.Length > 0;

    public string SelectedOrganizationText =>
        observation.Snapshot.AuthorizedOrganizationId is not { } organization || organization == Guid.Empty
            ? "No organization selected."
            : "Organization: " + (organizations.IsDefault ? null : organizations.FirstOrDefault(row => row.OrganizationId == organization)?.Name
                ?? (selectedOrganizationName.Length > 0 ? selectedOrganizationName : "current organization"));

    public string SelectedFileLayoutText =>
        HasOpenLayout && files.Layouts.FirstOrDefault(row => row.LayoutId == files.SelectedLayoutId)?.Name is { Length: > 0 } name
            ? "Layout: " + name
            : "No layout selected.";

    public string FilesStatusText =>
        IsFilesBusy ? "Reading organization files..."
        : !ShowMountedFiles ? "No organization files are mounted."
        : FileLayouts.Length == 1 ? "1 layout available." : FileLayouts.Length + " layouts available.";

    public IAsyncRelayCommand RefreshFilesCommand { get; private set; } = null!;
    public IAsyncRelayCommand<UserOrganizationSummary?> SelectOrganizationCommand { get; private set; } = null!;
    public IAsyncRelayCommand<OrganizationFileLayout?> SelectFileLayoutCommand { get; private set; } = null!;

    private void InitializeFilesCommands()
    {
        RefreshFilesCommand = new AsyncRelayCommand(
            () => BeginFilesAsync(FileAction.Refresh, null, null, CancellationToken.None), () => CanRefreshFiles);
        SelectOrganizationCommand = new AsyncRelayCommand<UserOrganizationSummary?>(
            row => BeginFilesAsync(FileAction.Organization, row?.OrganizationId, null, CancellationToken.None),
            row => CanChooseOrganization && row is not null);
        SelectFileLayoutCommand = new AsyncRelayCommand<OrganizationFileLayout?>(
            row => BeginFilesAsync(FileAction.Layout, row?.LayoutId, files.CatalogRevision, CancellationToken.None),
            row => CanRefreshFiles && ShowMountedFiles && row is not null);
        OpenFileCommand = new AsyncRelayCommand(() => OpenFileAsync(), () => CanOpenFile);
    }

    /// <summary>
    /// Signs the account out through the account client (the root's Sign out entry); the view then shows
    /// the client's new observation.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        if (IsStopping) return;
        using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
        try
        {
            await client.SignOutAsync(cancelled.Token);
        }
        catch (OperationCanceledException)
        {
        }
        if (!IsStopping) ApplyCurrent();
    }

    /// <summary>
    /// Runs one files request. Its answer is adopted only while the same backend, user and files
    /// identity still stand; otherwise it is reported as an account change and nothing is shown.
    /// </summary>
    private async Task<OrganizationFilesResult> BeginFilesAsync(
        FileAction action, Guid? layoutId, long? catalogRevision, CancellationToken cancellationToken)
    {
        if (IsStopping)
        {
            return new OrganizationFilesResult(false, observation.Snapshot, files, "account_stopping");
        }
        ApplyCurrent();
        if (!CanRefreshFiles
            || action == FileAction.Organization && layoutId is null
            || action == FileAction.Layout && (layoutId is null || files.MountId is null)
            || action == FileAction.Import && !CanOpenFile)
        {
            return new OrganizationFilesResult(false, observation.Snapshot, files, "account_action_unavailable");
        }
        UserAccountObservation requestedAccount = observation;
        OrganizationFilesSnapshot requestedFiles = files;
        long requestedVersion = filesIdentityVersion;
        filesRequestBusy = true;
        operationError = null;
        NotifyFilesState();
        OrganizationFilesResult result;
        try
        {
            using CancellationTokenSource cancelled = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
            result = action switch
            {
                FileAction.Refresh => await client.GetOrganizationFilesAsync(cancelled.Token),
                FileAction.Organization => await client.SelectOrganizationAsync(layoutId!.Value, cancelled.Token),
                FileAction.Layout when catalogRevision is { } revision && revision != requestedFiles.CatalogRevision =>
                    new OrganizationFilesResult(false, requestedAccount.Snapshot, requestedFiles, "organization_files_request_invalid"),
                FileAction.Layout => await client.SelectLayoutAsync(requestedFiles.MountId!.Value, layoutId!.Value, cancelled.Token),
                _ => await PickAndImportFileAsync(requestedAccount, requestedFiles, requestedVersion, cancelled.Token),
            };
        }
        catch (OperationCanceledException)
        {
            result = new OrganizationFilesResult(false, requestedAccount.Snapshot, requestedFiles,
                IsStopping ? "account_view_closed" : "cancelled");
        }
        catch (Exception)
        {
            result = new OrganizationFilesResult(false, requestedAccount.Snapshot, requestedFiles, "account_outcome_uncertain");
        }
        filesRequestBusy = false;
        if (IsStopping)
        {
            return new OrganizationFilesResult(false, result.Account, result.Files, "account_view_closed");
        }
        ApplyCurrent();
        if (requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requestedAccount, observation))
        {
            result = new OrganizationFilesResult(false, observation.Snapshot, files, "auth_account_changed");
        }
        else if (result.Success)
        {
            files = result.Files;
            filesLoaded = true;
            filesError = result.Files.Warning;
            landingPending = false;
            if (action == FileAction.Layout || action == FileAction.Import)
            {
                CompleteLayoutFlow();
            }
        }
        else
        {
            if (result.Files.OrganizationId == observation.Snapshot.AuthorizedOrganizationId && result.Files.MountId is not null)
            {
                files = result.Files;
            }
            operationError = result.ErrorMessage ?? "organization_files_unavailable";
            landingPending = false;
        }
        NotifyState();
        return result;
    }

    /// <summary>A layout was chosen or delivered: the layout page gives way to the summary.</summary>
    private void CompleteLayoutFlow()
    {
        if (pageChoice is AccountPage.Organization or AccountPage.Layout)
        {
            pageChoice = null;
        }
        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows a page. An explicit choice holds until another is made or the account changes.</summary>
    public void ShowPage(AccountPage page, bool closeBeforeLoad = true)
    {
        if (IsStopping)
        {
            return;
        }
        pageChoice = closeBeforeLoad || pageChoice is null ? page : pageChoice;
        NotifyState();
        BeginLandingRead();
    }

    /// <summary>
    /// The return package is offered for a layout of the mounted files while signed in, when the
    /// backend can export one and the head can pick where to save it.
    /// </summary>
    public bool ShowExportForUpload =>
        IsSignedIn && HasOpenLayout && saveUploadPicker is not null && client is IOrganizationReturnClient;

    /// <summary>The same backend and signed-in user, whatever the organization.</summary>
    private static bool SameDirectoryAccount(UserAccountObservation requested, UserAccountObservation current) =>
        requested.RuntimeInstanceId == current.RuntimeInstanceId
        && requested.Snapshot.Status == current.Snapshot.Status
        && requested.Snapshot.UserId == current.Snapshot.UserId;

    /// <summary>The same backend, user and organization, for an account that operates locally.</summary>
    internal static bool SameLocalAccount(UserAccountObservation requested, UserAccountObservation current) =>
        requested.Snapshot.OperatesLocally() && current.Snapshot.OperatesLocally()
        && SameSignedInFilesUser(requested, current);
}
