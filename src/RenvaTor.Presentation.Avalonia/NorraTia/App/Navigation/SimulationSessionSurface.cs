/*
 * Hosts a simulation session view model behind a desktop surface lease that can be activated only
 * once. ActivateAsync checks that the activation scope still matches the client's context, then
 * builds the model, binds it to the view, initializes it and re-checks the context. Title and
 * CanEnd changes are relayed as Changed. A departure asks the model to prepare and returns a
 * reservation that releases or refuses. An uncommitted reservation rolls the departure back on
 * abort or dispose. An optional Try It request is wired to the live model.
 */
using Avalonia.Controls;
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using System.ComponentModel;

namespace NorraTia.App.Navigation;

/// <summary>
/// Presents the native simulation command session as one leased desktop surface.
/// </summary>
public sealed class SimulationSessionSurface : IDesktopSurfaceLease
{
    private readonly ISimulationSessionClient client;
    private readonly Func<string, CancellationToken, Task<string>>? savePdfPicker;
    private readonly Action? openPhysicalSession;
    private readonly ITrainPlacementControl? trainPlacement;
    private readonly SimulationTryItRequest? tryIt;
    private readonly ViewerDisplayPreferences? display;
    private SimulationSessionViewModel? model;
    private SimulationSessionView? view;
    private bool disposed;

    public SimulationSessionSurface(
        ISimulationSessionClient client,
        Func<string, CancellationToken, Task<string>>? savePdfPicker = null,
        Action? openPhysicalSession = null,
        ITrainPlacementControl? trainPlacement = null,
        SimulationTryItRequest? tryIt = null,
        ViewerDisplayPreferences? display = null)
    {
        this.client = client;
        this.savePdfPicker = savePdfPicker;
        this.openPhysicalSession = openPhysicalSession;
        this.trainPlacement = trainPlacement;
        this.tryIt = tryIt;
        this.display = display;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    /// <summary>
    /// Before activation this shows a default title and reports that the session cannot end.
    /// </summary>
    public DesktopSurfaceView Current =>
        new(model?.Title ?? "Local simulation", model?.CanEnd == true);

    public event EventHandler? Changed;

    /// <summary>
    /// The view is created once. If it is created before activation, its DataContext starts null
    /// and ActivateAsync sets it later.
    /// </summary>
    public Control CreateView() => view ??= new SimulationSessionView { DataContext = model };

    public async Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A second activation, or one after disposal, throws.
        if (disposed || model is not null)
            throw new InvalidOperationException("The selected layout changed. Open the current layout again.");
        var context = client.SimulationContext;
        // The scope is rebuilt from the context field by field, so a change in revision, runtime
        // instance, layout or account revision rejects the activation.
        if (context is null || activation.Scope != new DesktopScope(context.Revision, context.RuntimeInstanceId, context.LayoutId, context.Account.Revision))
            throw new InvalidOperationException("The selected layout changed. Open the current layout again.");
        model = new SimulationSessionViewModel(client, context, savePdfPicker, openPhysicalSession, trainPlacement, display);
        if (view is not null)
            view.DataContext = model;
        model.PropertyChanged += OnChanged;
        await model.InitializeAsync();
        cancellationToken.ThrowIfCancellationRequested();
        // Initialization awaits, so the context is compared again with the one captured before the
        // await. The model stays assigned and is released by DisposeAsync.
        if (client.SimulationContext != context)
            throw new InvalidOperationException("The selected layout changed during activation.");
        // A pending "Try It" request starts once the session is live.
        if (tryIt is not null)
        {
            var owned = model;
            // The runner closes over this model and does nothing after disposal. The same delegate
            // instance is kept so DisposeAsync can detach it.
            tryItRunner = () => disposed ? Task.CompletedTask : owned.TryItAsync();
            tryIt.Attach(tryItRunner);
            // When Consume returns true, one run is posted to the UI thread at background
            // priority; it is skipped if the surface was disposed before it runs.
            if (tryIt.Consume())
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => { if (!disposed) _ = owned.TryItAsync(); },
                    Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private Func<Task>? tryItRunner;

    public async Task<IDesktopDepartureReservation> BeginDepartureAsync(DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With no model, departure is always accepted. Otherwise the model decides and is told
        // whether the departure is a close.
        var accepted = model is null ||
            await model.PrepareDepartureAsync(request.Kind == DesktopDepartureKind.Close);
        return new Reservation(this, accepted);
    }

    private sealed class Reservation(SimulationSessionSurface owner, bool accepted) : IDesktopDepartureReservation
    {
        private bool committed;

        public Guid SourceLeaseId => owner.LeaseId;
        /// <summary>
        /// Accepted departures release the lease, and refused ones carry a message asking the user
        /// to retry.
        /// </summary>
        public DesktopDepartureDisposition Disposition => accepted ? DesktopDepartureDisposition.Release : DesktopDepartureDisposition.Refuse;
        public string? Refusal => accepted ? null : "The session still needs to finish saving. Retry End session.";

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            committed = true;
            return Task.CompletedTask;
        }

        public Task AbortAsync(CancellationToken cancellationToken)
        {
            // Only an uncommitted reservation rolls back the prepared departure. After
            // CommitAsync, abort and dispose do nothing.
            if (!committed)
                owner.model?.AbortDeparture();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            if (!committed)
                owner.model?.AbortDeparture();
            return ValueTask.CompletedTask;
        }
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only Title and CanEnd feed Current, so other property changes are not relayed.
        if (!disposed && (args.PropertyName is nameof(SimulationSessionViewModel.CanEnd) or nameof(SimulationSessionViewModel.Title)))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal returns early. The flag is set before any await so the runner and
        // posted Try It work see it.
        if (disposed)
            return;
        disposed = true;
        if (tryIt is not null && tryItRunner is not null)
            tryIt.Detach(tryItRunner);
        if (model is not null)
        {
            model.PropertyChanged -= OnChanged;
            await model.DisposeAsync();
        }
        if (view is not null)
            view.DataContext = null;
        Changed = null;
    }
}
