/*
 * Hosts the yardmaster view and builds a fresh YardmasterViewModel on each activation, but only
 * while the view is in the visual tree. An activation that arrives before the view is attached
 * sets pendingLoad, and the view's AttachedToVisualTree handler runs the load later. Each load
 * points the view at the new model before disposing the previous one. Leaving the surface is
 * always released without refusal. DisposeAsync disposes the model and, if it is disposable, the
 * live-state catalog, and any later activation throws.
 */
using Avalonia.Controls;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// Hosts the yardmaster's workbench: the yard the catalog reads for the current layout, over the layout's
/// live diagram. The model is built on activation once the view is attached, as the CTC Dispatcher's is.
/// </summary>
public sealed class YardmasterSurface(
    IYardmasterCatalog catalog,
    ICtcPanelCatalog liveState,
    ILayoutEditorCatalog editorCatalog,
    ICurrentLayoutContext layout,
    ViewerDisplayPreferences? display = null)
    : IDesktopSurfaceLease, IAsyncDisposable
{
    /// <summary>
    /// Replaced on each Load, and null again after disposal.
    /// </summary>
    private YardmasterViewModel? model;
    private YardmasterView? view;
    private bool disposed;
    /// <summary>
    /// Set by ActivateAsync and cleared by Load, so an activation made while the view is detached
    /// still loads once the view attaches.
    /// </summary>
    private bool pendingLoad;
    /// <summary>
    /// Kept in step with the view's attach and detach events.
    /// </summary>
    private bool attached;

    public Guid LeaseId { get; } = Guid.NewGuid();
    public DesktopSurfaceView Current => new("Yardmaster", false);
    /// <summary>
    /// Handlers are not stored and the event is never raised, and Current always reports the same
    /// values.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Control CreateView()
    {
        // The view is created once and reused, so the two tree handlers are registered only once.
        if (view is null)
        {
            // The model is null here if no load has run yet, and Load sets the DataContext later.
            view = new YardmasterView { DataContext = model };
            view.AttachedToVisualTree += (_, _) =>
            {
                attached = true;
                // The disposed check keeps a view that attaches again after disposal from building
                // a new model.
                if (pendingLoad && !disposed)
                {
                    Load();
                }
            };
            view.DetachedFromVisualTree += (_, _) => attached = false;
        }

        return view;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed)
        {
            throw new InvalidOperationException("The Yardmaster has closed. Open it again.");
        }

        // If the surface is activated before CreateView, attached is false and nothing loads until
        // attachment.
        pendingLoad = true;
        if (attached)
        {
            Load();
        }

        return Task.CompletedTask;
    }

    private void Load()
    {
        pendingLoad = false;
        // The old model is disposed only after the view is bound to the new one, so the view never
        // shows a disposed model.
        var previous = model;
        model = new YardmasterViewModel(catalog, liveState, editorCatalog, layout, display: display);
        if (view is not null)
        {
            view.DataContext = model;
        }
        previous?.Dispose();
    }

    /// <summary>Completes once the yard, the diagram and the live feed have loaded; null before the first load.</summary>
    public Task? Ready => model?.Ready;

    public YardmasterViewModel? Model => model;

    /// <summary>The workbench only reads, so leaving it is never refused.</summary>
    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Commit only checks for cancellation, and Abort and Dispose do nothing.
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    public ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }

        // Setting this first makes a second call return early and stops the attach handler from
        // loading again.
        disposed = true;
        model?.Dispose();
        model = null;
        if (view is not null)
        {
            // The view object is kept but unbound, so it holds no reference to the disposed model.
            view.DataContext = null;
        }

        (liveState as IDisposable)?.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation(Guid leaseId) : IDesktopDepartureReservation
    {
        public Guid SourceLeaseId { get; } = leaseId;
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
