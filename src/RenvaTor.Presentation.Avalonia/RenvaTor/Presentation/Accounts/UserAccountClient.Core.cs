using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Hosting;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The client's core: one <see cref="Session"/> per connected backend instance (Begin opens it,
/// Retire closes and drains it), the observation and its Changed notification, and the account
/// calls (restore, login, sign-out, prior-session acknowledgement) every other piece builds on.
/// </summary>
internal sealed partial class UserAccountClient
{
    /// <summary>A bound on any one backend answer the transport buffers.</summary>
    internal const int MaximumResponseBytes = 4 * 1024 * 1024;

    /// <param name="verifyConnection">
    /// Run outside the gate before each call and after each transport wait: the connection owner
    /// closes a run whose process is gone, so no call talks to a stale endpoint.
    /// </param>
    public UserAccountClient(Action verifyConnection)
        : this(verifyConnection, TimeSpan.FromSeconds(12), TimeSpan.FromSeconds(5))
    {
    }

    internal UserAccountClient(Action verifyConnection, TimeSpan timeout, TimeSpan interval)
    {
        ArgumentNullException.ThrowIfNull(verifyConnection);
        this.verifyConnection = verifyConnection;
        this.timeout = timeout;
        this.interval = interval;
        // Every worker slot starts as a finished task: the requests chain onto them and the drains return them.
        acquisitionWorker = cloudCatalogWorker = notificationWorker = driverUsageWorker =
            hardwareConnectionsWorker = hardwareDetectionWorker = hardwareLayoutFeedbackWorker =
            hardwareLearnWorker = hardwareRuntimeWorker = industrySpotsWorker = installMilestonesWorker =
            interlockingRoutesWorker = locomotiveSpeedProfilesWorker = measurementsWorker =
            nodeCapabilityWorker = paperworkWorker = phonePairingWorker = physicalCabWorker =
            physicalCabObserveWorker = physicalControlWorker = physicalControlSafetyWorker =
            physicalDispatchWorker = physicalDispatchRefreshWorker = physicalFormationWorker =
            physicalFreightWorker = physicalHostedTurnoutWorker = physicalHostedTurnoutObserveWorker =
            physicalIndustryWorker = physicalInspectionWorker = physicalConductorFreightWorker =
            physicalMechanicWorker = physicalOperationsWorker = physicalOperationsObserveWorker =
            physicalScheduleWorker = physicalScheduleObserveWorker = physicalStartupWorker =
            physicalStepWorker = physicalTrackWorkWorker = recoveryWorker = returnPackageWorker =
            sensorCalibrationWorker = stopGeometryWorker = trainMovementWorker = trainPlacementWorker =
            trainPlacementReadWorker = Task.CompletedTask;
    }

    public UserAccountObservation Current
    {
        get { lock (gate) return current; }
    }

    public event EventHandler? Changed;

    /// <summary>
    /// True while this thread runs a Changed handler of this client (at any depth), so a handler
    /// cannot await a drain that waits for its own notification.
    /// </summary>
    public bool IsNotificationCallback
    {
        get
        {
            for (var frame = Notifications.Value; frame is not null; frame = frame.Parent)
                if (frame.Active && ReferenceEquals(frame.Owner, this))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Opens the session for a backend instance that just became ready: account calls go to
    /// <paramref name="http"/> with tokens from <paramref name="tokens"/>, long waits to
    /// <paramref name="streamHttp"/>. A session still open is closed first.
    /// </summary>
    public void Begin(Guid instanceId, Uri? cloudOrigin, HttpClient http, SidecarTokenProvider tokens,
        HttpClient streamHttp)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(streamHttp);
        lock (gate)
        {
            if (session is { Closing: false } previous)
                CloseLocked(previous);
            var owner = new Session(instanceId, new UserAccountHttpTransport(http, tokens),
                new UserAccountHttpTransport(streamHttp, tokens));
            session = owner;
            opsRealtime = new UserAccountOpsRealtimeTransport(http, streamHttp, tokens);
            capturedRuntimeInstanceId = instanceId;
            current = new UserAccountObservation(instanceId, cloudOrigin,
                new UserAccountSnapshot(UserAccountStatus.SignedOut), true, false);
            QueueNotificationLocked();
            // The first read of the backend's account happens at once; later reads follow at the
            // polling interval until the session stops.
            owner.Polling = Task.Run(() => PollAccountAsync(owner));
            StartFirstRunClicksLocked(owner);
        }
    }

    /// <summary>
    /// Closes the current session: its stop token fires, the observation reads disconnected, and
    /// the returned task completes when everything the session started has finished.
    /// </summary>
    public Task Retire()
    {
        lock (gate)
        {
            if (session is not { } owner) return Task.CompletedTask;
            if (!owner.Closing) CloseLocked(owner);
            return owner.Drained;
        }
    }

    private void CloseLocked(Session owner)
    {
        owner.Closing = true;
        _ = owner.Stop.RequestAsync();
        current = current with
        {
            RuntimeInstanceId = null,
            Snapshot = new UserAccountSnapshot(UserAccountStatus.SignedOut),
            IsConnected = false,
            IsBusy = false,
        };
        nativeSelection = null;
        opsRealtime = null;
        QueueNotificationLocked();
        owner.Drained = DrainSessionAsync(owner);
    }

    private async Task DrainSessionAsync(Session owner)
    {
        Task[] work;
        lock (gate)
        {
            work = [owner.Polling, owner.FirstRunClicks, owner.Pending ?? Task.CompletedTask];
        }
        var clean = true;
        foreach (var task in work)
        {
            try { await task.ConfigureAwait(false); }
            catch { clean = false; }
        }
        try { await owner.Stop.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        if (!clean) throw new RuntimeProcessException("account_cleanup_failed");
    }

    /// <summary>
    /// Marks a notification due; one worker delivers Changed outside the gate, coalescing every
    /// change queued while it runs into one more call.
    /// </summary>
    private void QueueNotificationLocked()
    {
        notificationPending = true;
        if (notifying) return;
        notifying = true;
        notificationWorker = Task.Run(DeliverNotificationsAsync);
    }

    private Task DeliverNotificationsAsync()
    {
        while (true)
        {
            lock (gate)
            {
                if (!notificationPending)
                {
                    notifying = false;
                    return Task.CompletedTask;
                }
                notificationPending = false;
            }
            var frame = new NotificationFrame(this, Notifications.Value);
            Notifications.Value = frame;
            try
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // A failing handler must not stop later notifications.
            }
            finally
            {
                frame.Active = false;
                Notifications.Value = frame.Parent;
            }
        }
    }

    /// <summary>
    /// Must be called under the gate. Adopts the answered account when it belongs to this open
    /// session and is not older than what the session has seen; a failure's Indeterminate snapshot
    /// never replaces a known one. The busy flag is set either way.
    /// </summary>
    private void PublishLocked(Session owner, UserAccountResult result, bool busy)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing) return;
        var account = result.Account;
        if (account.Status != UserAccountStatus.Indeterminate && account.Revision >= owner.Revision)
        {
            if (account != current.Snapshot)
            {
                // Work admitted against the previous account is recognised as stale by this count.
                if (account.UserId != current.Snapshot.UserId ||
                    account.AuthorizedOrganizationId != current.Snapshot.AuthorizedOrganizationId ||
                    account.Status != current.Snapshot.Status)
                {
                    owner.AccountOperation++;
                    nativeSelection = null;
                }
                owner.Revision = account.Revision;
                capturedAccount = account;
            }
            current = current with { Snapshot = account, IsBusy = busy };
        }
        else
        {
            current = current with { IsBusy = busy };
        }
        QueueNotificationLocked();
    }

    private async Task PollAccountAsync(Session owner)
    {
        var stop = owner.Stop.Token;
        while (!stop.IsCancellationRequested)
        {
            UserAccountResult result;
            try
            {
                result = await owner.Transport.SendAccountAsync(AccountProtocol.SnapshotPath, null, stop)
                    .WaitAsync(timeout, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                result = UserAccountHttpTransport.Failure("account_outcome_uncertain");
            }
            verifyConnection?.Invoke();
            lock (gate)
            {
                // A poll never touches the busy flag of an admitted call.
                if (ReferenceEquals(session, owner) && !owner.Closing)
                    PublishLocked(owner, result, owner.Pending is not null);
            }
            // A backend account that still waits for its restore (Restoring, auth_not_restored) restores the
            // stored sign-in now, as this client's own account call; a call already running is left alone.
            if (result.Account.Status == UserAccountStatus.Restoring) _ = RestoreAsync();
            try { await Task.Delay(interval, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    public Task<UserAccountResult> RestoreAsync(CancellationToken cancellationToken = default) =>
        AdmitAccount(AccountProtocol.RestorePath, null, cancellationToken);

    public Task<UserAccountResult> LoginAsync(string email, string password, string deviceName,
        CancellationToken cancellationToken = default)
    {
        // Empty credentials never reach the backend.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) ||
            string.IsNullOrWhiteSpace(deviceName))
            return Task.FromResult(new UserAccountResult(false, Current.Snapshot, "auth_required"));
        return AdmitAccount(AccountProtocol.LoginPath,
            new AccountLoginRequest(email.Trim(), password, deviceName.Trim()), cancellationToken);
    }

    public Task<UserAccountResult> SignOutAsync(CancellationToken cancellationToken = default) =>
        AdmitAccount(AccountProtocol.SignOutPath, null, cancellationToken);

    public Task<UserAccountResult> AcknowledgePriorSessionAsync(CancellationToken cancellationToken = default) =>
        AdmitAccount(AccountProtocol.AcknowledgePriorSessionPath, null, cancellationToken);

    // Same admission as the other calls: disconnect first, then one request per session.
    private Task<UserAccountResult> AdmitAccount(string path, object? body,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.Failure("account_disconnected"));
            if (owner.Pending is not null)
                return Task.FromResult(new UserAccountResult(false, current.Snapshot, "account_busy"));
            var completion = new TaskCompletionSource<UserAccountResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            owner.Pending = Task.Run(() => RunAccountAsync(owner, path, body, completion));
            // The caller's token abandons only its wait; the call still runs to its answer.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    private async Task RunAccountAsync(Session owner, string path, object? body,
        TaskCompletionSource<UserAccountResult> completion)
    {
        Task<UserAccountResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        UserAccountResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendAccountAsync(path, body, deadline.Token));
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A login or sign-out may have been applied when the wait ended, so that is uncertain,
            // never a success.
            result = UserAccountHttpTransport.Failure(owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : ex is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "account_action_unavailable");
        }
        var clean = true;
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            if (!clean) result = UserAccountHttpTransport.Failure("account_cleanup_failed");
            if (!ReferenceEquals(session, owner) || owner.Closing)
            {
                result = UserAccountHttpTransport.Failure("account_disconnected");
            }
            else
            {
                PublishLocked(owner, result, owner.Pending is not null);
                result = result with { Account = current.Snapshot };
            }
        }
        completion.TrySetResult(result);
    }

    // Catalog calls run one at a time per client on the cloud-catalog worker: each waits for the
    // one before it, is bounded by the deadline, and answers a replaced or closing session with
    // account_disconnected whatever the backend said.
    private Task<T> AdmitCatalog<T>(string path, string query, object? body, Func<string, T> failure,
        CancellationToken cancellationToken = default) where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(failure("account_disconnected"));
            if (!UserAccountOperating.OperatesLocally(current.Snapshot))
                return Task.FromResult(failure("auth_required"));
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var previous = cloudCatalogWorker ?? Task.CompletedTask;
            cloudCatalogWorker = Task.Run(async () =>
            {
                try { await previous.ConfigureAwait(false); } catch { }
                await RunDriverUsageCoreAsync(owner,
                    token => owner.Transport.SendCatalogAsync(path, query, body, failure, token),
                    failure, completion).ConfigureAwait(false);
            });
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    public Task<DemoRailroadResult> SeedDemoRailroadAsync(Guid organizationId, bool reset,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(UserAccountHttpTransport.DemoRailroadFailure("account_disconnected"));
            if (organizationId == Guid.Empty)
                return Task.FromResult(DemoRefusal("organization_files_request_invalid"));
            if (owner.Pending is not null)
                return Task.FromResult(DemoRefusal("account_busy"));
            if (current.Snapshot.Status != UserAccountStatus.Authenticated)
                return Task.FromResult(DemoRefusal("auth_required"));
            if (organizationId != current.Snapshot.AuthorizedOrganizationId)
                return Task.FromResult(DemoRefusal("auth_account_changed"));
            var completion = new TaskCompletionSource<DemoRailroadResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var demoWorker = owner.Pending = Task.Run(
                () => RunDemoRailroadOwnedAsync(owner, organizationId, reset, completion));
            acquisitionWorker = acquisitionWorker is null || acquisitionWorker.IsCompleted
                ? demoWorker
                : Task.WhenAll(acquisitionWorker, demoWorker);
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    private DemoRailroadResult DemoRefusal(string reason) =>
        new(false, current.Snapshot, OrganizationAcquisitionSnapshot.Empty, null, null, reason, null);

    private static IReadOnlyDictionary<string, string> FormData(params (string Name, string Value)[] fields) =>
        fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);

    // Test seam: runs after a demo request has drained, before its result is published.
    internal Action? requestDrained;
}
