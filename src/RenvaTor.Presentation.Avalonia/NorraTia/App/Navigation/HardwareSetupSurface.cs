/*
 * Hosts the Hardware Setup screen as a desktop surface and builds a fresh view model each time the
 * surface is activated. Activation only marks a load as pending. The load runs at once if the view
 * is already in the visual tree, or otherwise when the view next attaches, so a model is created
 * only for a view that is shown. Each load replaces the previous model, rebinds the single cached
 * view and disposes the old model. Departure asks the current model whether it can leave, and
 * disposal unhooks the handlers so the surface cannot load again.
 */
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// Exposes Hardware Setup only while its view is attached, so reopening reloads while leaving restores unloaded.
/// </summary>
public sealed class HardwareSetupSurface : IDesktopSurfaceLease
{
    private readonly IHardwareConnectionCatalog _catalog;
    private readonly ICurrentLayoutContext _layout;
    private readonly IPreflightCheckService _preflight;
    private readonly IHardwareDetectionClient? _detection;
    private readonly IHardwareLearnerClient? _learner;
    private readonly IHardwareLearnPersistenceClient? _learnPersistence;
    private readonly IRosterCatalog? _rosterCatalog;
    private readonly Action? _openDiscoveredHardware;
    private readonly Action? _openConnectionControls;
    private readonly IHardwareConnectionRuntime? _connectionRuntime;
    private readonly IMicroNodeStatusService? _microNodes;
    /// <summary>
    /// Null until the first load; each load replaces it and disposal sets it back to null, so the
    /// members that read it allow for null.
    /// </summary>
    private HardwareSetupViewModel model;
    private HardwareSetupView view;
    private bool disposed;
    /// <summary>
    /// Set by each activation and cleared by the load it triggers, so an activation while the view
    /// is detached still loads once the view attaches.
    /// </summary>
    private bool pendingLoad;
    /// <summary>
    /// Tracks whether the view is in the visual tree; only the attach and detach handlers change
    /// it.
    /// </summary>
    private bool attached;

    public HardwareSetupSurface(
        IHardwareConnectionCatalog catalog,
        ICurrentLayoutContext layout,
        IPreflightCheckService preflight,
        IHardwareDetectionClient? detection = null,
        IHardwareLearnerClient? learner = null,
        IHardwareLearnPersistenceClient? learnPersistence = null,
        IRosterCatalog? rosterCatalog = null,
        Action? openDiscoveredHardware = null,
        Action? openConnectionControls = null,
        IHardwareConnectionRuntime? connectionRuntime = null,
        IMicroNodeStatusService? microNodes = null)
    {
        _catalog = catalog;
        _layout = layout;
        _preflight = preflight;
        _detection = detection;
        _learner = learner;
        _learnPersistence = learnPersistence;
        _rosterCatalog = rosterCatalog;
        _openDiscoveredHardware = openDiscoveredHardware;
        _openConnectionControls = openConnectionControls;
        _connectionRuntime = connectionRuntime;
        _microNodes = microNodes;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    /// <summary>
    /// The title is fixed and nothing here changes it, which is why Changed keeps no subscribers.
    /// </summary>
    public DesktopSurfaceView Current => new("Hardware Setup", false);

    public event EventHandler? Changed
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Builds the view once and returns the same instance afterwards. Before any load it binds to a
    /// null model, and the attach handler later runs the pending load that binds the real one.
    /// </summary>
    public Control CreateView()
    {
        if (view is null)
        {
            view = new HardwareSetupView { DataContext = model };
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
            throw new InvalidOperationException("Hardware Setup has closed. Open it again.");
        }
        // Marking first means a detached view still loads on its next attach, while an attached
        // view loads now, so each reopen gets a fresh model.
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

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args) => attached = false;

    /// <summary>
    /// The new model is wired and bound before the old one is unhooked and disposed, so the view is
    /// never bound to a disposed model.
    /// </summary>
    private void Load()
    {
        pendingLoad = false;
        var previous = model;
        model = new HardwareSetupViewModel(
            _catalog,
            _layout,
            _detection,
            _preflight,
            _learner,
            learnPersistence: _learnPersistence,
            rosterCatalog: _rosterCatalog,
            openConnectionControls: _openConnectionControls,
            connectionRuntime: _connectionRuntime,
            microNodes: _microNodes);
        model.DiscoveredHardwareReady += OnDiscoveredHardwareReady;
        previous?.DiscoveredHardwareReady -= OnDiscoveredHardwareReady;
        if (view is not null)
        {
            view.DataContext = model;
        }
        previous?.Dispose();
    }

    /// <summary>
    /// Ignores the signal after disposal, so a late event from a model does not open the
    /// discovered-hardware screen.
    /// </summary>
    private void OnDiscoveredHardwareReady(object? sender, EventArgs args)
    {
        if (!disposed)
        {
            _openDiscoveredHardware?.Invoke();
        }
    }

    /// <summary>
    /// Null until the first load, then the current model's Ready task; a reload swaps in the new
    /// model's task.
    /// </summary>
    public Task? Ready => model?.Ready;

    public async Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With no model loaded there is nothing to finish, so departure is accepted. Otherwise the
        // model decides, and false becomes a refusal.
        var accepted = model is null || await model.PrepareForNavigationAsync();
        return new Reservation(LeaseId, accepted);
    }

    /// <summary>
    /// Repeat calls return at once. The view is kept but unhooked and unbound, so reattaching it
    /// cannot start a load.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }
        disposed = true;
        if (model is not null)
        {
            model.DiscoveredHardwareReady -= OnDiscoveredHardwareReady;
        }
        model?.Dispose();
        model = null!;
        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            view.DataContext = null;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Carries the departure decision. Commit and abort have no work because the surface holds
    /// nothing to release.
    /// </summary>
    private sealed class Reservation : IDesktopDepartureReservation
    {
        public Reservation(Guid leaseId, bool accepted)
        {
            SourceLeaseId = leaseId;
            Disposition = accepted ? DesktopDepartureDisposition.Release : DesktopDepartureDisposition.Refuse;
            Refusal = accepted ? null : "Hardware Setup is still finishing. Try again in a moment.";
        }

        public Guid SourceLeaseId { get; }

        public DesktopDepartureDisposition Disposition { get; }

        public string? Refusal { get; }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
