/*
 * Hosts the session list page and turns a picked session into a running one. The view is built
 * once. Activation marks the list for loading, which runs at once or when the view joins the
 * visual tree. Each load replaces the model and moves the SessionResumed subscription to the new
 * one. A resume runs in order: commit the layout scope if a committer exists, hold the session's
 * richness, activate through the coordinator, then open the console. Failures become the model's
 * Status text, and leaving the page is refused while a resume is in flight.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>The native Sessions surface. A chosen session is resumed by taking the session's own authority
/// and then opening its console.</summary>
public sealed class ResumeSessionSurface : IDesktopSurfaceLease
{
    public Guid LeaseId { get; } = Guid.NewGuid();

    public DesktopSurfaceView Current => new("Resume Session", false);

    public event EventHandler? Changed { add { } remove { } }

    private readonly ISessionCatalog _catalog;
    private readonly ILayoutCatalog _layouts;
    private readonly ISessionContextCoordinator _coordinator;
    private readonly IEngineScopeCommitter? _scopeCommitter;
    private readonly Func<Task<DesktopNavigationResult>>? _openConsole;
    private readonly NativeSessionProfileChoice? _sessionProfile;
    private SessionListViewModel? _model;
    private SessionListView? _view;
    private bool _disposed;
    private bool _pendingLoad;
    private bool _attached;
    /// <summary>
    /// Set when a resume starts and cleared when it ends; while true, further picks are dropped and
    /// BeginDepartureAsync refuses.
    /// </summary>
    private bool _resuming;

    public ResumeSessionSurface(
        ISessionCatalog catalog,
        ILayoutCatalog layouts,
        ISessionContextCoordinator coordinator,
        IEngineScopeCommitter? scopeCommitter = null,
        Func<Task<DesktopNavigationResult>>? openConsole = null,
        NativeSessionProfileChoice? sessionProfile = null)
    {
        _catalog = catalog;
        _layouts = layouts;
        _coordinator = coordinator;
        _scopeCommitter = scopeCommitter;
        _openConsole = openConsole;
        _sessionProfile = sessionProfile;
        // Starts completed so callers can await Resumed before any session has been picked.
        Resumed = Task.CompletedTask;
    }

    public Control CreateView()
    {
        if (_view is null)
        {
            _view = new SessionListView { DataContext = _model };
            _view.AttachedToVisualTree += OnAttached;
            _view.DetachedFromVisualTree += OnDetached;
        }
        return _view;
    }

    /// <summary>Marks the list for loading; it loads at once when the view is already on the visual tree,
    /// otherwise as soon as the view is attached.</summary>
    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed)
        {
            throw new InvalidOperationException("Resume Session has closed. Open it again.");
        }

        // The flag persists until a load runs, so an activation that comes before the view is
        // attached defers the load to OnAttached.
        _pendingLoad = true;
        if (_attached)
        {
            Load();
        }

        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = true;
        // Attaching alone, or attaching again after a load, does not rebuild the list; only a
        // pending activation does.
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
        // The old model is unhooked before it is replaced so that its late SessionResumed events
        // cannot start a resume.
        if (_model is not null)
        {
            _model.SessionResumed -= OnSessionResumed;
        }

        var next = new SessionListViewModel(_catalog, _layouts);
        next.SessionResumed += OnSessionResumed;
        _model = next;
        if (_view is not null)
        {
            _view.DataContext = next;
        }
    }

    /// <summary>For callers and tests that load the list without the visual tree below them.</summary>
    public Task? Ready => _model?.Ready;

    /// <summary>The page's own list, so callers and tests can reach its rows.</summary>
    public SessionListViewModel? Model => _model;

    /// <summary>Finishes once the chosen session has been entered, or its refusal has been reported.</summary>
    public Task Resumed { get; private set; }

    private void OnSessionResumed(object? sender, SessionResumedEventArgs args)
    {
        // A second pick during a resume is ignored, and Resumed keeps pointing at the first task.
        if (_disposed || _resuming)
        {
            return;
        }

        _resuming = true;
        Resumed = EnterResumedSessionAsync(args);
    }

    /// <summary>Takes the engine's own authority over the chosen session and, once that succeeds,
    /// shows its console. A refusal leaves the page where it is, with the reason as its status.</summary>
    private async Task EnterResumedSessionAsync(SessionResumedEventArgs args)
    {
        try
        {
            // Without a committer this step is skipped; a false result stops before the
            // coordinator is called.
            if (_scopeCommitter is not null
                && !await _scopeCommitter.CommitAsync(args.LayoutId, args.LayoutName).ConfigureAwait(true))
            {
                Report($"{Named(args.LayoutName)} could not be opened, so this session cannot be resumed here.");
                return;
            }

            _sessionProfile?.Hold(args.Richness);
            var activation = await _coordinator.ActivateAsync(
                args.OpsSessionId, args.LayoutId).ConfigureAwait(true);
            if (!activation.Success)
            {
                // If the coordinator gives no error text, a default sentence is used, and WayOut
                // may append a hint to it.
                Report(WayOut(args, activation.Error ?? "The simulation wouldn't take this operating session."));
                return;
            }

            // With no console opener the resume ends after activation and leaves Status unchanged.
            if (_openConsole is null)
            {
                return;
            }

            // Cleared before awaiting the console, so a departure requested while the console
            // opens is accepted and a new pick is not dropped.
            _resuming = false;
            var opened = await _openConsole().ConfigureAwait(true);
            if (!opened.Success)
            {
                Report(opened.Refusal ?? "The session is running, but its console could not be opened.");
            }
        }
        catch (Exception failure)
        {
            // Only the exception's type name reaches the status; for example, a TimeoutException
            // yields "...authority (TimeoutException)...".
            Report($"Couldn't take the session's authority ({failure.GetType().Name}). Reconnect and try again.");
        }
        finally
        {
            // Clears the flag on every path, including refusals, early returns and exceptions.
            _resuming = false;
        }
    }

    /// <summary>A session of unknown kind cannot be resumed; when the picked row offers End, the
    /// refusal points there.</summary>
    private string WayOut(SessionResumedEventArgs args, string refusal)
    {
        // Example: for the refusal "... session_kind_unknown ...", if the row matching
        // GameplaySessionId has OffersEnd true, " End on that row closes it." is appended. A
        // missing row or any other refusal is returned unchanged.
        const string failure = "session_kind_unknown";
        if (!refusal.Contains(failure, StringComparison.Ordinal))
        {
            return refusal;
        }

        var offers = _model?.Sessions.FirstOrDefault(session => session.Id == args.GameplaySessionId)?.OffersEnd;
        return offers == true ? $"{refusal} End on that row closes it." : refusal;
    }

    private void Report(string sentence)
    {
        // Reports that arrive after disposal, or before any model exists, are dropped.
        if (!_disposed && _model is not null)
        {
            _model.Status = sentence;
        }
    }

    /// <summary>
    /// A blank or whitespace layout name becomes "The session's layout", so the status sentence
    /// still reads correctly.
    /// </summary>
    private static string Named(string layoutName)
        => string.IsNullOrWhiteSpace(layoutName) ? "The session's layout" : layoutName;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult<IDesktopDepartureReservation>(
            new Reservation(LeaseId, accepted: !_resuming));
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        // A second call returns at once. The model is unsubscribed but not disposed, and the view
        // is unhooked and cleared but kept.
        _disposed = true;
        if (_model is not null)
        {
            _model.SessionResumed -= OnSessionResumed;
        }
        _model = null;

        if (_view is not null)
        {
            _view.AttachedToVisualTree -= OnAttached;
            _view.DetachedFromVisualTree -= OnDetached;
            _view.DataContext = null;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Disposition and refusal both follow the accepted flag captured when departure began; commit
    /// and abort do nothing beyond checking for cancellation.
    /// </summary>
    private sealed class Reservation(Guid leaseId, bool accepted) : IDesktopDepartureReservation
    {
        public Guid SourceLeaseId { get; } = leaseId;

        public DesktopDepartureDisposition Disposition => accepted
            ? DesktopDepartureDisposition.Release
            : DesktopDepartureDisposition.Refuse;

        public string? Refusal => accepted
            ? null
            : "This session is still being resumed. Try again in a moment.";

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
