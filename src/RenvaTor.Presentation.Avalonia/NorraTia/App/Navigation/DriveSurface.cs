/*
 * Hosts the Drive screen as a desktop surface lease. It builds one DriveView on demand and puts a
 * fresh DriveViewModel into it whenever an activation and the view's attachment to the visual tree
 * coincide. ActivateAsync only marks a load as pending. The load runs at once if the view is
 * already attached, otherwise on the next AttachedToVisualTree, so each model is built against the
 * layout that is current at that moment. Detaching and re-attaching without a new activation keeps
 * the existing model, pausing and resuming it.
 */
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using Avalonia;
using Avalonia.Controls;

namespace NorraTia.App.Navigation;

public sealed class DriveSurface : IDesktopSurfaceLease, IAsyncDisposable
{
    private IDriveRunner runner;
    private IDriveControl drive;
    /// <summary>
    /// Invoked once per Load, so each new model gets whatever panel view model the factory returns
    /// at that time.
    /// </summary>
    private Func<CtcPanelViewModel> board;
    private ICurrentLayoutContext layout;
    private Func<DriveDestination, System.Threading.Tasks.Task> navigate;
    /// <summary>
    /// Optional extra disposable owned by this lease; it is released only in DisposeAsync.
    /// </summary>
    private IDisposable resources;
    private DriveViewModel model;
    private DriveView view;
    private bool disposed;
    /// <summary>
    /// Set by ActivateAsync and cleared by Load, so an activation that arrives before the view is
    /// in the visual tree is carried out on the next attach.
    /// </summary>
    private bool pendingLoad;
    /// <summary>
    /// Tracks visual-tree attachment so ActivateAsync knows whether it can load immediately.
    /// </summary>
    private bool attached;

    public DriveSurface(
        IDriveRunner runner,
        IDriveControl drive,
        Func<CtcPanelViewModel> board,
        ICurrentLayoutContext layout,
        Func<DriveDestination, System.Threading.Tasks.Task> navigate = null,
        IDisposable resources = null)
    {
        this.runner = runner;
        this.drive = drive;
        this.board = board;
        this.layout = layout;
        this.navigate = navigate;
        this.resources = resources;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    public DesktopSurfaceView Current => new("Drive", false);

    /// <summary>
    /// Subscriptions are discarded, so handlers added here are never invoked; Current is a fixed
    /// description and never changes.
    /// </summary>
    public event EventHandler Changed
    {
        add { }
        remove { }
    }

    public Control CreateView()
    {
        // The view is created once and the same instance is returned afterwards; model may still
        // be null here, in which case Load sets the DataContext later.
        if (view == null)
        {
            view = new DriveView { DataContext = model };
            view.AttachedToVisualTree += OnAttached;
            view.DetachedFromVisualTree += OnDetached;
        }
        return view;
    }

    public System.Threading.Tasks.Task ActivateAsync(
        DesktopSurfaceActivation activation,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed) throw new InvalidOperationException("Drive has closed. Open it again.");
        pendingLoad = true;
        // When not attached, a model left from an earlier activation is unbound and disposed now,
        // so the next attach sees model == null and the pending flag makes OnAttached build a new
        // one instead of resuming the old one.
        if (attached) Load();
        else if (view != null && model is { } stale)
        {
            view.DataContext = null;
            model = null;
            stale.Dispose();
        }
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void OnAttached(object sender, VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        // A pending activation takes priority over resuming; otherwise an existing model is
        // reactivated and its running check is restarted without being awaited, because attach
        // handlers are synchronous.
        if (pendingLoad && !disposed) Load();
        else if (model != null)
        {
            model.Activate();
            _ = model.EnsureRunningAsync();
        }
    }

    private void OnDetached(object sender, VisualTreeAttachmentEventArgs args)
    {
        attached = false;
        // Only pauses the model; it stays bound for a later re-attach.
        model?.Deactivate();
    }

    private void Load()
    {
        pendingLoad = false;
        // The previous model is disposed only after the new one is bound and started, so the view
        // never holds a disposed DataContext.
        DriveViewModel previous = model;
        LayoutSelection current = layout.Current;
        // With no current layout, the model gets Guid.Empty and an empty name.
        model = new DriveViewModel(runner, drive, board(), current?.LayoutId ?? Guid.Empty, current?.LayoutName ?? "", navigate);
        if (view != null) view.DataContext = model;
        model.Activate();
        _ = model.EnsureRunningAsync();
        if (previous != null) previous.Dispose();
    }

    public DriveViewModel Model => model;

    public System.Threading.Tasks.Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Accepted when there is no model, or when none of the last throttle, run-to and signal
        // tasks is still incomplete and train placement is idle; a null task counts as finished.
        // Example: a completed LastThrottleTask with a pending LastSignalTask gives Refuse.
        bool accepted = model == null
            || (!Running(model.LastThrottleTask) && !Running(model.LastRunToTask) && !Running(model.LastSignalTask) && !model.Board.TrainPlacement.IsBusy);
        return System.Threading.Tasks.Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId, accepted));
    }

    private static bool Running(System.Threading.Tasks.Task task) => task != null && !task.IsCompleted;

    public System.Threading.Tasks.ValueTask DisposeAsync()
    {
        // Repeated calls return at once, so the model and resources are disposed at most once.
        if (disposed) return System.Threading.Tasks.ValueTask.CompletedTask;
        disposed = true;
        model?.Dispose();
        model = null;
        if (view != null)
        {
            // Unhooking the handlers stops a later attach of the retained view from loading or
            // resuming anything after disposal.
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            view.DataContext = null;
        }
        resources?.Dispose();
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }

    /// <summary>
    /// Holds the decision made when BeginDepartureAsync ran; commit and abort only honour
    /// cancellation, so a released reservation holds nothing.
    /// </summary>
    private sealed class Reservation : IDesktopDepartureReservation, IAsyncDisposable
    {
        private Guid sourceLeaseId;
        private bool accepted;
        public Reservation(Guid leaseId, bool accepted)
        {
            this.sourceLeaseId = leaseId;
            this.accepted = accepted;
        }

        public Guid SourceLeaseId => sourceLeaseId;
        public DesktopDepartureDisposition Disposition
            => accepted ? DesktopDepartureDisposition.Release : DesktopDepartureDisposition.Refuse;
        public string Refusal => accepted ? null : "Drive is still waiting for the railroad's answer. Try again in a moment.";
        public System.Threading.Tasks.Task CommitAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return System.Threading.Tasks.Task.CompletedTask;
        }
        public System.Threading.Tasks.Task AbortAsync(System.Threading.CancellationToken cancellationToken) => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.ValueTask DisposeAsync() => System.Threading.Tasks.ValueTask.CompletedTask;
    }
}
