/*
 * Hosts one owned root view model in a desktop window and serializes ownership changes, native
 * menu rebuilds and closing around a single lock. AttachRootAsync reserves the successor and asks
 * any previous root to close. Inside a _ui.ReadAsync callback it then swaps the DataContext,
 * overlay and menu subscription and bumps an attachment generation. Gating changes from the root's
 * menu coalesce into one background rebuild loop keyed by a revision counter, and native menu
 * commands capture the generation and an admission so stale items disable themselves.
 * RequestCloseAsync waits for pending attachment and menu work, asks the root to close and tears
 * down presentation before letting Close through; the user's own close gesture is cancelled and
 * rerouted into that same path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Controls;
using NorraTia.App.Navigation;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    public partial class RootWindow : Window, IAsyncDisposable
    {
        /// <summary>
        /// Guards the lifecycle flags, menu revision, task fields and last failure; _root and
        /// _attachmentGeneration are written inside _ui.ReadAsync callbacks rather than under this
        /// lock.
        /// </summary>
        private readonly object _gate = new object();
        private readonly DesktopUiWork _ui = new DesktopUiWork();
        private readonly NativeMenu _nativeMenu = new NativeMenu();
        private OwnedRootViewModel? _root;
        private CrtOverlay? _overlay;
        /// <summary>
        /// Latest attachment task; it starts completed so close and drain can await it before any
        /// attach has happened.
        /// </summary>
        private Task _attachment = Task.CompletedTask;
        private Task _menuWork = Task.CompletedTask;
        /// <summary>
        /// First faulted menu rebuild task, kept so that close and drain still await it after
        /// _menuWork is replaced by a newer loop.
        /// </summary>
        private Task? _failedMenuWork;
        /// <summary>
        /// Shared close task; RequestCloseAsync calls made while _closing is set wait on this
        /// instead of starting another close.
        /// </summary>
        private Task<DesktopNavigationResult>? _close;
        private bool _attaching;
        private bool _closing;
        private bool _closed;
        /// <summary>
        /// Set once teardown finished and the window reported Closed; from then on every close
        /// request is accepted immediately.
        /// </summary>
        private bool _retired;
        /// <summary>
        /// Lets OnClosing pass the single Close call issued by the close pipeline.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Suppresses the OnDataContextChanged guard while SetContext assigns the context itself.
        /// </summary>
        private bool _settingContext;
        /// <summary>
        /// True while a rebuild loop runs, so further gating changes only bump _menuRevision
        /// instead of starting a second loop.
        /// </summary>
        private bool _menuRunning;
        private long _menuRevision;
        /// <summary>
        /// Incremented at each adoption and at teardown; native menu commands compare it with the
        /// value captured when they were built.
        /// </summary>
        private long _attachmentGeneration;
        private Exception? _lastFailure;
        /// <summary>
        /// Optional external close owner; when null, user close gestures fall back to
        /// RequestCloseAsync.
        /// </summary>
        private Func<Task<DesktopNavigationResult>>? _applicationClose;

        public RootWindow()
        {
            InitializeComponent();
            // Attaches the single NativeMenu instance that RebuildNativeMenu clears and refills.
            NativeMenu.SetMenu(this, _nativeMenu);
            Closing += OnClosing;
            // _closed records that the window really closed, whatever caused it; the close and
            // attach pipelines check it before touching the window.
            Closed += (object? _, EventArgs _) =>
            {
                lock (_gate)
                    _closed = true;
            };
            // Reruns the user close path, for example after a refusal has been shown in the
            // failure strip.
            RetryCloseButton.Click += (object? _, RoutedEventArgs _) =>
            {
                Observe(RequestUserCloseAsync());
            };
        }

        public Exception? LastFailure
        {
            get
            {
                lock (_gate)
                    return _lastFailure;
            }
        }

        public OwnedRootViewModel? OwnedRoot => _root;

        /// <summary>
        /// Only one handler may ever be installed; a second call throws rather than replacing the
        /// existing owner.
        /// </summary>
        public void SetApplicationCloseHandler(Func<Task<DesktopNavigationResult>> handler)
        {
            Dispatcher.UIThread.VerifyAccess();
            ArgumentNullException.ThrowIfNull(handler);
            if (_applicationClose != null)
                throw new InvalidOperationException("Application close already has an owner.");
            _applicationClose = handler;
        }

        public void SetApplicationHeader(Control header)
        {
            Dispatcher.UIThread.VerifyAccess();
            ApplicationHeader.Content = header ?? throw new ArgumentNullException(nameof(header));
        }

        private Task<DesktopNavigationResult> RequestUserCloseAsync()
        {
            return _applicationClose?.Invoke() ?? RequestCloseAsync();
        }

        /// <summary>
        /// Returns an unsuccessful result rather than throwing when the window is closing, closed
        /// or mid-attach, and reattaching the current root succeeds at once. Cancelling the token
        /// only stops the caller waiting; the attachment keeps running and stays tracked in
        /// _attachment.
        /// </summary>
        public Task<RootAttachmentResult> AttachRootAsync(OwnedRootViewModel root, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(root);
            cancellationToken.ThrowIfCancellationRequested();
            lock (_gate)
            {
                if (_closing || _closed || _attaching)
                    return Task.FromResult(new RootAttachmentResult(false, false, "The window is already changing ownership or closing."));
                if (ReferenceEquals(root, _root))
                    return Task.FromResult(new RootAttachmentResult(true, true, null));

                // Set under the lock before the background work starts so a concurrent
                // AttachRootAsync is rejected; the finally block clears it on every outcome.
                _attaching = true;
                var attachment = Task.Run(async () =>
                {
                    // A fresh token ties ReserveWindow, AttachWindow and ReleaseWindowReservation
                    // together for this one attempt.
                    var reservation = Guid.NewGuid();
                    var adopted = false;
                    try
                    {
                        if (!root.ReserveWindow(reservation))
                            return new RootAttachmentResult(false, false, "The successor root already belongs to a window or is closing.");

                        var old = _root;
                        if (old != null)
                        {
                            // The previous root must agree to close first; a refusal leaves it
                            // attached and passes its reason back to the caller.
                            var result = await old.RequestCloseAsync(CancellationToken.None).ConfigureAwait(false);
                            if (!result.Success)
                                return new RootAttachmentResult(false, false, result.Refusal);
                            if (_overlay != null)
                                await _overlay.DisposeAsync().ConfigureAwait(false);
                        }

                        // Throwing here when _closed is set aborts before any swap, so adopted
                        // stays false and the caller keeps the successor.
                        await _ui.ReadAsync(() =>
                        {
                            lock (_gate)
                            {
                                if (_closed)
                                    throw new InvalidOperationException("The window closed before root adoption.");
                            }
                            // The old root is unsubscribed before the new one subscribes, so
                            // gating events from the replaced root stop triggering rebuilds.
                            if (old != null)
                                old.Menu.GatingChanged -= OnGatingChanged;
                            root.AttachWindow(reservation, RequestUserCloseAsync);
                            _root = root;
                            // Set right after ownership moves, so any later presentation failure
                            // reports that the window now owns the root.
                            adopted = true;
                            // Bumping the generation disables commands built for the previous root
                            // even if they are invoked later.
                            _attachmentGeneration++;
                            _overlay = new CrtOverlay
                            {
                                ThemeProvider = root.ThemeProvider,
                                SettingsProvider = root.CrtSettingsProvider
                            };
                            root.Menu.GatingChanged += OnGatingChanged;
                            SetContext(root);
                            OverlayHost.Content = _overlay;
                            WindowFailureStrip.IsVisible = false;
                            RebuildNativeMenu(root, _attachmentGeneration);
                            return true;
                        }).ConfigureAwait(false);
                        return new RootAttachmentResult(true, true, null);
                    }
                    catch (Exception error)
                    {
                        RecordFailure(error);
                        // Example: if creating the overlay throws after _root = root, the result
                        // is (true, false, "owns the successor"); if the _closed check throws, it
                        // is (false, false, "caller retains ownership").
                        return new RootAttachmentResult(adopted, false, adopted
                            ? "The window owns the successor but its presentation failed."
                            : "The successor was not adopted. The caller retains ownership.");
                    }
                    finally
                    {
                        // The reservation is released on every path, success included.
                        root.ReleaseWindowReservation(reservation);
                        lock (_gate)
                            _attaching = false;
                    }
                });
                // Stored under the lock so a later close or drain waits for this attachment.
                _attachment = attachment;
                Observe(attachment);
                return attachment.WaitAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Any outside DataContext assignment is reverted to the current root and then rejected by
        /// throwing; assignments made through SetContext, or ones that leave the root unchanged,
        /// pass.
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (_settingContext || ReferenceEquals(DataContext, _root))
                return;
            SetContext(_root);
            throw new InvalidOperationException("Use AttachRootAsync to change root ownership without abandoning live work.");
        }

        private void SetContext(OwnedRootViewModel? root)
        {
            _settingContext = true;
            try
            {
                DataContext = root;
            }
            finally
            {
                _settingContext = false;
            }
        }

        /// <summary>
        /// Each gating event bumps _menuRevision, but only the first starts a loop. Example: event
        /// one sets revision 1 and starts the loop; three more during that rebuild raise it to 4,
        /// so the loop sees 1 != 4, rebuilds once more and then stops.
        /// </summary>
        private void OnGatingChanged(object? sender, EventArgs e)
        {
            lock (_gate)
            {
                if (_closing || _closed)
                    return;
                _menuRevision++;
                if (_menuRunning)
                    return;
                _menuRunning = true;
                _menuWork = Task.Run(RebuildLoopAsync);
                Observe(_menuWork);
            }
        }

        private async Task RebuildLoopAsync()
        {
            try
            {
                while (true)
                {
                    long revision;
                    lock (_gate)
                    {
                        if (_closing || _closed)
                        {
                            _menuRunning = false;
                            return;
                        }
                        revision = _menuRevision;
                    }

                    // The callback calls RebuildNativeMenu, which verifies UI-thread access, so
                    // this work has to run on the UI thread.
                    await _ui.ReadAsync(() =>
                    {
                        lock (_gate)
                        {
                            if (_closing || _closed)
                                return false;
                        }
                        var current = _root;
                        if (current != null)
                            RebuildNativeMenu(current, _attachmentGeneration);
                        return true;
                    }).ConfigureAwait(false);

                    lock (_gate)
                    {
                        // Equal revisions mean no gating change arrived during this pass; clearing
                        // _menuRunning under the same lock lets the next event start a fresh loop.
                        if (revision == _menuRevision)
                        {
                            _menuRunning = false;
                            return;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                RecordFailure(error);
                lock (_gate)
                {
                    // The faulted task is remembered only once; rethrowing faults it so Observe
                    // also records the error.
                    _failedMenuWork ??= _menuWork;
                    _menuRunning = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the whole native menu from the root's destinations. Only separators and
        /// InvokeAction entries carrying a MainMenuAction become items, and top-level menus left
        /// empty are omitted.
        /// </summary>
        private void RebuildNativeMenu(OwnedRootViewModel root, long generation)
        {
            Dispatcher.UIThread.VerifyAccess();
            _nativeMenu.Items.Clear();
            foreach (var menu in AppMenuFactory.BuildDesktopMenus(root.Menu.Destinations, root.Platform, false, false))
            {
                var menuItem = new NativeMenuItem { Header = menu.Header, Menu = new NativeMenu() };
                foreach (var entry in menu.Items)
                {
                    if ((object)entry is MenuSeparator)
                    {
                        menuItem.Menu.Items.Add(new NativeMenuItemSeparator());
                    }
                    else if ((object)entry is MenuItemModel model
                             && model.Kind == MenuCommandKind.InvokeAction
                             && model.Action is MainMenuAction action)
                    {
                        var request = new MainMenuActionRequest(action, model.RolePanelKey);
                        // The admission is captured at build time; later command checks ask
                        // root.Menu.IsCurrent whether it still holds.
                        var admission = root.Menu.CaptureAdmission(request);
                        menuItem.Menu.Items.Add(new NativeMenuItem
                        {
                            Header = model.Header,
                            IsEnabled = model.IsEnabled,
                            Command = new RelayCommand(
                                () =>
                                {
                                    // Rechecked at execution, because the CanExecute answer may be
                                    // stale by the time the command runs.
                                    if (CanInvokeNative(root, generation, admission))
                                        Observe(root.Menu.RequestActionAsync(request, CancellationToken.None));
                                },
                                () => CanInvokeNative(root, generation, admission))
                        });
                    }
                }
                if (menuItem.Menu.Items.Count != 0)
                    _nativeMenu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Unless the close pipeline set _allowClose, every close attempt is cancelled and sent
        /// down the user close path, so the window only closes after the root agrees.
        /// </summary>
        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_allowClose)
                return;
            e.Cancel = true;
            Observe(RequestUserCloseAsync());
        }

        /// <summary>
        /// True only when the window is neither closing nor closed, the root and generation match
        /// those captured at build time, an admission exists and the root's menu still reports it
        /// current.
        /// </summary>
        private bool CanInvokeNative(OwnedRootViewModel root, long generation, MainMenuActionAdmission? admission)
        {
            lock (_gate)
            {
                if (_closing || _closed)
                    return false;
            }
            if (ReferenceEquals(root, _root) && generation == _attachmentGeneration && admission != null)
                return root.Menu.IsCurrent(admission);
            return false;
        }

        /// <summary>
        /// A retired window returns Accepted at once, and a call made during an ongoing close
        /// shares that close's task. The token only stops waiting; it does not cancel the close.
        /// </summary>
        public Task<DesktopNavigationResult> RequestCloseAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_gate)
            {
                if (_retired)
                    return Task.FromResult(DesktopNavigationResult.Accepted);
                if (_closing)
                    return _close!.WaitAsync(cancellationToken);

                _closing = true;
                // These snapshots are complete, because once _closing is set neither
                // OnGatingChanged nor AttachRootAsync starts new work.
                var attachment = _attachment;
                var menu = _menuWork;
                var failedMenu = _failedMenuWork ?? Task.CompletedTask;
                _close = Task.Run(async () =>
                {
                    try
                    {
                        try
                        {
                            // Failures of earlier work are recorded but do not stop the close.
                            await Task.WhenAll(attachment, menu, failedMenu).ConfigureAwait(false);
                        }
                        catch (Exception error)
                        {
                            RecordFailure(error);
                        }

                        var root = _root;
                        if (root != null)
                        {
                            var result = await root.RequestCloseAsync(CancellationToken.None).ConfigureAwait(false);
                            // A root refusal leaves the window open, shows the reason and returns
                            // Refused.
                            if (!result.Success)
                                return await RefuseWindowAsync(result.Refusal).ConfigureAwait(false);
                        }

                        if (_overlay != null)
                            await _overlay.DisposeAsync().ConfigureAwait(false);

                        await _ui.ReadAsync(() =>
                        {
                            var current = _root;
                            if (current != null)
                                current.Menu.GatingChanged -= OnGatingChanged;
                            // Bumping the generation disables every native command still held by
                            // the old menu items.
                            _attachmentGeneration++;
                            _nativeMenu.Items.Clear();
                            OverlayHost.Content = null;
                            ApplicationHeader.Content = null;
                            SetContext(null);

                            bool allow;
                            lock (_gate)
                            {
                                // If the window already closed some other way, Close is not called
                                // again.
                                allow = !_closed;
                                _allowClose = allow;
                            }
                            try
                            {
                                if (allow)
                                    Close();
                            }
                            finally
                            {
                                lock (_gate)
                                    _allowClose = false;
                            }

                            lock (_gate)
                            {
                                // _closed still false means another Closing handler cancelled; the
                                // root is kept and the refusal path runs.
                                if (!_closed)
                                    return false;
                            }
                            _root = null;
                            _overlay = null;
                            _applicationClose = null;
                            lock (_gate)
                                _retired = true;
                            return true;
                        }).ConfigureAwait(false);

                        lock (_gate)
                        {
                            if (_retired)
                                return DesktopNavigationResult.Accepted;
                        }
                        return await RefuseWindowAsync("Workspace work has drained, but another window close handler kept the window open.").ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        RecordFailure(error);
                        return await RefuseWindowAsync("The window still owns unfinished work and remains open.").ConfigureAwait(false);
                    }
                    finally
                    {
                        // Clearing _closing on every outcome allows a later retry; after success,
                        // _retired makes further requests return Accepted.
                        lock (_gate)
                            _closing = false;
                    }
                });
                Observe(_close);
                return _close.WaitAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Waits for the attachment, menu loop, first failed loop and close task present at call
        /// time; any faults surface to whoever awaits.
        /// </summary>
        public Task DrainAsync(CancellationToken cancellationToken = default)
        {
            lock (_gate)
            {
                return Task.WhenAll(
                        _attachment,
                        _menuWork,
                        _failedMenuWork ?? Task.CompletedTask,
                        _close ?? Task.CompletedTask)
                    .WaitAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Dispose requires the close to succeed; a refusal throws with LastFailure as the inner
        /// exception.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var result = await RequestCloseAsync().ConfigureAwait(false);
            if (!result.Success)
                throw new InvalidOperationException(result.Refusal, LastFailure);
            await DrainAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only the latest failure is kept; each new one overwrites the previous.
        /// </summary>
        private void RecordFailure(Exception? error)
        {
            lock (_gate)
                _lastFailure = error;
        }

        /// <summary>
        /// If showing the refusal itself fails, that failure is recorded and the refusal is still
        /// returned.
        /// </summary>
        private async Task<DesktopNavigationResult> RefuseWindowAsync(string refusal)
        {
            try
            {
                await _ui.ReadAsync(() =>
                {
                    WindowFailureText.Text = refusal;
                    WindowFailureStrip.IsVisible = true;
                    return true;
                }).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                RecordFailure(error);
            }
            return DesktopNavigationResult.Refused(refusal);
        }

        /// <summary>
        /// The continuation runs only when the task faults and records its AggregateException;
        /// success and cancellation leave LastFailure unchanged.
        /// </summary>
        private void Observe(Task work)
        {
            work.ContinueWith(
                done => RecordFailure(done.Exception),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
