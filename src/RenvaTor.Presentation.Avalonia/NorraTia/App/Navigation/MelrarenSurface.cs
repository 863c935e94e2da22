/*
 * Hosts the Melraren rules-authoring screen as a desktop surface lease, using the same
 * pending-load scheme as DriveSurface. ActivateAsync flags a load, which runs immediately if the
 * view is attached and otherwise on the next attach. Each load builds a new
 * MelrarenAuthoringViewModel bound to the layout current at that moment, rebinds the view, and
 * then disposes the previous model. Detaching only clears the attached flag: the model stays bound
 * and is neither paused nor resumed. Departure is refused while the model reports IsBusy, and
 * DisposeAsync releases the model and the view handlers once.
 */
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using Avalonia;
using Avalonia.Controls;

namespace NorraTia.App.Navigation;

public sealed class MelrarenSurface : IDesktopSurfaceLease, IAsyncDisposable
{
    private IMelrarenClient client;
    private IBriefcaseContext briefcase;
    /// <summary>
    /// May be null; every read goes through null-conditional access, so a missing context gives
    /// Guid.Empty and a null layout name.
    /// </summary>
    private ICurrentLayoutContext layoutContext;
    private MelrarenAuthoringViewModel model;
    private MelrarenAuthoringView view;
    private bool disposed;
    /// <summary>
    /// Set by ActivateAsync and cleared by Load; it lets an activation made before attachment be
    /// carried out on the next attach.
    /// </summary>
    private bool pendingLoad;
    private bool attached;

    public MelrarenSurface(IMelrarenClient client, IBriefcaseContext briefcase, ICurrentLayoutContext layoutContext = null)
    {
        this.client = client;
        this.briefcase = briefcase;
        this.layoutContext = layoutContext;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    public DesktopSurfaceView Current => new("Melraren Rules Authoring", false);

    public event EventHandler Changed
    {
        add { }
        remove { }
    }

    public Control CreateView()
    {
        if (view == null)
        {
            // Created once; model may be null until the first Load sets the DataContext.
            view = new MelrarenAuthoringView { DataContext = model };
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
        if (disposed) throw new InvalidOperationException("Melraren has closed. Open it again.");
        pendingLoad = true;
        // When not attached, any existing model stays bound until the next attach replaces it.
        if (attached) Load();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void OnAttached(object sender, VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        // Re-attaching without a new activation leaves the current model as it is.
        if (pendingLoad && !disposed) Load();
    }

    private void OnDetached(object sender, VisualTreeAttachmentEventArgs args)
    {
        attached = false;
    }

    private void Load()
    {
        pendingLoad = false;
        MelrarenAuthoringViewModel previous = model;
        Guid layoutId = layoutContext?.Current?.LayoutId ?? Guid.Empty;
        // IsLayoutCurrent reads the context on every call, so the model can later check whether
        // the layout it was built for is still current. RulebookResolution is an already completed
        // task, so Ready reports readiness at once.
        var next = new MelrarenAuthoringViewModel(
            client,
            briefcase,
            Guid.Empty)
        {
            LayoutId = layoutId,
            LayoutName = layoutContext?.Current?.LayoutName,
            IsLayoutCurrent = expected => layoutContext?.Current?.LayoutId == expected,
            RulebookResolution = System.Threading.Tasks.Task.CompletedTask
        };
        model = next;
        if (view != null) view.DataContext = model;
        // Disposed only after the view points at the new model.
        previous?.Dispose();
    }

    /// <summary>
    /// Null before the first Load and after disposal.
    /// </summary>
    public System.Threading.Tasks.Task Ready => model?.RulebookResolution;
    public MelrarenAuthoringViewModel Model => model;

    public System.Threading.Tasks.Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only IsBusy == true refuses; a null model or an idle one accepts.
        bool accepted = model is not { IsBusy: true };
        return System.Threading.Tasks.Task.FromResult<IDesktopDepartureReservation>(
            new Reservation(LeaseId, accepted));
    }

    public System.Threading.Tasks.ValueTask DisposeAsync()
    {
        // Repeated calls return at once, so the model is disposed at most once.
        if (disposed) return System.Threading.Tasks.ValueTask.CompletedTask;
        disposed = true;
        model?.Dispose();
        model = null;
        if (view != null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            view.DataContext = null;
        }
        return System.Threading.Tasks.ValueTask.CompletedTask;
    }

    private bool IsCurrent(Guid expected) => layoutContext?.Current?.LayoutId == expected;

    /// <summary>
    /// Holds the decision made when BeginDepartureAsync ran; commit and abort only honour
    /// cancellation.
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
        public string Refusal => accepted ? null : "Melraren is still working on that turn. Try again in a moment.";
        public System.Threading.Tasks.Task CommitAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return System.Threading.Tasks.Task.CompletedTask;
        }
        public System.Threading.Tasks.Task AbortAsync(System.Threading.CancellationToken cancellationToken)
            => System.Threading.Tasks.Task.CompletedTask;
        public System.Threading.Tasks.ValueTask DisposeAsync() => System.Threading.Tasks.ValueTask.CompletedTask;
    }
}
