namespace NorraTia.App.Navigation;

using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

/// <summary>
/// The desktop's place for the Fleet Roster, held to the surface contract.
///
/// Unlike Arrivals, the activation payload does not reach a constructor: the
/// roster loads a catalog, and a new workspace object means a new workspace
/// load. Activations arriving before the screen is ever shown are held until
/// the view is attached. A roster reservation always releases; it can neither
/// be prepared nor suspended.
/// </summary>
public sealed class RosterSurface : IDesktopSurfaceLease
{
    private readonly IRosterCatalog catalog;
    private readonly Microsoft.Extensions.Logging.ILogger<RosterViewModel>? logger;
    private RosterViewModel? model;
    private RosterView? view;
    private bool disposed;
    /// <summary>
    /// Set by every activation and cleared by Load, so an activation that arrives while the view is
    /// detached is served on the next attach, and several such activations still give only one
    /// load.
    /// </summary>
    private bool pendingLoad;
    private bool attached;

    public RosterSurface(
        IRosterCatalog catalog,
        Microsoft.Extensions.Logging.ILogger<RosterViewModel>? logger = null)
    {
        this.catalog = catalog;
        this.logger = logger;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }
    public DesktopSurfaceView Current => new("Fleet Roster", false);

    /// <summary>
    /// Never raised: the view shows the same screen whatever the load did, and
    /// the load's result lives on the workspace model.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Avalonia.Controls.Control CreateView()
    {
        if (view is null)
        {
            // The model is null until the first load, so a view created before then starts with no
            // data context; Load sets it later.
            view = new RosterView { DataContext = model };
            view.AttachedToVisualTree += OnAttached;
            view.DetachedFromVisualTree += OnDetached;
        }

        return view;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        // Cancellation is checked before the disposed test, so a cancelled call throws
        // OperationCanceledException even on a closed surface.
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed)
        {
            throw new InvalidOperationException("The Fleet Roster has closed. Open it again.");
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
        // A late attach after DisposeAsync loads nothing, though DisposeAsync also unhooks this
        // handler.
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
        // Each load builds a new workspace model, so every activation while attached reloads the
        // catalog and drops the previous model.
        model = new RosterViewModel(catalog, logger);
        if (view is not null)
        {
            view.DataContext = model;
        }
    }

    /// <summary>
    /// Completes with the current workspace model's load, or is null before
    /// the first load.
    /// </summary>
    public Task? Ready => model?.Ready;

    public RosterViewModel? Model => model;

    /// <summary>
    /// Departure never asks anything of the roster; the reservation always releases, and commit and
    /// abort do no work.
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
        // Dropping the model makes Ready and Model null after close, and a later ActivateAsync
        // throws rather than reloading.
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
        /// <summary>
        /// Abort ignores cancellation, unlike commit, so an abort always completes.
        /// </summary>
        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
