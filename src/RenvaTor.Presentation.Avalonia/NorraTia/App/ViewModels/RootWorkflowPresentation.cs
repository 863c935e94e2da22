/*
 * Hosts a bindable view of a workflow source. Source change events and explicit refreshes raise a
 * request counter. A single background sampling loop then reads source.Current, checks that
 * revisions never go backwards, and publishes an immutable Publication through ui.RunAsync before
 * raising change notifications for the bound properties. Commands and CanRequest admit an intent
 * only while the published revision matches the latest request, no action is running and the
 * snapshot allows it; RequestAsync then runs the source action in the background and follows it
 * with a refresh that the caller also awaits. All mutable state is guarded by one lock, and the
 * current Publication can also be read without it; shutdown needs Dispose, which starts
 * retirement, and then DrainAsync to await it.
 */
#nullable enable
using System.Runtime.ExceptionServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Presents one immutable root-workflow revision and forwards admitted
/// intents to the workflow source.
/// </summary>
public sealed class RootWorkflowPresentation : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Names raised as PropertyChanged after each publication so bindings re-read their getters
    /// against the new Publication; a getter left out here keeps showing the previous revision.
    /// </summary>
    private static readonly string[] Properties =
    [
        nameof(IsOffline),
        nameof(OfflineBadge),
        nameof(HasOpenFileError),
        nameof(OpenFileError),
        nameof(CanRetryOpenFile),
        nameof(HasSessionError),
        nameof(SessionError),
        nameof(HasBriefcaseSyncStatus),
        nameof(BriefcaseSyncStatus),
        nameof(BriefcaseSyncActionLabel),
        nameof(CanRetryBriefcaseSync),
        nameof(CanDismissBriefcaseSync),
        nameof(HasSidecarPairing),
        nameof(SidecarPairingBanner),
        nameof(SidecarPairingActionLabel),
        nameof(IsSidecarPairingSurface)
    ];

    private readonly IRootWorkflowSource source;
    /// <summary>
    /// Guards every mutable field below; view is also written under it but is read without it
    /// through View.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled first by RetireAsync and passed to source.ExecuteAsync, so shutdown cancels
    /// running actions; disposed only after all action and sampling tasks have finished.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DesktopUiWork ui = new();
    /// <summary>
    /// Completed once the subscription attempt in Initialize ends, whether it succeeded, threw, or
    /// was skipped after disposal; SampleAsync waits on it so no read precedes that attempt.
    /// </summary>
    private readonly TaskCompletionSource initialized = Signal();
    private readonly Task initialization;
    /// <summary>
    /// Replaced and completed by PulseLocked on each publication, publication failure and disposal;
    /// waiters take the current task under the lock and re-check state when it completes.
    /// </summary>
    private TaskCompletionSource progress = Signal();
    private Task sampling = Task.CompletedTask;
    private Task action = Task.CompletedTask;
    /// <summary>
    /// Completion tasks of actions whose ExecuteAsync, including its follow-up refresh, has not
    /// finished; CanRequestLocked caps the count at two.
    /// </summary>
    private readonly HashSet<Task> actionLifetimes = [];
    private Task? retirement;
    /// <summary>
    /// True while a SampleAsync loop owns sampling; set and cleared only under gate, so at most one
    /// loop runs.
    /// </summary>
    private bool samplingRunning;
    private bool actionRunning;
    private bool disposed;
    /// <summary>
    /// Set before the += so that retirement unsubscribes whenever a subscription was attempted,
    /// including when it threw.
    /// </summary>
    private bool subscriptionAttempted;
    private bool subscriptionHealthy = true;
    /// <summary>
    /// Count of sample requests: each source change, refresh, action follow-up and Dispose adds
    /// one. published is the last request a sample fully delivered, and failedPublication is the
    /// request whose dispatch failed with no newer request pending (-1 for none).
    /// </summary>
    private long requested;
    private long published;
    private long failedPublication = -1;
    /// <summary>
    /// Starts at revision 0 with no source; the constructor raises requested to 1, so no intent is
    /// admitted until the first sample publishes.
    /// </summary>
    private Publication view = Publication.Empty;
    /// <summary>
    /// Last source view accepted by SampleAsync, used to reject a view whose Revision goes
    /// backwards or repeats with a different instance.
    /// </summary>
    private RootWorkflowView? lastAccepted;
    private Exception? lastFailure;

    /// <summary>
    /// Creates one root-surface host. The host performs no synchronous
    /// source access on the constructing thread. Closing must call
    /// <see cref="Dispose"/> and then <see cref="DrainAsync(CancellationToken)"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="source"/> is <see langword="null"/>.
    /// </exception>
    public RootWorkflowPresentation(IRootWorkflowSource source)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
        RetryOpenFileCommand = Command(RootWorkflowIntentKind.RetryOpenFile);
        RetryBriefcaseSyncCommand = Command(RootWorkflowIntentKind.RetryBriefcaseSync);
        DismissBriefcaseSyncCommand = Command(
            RootWorkflowIntentKind.DismissBriefcaseSync);
        OpenSidecarPairingCommand = Command(
            RootWorkflowIntentKind.OpenSidecarPairing);
        initialization = initialized.Task;
        // Subscription runs on the thread pool so the constructor makes no source call; the sample
        // requested below waits for it inside SampleAsync.
        _ = Task.Run(Initialize);
        lock (gate)
        {
            RequestSampleLocked();
        }
    }

    /// <summary>
    /// Volatile read lets getters on any thread see the latest Publication without taking gate;
    /// Publish writes it with Volatile.Write under gate.
    /// </summary>
    private Publication View => System.Threading.Volatile.Read(in view);

    /// <summary>
    /// Gets the last recorded subscription, sampling, publication, action,
    /// or retirement failure.
    /// </summary>
    public Exception? LastFailure { get { lock (gate) return lastFailure; } }

    /// <summary>Gets whether current offline continuity should be shown.</summary>
    public bool IsOffline => View.Source?.Offline is not null;

    /// <summary>Gets the stable offline badge for the current revision.</summary>
    public string? OfflineBadge => View.Source?.Offline?.Badge;

    /// <summary>
    /// Gets whether current bounded file-open failure evidence exists.
    /// </summary>
    public bool HasOpenFileError => View.Source?.OpenFile is not null;

    /// <summary>Gets the current offline-safe file-open failure text.</summary>
    public string? OpenFileError => View.Source?.OpenFile?.Message;

    /// <summary>Gets whether the shared retry policy admits file-open retry.</summary>
    public bool CanRetryOpenFile =>
        CanRequest(new RootWorkflowIntent(RootWorkflowIntentKind.RetryOpenFile));

    /// <summary>
    /// Gets whether current bounded session-persistence failure evidence exists.
    /// </summary>
    public bool HasSessionError => !string.IsNullOrEmpty(View.Source?.SessionError);

    /// <summary>
    /// Gets offline-safe session persistence failure text.
    /// </summary>
    public string? SessionError => View.Source?.SessionError;

    /// <summary>
    /// Gets whether current fixed synchronization-status evidence exists.
    /// </summary>
    public bool HasBriefcaseSyncStatus => View.Source?.Sync is not null;

    /// <summary>Gets offline-safe synchronization category and poll text.</summary>
    public string? BriefcaseSyncStatus => View.Source?.Sync?.Message;

    /// <summary>Gets the fixed recovery action label for synchronization.</summary>
    public string BriefcaseSyncActionLabel =>
        View.Source?.Sync?.ActionLabel ?? string.Empty;

    /// <summary>Gets whether the fixed Retry action is currently admitted.</summary>
    public bool CanRetryBriefcaseSync =>
        CanRequest(new RootWorkflowIntent(RootWorkflowIntentKind.RetryBriefcaseSync));

    /// <summary>Gets whether the fixed Dismiss action is currently admitted.</summary>
    public bool CanDismissBriefcaseSync =>
        CanRequest(new RootWorkflowIntent(RootWorkflowIntentKind.DismissBriefcaseSync));

    /// <summary>Gets whether current pairing-obligation evidence exists.</summary>
    public bool HasSidecarPairing => View.Source?.Pairing is not null;

    /// <summary>Gets the stable fixed pairing-obligation banner text.</summary>
    public string SidecarPairingBanner =>
        View.Source?.Pairing?.Banner ?? string.Empty;

    /// <summary>Gets the fixed pairing-obligation action label.</summary>
    public string SidecarPairingActionLabel =>
        View.Source?.Pairing?.ActionLabel ?? string.Empty;

    /// <summary>
    /// Gets whether the current revision names the pairing surface as
    /// the current recovery surface.
    /// </summary>
    public bool IsSidecarPairingSurface =>
        View.Source?.Pairing?.IsCurrentSurface ?? false;

    /// <summary>Gets the enablement-only file-open retry action.</summary>
    public IRelayCommand RetryOpenFileCommand { get; }

    /// <summary>Gets the enablement-only synchronization retry action.</summary>
    public IRelayCommand RetryBriefcaseSyncCommand { get; }

    /// <summary>Gets the enablement-only synchronization dismissal action.</summary>
    public IRelayCommand DismissBriefcaseSyncCommand { get; }

    /// <summary>Gets the enablement-only pairing-recovery surface action.</summary>
    public IRelayCommand OpenSidecarPairingCommand { get; }

    /// <summary>
    /// Executing fires RequestAsync without awaiting it, with Observe catching its fault, and
    /// enablement asks CanRequest for the same fixed intent.
    /// </summary>
    private RelayCommand Command(RootWorkflowIntentKind kind)
    {
        var intent = new RootWorkflowIntent(kind);
        return new RelayCommand(
            () => Observe(RequestAsync(intent)),
            () => CanRequest(intent));
    }

    /// <summary>
    /// If subscribing throws, subscriptionHealthy becomes false: later samples skip source.Current,
    /// publish a source-less Publication, and CanRequestLocked admits nothing.
    /// </summary>
    private void Initialize()
    {
        try
        {
            lock (gate)
            {
                // A Dispose that runs first leaves subscriptionAttempted false, so RetireAsync
                // does not unsubscribe.
                if (disposed)
                {
                    return;
                }

                subscriptionAttempted = true;
            }
            source.Changed += SourceChanged;
        }
        catch (Exception error)
        {
            lock (gate)
            {
                subscriptionHealthy = false;
                lastFailure = error;
            }
        }
        finally
        {
            // Set in finally so SampleAsync and RetireAsync, which both await it, are never left
            // waiting.
            initialized.TrySetResult();
        }
    }

    /// <summary>
    /// Runs on whatever thread raises Changed; it only raises the request, leaving the read to the
    /// sampling loop.
    /// </summary>
    private void SourceChanged(object? sender, EventArgs args)
    {
        lock (gate)
        {
            if (!disposed)
            {
                RequestSampleLocked();
            }
        }
    }

    /// <summary>
    /// Requests one later sample and waits until that revision, or a
    /// newer one, is published. A token observes only this caller's wait.
    /// A publication failure of the requested sample is returned to all
    /// waiters.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            if (disposed)
            {
                return Task.CompletedTask;
            }

            RequestSampleLocked();
            // Capturing requested under the same lock as the increment makes the awaited revision
            // this caller's own request; any newer publication also satisfies it.
            return WaitForPublicationAsync(requested, cancellationToken);
        }
    }

    private void RequestSampleLocked()
    {
        // checked makes overflow throw OverflowException instead of wrapping below the published
        // >= revision comparisons.
        requested = checked(requested + 1);
        // A running loop sees the raised value on its next pass, so quick requests collapse.
        // Example: requests 2, 3 and 4 arriving during the read for 1 discard that read and lead
        // to a single read tagged 4.
        if (samplingRunning || disposed)
        {
            return;
        }

        samplingRunning = true;
        sampling = Task.Run(SampleAsync);
    }

    private async Task SampleAsync()
    {
        // The first read follows the subscription attempt, so any change after it produces a new
        // request.
        await initialized.Task.ConfigureAwait(false);
        while (true)
        {
            bool healthy;
            long revision;
            lock (gate)
            {
                // Clearing samplingRunning under the same lock as this check means a request
                // arriving afterwards starts a new loop instead of being missed.
                if (disposed || published == requested)
                {
                    samplingRunning = false;
                    break;
                }

                revision = requested;
                // If unhealthy, current stays null and a source-less Publication is published,
                // which disables every intent.
                healthy = subscriptionHealthy;
            }

            RootWorkflowView? current = null;
            try
            {
                if (healthy)
                {
                    current = source.Current ??
                        throw new InvalidDataException("workflow_source_view_missing");
                }

                lock (gate)
                {
                    if (disposed)
                    {
                        samplingRunning = false;
                        break;
                    }

                    // A newer request arrived during the read, which happened outside gate; the
                    // value is discarded and the loop reads again under the new revision.
                    if (revision != requested)
                    {
                        continue;
                    }

                    // Example: with lastAccepted at revision 5, a view at revision 4, or a
                    // different instance also at 5, is rejected; the same instance at 5 or any
                    // view at 6 is accepted.
                    if (current is not null && lastAccepted is not null &&
                        (current.Revision < lastAccepted.Revision ||
                            (current.Revision == lastAccepted.Revision &&
                            !ReferenceEquals(current, lastAccepted))))
                    {
                        throw new InvalidDataException(
                            "workflow_source_revision_invalid");
                    }

                    if (current is not null)
                    {
                        lastAccepted = current;
                    }
                }
            }
            catch (Exception error)
            {
                // A read or validation failure still publishes, with no source, so stale evidence
                // is dropped and waiters for this revision are released.
                RecordFailure(error);
                current = null;
            }

            var next = new Publication(revision, current);
            try
            {
                // DispatchAsync skips Publish after disposal; Publish drops the value if a newer
                // request arrived meanwhile.
                await DispatchAsync(() => Publish(next)).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                lock (gate)
                {
                    lastFailure = error;
                    // A newer request owns the next sample; retire this
                    // revision and re-evaluate the current requested one.
                    if (!disposed && requested != revision)
                    {
                        continue;
                    }

                    // No newer request will retry, so the revision is marked failed and waiters
                    // are woken; WaitForPublicationAsync then throws and CanRequestLocked admits
                    // nothing while failedPublication equals requested.
                    failedPublication = revision;
                    samplingRunning = false;
                    PulseLocked();
                }

                break;
            }

            lock (gate)
            {
                // If a request arrived during dispatch, published stays behind and the loop
                // samples again, so a waiter is released only by a value read after its request.
                if (!disposed && revision == requested)
                {
                    published = revision;
                    PulseLocked();
                }
            }
        }
    }

    private void Publish(Publication next)
    {
        // Checked under gate so a Publication tagged with an outdated request never replaces view.
        lock (gate)
        {
            if (disposed || next.Revision != requested)
            {
                return;
            }

            System.Threading.Volatile.Write(ref view, next);
        }

        // Raised after the lock is released, so handlers never run while this call holds gate.
        foreach (var property in Properties)
        {
            OnPropertyChanged(property);
        }

        NotifyCommands();
    }

    /// <summary>
    /// Also dispatched at action start so commands disable while actionRunning is true; after the
    /// action, the follow-up sample's Publish re-enables them.
    /// </summary>
    private void NotifyCommands()
    {
        RetryOpenFileCommand.NotifyCanExecuteChanged();
        RetryBriefcaseSyncCommand.NotifyCanExecuteChanged();
        DismissBriefcaseSyncCommand.NotifyCanExecuteChanged();
        OpenSidecarPairingCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRetryOpenFile));
        OnPropertyChanged(nameof(CanRetryBriefcaseSync));
        OnPropertyChanged(nameof(CanDismissBriefcaseSync));
    }

    private async Task WaitForPublicationAsync(
        long revision,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            Task waiting;
            lock (gate)
            {
                // Disposal ends the wait normally rather than throwing.
                if (disposed || published >= revision)
                {
                    break;
                }

                // Compares with requested, not revision: a failure on the latest request fails
                // every waiter, while a failure recorded for an older request no longer blocks
                // waiters once a newer request exists.
                if (failedPublication == requested)
                {
                    throw new InvalidOperationException(
                        "workflow_publication_failed",
                        lastFailure);
                }

                waiting = progress.Task;
            }

            // Cancellation ends only this waiter's WaitAsync with an OperationCanceledException;
            // sampling and other waiters are unaffected.
            await waiting.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        return;
    }

    /// <summary>
    /// Enablement-only and non-mutating. An intent is admitted only for
    /// the current published revision while no action is running.
    /// </summary>
    public bool CanRequest(RootWorkflowIntent intent)
    {
        lock (gate)
        {
            return CanRequestLocked(intent, null);
        }
    }

    /// <summary>
    /// Additionally requires the published source view's own Revision to equal sourceRevision.
    /// </summary>
    internal bool CanRequest(
        RootWorkflowIntent intent,
        long sourceRevision)
    {
        lock (gate)
        {
            return CanRequestLocked(intent, sourceRevision);
        }
    }

    private bool CanRequestLocked(
        RootWorkflowIntent intent,
        long? sourceRevision)
    {
        var observed = View;
        // Example: after a source change raises requested to 7 while view still holds revision 6,
        // everything is refused until revision 7 publishes. The cap of two lets a new action start
        // while an earlier one is only finishing its follow-up wait.
        if (disposed || actionRunning || actionLifetimes.Count >= 2 ||
            !subscriptionHealthy || observed.Revision != requested ||
            failedPublication == requested || observed.Source is null ||
            (sourceRevision is not null &&
                observed.Source.Revision != sourceRevision))
        {
            return false;
        }

        return Admits(observed.Source, intent);
    }

    private static bool Admits(RootWorkflowView snapshot, RootWorkflowIntent intent)
    {
        // Null intents and undefined kinds are refused rather than throwing.
        if (intent is null || !Enum.IsDefined(intent.Kind))
        {
            return false;
        }

        return intent.Kind switch
        {
            RootWorkflowIntentKind.RetryOpenFile =>
                snapshot.OpenFile?.CanRetry == true,
            RootWorkflowIntentKind.RetryBriefcaseSync =>
                snapshot.Sync?.CanRetry == true,
            RootWorkflowIntentKind.DismissBriefcaseSync =>
                snapshot.Sync?.CanDismiss == true,
            RootWorkflowIntentKind.OpenSidecarPairing =>
                snapshot.Pairing is
                {
                    // Pairing may be opened only while it is offered and is not already the
                    // current surface.
                    CanOpen: true,
                    IsCurrentSurface: false
                },
            _ => false
        };
    }

    /// <summary>
    /// Starts one admitted action and waits for it, including the refresh
    /// that follows it. An inactive intent completes immediately. Dispose
    /// cancels the action's work; the token observes only this caller's wait.
    /// </summary>
    public Task RequestAsync(
        RootWorkflowIntent intent,
        CancellationToken cancellationToken = default)
    {
        return RequestAsync(intent, requiredSourceRevision: null, cancellationToken);
    }

    internal Task RequestAsync(
        RootWorkflowIntent intent,
        long? requiredSourceRevision,
        CancellationToken cancellationToken = default)
    {
        RootWorkflowView captured;
        long revision;
        TaskCompletionSource completion;
        lock (gate)
        {
            // Refusal returns a completed task, so an inactive intent is a silent no-op for the
            // caller.
            if (!CanRequestLocked(intent, requiredSourceRevision))
            {
                return Task.CompletedTask;
            }

            // Non-null because CanRequestLocked refuses a null source; revision records the
            // request the admission was made against, rechecked in ExecuteAsync.
            captured = View.Source!;
            revision = requested;
            // Set under the same lock as the admission check, so a concurrent RequestAsync is
            // refused.
            actionRunning = true;
            completion = Signal();
            action = completion.Task;
            actionLifetimes.Add(action);
            _ = Task.Run(async () =>
            {
                Exception? failure = null;
                try
                {
                    await ExecuteAsync(intent, captured, revision)
                        .ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    failure = error;
                }

                // Removal and completion share one lock, so a snapshot of actionLifetimes never
                // omits an action whose task is still incomplete.
                lock (gate)
                {
                    actionLifetimes.Remove(completion.Task);
                    if (failure is null)
                    {
                        completion.TrySetResult();
                        return;
                    }

                    completion.TrySetException(failure);
                }
            });
            // Observe keeps a fault observed when the caller, such as a command, drops the
            // returned task; WaitAsync limits the token to this caller's wait.
            Observe(action);
            return action.WaitAsync(cancellationToken);
        }
    }

    private async Task ExecuteAsync(
        RootWorkflowIntent intent,
        RootWorkflowView captured,
        long revision)
    {
        Exception? failure = null;
        Task? followup = null;
        try
        {
            // Runs while actionRunning is already true, so bound commands refresh to disabled
            // before the source is called.
            await DispatchAsync(NotifyCommands).ConfigureAwait(false);
            var current = source.Current;
            bool ready;
            lock (gate)
            {
                // The action runs only if nothing moved since admission: no newer request, the
                // published view and source.Current are still the captured instance, and the
                // intent is still admitted; otherwise it is skipped without error but still
                // refreshed.
                ready = !disposed && subscriptionHealthy &&
                    requested == revision &&
                    ReferenceEquals(View.Source, captured) &&
                    ReferenceEquals(current, captured) &&
                    Admits(captured, intent);
            }

            if (ready)
            {
                // Passing lifetime.Token lets Dispose cancel the action; a cancellation after that
                // is treated as success, while other cancellations are recorded as failures.
                await source.ExecuteAsync(
                        intent,
                        captured.Revision,
                        lifetime.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (
            lifetime.IsCancellationRequested)
        {
            // Shutdown cancelled the action; this is not a failure.
        }
        catch (Exception error)
        {
            RecordFailure(error);
            failure = error;
        }

        // actionRunning is cleared before the follow-up sample is requested; after disposal no
        // follow-up starts.
        lock (gate)
        {
            actionRunning = false;
            if (!disposed)
            {
                RequestSampleLocked();
                // Waits without a token because the caller's token bounds only RequestAsync's
                // wrapper; a failed publication of this follow-up surfaces here.
                followup = WaitForPublicationAsync(
                    requested,
                    CancellationToken.None);
            }
        }

        if (followup is not null)
        {
            try
            {
                await followup.ConfigureAwait(false);
            }
            catch (Exception error)
            {
                RecordFailure(error);
                // The action's own error wins over a follow-up error; ExceptionDispatchInfo
                // rethrows it with its original stack trace.
                failure ??= error;
            }
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Cancels in-flight workflow work so that no later sample can publish.
    /// Dispose starts one retirement task and returns immediately; closing
    /// is not complete until <see cref="DrainAsync(CancellationToken)"/>
    /// awaits that task.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // The extra request makes any sample in flight stale so Publish rejects it; the pulse
            // releases waiters, which see disposed and complete without error.
            requested = checked(requested + 1);
            PulseLocked();
            retirement = Task.Run(RetireAsync);
            Observe(retirement);
        }
    }

    /// <summary>
    /// Completes with this host's retirement task once Dispose has started
    /// it; before that, with the already-admitted initialization, sampling,
    /// and action work. A cancellation token bounds only this wait.
    /// </summary>
    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // After Dispose the retirement task covers all work; before it, the set is a snapshot
            // of current tasks, and work started later is not included.
            var observed = retirement;
            if (observed is not null)
            {
                return observed.WaitAsync(cancellationToken);
            }

            var all = actionLifetimes.Append(action).Append(initialization)
                .Append(sampling);
            return Task.WhenAll(all).WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Starts retirement and awaits its completion.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // No token, so disposal awaits retirement in full.
        Dispose();
        await DrainAsync().ConfigureAwait(false);
    }

    private async Task RetireAsync()
    {
        // Every step runs even after an earlier one fails; failures are gathered here.
        var failures = new List<Exception>();

        async Task CollectAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception error)
            {
                failures.Add(error);
            }
        }

        try
        {
            // Cancelled first so source actions in progress observe lifetime.Token and end.
            await lifetime.CancelAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failures.Add(error);
        }
        // Waiting for Initialize ensures an in-progress += has finished before the -= below, so
        // the handler cannot stay attached.
        await CollectAsync(initialization).ConfigureAwait(false);
        if (subscriptionAttempted)
        {
            try
            {
                source.Changed -= SourceChanged;
            }
            catch (Exception error)
            {
                failures.Add(error);
            }
        }

        Task inFlight;
        // disposed is already set, so no new action or sampling loop can start and this snapshot
        // covers all remaining work.
        lock (gate)
        {
            inFlight = Task.WhenAll(actionLifetimes.Append(action)
                .Append(sampling));
        }

        // Awaiting WhenAll rethrows only its first exception, so in-flight work adds at most one
        // entry.
        await CollectAsync(inFlight).ConfigureAwait(false);
        // Disposed only now, once no action can still pass or observe its token.
        lifetime.Dispose();
        if (failures.Count != 0)
        {
            // Recorded and thrown to fault retirement; Dispose observes it and DrainAsync hands it
            // to the closer.
            var fatal = new AggregateException(
                "workflow_retirement_failed",
                failures);
            RecordFailure(fatal);
            throw fatal;
        }
    }

    /// <summary>
    /// The disposed check runs inside the dispatched work, so a callback queued before Dispose but
    /// run after it is skipped; the callback itself runs outside gate.
    /// </summary>
    private Task DispatchAsync(Action callback)
    {
        return ui.RunAsync(() =>
        {
            lock (gate)
            {
                if (disposed)
                {
                    return Task.CompletedTask;
                }
            }

            callback();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Last failure wins; earlier ones are replaced.
    /// </summary>
    private void RecordFailure(Exception error)
    {
        lock (gate)
        {
            lastFailure = error;
        }
    }

    /// <summary>
    /// The continuation runs only on fault and reads Exception, which marks the fault observed.
    /// </summary>
    internal static void Observe(Task task)
    {
        // Observes faults of fire-and-forget tasks.
        _ = task.ContinueWith(
            static done => done.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a signal under gate never runs a waiter
    /// inline while the lock is held.
    /// </summary>
    private static TaskCompletionSource Signal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The fresh signal is installed before the old one completes, so a woken waiter that loops
    /// back waits on the new task.
    /// </summary>
    private void PulseLocked()
    {
        var completed = progress;
        progress = Signal();
        completed.TrySetResult();
    }

    private sealed record Publication(
        long Revision,
        RootWorkflowView? Source)
    {
        /// <summary>
        /// Revision 0 is below the first request, 1, so this value never satisfies a waiter or
        /// admits an intent.
        /// </summary>
        internal static Publication Empty { get; } = new(0, null);
    }
}
