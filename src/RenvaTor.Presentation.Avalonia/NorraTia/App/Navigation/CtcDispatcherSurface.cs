/*
 * Hosts the CTC dispatcher panel as a desktop surface lease. It creates one view lazily, and each
 * activation builds a fresh panel view model from the injected services. Loading depends on the
 * view being in the visual tree: an activation that arrives while the view is detached only sets a
 * pending flag, and the next attach consumes it. A departure request is refused while the current
 * model still has route, turnout, attest, drive or placement work outstanding. Disposal happens
 * once, and any activation after it throws.
 */
using Avalonia.Controls;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Navigation;

/// <summary>
/// The optional services are passed unchanged to every view model that Load creates; a null one
/// means the model is built without it.
/// </summary>
public sealed class CtcDispatcherSurface(
    ICtcPanelCatalog catalog,
    ILayoutEditorCatalog editorCatalog,
    ICurrentLayoutContext layout,
    ITrainPlacementControl? trainPlacement = null,
    ICtcDriveStarter? driveStarter = null,
    Action<CtcDriveNextStep>? openDriveNextStep = null,
    ViewerDisplayPreferences? display = null)
    : IDesktopSurfaceLease, IAsyncDisposable
{
    private ICtcPanelCatalog catalog = catalog;
    private ILayoutEditorCatalog editorCatalog = editorCatalog;
    private ICurrentLayoutContext layout = layout;
    private ITrainPlacementControl? trainPlacement = trainPlacement;
    private ICtcDriveStarter? driveStarter = driveStarter;
    private Action<CtcDriveNextStep>? openDriveNextStep = openDriveNextStep;
    private ViewerDisplayPreferences? display = display;
    /// <summary>
    /// Null until the first Load and again after disposal; each activation replaces it with a new
    /// instance.
    /// </summary>
    private CtcPanelViewModel? model;
    private CtcPanelView? view;
    private bool disposed;
    /// <summary>
    /// Set by ActivateAsync and cleared by Load, so repeated attach events without a new activation
    /// do not rebuild the model.
    /// </summary>
    private bool pendingLoad;
    private bool attached;

    public Guid LeaseId { get; } = Guid.NewGuid();
    public DesktopSurfaceView Current => new("CTC Dispatcher", false);
    /// <summary>
    /// The accessors are empty, so subscribers are never stored and the event is never raised.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Control CreateView()
    {
        if (view is null)
        {
            // The model may still be null here if no activation has loaded yet; Load sets the
            // DataContext later.
            view = new CtcPanelView { DataContext = model };
            view.AttachedToVisualTree += OnAttached;
            view.DetachedFromVisualTree += OnDetached;
        }

        return view;
    }

    public Task ActivateAsync(
        DesktopSurfaceActivation activation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (disposed)
        {
            throw new InvalidOperationException(
                "The CTC Dispatcher has closed. Open it again.");
        }

        // Example: activating while detached leaves pendingLoad true and returns at once, and the
        // load then happens in OnAttached.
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
        // A switching shell temporarily detaches its only content. During that
        // interval the supplier must remain inert; activation loads exactly once
        // when a later generation attaches the view again.
        attached = false;
    }

    private void Load()
    {
        pendingLoad = false;
        var previous = model;
        model = new CtcPanelViewModel(catalog, editorCatalog, layout,
            trainPlacement: trainPlacement,
            driveStarter: driveStarter,
            openDriveNextStep: openDriveNextStep,
            display: display);
        // The view is rebound before the old model is disposed, so it is never bound to a disposed
        // model.
        if (view is not null)
        {
            view.DataContext = model;
        }
        previous?.Dispose();
    }

    public Task? Ready => model?.Ready;
    public CtcPanelViewModel? Model => model;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // In-flight work is checked once, at request time; the reservation does not follow later
        // changes.
        var accepted = !IsCommandInFlight;
        return Task.FromResult<IDesktopDepartureReservation>(
            new Reservation(LeaseId, accepted));
    }

    private bool IsCommandInFlight
    {
        get
        {
            // Reading the field once keeps every check on the same instance even if Load swaps it.
            var current = model;
            return current is not null &&
                (current.IsSettingRoute || current.IsStartingDrive ||
                 Running(current.LastRouteTask) ||
                 Running(current.LastTurnoutThrowTask) ||
                 Running(current.LastAttestTask) ||
                 current.TrainPlacement.IsBusy);
        }
    }

    /// <summary>
    /// Faulted and cancelled tasks count as completed, so they do not block departure; a null task
    /// means no such command was issued.
    /// </summary>
    private static bool Running(Task? task) => task is not null && !task.IsCompleted;

    public ValueTask DisposeAsync()
    {
        // Repeated calls return without doing anything.
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }

        // Of the injected services, only the catalog is disposed, and only when it implements
        // IDisposable.
        disposed = true;
        model?.Dispose();
        model = null;
        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            // Clearing DataContext drops the view's reference to the model that was just disposed.
            view.DataContext = null;
        }

        (catalog as IDisposable)?.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation(Guid leaseId, bool accepted) : IDesktopDepartureReservation, IAsyncDisposable
    {
        public Guid SourceLeaseId { get; } = leaseId;
        /// <summary>
        /// An accepted reservation maps to Release; otherwise it maps to Refuse and carries the
        /// Refusal text.
        /// </summary>
        public DesktopDepartureDisposition Disposition => accepted
            ? DesktopDepartureDisposition.Release
            : DesktopDepartureDisposition.Refuse;
        public string? Refusal => accepted
            ? null
            : "The CTC Dispatcher is still waiting for the railroad's answer. " +
              "Try again in a moment.";

        /// <summary>
        /// Commit only honours cancellation, and abort and dispose do nothing, because the surface
        /// keeps no state for a reservation.
        /// </summary>
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
