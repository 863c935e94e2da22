namespace NorraTia.App.Navigation;

using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

/// <summary>
/// The desktop's place for the engine inventory, held to the surface contract.
///
/// Read-only over the same installed catalog the Fleet Roster reads: the
/// activation payload does not reach a constructor (the roster carries none
/// either), and a new workspace means a new catalog load, so activations
/// arriving before the screen is ever shown are held until the view is
/// attached. An inventory reservation always releases; it can neither be
/// prepared nor suspended.
/// </summary>
public sealed class InventorySurface : IDesktopSurfaceLease
{
    private readonly IRosterCatalog catalog;
    private InventoryViewModel? model;
    private InventoryView? view;
    private bool disposed;
    /// <summary>
    /// Set by every activation and cleared by Load, so activations made while detached become one
    /// load at the next attach.
    /// </summary>
    private bool pendingLoad;
    private bool attached;

    public InventorySurface(IRosterCatalog catalog)
    {
        this.catalog = catalog;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }
    public DesktopSurfaceView Current => new("Inventory", false);

    /// <summary>
    /// Never raised: the view shows the same screen whatever the load did, and
    /// the load's result lives on the workspace model.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Avalonia.Controls.Control CreateView()
    {
        if (view is null)
        {
            // The model is null until the first load, so the view starts with no data context
            // until Load sets it.
            view = new InventoryView { DataContext = model };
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
            throw new InvalidOperationException("Inventory has closed. Open it again.");
        }

        // Flagged before the attached check, so a detached surface still loads when it is next
        // attached.
        pendingLoad = true;
        if (attached)
        {
            Load();
        }

        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        // The disposed check keeps an attach after close from building a new model.
        if (pendingLoad && !disposed)
        {
            Load();
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
        => attached = false;

    private void Load()
    {
        pendingLoad = false;
        // A new model per load means a fresh catalog read on every activation made while the view
        // is attached.
        model = new InventoryViewModel(catalog, null);
        if (view is not null)
        {
            view.DataContext = model;
        }

        // Observe a faulted load so it does not surface as an unobserved task
        // exception; the workspace model shows the failure itself.
        model.Ready?.ContinueWith(
            static done => done.Exception,
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Completes with the current workspace model's load, or is null before
    /// the first load.
    /// </summary>
    public Task? Ready => model?.Ready;

    public InventoryViewModel? Model => model;

    /// <summary>
    /// Departure always releases; the reservation has no refusal and its commit and abort do no
    /// work.
    /// </summary>
    public Task<IDesktopDepartureReservation> BeginDepartureAsync(DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    public ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }

        disposed = true;
        // After close Ready and Model are null, and ActivateAsync throws instead of reloading.
        model = null;
        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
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
