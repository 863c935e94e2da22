using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// Settings. A product page, not an operation: nothing it does involves a workspace,
/// so it keeps <c>RequiresEngine=false</c> and opens while the engine is down.
/// </summary>
public sealed class SettingsSurface(
    IUserPreferencesCatalog preferences,
    IInterfaceThemeProvider theme,
    ICrtSettingsProvider crt,
    IEngineStateProjection? engineState = null,
    ILogger? logger = null,
    IPhoneThrottleSettings? phoneThrottles = null,
    IFirstRunDiagnostics? firstRun = null,
    ViewerDisplayPreferences? display = null) : IDesktopSurfaceLease
{
    private SettingsViewModel? model;
    private SettingsView? view;
    private bool disposed;
    private bool pendingLoad;
    private bool attached;

    public Guid LeaseId { get; } = Guid.NewGuid();

    public DesktopSurfaceView Current => new("Settings", false);

#pragma warning disable CS0067 // fixed identity
    public event EventHandler? Changed { add { } remove { } }
#pragma warning restore CS0067

    public Control CreateView()
    {
        if (view is null)
        {
            // The view is made once and reused; the model may still be null here and is bound on
            // the first load.
            view = new SettingsView { DataContext = model };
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
            throw new InvalidOperationException("Settings has closed. Open it again.");
        }

        // Activation before the view is attached only marks a load; OnAttached performs it, so the
        // model is built once the view is on screen.
        pendingLoad = true;

        // A surface already attached is re-evaluated when its turn comes round again:
        // opening Settings a second time picks up a preference the crew saved
        // a moment ago, rather than showing what opening it found.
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
        // Off-screen is not active, and a load still in flight must not
        // outlive the view that asked.
        attached = false;
        model?.Deactivate();
    }

    private void Load()
    {
        pendingLoad = false;

        // The new model is bound to the view before the old one is disposed, so the view never
        // points at a disposed model.
        var previousModel = model;
        var fresh = new SettingsViewModel(
            preferences,
            theme,
            crt,
            logger: logger,
            engineState: engineState,
            phoneThrottles: phoneThrottles,
            firstRun: firstRun,
            display: display);
        model = fresh;

        if (view is not null)
        {
            view.DataContext = fresh;
        }

        previousModel?.Dispose();
        // Activation comes last, after binding, so the load it starts reports into the model the
        // view shows.
        fresh.Activate();
    }

    /// <summary>The load that activation began, for tests.</summary>
    public Task Ready => model?.Ready!;

    public SettingsViewModel? Model => model;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A save still in flight owns the preferences file. Leaving now could race
        // the write: refuse, and say so in the crew's own terms.
        var accepted = model is not { IsBusy: true };
        return Task.FromResult<IDesktopDepartureReservation>(
            new Reservation(LeaseId, accepted));
    }

    public ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }

        disposed = true;
        // Deactivate before Dispose stops any load in flight, matching what detaching does.
        model?.Deactivate();
        model?.Dispose();
        model = null;

        if (view is not null)
        {
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            // Clearing the context drops the view's hold on the disposed model.
            view.DataContext = null;
        }

        return ValueTask.CompletedTask;
    }

    private sealed class Reservation(Guid leaseId, bool accepted)
        : IDesktopDepartureReservation
    {
        public Guid SourceLeaseId { get; } = leaseId;

        /// <summary>
        /// Refuse keeps the crew on Settings; the router shows the refusal text.
        /// </summary>
        public DesktopDepartureDisposition Disposition => accepted
            ? DesktopDepartureDisposition.Release
            : DesktopDepartureDisposition.Refuse;

        public string? Refusal => accepted
            ? null
            : "Settings is still saving your preferences. Try again in a moment.";

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
