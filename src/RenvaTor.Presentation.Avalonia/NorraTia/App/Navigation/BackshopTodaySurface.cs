namespace NorraTia.App.Navigation;

using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

/// <summary>
/// The desktop's place for Backshop Today, held to the surface contract.
/// Mirrors the Roster and Inventory surfaces: the activation payload does not
/// reach a constructor, and activations arriving before the screen is ever
/// shown are held until the view is attached, so no request is made for a
/// screen the operator has not seen.
///
/// Detaching or closing the screen deactivates its model.
/// </summary>
public sealed class BackshopTodaySurface : IDesktopSurfaceLease
{
    private readonly IBackshopFieldReadClient reader;
    private BackshopFieldViewModel? model;
    private BackshopFieldView? view;
    /// <summary>
    /// Kept apart from the model, unlike the Roster and Inventory surfaces, because the load is
    /// started here by RefreshAsync rather than inside the model.
    /// </summary>
    private Task? ready;
    private bool disposed;
    private bool pendingLoad;
    private bool attached;

    public BackshopTodaySurface(IBackshopFieldReadClient reader)
    {
        this.reader = reader;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }
    public DesktopSurfaceView Current => new("Backshop Today", false);

    /// <summary>
    /// Never raised: the screen shows its own loading, failed and loaded
    /// states from the model.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Avalonia.Controls.Control CreateView()
    {
        if (view is null)
        {
            // The model is null until the first load, so the view starts with no data context
            // until Load sets it.
            view = new BackshopFieldView { DataContext = model };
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
            throw new InvalidOperationException("Backshop Today has closed. Open it again.");
        }

        // Flagged before the attached check, so a detached surface still requests data when it is
        // next attached.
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
        if (pendingLoad && !disposed)
        {
            Load();
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        attached = false;
        // Detaching deactivates the current model but keeps it, so Model stays set while the
        // screen is hidden.
        model?.Deactivate();
    }

    private void Load()
    {
        pendingLoad = false;

        // A fresh model per load, so each activation while attached makes a new request and
        // replaces both the model and Ready.
        model?.Deactivate();
        var fresh = new BackshopFieldViewModel(reader, null, null);
        model = fresh;
        if (view is not null)
        {
            view.DataContext = fresh;
        }

        // Started only after the view holds the new model, so the screen is bound to the model
        // while its refresh runs.
        ready = fresh.RefreshAsync();
    }

    /// <summary>
    /// The first load's outcome, for an automation operator that must wait
    /// for the screen to leave its loading state before it proceeds.
    /// </summary>
    public Task? Ready => ready;

    public BackshopFieldViewModel? Model => model;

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
        // The model is deactivated before the references are dropped, so closing behaves like a
        // detach followed by release.
        model?.Deactivate();
        model = null;
        ready = null;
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
