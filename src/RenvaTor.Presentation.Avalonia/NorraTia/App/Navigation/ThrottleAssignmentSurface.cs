/*
 * Hosts the throttle assignment screen as a desktop surface lease, building its view once and
 * replacing its view model on each activation. Activation only marks a load as pending, and the
 * load runs once the view is in the visual tree, either at once or from the attach handler.
 * Attaching and detaching the view activate and deactivate the current model. Disposal releases
 * the model and unhooks the view, after which activation throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using ThrottleAssignmentView = NorraTia.App.Views.ThrottleAssignmentView;

namespace NorraTia.App.Navigation;

public sealed class ThrottleAssignmentSurface : IDesktopSurfaceLease
{
    private readonly IThrottleService? throttles;
    private readonly IEngineProcessLivenessProbe? engineLiveness;
    private readonly ITrainMovementControl? movement;
    private ThrottleAssignmentViewModel? model;
    private ThrottleAssignmentView? view;
    private bool disposed, pendingLoad, attached;

    public ThrottleAssignmentSurface(IThrottleService? throttles = null, IEngineProcessLivenessProbe? engineLiveness = null, ITrainMovementControl? movement = null)
    {
        this.throttles = throttles;
        this.engineLiveness = engineLiveness;
        this.movement = movement;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }
    public DesktopSurfaceView Current => new("Throttles", false);
    public event EventHandler? Changed { add { } remove { } }

    public Control CreateView()
    {
        // The view is built only once, so its DataContext may start null until Load supplies a
        // model.
        if (view is null) { view = new ThrottleAssignmentView { DataContext = model }; view.AttachedToVisualTree += OnAttached; view.DetachedFromVisualTree += OnDetached; }
        return view;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed) throw new InvalidOperationException("Throttle assignment has closed. Open it again.");
        // When the view is not yet attached, the pending flag lets OnAttached run the load
        // instead.
        pendingLoad = true; if (attached) Load(); return Task.CompletedTask;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs args)
    { attached = true; if (pendingLoad && !disposed) Load(); else model?.Activate(); }
    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args) { attached = false; model?.Deactivate(); }

    private void Load()
    {
        pendingLoad = false;
        var old = model;
        model = new(throttles, engineLiveness, movement);
        // The new model is bound and activated before the old one is disposed, so the view never
        // points at a disposed model.
        if (view is not null) view.DataContext = model;
        model.Activate();
        old?.Dispose();
    }

    /// <summary>
    /// With no model loaded yet, callers waiting on readiness continue at once.
    /// </summary>
    public Task Ready => model?.LastRefresh ?? Task.CompletedTask;
    public ThrottleAssignmentViewModel? Model => model;
    public Task<IDesktopDepartureReservation?> BeginDepartureAsync(DesktopDepartureRequest request, CancellationToken cancellationToken)
    { cancellationToken.ThrowIfCancellationRequested(); return Task.FromResult<IDesktopDepartureReservation?>(new Reservation(LeaseId)); }

    public ValueTask DisposeAsync()
    {
        if (disposed) return ValueTask.CompletedTask;
        disposed = true;
        model?.Dispose();
        model = null;
        // Unhooking here keeps a late attach from loading or reactivating a model after disposal.
        if (view is not null) { view.AttachedToVisualTree -= OnAttached; view.DetachedFromVisualTree -= OnDetached; view.DataContext = null; }
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation : IDesktopDepartureReservation
    {
        public Reservation(Guid leaseId) => SourceLeaseId = leaseId;
        public Guid SourceLeaseId { get; }
        /// <summary>
        /// Leaving this surface is never refused; the reservation always releases it.
        /// </summary>
        public DesktopDepartureDisposition Disposition => DesktopDepartureDisposition.Release;
        public string? Refusal => null;
        public Task CommitAsync(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return Task.CompletedTask; }
        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
