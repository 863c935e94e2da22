using System.Runtime.InteropServices;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>Project-scoped native Crew Management page owner. It builds the board's model when the page
/// loads and hosts the throttle board when a throttle service is available.</summary>
public sealed class CrewManagementSurface : IDesktopSurfaceLease
{
    public Guid LeaseId { get; } = Guid.NewGuid();

    public DesktopSurfaceView Current => new("Crew Management", false);

    public event EventHandler? Changed { add { } remove { } }

    private readonly ICrewCatalog _catalog;
    private readonly ISessionContextCoordinator? _sessionContext;
    private readonly IEngineSessionClient? _engineSession;
    private readonly IThrottleService? _throttleService;
    private readonly ISidecarPairingIssuer? _pairingIssuer;
    private readonly ITrainMovementControl? _movement;
    private CrewManagementViewModel? _model;
    private CrewManagementView? _view;
    private bool _disposed;
    private bool _pendingLoad;
    private bool _attached;

    public CrewManagementSurface(
        ICrewCatalog catalog,
        ISessionContextCoordinator? sessionContext = null,
        IEngineSessionClient? engineSession = null,
        IThrottleService? throttleService = null,
        ISidecarPairingIssuer? pairingIssuer = null,
        ITrainMovementControl? movement = null)
    {
        _catalog = catalog;
        _sessionContext = sessionContext;
        _engineSession = engineSession;
        _throttleService = throttleService;
        _pairingIssuer = pairingIssuer;
        _movement = movement;
    }

    public Control CreateView()
    {
        if (_view is null)
        {
            _view = new CrewManagementView { DataContext = _model };
            _view.AttachedToVisualTree += OnAttached;
            _view.DetachedFromVisualTree += OnDetached;
            if (_throttleService is not null)
            {
                // The board is built once per surface and reused if CreateView runs again.
                throttleBoard ??= new ThrottleAssignmentSurface(_throttleService, movement: _movement);
                var host = _view.FindControl<ContentControl>("CrewThrottleBoardHost");
                // If the host is missing, the board is built but never shown, and the Throttles
                // tab stays hidden.
                if (host is not null)
                {
                    host.Content = throttleBoard.CreateView();
                    var tab = _view.FindControl<TabItem>("CrewThrottlesTab");
                    if (tab is not null)
                    {
                        tab.IsVisible = true;
                    }

                    // Removing "single" from the tab control's classes lets the tabbed layout show
                    // once a second tab exists.
                    _view.FindControl<TabControl>("CrewBoardTabs")?.Classes.Remove("single");
                }
            }
        }
        return _view;
    }

    /// <summary>The tabbed throttle board, built with the view only when a throttle service is available,
    /// and activated whenever this surface is activated.</summary>
    private ThrottleAssignmentSurface? throttleBoard;

    /// <summary>The embedded throttle board, once built, so tests and the surface can reach its model.</summary>
    public ThrottleAssignmentSurface? ThrottleBoard => throttleBoard;

    /// <summary>Marks the board for loading; it loads at once when the view is already on the visual tree,
    /// otherwise as soon as the view is attached. The throttle board, if built, is activated too.</summary>
    public Task ActivateAsync(
        DesktopSurfaceActivation activation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed)
        {
            throw new InvalidOperationException("Crew Management has closed. Open it again.");
        }

        _pendingLoad = true;
        if (_attached)
        {
            Load();
        }

        // The throttle board receives the same activation and token. Its task is what callers
        // await.
        return throttleBoard is null ? Task.CompletedTask : throttleBoard.ActivateAsync(activation, cancellationToken);
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = true;
        if (_pendingLoad && !_disposed)
        {
            Load();
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
        => _attached = false;

    private void Load()
    {
        _pendingLoad = false;
        var previous = _model;
        _model = new CrewManagementViewModel(
            _catalog,
            _pairingIssuer,
            _sessionContext,
            throttleService: _throttleService,
            engineSession: _engineSession);
        if (_view is not null)
        {
            _view.DataContext = _model;
        }
        // These options run the continuation only when Ready faults. Reading the exception marks
        // it observed, so a failed load does not surface later as an unobserved task exception.
        _model.Ready?.ContinueWith(
            static done => done.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // The old model is disposed only after the new one is bound to the view, so the view never
        // holds a disposed model.
        previous?.Dispose();
    }

    /// <summary>For callers that load the board without the visual tree below them. Awaiting surfaces a
    /// failed load the same way showing the page would, rather than leaving it on a false "loading".</summary>
    public Task? Ready => _model?.Ready;

    public CrewManagementViewModel? Model => _model;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A busy board holds the departure rather than racing the close.
        var accepted = _model is not { IsBusy: true };

        return Task.FromResult<IDesktopDepartureReservation>(
            new Reservation(LeaseId, accepted));
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        _disposed = true;
        _model?.Dispose();
        _model = null;

        // The board is detached from the field before view teardown. Its disposal task is returned
        // last, so callers await it.
        var board = throttleBoard;
        throttleBoard = null;

        if (_view is not null)
        {
            _view.AttachedToVisualTree -= OnAttached;
            _view.DetachedFromVisualTree -= OnDetached;
            var host = _view.FindControl<ContentControl>("CrewThrottleBoardHost");
            if (host is not null)
            {
                // The board's view is unhooked from the host before the DataContext is cleared.
                host.Content = null;
            }

            _view.DataContext = null;
        }

        return board is null ? ValueTask.CompletedTask : board.DisposeAsync();
    }

    private sealed class Reservation(Guid leaseId, bool accepted) : IDesktopDepartureReservation
    {
        public Guid SourceLeaseId { get; } = leaseId;

        public DesktopDepartureDisposition Disposition => accepted
            ? DesktopDepartureDisposition.Release
            : DesktopDepartureDisposition.Refuse;

        public string? Refusal => accepted
            ? null
            : "The crew board is still saving a change. Try again in a moment.";

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
