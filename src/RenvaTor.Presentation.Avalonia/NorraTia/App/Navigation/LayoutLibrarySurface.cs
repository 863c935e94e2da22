using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// The Layout Library as a desktop destination behind <see cref="IDesktopSurfaceLease"/>, the
/// lease contract the surface host already opens. Every capability arrives through
/// <see cref="NativeLayoutCatalog"/>; the view-model takes its existing narrow ports and holds no
/// reference to the surface.
/// </summary>
public sealed class LayoutLibrarySurface : IDesktopSurfaceLease
{
    private readonly NativeLayoutCatalog catalog;
    private readonly ICurrentLayoutContext layout;
    private readonly Action? openLayoutEditor;
    private readonly Action? openHardwareSetup;
    private readonly Action? openLayoutSetup;
    private LayoutLibraryViewModel? model;
    private LayoutLibraryView? view;
    private bool disposed;
    private bool pendingLoad;
    private bool attached;

    public LayoutLibrarySurface(
        NativeLayoutCatalog catalog,
        ICurrentLayoutContext layout,
        Action? openLayoutEditor = null,
        Action? openHardwareSetup = null,
        Action? openLayoutSetup = null)
    {
        this.catalog = catalog;
        this.layout = layout;
        this.openLayoutEditor = openLayoutEditor;
        this.openHardwareSetup = openHardwareSetup;
        this.openLayoutSetup = openLayoutSetup;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    /// <summary>No lifetime of its own: the library opens and retires with the shell.</summary>
    public DesktopSurfaceView Current => new("Layout Library", false);

    /// <summary>
    /// The display state never changes, so subscriptions are accepted and dropped and nothing is
    /// ever raised.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Control CreateView()
    {
        if (view is null)
        {
            // The view is built once and reused; at this point model may still be null, which Load
            // corrects by rebinding DataContext.
            view = new LayoutLibraryView { DataContext = model };
            view.AttachedToVisualTree += OnAttached;
            view.DetachedFromVisualTree += OnDetached;
        }

        return view;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed)
        {
            throw new InvalidOperationException("The Layout Library has closed. Open it again.");
        }

        // A library without a visual tree can be constructed and still never bound. The load is
        // owed to the first attach instead.
        pendingLoad = true;
        // When the view is already attached nothing else will trigger the load, so it runs now;
        // otherwise OnAttached picks it up.
        if (attached)
        {
            Load();
        }

        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        // Disposal also unhooks this handler, but the check still keeps a late attach from loading
        // into a closed library.
        if (pendingLoad && !disposed)
        {
            Load();
        }
    }

    /// <summary>
    /// Detaching only clears the flag; a load already done stays, and a later ActivateAsync waits
    /// for the next attach.
    /// </summary>
    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args) => attached = false;

    private void Load()
    {
        // Only an attached view reads its data context, so the load is owed until the first
        // attach instead of being satisfied speculatively.
        pendingLoad = false;
        // A second activation builds a fresh view-model, so the previous one is unsubscribed and
        // disposed first; without this each activation would add another Progress handler to the
        // catalog.
        Detach();
        model = new LayoutLibraryViewModel(
            catalog,
            new NativeLibraryLayoutContext(layout),
            quiesce: null,
            scopeCommitter: catalog,
            refresher: catalog);

        // The library stops at instructing; it never reaches into the editor or starts it.
        model.EditLayoutRequested += OnEditLayoutRequested;
        model.OpsReadinessRequested += OnOpsReadinessRequested;
        model.LayoutSetupRequested += OnLayoutSetupRequested;

        // Progress is relayed, never subscribed directly by the view-model. The catalog invokes
        // its subscribers inline on whichever thread is finishing a request, so the surface
        // marshals before anything reaches the view-model.
        catalog.Progress += OnProgress;

        if (view is not null)
        {
            // A view already built when the load completes must bind the fresh instance, not keep
            // reading the discarded one's data context.
            view.DataContext = model;
        }
    }

    /// <summary>The load's two phases, awaited by tests.</summary>
    public Task? Ready => model?.Ready;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Departure is never refused: each reservation releases at once against this lease id.
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    /// <summary>
    /// Progress is marshalled before it reaches the view-model: the catalog may raise it on any
    /// thread, and an unmarshalled <see cref="LayoutLibraryViewModel.Status"/> write is the exact
    /// fault class <c>ViewModelThreadingTests</c> pins elsewhere. Updates stop once the surface
    /// is disposed or its view-model replaced.
    /// </summary>
    private void OnProgress(object? sender, string sentence)
    {
        // The model is captured once here so the posted write below can compare against the exact
        // instance this update was raised for.
        if (disposed || model is not { } current)
        {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            current.Status = sentence;
            return;
        }

        // Off the UI thread the write is posted, and the post re-checks at run time: by then the
        // surface may be disposed or a later load may have replaced the model, and a stale
        // sentence must not land on either.
        Dispatcher.UIThread.Post(() =>
        {
            if (!disposed && ReferenceEquals(model, current))
            {
                current.Status = sentence;
            }
        });
    }

    // The requests are relayed to the navigator the library was opened with — the shell's seam
    // into the editor and setup pages. Nothing is started from here.
    private void OnEditLayoutRequested(object? sender, EventArgs args)
    {
        // Requests arriving after disposal are dropped; a null navigator makes the request a
        // no-op.
        if (!disposed)
        {
            openLayoutEditor?.Invoke();
        }
    }

    private void OnOpsReadinessRequested(object? sender, EventArgs args)
    {
        if (!disposed)
        {
            openHardwareSetup?.Invoke();
        }
    }

    private void OnLayoutSetupRequested(object? sender, EventArgs args)
    {
        if (!disposed)
        {
            openLayoutSetup?.Invoke();
        }
    }

    private void Detach()
    {
        if (model is null)
        {
            return;
        }

        model.EditLayoutRequested -= OnEditLayoutRequested;
        model.OpsReadinessRequested -= OnOpsReadinessRequested;
        model.LayoutSetupRequested -= OnLayoutSetupRequested;
        // Progress is unsubscribed before the model is disposed, so no relayed update targets a
        // disposed instance.
        catalog.Progress -= OnProgress;
        model.Dispose();
        model = null;
    }

    /// <summary>
    /// After this every entry point refuses, so a view still in the retiring page's visual tree
    /// cannot resurrect a load against a destroyed library.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Repeat disposal returns at once, so the view events are unhooked and Detach runs only
        // once.
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }

        disposed = true;
        Detach();
        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            // Clearing DataContext drops the view's binding to the disposed model while the view
            // may still be in a visual tree.
            view.DataContext = null;
        }

        return ValueTask.CompletedTask;
    }

    private sealed class Reservation : IDesktopDepartureReservation
    {
        public Reservation(Guid leaseId) => SourceLeaseId = leaseId;

        public Guid SourceLeaseId { get; }
        public DesktopDepartureDisposition Disposition => DesktopDepartureDisposition.Release;
        public string? Refusal => null;
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
