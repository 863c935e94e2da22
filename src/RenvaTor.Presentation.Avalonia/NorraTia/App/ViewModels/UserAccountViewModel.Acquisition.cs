/*
 * Runs the account view's organization-open, cloud-layout refresh and layout-acquisition requests,
 * and keeps their results on screen. Each public entry point funnels into BeginAcquisitionAsync,
 * which admits one operation at a time under gate and returns a task that ExecuteAcquisitionAsync
 * completes. That method starts the client request in one dispatcher pass, awaits it off the
 * dispatcher, then applies or discards the answer in a second pass, depending on whether the same
 * signed-in session still holds. While a transfer runs, one polling loop keeps the snapshot
 * current. The guided run-page flags and texts are derived from guidedStep, guidedKind and the
 * physical-operations state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Builds the five acquisition commands. NotifyAcquisitionState re-raises their
    /// CanExecuteChanged after acquisition state changes, so the predicates are read again then.
    /// </summary>
    private void InitializeAcquisitionCommands()
    {
        RefreshCloudLayoutsCommand = new AsyncRelayCommand(
            async () => await RefreshCloudLayoutsAsync(),
            () => CanRefreshCloudLayouts);
        // The row parameter is forwarded with row!, so a null row reaches AcquireLayoutAsync and
        // gets a rejected result, although CanAcquireLayout already reports false for null.
        AcquireLayoutCommand = new AsyncRelayCommand<CloudLayoutSummary?>(
            async row => await AcquireLayoutAsync(row!),
            CanAcquireLayout);
        RetryAcquisitionCommand = new AsyncRelayCommand(
            async () => await RetryAcquisitionAsync(),
            () => CanRetryAcquisition);
        OrganizationContinueCommand = new AsyncRelayCommand(
            async () => await OpenSelectedOrganizationAsync(),
            () => CanContinueOrganization);
        LayoutContinueCommand = new AsyncRelayCommand(
            async () => await AcquireSelectedLayoutAsync(),
            () => CanContinueLayout);
    }

    /// <summary>
    /// Reads the selectedOrganization field at call time; when nothing is selected,
    /// OpenOrganizationAsync answers with a rejection instead of starting a request.
    /// </summary>
    public Task<OrganizationAcquisitionResult> OpenSelectedOrganizationAsync(
        CancellationToken cancellationToken = default) =>
        OpenOrganizationAsync(selectedOrganization, cancellationToken);

    public Task<OrganizationAcquisitionResult> OpenOrganizationAsync(
        UserOrganizationSummary organization,
        CancellationToken cancellationToken = default)
    {
        // A null organization never reaches the gate or the busy check; the caller gets the
        // current account and acquisition snapshots back unchanged.
        if (organization is not null)
        {
            return BeginAcquisitionAsync(
                AcquisitionAction.OpenOrganization,
                organization.OrganizationId,
                cancellationToken);
        }

        OrganizationAcquisitionResult rejected =
            new(false, observation.Snapshot, acquisition, "auth_organization_request_invalid");

        return Task.FromResult(rejected);
    }

    public Task<OrganizationAcquisitionResult> AcquireSelectedLayoutAsync(
        CancellationToken cancellationToken = default) =>
        AcquireLayoutAsync(selectedCloudLayout, cancellationToken);

    /// <summary>
    /// The row must belong to the current snapshot's Layouts, so a row kept from a catalog that has
    /// since been replaced or cleared cannot be acquired.
    /// </summary>
    private bool CanAcquireLayout(CloudLayoutSummary? row) =>
        CanRefreshCloudLayouts &&
        !IsAcquiring &&
        row is not null &&
        acquisition.Layouts.Contains(row);

    /// <summary>
    /// Refresh passes Guid.Empty because it targets no layout; ExecuteAcquisitionAsync takes the
    /// organization from the authorized organization id.
    /// </summary>
    public Task<OrganizationAcquisitionResult> RefreshCloudLayoutsAsync(
        CancellationToken cancellationToken = default) =>
        BeginAcquisitionAsync(
            AcquisitionAction.Refresh,
            Guid.Empty,
            cancellationToken);

    public Task<OrganizationAcquisitionResult> AcquireLayoutAsync(
        CloudLayoutSummary row,
        CancellationToken cancellationToken = default)
    {
        // A null row is answered immediately, without touching gate or the in-flight operation.
        if (row is not null)
        {
            return BeginAcquisitionAsync(
                AcquisitionAction.Acquire,
                row.LayoutId,
                cancellationToken);
        }

        OrganizationAcquisitionResult rejected =
            new(false, observation.Snapshot, acquisition, "organization_files_request_invalid");

        return Task.FromResult(rejected);
    }

    /// <summary>
    /// Re-issues the acquisition of the layout whose request
    /// produced the current message.
    /// </summary>
    public Task<OrganizationAcquisitionResult> RetryAcquisitionAsync(
        CancellationToken cancellationToken = default) =>
        BeginAcquisitionAsync(
            AcquisitionAction.Acquire,
            RetryTarget,
            cancellationToken);

    /// <summary>
    /// Admission point for every acquisition action. The caller's token is checked before the lock,
    /// so an already-cancelled call throws rather than returning a result. Under gate, a stopping
    /// view gets a closed result with an empty snapshot, and a second call while one runs gets a
    /// busy result with the current snapshot.
    /// </summary>
    private Task<OrganizationAcquisitionResult> BeginAcquisitionAsync(
        AcquisitionAction action,
        Guid layoutId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (gate)
        {
            if (stopping)
            {
                return Task.FromResult(
                    new OrganizationAcquisitionResult(
                        false,
                        observation.Snapshot,
                        OrganizationAcquisitionSnapshot.Empty,
                        "account_view_closed"));
            }

            if (acquisitionOperation is not null)
            {
                return Task.FromResult(new OrganizationAcquisitionResult(
                    false,
                    observation.Snapshot,
                    acquisition,
                    "organization_acquisition_busy"));
            }

            // RunContinuationsAsynchronously matters because the source is completed inside lock
            // (gate); without it, awaiting callers could run inline while the lock is held.
            TaskCompletionSource<OrganizationAcquisitionResult> completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before the worker starts, so a concurrent BeginAcquisitionAsync sees the
            // operation as busy and the polling loop leaves the panel to this command.
            acquisitionOperation = completion.Task;
            // Discarded on purpose: the worker catches its own failures and completes the source
            // in its finally block.
            _ = ExecuteAcquisitionAsync(action, layoutId, completion);

            // WaitAsync ties only the caller's wait to its token; cancelling abandons the wait,
            // while the request itself runs on stop.Token and still clears acquisitionOperation
            // when it ends.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    private async Task ExecuteAcquisitionAsync(
        AcquisitionAction action,
        Guid layoutId,
        TaskCompletionSource<OrganizationAcquisitionResult> completion)
    {
        OrganizationAcquisitionResult result;
        // The name chosen for the open, captured before any await.
        string? chosenName = action == AcquisitionAction.OpenOrganization
            ? organizations.FirstOrDefault(row => row.OrganizationId == layoutId)?.Name
            : null;
        // These three stay null, -1 and null when the first dispatcher pass declines to start. The
        // second pass reads a null request as "never started".
        UserAccountObservation? requestedAccount = null;
        long requestedVersion = -1;
        Task<OrganizationAcquisitionResult>? request = null;

        try
        {
            // First dispatcher pass. It re-checks on the UI thread that the action can start now,
            // because state may have moved since the command's CanExecute. It then marks the panel
            // busy and only creates the client task; the request is awaited after the pass, off
            // the dispatcher.
            await UiDispatch.PostTracked(() =>
            {
                // A stopping view, or a client without acquisition support, leaves request null,
                // which later becomes "account_action_unavailable".
                if (IsStopping ||
                    client is not IOrganizationAcquisitionClient acquisitionClient)
                {
                    return;
                }

                // ApplyCurrent runs before the checks below, which read observation and the Can
                // flags.
                ApplyCurrent();

                // Acquire and OpenOrganization need a non-empty id and no acquisition in progress,
                // so a retry whose RetryTarget is Guid.Empty never starts. Refresh only checks
                // CanRefreshCloudLayouts.
                bool startable = action switch
                {
                    AcquisitionAction.Acquire =>
                        CanRefreshCloudLayouts && !IsAcquiring && layoutId != Guid.Empty,
                    AcquisitionAction.OpenOrganization =>
                        CanChooseOrganization && !IsAcquiring && layoutId != Guid.Empty,
                    _ => CanRefreshCloudLayouts
                };

                if (!startable)
                {
                    return;
                }

                // For an open, the id argument is the organization itself; the other actions act
                // on the authorized organization, and with none authorized nothing is sent.
                Guid organizationId =
                    action == AcquisitionAction.OpenOrganization
                        ? layoutId
                        : observation.Snapshot.AuthorizedOrganizationId ?? Guid.Empty;
                if (organizationId == Guid.Empty)
                {
                    return;
                }

                // Recording the observation and files identity version here lets the second pass
                // detect an answer that arrives after a sign-out or user switch.
                requestedAccount = observation;
                requestedVersion = filesIdentityVersion;
                acquisitionError = null;
                acquisitionBusy = true;
                if (action == AcquisitionAction.Acquire)
                {
                    // Remembered before the exchange so a
                    // failed request can still retry the
                    // right package.
                    acquisitionRequestedLayout = layoutId;
                }
                if (action == AcquisitionAction.OpenOrganization)
                {
                    // Opening another organization invalidates
                    // the layout catalog of the previous one.
                    ClearAcquisitionCatalog();
                }
                // NotifyState lets the UI show the busy state before the request starts;
                // IsStopping is checked again afterwards because the view may begin stopping in
                // between.
                NotifyState();

                if (IsStopping)
                {
                    return;
                }

                // Requests run on stop.Token, the view's lifetime token, not the caller's.
                // Stopping the view therefore surfaces as OperationCanceledException and
                // "account_request_interrupted".
                request = action switch
                {
                    AcquisitionAction.Acquire =>
                        acquisitionClient.AcquireLayoutAsync(
                            organizationId, layoutId, stop.Token),
                    AcquisitionAction.OpenOrganization =>
                        acquisitionClient.OpenOrganizationAsync(
                            organizationId, stop.Token),
                    _ => acquisitionClient.RefreshCloudLayoutsAsync(
                            organizationId, stop.Token)
                };
            }).ConfigureAwait(false);

            result = request is null
                ? new OrganizationAcquisitionResult(
                    false,
                    ReadCurrent().Snapshot,
                    OrganizationAcquisitionSnapshot.Empty,
                    "account_action_unavailable")
                : await request.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and any other failure both become a failed result with an empty
            // acquisition snapshot, so no exception escapes to the completion source.
            result = new OrganizationAcquisitionResult(
                false,
                ReadCurrent().Snapshot,
                OrganizationAcquisitionSnapshot.Empty,
                "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new OrganizationAcquisitionResult(
                false,
                ReadCurrent().Snapshot,
                OrganizationAcquisitionSnapshot.Empty,
                "organization_acquisition_unavailable");
        }

        try
        {
        // Second dispatcher pass: applies, rewrites or discards the result. When the view is
        // stopping it returns before touching state, and the finally still completes the caller.
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping)
            {
                return;
            }

            ApplyCurrent();
            // Busy is cleared ahead of all branches, so success, failure and account-change paths
            // all leave the panel idle.
            acquisitionBusy = false;
            UserAccountObservation current = ReadCurrent();

            // A request that never started keeps the panel and shows its own message. Any sign
            // the answer belongs to another session discards it: the files identity version moved
            // on, the signed-in user differs from the one recorded, or the answer's account
            // snapshot is not the current one.
            if (request is null)
            {
                acquisitionError = result.ErrorMessage;
            }
            else if (requestedAccount is null ||
                requestedVersion != filesIdentityVersion ||
                !SameSignedInFilesUser(requestedAccount, observation) ||
                !SameSignedInFilesUser(requestedAccount, current) ||
                result.Account != observation.Snapshot)
            {
                // ClearAcquisition also drops the selected organization and layout. The returned
                // result is rewritten so the caller also sees "auth_account_changed", but the
                // message is shown only if someone is still signed in.
                ClearAcquisition();
                result = new OrganizationAcquisitionResult(
                    false,
                    observation.Snapshot,
                    OrganizationAcquisitionSnapshot.Empty,
                    "auth_account_changed");

                if (IsSignedIn)
                {
                    acquisitionError = "auth_account_changed";
                }
            }
            else if (result.Success)
            {
                // Captured before acquisition is replaced, so the follow-up steps run only on a
                // transition into Completed. For example, Running to Completed refreshes files and
                // ends the layout flow, while Completed to Completed does not.
                bool wasCompleted =
                    acquisition.Stage == OrganizationAcquisitionStage.Completed;
                acquisition = result.Acquisition;
                acquisitionLoaded = true;
                acquisitionError = null;
                PreselectLayout();
                // chosenName was looked up before any await; an empty or missing name keeps the
                // previous organization name.
                if (chosenName is { Length: > 0 })
                {
                    selectedOrganizationName = chosenName;
                }
                if (action == AcquisitionAction.OpenOrganization)
                {
                    pageChoice = AccountPage.Layout;
                }
                if (action == AcquisitionAction.Acquire &&
                    !wasCompleted &&
                    acquisition.Stage == OrganizationAcquisitionStage.Completed)
                {
                    if (CanRefreshFiles)
                    {
                        RefreshFilesCommand.Execute(null);
                    }
                    CompleteLayoutFlow();
                }
            }
            else
            {
                // A failed answer still shows its snapshot when it belongs to the authorized
                // organization; a snapshot for any other organization is ignored.
                if (result.Acquisition.OrganizationId ==
                        observation.Snapshot.AuthorizedOrganizationId)
                {
                    acquisition = result.Acquisition;
                    acquisitionLoaded = true;
                }
                acquisitionError =
                    result.ErrorMessage ?? "organization_acquisition_unavailable";
                // A failed open of the organization that is already authorized still moves to the
                // layout page, where the error message appears.
                if (action == AcquisitionAction.OpenOrganization &&
                    observation.Snapshot.AuthorizedOrganizationId == layoutId)
                {
                    pageChoice = AccountPage.Layout;
                }
            }

            // Polling starts only after state is published; it returns at once unless the new
            // snapshot is running and no earlier poll is still active.
            NotifyState();
            // A transfer still running keeps being observed.
            StartAcquisitionPollingLocked();
            // A successful open refreshes files after polling has been started; the Acquire path
            // refreshed files earlier, inside its success branch.
            if (action == AcquisitionAction.OpenOrganization &&
                result.Success &&
                CanRefreshFiles)
            {
                RefreshFilesCommand.Execute(null);
            }
        }).ConfigureAwait(false);
        }
        catch
        {
            // The completion below must still release the busy state.
        }
        finally
        {
            // Clearing the operation and completing the source under the same lock means any call
            // admitted after this sees no operation in flight. The caller receives the final,
            // possibly rewritten, result.
            lock (gate)
            {
                acquisitionOperation = null;
                completion.TrySetResult(result);
            }
        }
    }

    /// <summary>
    /// Starts observing a running acquisition unless an
    /// observation is already in progress. Observed bytes are
    /// display state only.
    /// </summary>
    private void StartAcquisitionPollingLocked()
    {
        // Expects acquisitionPollingTask to hold a task, a completed one when idle; a running
        // snapshot with an unfinished poll does not start a second loop.
        if (!acquisition.IsRunning || !acquisitionPollingTask.IsCompleted)
        {
            return;
        }

        acquisitionPollingTask = PollAcquisitionAsync();
    }

    /// <summary>
    /// Waits first, then observes, then applies the answer on the dispatcher. The loop ends on
    /// stop.Token cancellation, a missing client, any exception, or an observed answer that failed
    /// or is no longer running.
    /// </summary>
    private async Task PollAcquisitionAsync()
    {
        bool keepPolling;
        do
        {
            try
            {
                await Task.Delay(AcquisitionPollInterval, stop.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (client is not IOrganizationAcquisitionClient acquisitionClient)
            {
                return;
            }

            OrganizationAcquisitionResult observed;
            try
            {
                observed = await acquisitionClient
                    .ObserveAcquisitionAsync(stop.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }

            // keepPolling is set inside the callback from the observed answer before any early
            // return, so an answer that is not applied can still end the loop.
            keepPolling = true;
            try
            {
                await UiDispatch.PostTracked(() =>
                {
                    keepPolling = observed.Success && observed.Acquisition.IsRunning;
                    if (IsStopping || !observed.Success)
                    {
                        return;
                    }

                    ApplyCurrent();
                    UserAccountObservation current = ReadCurrent();
                    // An answer for another signed-in user is not applied, but the loop still
                    // follows keepPolling.
                    if (!SameSignedInFilesUser(observation, current))
                    {
                        return;
                    }

                    if (acquisitionOperation is not null)
                    {
                        // A command owns the panel and applies
                        // its own answer when it completes.
                        return;
                    }

                    // A finished view that lists layouts or carries a reason code is left
                    // untouched, so a poll never overwrites a result a command just applied.
                    if (acquisition.IsRunning ||
                        (acquisition.Layouts.Length == 0 &&
                            acquisition.ReasonCode is null))
                    {
                        // Keep the current running view
                        // (bytes update), but never replace
                        // the idle cloud empty state with
                        // nothing.
                        acquisition = observed.Acquisition;
                        acquisitionLoaded = true;
                        NotifyAcquisitionState();
                    }
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }
        }
        while (keepPolling);
    }

    /// <summary>
    /// Full reset used when the account changed: it clears the catalog, error and retry target, and
    /// both selections, including the organization.
    /// </summary>
    private void ClearAcquisition()
    {
        acquisition = OrganizationAcquisitionSnapshot.Empty;
        acquisitionLoaded = false;
        acquisitionError = null;
        acquisitionRequestedLayout = Guid.Empty;
        selectedCloudLayout = null;
        selectedOrganization = null;
    }

    /// <summary>
    /// Keeps the current layout selection while it is still in the catalog; otherwise it picks the
    /// first row, or null when the catalog is empty.
    /// </summary>
    private void PreselectLayout()
    {
        if (selectedCloudLayout is not null &&
            acquisition.Layouts.Contains(selectedCloudLayout))
        {
            return;
        }

        selectedCloudLayout =
            acquisition.Layouts.IsEmpty ? null : acquisition.Layouts[0];
    }


    /// <summary>
    /// Keeps a still-listed selection; otherwise it prefers the home organization, then the
    /// authorized one, then the first row, and yields null for an empty list.
    /// </summary>
    internal void PreselectOrganization()
    {
        if (selectedOrganization is not null &&
            organizations.Contains(selectedOrganization))
        {
            return;
        }

        selectedOrganization =
            organizations.FirstOrDefault(row => row.IsHome) ??
            organizations.FirstOrDefault(
                row => row.OrganizationId ==
                    observation.Snapshot.AuthorizedOrganizationId) ??
            organizations.FirstOrDefault();
    }

    /// <summary>
    /// Unlike ClearAcquisition, this keeps selectedOrganization and acquisitionError, since it runs
    /// while a new organization is being opened.
    /// </summary>
    private void ClearAcquisitionCatalog()
    {
        acquisition = OrganizationAcquisitionSnapshot.Empty;
        acquisitionLoaded = false;
        acquisitionRequestedLayout = Guid.Empty;
        selectedCloudLayout = null;
    }

    /// <summary>
    /// Raises change notifications for every acquisition-derived property, re-evaluates all five
    /// acquisition commands' CanExecute, then refreshes the demo railroad state.
    /// </summary>
    private void NotifyAcquisitionState()
    {
        foreach (string property in new[]
        {
            nameof(CloudLayouts),
            nameof(ShowCloudLayouts),
            nameof(ShowNoCloudLayouts),
            nameof(CanRefreshCloudLayouts),
            nameof(IsAcquiring),
            nameof(ShowAcquisitionProgress),
            nameof(HasAcquisitionBytes),
            nameof(AcquisitionProgress),
            nameof(IsAcquisitionProgressIndeterminate),
            nameof(AcquisitionStatusText),
            nameof(HasAcquisitionMessage),
            nameof(AcquisitionMessage),
            nameof(CanRetryAcquisition),
            nameof(ShowInstallNotRegistered),
            nameof(InstallRegistrationText),
            nameof(SelectedOrganization),
            nameof(SelectedCloudLayout),
            nameof(CanContinueOrganization),
            nameof(CanContinueLayout)
        })
        {
            OnPropertyChanged(property);
        }
        RefreshCloudLayoutsCommand.NotifyCanExecuteChanged();
        AcquireLayoutCommand.NotifyCanExecuteChanged();
        RetryAcquisitionCommand.NotifyCanExecuteChanged();
        OrganizationContinueCommand.NotifyCanExecuteChanged();
        LayoutContinueCommand.NotifyCanExecuteChanged();
        NotifyDemoRailroadState();
    }

    // ---------------- guided session surface ----------------

    public IRelayCommand<string> GuidedStepCommand { get; private set; } = null!;
    public IRelayCommand<string> GuidedKindCommand { get; private set; } = null!;
    public IRelayCommand<string> GuidedInputCommand { get; private set; } = null!;
    public IRelayCommand OpenRunGuideCommand { get; private set; } = null!;
    public IAsyncRelayCommand GuidedRefreshCommand { get; private set; } = null!;
    public IAsyncRelayCommand GuidedNextCommand { get; private set; } = null!;
    public IAsyncRelayCommand GuidedStartSessionCommand { get; private set; } = null!;

    /// <summary>
    /// Steps run 0 to 5: connection, preparation, train, ownership, throttle, drive; steps 3 and
    /// above all count as the control step.
    /// </summary>
    public int GuidedStep => guidedStep;

    /// <summary>
    /// Off the run page only the legacy model is exposed. On it, for any guidedStep of 0 or more,
    /// exactly one of the four step models is this instance; guidedStep 4, for example, yields only
    /// GuidedControlModel.
    /// </summary>
    public UserAccountViewModel? GuidedLegacyModel => IsRunPage ? null : this;
    public UserAccountViewModel? GuidedConnectionsModel => IsRunPage && GuidedConnectionStep ? this : null;
    public UserAccountViewModel? GuidedPreparationModel => IsRunPage && GuidedPreparationStep ? this : null;
    public UserAccountViewModel? GuidedTrainModel => IsRunPage && GuidedTrainStep ? this : null;
    public UserAccountViewModel? GuidedControlModel => IsRunPage && GuidedControlStep ? this : null;
    public bool GuidedConnectionStep => guidedStep == 0;
    public bool GuidedPreparationStep => guidedStep == 1;
    public bool GuidedTrainStep => guidedStep == 2;
    public bool GuidedOwnershipStep => guidedStep == 3;
    /// <summary>
    /// The session-kind choice appears at the ownership step only when physical control needs no
    /// measurements.
    /// </summary>
    public bool GuidedShowSessionKind => GuidedOwnershipStep && !PhysicalControlNeedsMeasurements;
    public bool GuidedThrottleStep => guidedStep == 4;
    public bool GuidedDriveStep => guidedStep == 5;
    public bool GuidedControlStep => guidedStep >= 3;

    public bool GuidedShowClaim => !IsRunPage || GuidedOwnershipStep;
    /// <summary>
    /// The cab panel shows on the throttle step only for the "cab" and "withrottle" inputs; off the
    /// run page it always shows.
    /// </summary>
    public bool GuidedShowCab =>
        !IsRunPage || (GuidedThrottleStep && guidedInput is "cab" or "withrottle");
    public bool GuidedShowDrive =>
        !IsRunPage || (GuidedDriveStep && GuidedSessionActive);
    public bool GuidedShowStartupDetails => !IsRunPage || HasPhysicalStartup;

    /// <summary>
    /// False until physical operations have been observed at least once, whatever the cached status
    /// says.
    /// </summary>
    public bool GuidedSessionActive =>
        physicalOperationsObserved &&
        physicalOperations is { Status: "active" };

    public bool GuidedCanChooseKind =>
        !GuidedSessionActive && !IsStopping && !physicalOperationsBusy;

    /// <summary>
    /// Starting needs a chosen kind, permission to start physical operations, an observed control
    /// state and ownership of the control train.
    /// </summary>
    public bool GuidedCanStartSession =>
        guidedKind is not null &&
        CanStartPhysicalOperations &&
        controlObserved &&
        OwnsControlTrain;

    public bool GuidedCanNavigate =>
        !IsStopping && !IsBusy && !guidedRefreshing;

    /// <summary>
    /// Refresh is refused while any request family of the view is busy, so a guided refresh never
    /// overlaps another request.
    /// </summary>
    public bool GuidedCanRefresh =>
        IsRunPage &&
        !guidedRefreshing &&
        !IsStopping &&
        !IsBusy &&
        !filesRequestBusy &&
        !hardwareConnectionsBusy &&
        !hardwareRuntimeBusy &&
        !physicalStartupBusy &&
        !controlBusy &&
        !controlSafetyBusy &&
        !physicalOperationsBusy &&
        !cabBusy;

    /// <summary>
    /// Before the session starts the text follows the local guidedKind choice; once active it
    /// follows physicalOperations.Profile, and any profile other than "Arcade" reads as formal
    /// operations.
    /// </summary>
    public string GuidedKindText
    {
        get
        {
            if (!GuidedSessionActive)
            {
                return guidedKind switch
                {
                    "Arcade" =>
                        "Arcade pickup selected. No formal jobs or roles are required.",
                    "OperatingSession" =>
                        "Formal operations selected. Assigned jobs and their requirements apply.",
                    _ =>
                        "Choose Arcade pickup or formal operations. This choice is fixed once the session starts."
                };
            }

            return physicalOperations.Profile == "Arcade"
                ? "Arcade pickup is active."
                : "Formal operating session is active.";
        }
    }

    /// <summary>
    /// The button label depends only on guidedKind; with no kind chosen it asks for a choice.
    /// </summary>
    public string GuidedStartText =>
        guidedKind switch
        {
            "OperatingSession" => "Start operating session",
            "Arcade" => "Start Arcade pickup",
            _ => "Choose a session kind above"
        };
}
