using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// The Ops Readiness page. <c>RequiresEngine=false</c> (see <see cref="Current"/>): a check
/// that says the engine is down is the page doing its job, not failing at it.
/// </summary>
/// <remarks>
/// Automation evidence is displayed as PRODUCED; this surface never validates,
/// relabels or upgrades one.
/// </remarks>
public sealed class OpsReadinessSurface(
    IOpsReadinessCatalog catalog,
    ICurrentLayoutContext layout,
    IExternalLinkLauncher? launcher = null,
    Action<MainMenuAction>? navigate = null,
    ILogger<OpsReadinessViewModel>? logger = null) : IDesktopSurfaceLease
{
    private OpsReadinessViewModel? model;
    private OpsReadinessView? view;
    private bool disposed;
    private bool pendingLoad;
    private bool attached;

    public Guid LeaseId { get; } = Guid.NewGuid();

    public DesktopSurfaceView Current => new("Ops Readiness", false);

#pragma warning disable CS0067 // fixed identity
    public event EventHandler? Changed { add { } remove { } }
#pragma warning restore CS0067

    public Control CreateView()
    {
        if (view is null)
        {
            view = new OpsReadinessView { DataContext = model };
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
            throw new InvalidOperationException("Ops Readiness has closed. Open it again.");
        }

        pendingLoad = true;
        if (attached)
        {
            Load();
        }

        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        if (pendingLoad && !disposed)
        {
            Load();
        }
    }

    private void OnDetached(object? sender, global::Avalonia.VisualTreeAttachmentEventArgs args)
    {
        // Unlike Settings, detaching does not stop the model; a load in flight may finish while
        // the page is off-screen.
        attached = false;
    }

    private void Load()
    {
        pendingLoad = false;
        // The old model is unhooked first, so a navigation it raises late is not routed from a
        // model no longer shown.
        Detach();

        // A fresh model on every activation, rebound to the view.
        model = new OpsReadinessViewModel(
            catalog,
            layout,
            launcher,
            logger);
        // Navigation goes through the surface so the disposed check in OnNavigateRequested applies
        // to every request.
        model.NavigateRequested += OnNavigateRequested;
        if (view is not null)
        {
            view.DataContext = model;
        }
    }

    /// <summary>The load that activation began, for tests.</summary>
    public Task Ready => model?.Ready!;

    public OpsReadinessViewModel? Model => model;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This surface holds nothing that needs queueing behind, so it always releases and
        // leaves every cross-surface concern to the router.
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    private void OnNavigateRequested(object? sender, MainMenuAction action)
    {
        // The stale-activation gate: a request that lands after the surface was disposed
        // must not navigate on behalf of a surface the crew already left.
        if (!disposed)
        {
            navigate?.Invoke(action);
        }
    }

    private void Detach()
    {
        if (model is null)
        {
            return;
        }

        model.NavigateRequested -= OnNavigateRequested;
        model = null;
    }

    public ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }

        disposed = true;
        // Unhooks the model before the view, so no navigation can fire while teardown is under
        // way.
        Detach();

        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            view.DataContext = null;
        }

        return ValueTask.CompletedTask;
    }

    private sealed class Reservation(Guid leaseId) : IDesktopDepartureReservation
    {
        public Guid SourceLeaseId { get; } = leaseId;

        public DesktopDepartureDisposition Disposition => DesktopDepartureDisposition.Release;

        public string? Refusal => null;

        // Nothing was acquired and nothing is queued: both phases have nothing to do.
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
