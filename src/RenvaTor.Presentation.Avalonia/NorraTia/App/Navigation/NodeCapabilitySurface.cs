/*
 * Hosts the node capability screen as a navigation lease that owns one lazily built view and a
 * view model rebuilt on each load. ActivateAsync only marks a load as pending. The load runs at
 * once if the view is already in the visual tree, otherwise when the view attaches. Detaching
 * deactivates the current model. Departure always yields a release reservation whose commit and
 * abort do nothing, and DisposeAsync unhooks and unbinds the view.
 */
using Avalonia.Controls;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using NodeCapabilityView = NorraTia.App.Views.NodeCapabilityView;

namespace NorraTia.App.Navigation;

/// <summary>
/// Node Capability as an ordinary Navigation surface. It holds no configuration
/// change, so departure is a release. Activation and retirement are scoped to
/// this instance; the shared service is never started or closed by a lease.
/// </summary>
public sealed class NodeCapabilitySurface : IDesktopSurfaceLease
{
    private readonly INodeCapabilityService service;
    private NodeCapabilityViewModel? model;
    private NodeCapabilityView? view;
    private bool disposed;
    private bool pendingLoad;
    private bool attached;

    public NodeCapabilitySurface(INodeCapabilityService service)
    {
        this.service = service ?? throw new ArgumentNullException(nameof(service));
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    public DesktopSurfaceView Current => new("Node Capability", false);

    /// <summary>
    /// Empty accessors discard every handler, so subscribers are never called.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public NodeCapabilityViewModel? Model => model;

    public Control CreateView()
    {
        if (view is null)
        {
            // Built once and reused; its DataContext is null until the first Load assigns a model.
            view = new NodeCapabilityView { DataContext = model };
            view.AttachedToVisualTree += OnAttached;
            view.DetachedFromVisualTree += OnDetached;
        }

        return view;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        _ = activation;
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed) throw new InvalidOperationException("Node Capability has closed. Open it again.");

        // A load requested before the view is attached waits in pendingLoad until OnAttached.
        pendingLoad = true;
        if (attached) Load();
        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _ = sender; _ = args;
        attached = true;
        if (pendingLoad && !disposed) Load();
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _ = sender; _ = args;
        // The model is kept but deactivated; on a later attach, only a pending activation builds a
        // new one.
        attached = false;
        model?.Deactivate();
    }

    private void Load()
    {
        pendingLoad = false;
        // The previous model is deactivated before it is replaced, so two models are never active
        // at once through this lease.
        model?.Deactivate();
        // Each activation owns a fresh model: a later load starts with no
        // state from an earlier one.
        model = new NodeCapabilityViewModel(service);
        model.Activate();
        if (view is not null) view.DataContext = model;
    }

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        _ = request;
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    public ValueTask DisposeAsync()
    {
        // A repeated call returns at once; the view object is kept, but it loses its handlers and
        // its DataContext.
        if (disposed) return ValueTask.CompletedTask;
        disposed = true;
        model?.Deactivate();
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

        /// <summary>
        /// Nothing is held to save, so departure is never refused and Refusal is always null.
        /// </summary>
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
