/*
 * Hosts a layout health screen in the desktop shell and supplies it with LocoNet inventory over
 * the hardware runtime. The surface builds one view lazily and builds a fresh view model only once
 * an activation has been requested and the view is in the visual tree, whichever comes last.
 * Attach and detach events resume and pause the current model. The inventory finds the selected
 * layout's runtime from the account's organization files, lists connections that can take an
 * inventory, and runs an inventory by starting it and polling until it stops, times out or is
 * cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>Retained shell surface adapter for the launcher's evidence-refresh projection.</summary>
public sealed class LayoutHealthSurface : IDesktopSurfaceLease
{
    /// <summary>
    /// Handed unchanged to each view model that Load builds.
    /// </summary>
    private ITrainMovementControl movement;
    private ILocoNetConnectionInventory? inventory;
    private LayoutHealthViewModel? model;
    private LayoutHealthView? view;
    private bool disposed;
    /// <summary>
    /// Records an activation that arrived while the view was detached, so that OnAttached can build
    /// the model later; Load clears it.
    /// </summary>
    private bool pendingLoad;
    /// <summary>
    /// Tracks visual tree membership through the view's attach and detach events.
    /// </summary>
    private bool attached;

    public LayoutHealthSurface(
        ITrainMovementControl movement,
        ILocoNetConnectionInventory? inventory = null)
    {
        this.movement = movement;
        this.inventory = inventory;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }
    public DesktopSurfaceView Current => new("Layout Health", false);
    public event EventHandler? Changed
    {
        // Handlers are accepted and dropped: Current is a fixed value, so there is never a change
        // to raise.
        add { }
        remove { }
    }

    public Control CreateView()
    {
        if (view is null)
        {
            // The view is built once and reused; its DataContext may be null here until the first
            // Load assigns a model.
            view = new LayoutHealthView { DataContext = model };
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
            throw new InvalidOperationException("Layout health has closed. Open it again.");
        }
        // Each activation asks for a brand-new model; if the view is not attached yet, the build
        // waits for OnAttached.
        pendingLoad = true;
        if (attached)
        {
            Load();
        }
        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        attached = true;
        // A pending activation rebuilds the model, while a re-attach with no new activation only
        // resumes the existing model, if there is one.
        if (pendingLoad && !disposed)
        {
            Load();
        }
        else
        {
            model?.Activate();
        }
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
    {
        attached = false;
        // The model is paused but kept, so a later attach can resume it without rebuilding.
        model?.Deactivate();
    }

    private void Load()
    {
        pendingLoad = false;
        var previous = model;
        model = new LayoutHealthViewModel(movement, inventory: inventory);
        if (view is not null)
        {
            view.DataContext = model;
        }
        // The new model is activated before the old one is deactivated, and the view is already
        // bound to the new one at that point.
        model.Activate();
        previous?.Deactivate();
    }

    /// <summary>
    /// Null until the first Load, and afterwards follows the current model, so it changes each time
    /// a reactivation rebuilds the model.
    /// </summary>
    public Task? Ready => model?.LastRefresh;
    public LayoutHealthViewModel? Model => model;

    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Departure is never refused: the reservation always releases, and commit and abort do
        // nothing beyond the cancellation check.
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    public ValueTask DisposeAsync()
    {
        // Repeated disposal returns at once.
        if (disposed)
        {
            return ValueTask.CompletedTask;
        }
        disposed = true;
        model?.Deactivate();
        model = null;
        if (view is not null)
        {
            // Unhooking the events stops a later attach of the view from rebuilding a model on a
            // closed surface.
            view.AttachedToVisualTree -= OnAttached;
            view.DetachedFromVisualTree -= OnDetached;
            view.DataContext = null;
        }
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation : IDesktopDepartureReservation
    {
        private readonly Guid source;
        public Reservation(Guid leaseId) => source = leaseId;
        public Guid SourceLeaseId => source;
        public DesktopDepartureDisposition Disposition =>
            DesktopDepartureDisposition.Release;
        public string? Refusal => null;
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        public Task AbortAsync(CancellationToken cancellationToken)
            => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

/// <summary>Signed-in native LocoNet mode inventory over the streaming runtime worker.</summary>
public sealed class NativeLocoNetConnectionInventory(
    IUserAccountClient account, TimeSpan? pollInterval = null,
    TimeSpan? deadline = null) : ILocoNetConnectionInventory
{
    private readonly IUserAccountClient account = account;
    /// <summary>
    /// Defaults: poll every 500 ms and give up after 2 minutes.
    /// </summary>
    private readonly TimeSpan pollInterval = pollInterval
        ?? TimeSpan.FromMilliseconds(500);
    private readonly TimeSpan deadline = deadline
        ?? TimeSpan.FromMinutes(2);

    public async Task<IReadOnlyList<LocoNetInventoryConnection>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        var runtime = await RuntimeAsync(cancellationToken).ConfigureAwait(false);
        // With no usable runtime the list is empty; otherwise only inventory-capable rows are
        // kept, ordered by display name without regard to case.
        return runtime is null
            ? Array.Empty<LocoNetInventoryConnection>()
            : [.. runtime.Value.Snapshot.Connections
                .Where(row => row.CanInventoryLocoNet)
                .OrderBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(row =>
                    new LocoNetInventoryConnection(row.ConnectionId, row.DisplayName))];
    }

    public async Task<LocoNetInventoryResult> InventoryAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // An account without hardware runtime support gets an unavailable result, and no call is
        // made.
        if (account is not IHardwareRuntimeClient client)
        {
            return new LocoNetInventoryResult(
                false,
                false,
                null,
                "loconet_inventory_connection_unavailable");
        }
        try
        {
            var runtime = await RuntimeAsync(cancellationToken).ConfigureAwait(false);
            // The connection must appear in the current runtime snapshot and be able to take an
            // inventory.
            if (runtime is null
                || !runtime.Value.Snapshot.Connections.Any(row =>
                    row.ConnectionId == connectionId && row.CanInventoryLocoNet))
            {
                return new LocoNetInventoryResult(
                    false,
                    false,
                    null,
                    "loconet_inventory_connection_unavailable");
            }
            // Pins the request to this connection and to the snapshot's runtime id.
            var request = runtime.Value.Request with
            {
                ConnectionId = connectionId,
                ExpectedRuntimeId = runtime.Value.Snapshot.RuntimeId,
            };
            var observed = await client.StartConnectionInventoryAsync(
                request, cancellationToken).ConfigureAwait(false);
            // The deadline is counted from the moment the start call returns, so with the defaults
            // there are roughly 240 polls at most before the timeout.
            var startedAt = DateTimeOffset.UtcNow;
            // The loop ends on a null, failed or finished observation, and that last observation
            // is returned as it is.
            while (observed is not null
                && observed.Success
                && observed.Running)
            {
                if (DateTimeOffset.UtcNow - startedAt >= deadline)
                {
                    return new LocoNetInventoryResult(
                        false,
                        false,
                        null,
                        "loconet_inventory_timed_out");
                }
                await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
                observed = await client.ObserveConnectionInventoryAsync(
                    request, cancellationToken).ConfigureAwait(false);
            }
            return observed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Mapped to a result only when the caller's token was cancelled; other cancellations
            // and all other exceptions propagate.
            return new LocoNetInventoryResult(
                false,
                false,
                null,
                "loconet_inventory_cancelled");
        }
    }

    private async Task<(
        HardwareRuntimeRequest Request,
        HardwareRuntimeSnapshot Snapshot)?> RuntimeAsync(
        CancellationToken cancellationToken)
    {
        if (account is not IHardwareRuntimeClient client)
        {
            return null;
        }
        var files = await account.GetOrganizationFilesAsync(cancellationToken)
            .ConfigureAwait(false);
        // A runtime is resolved only when the files call succeeds, a mount and a selected layout
        // are set, and that layout is in the layout list.
        if (!files.Success
            || files.Files.MountId is not { } mount
            || files.Files.SelectedLayoutId is not { } layoutId
            || files.Files.Layouts.FirstOrDefault(row =>
                row.LayoutId == layoutId) is not { } selected)
        {
            return null;
        }
        var scope = new HardwareRuntimeRequest(
            mount,
            layoutId,
            files.Files.CatalogRevision,
            selected.DefinitionRevision);
        var observed = await client.ObserveHardwareRuntimeAsync(
            scope,
            cancellationToken)
            .ConfigureAwait(false);
        // A runtime that does not own its connections is treated the same as having no runtime.
        return observed is { Success: true, Runtime.OwnsConnections: true }
            ? (scope, observed.Runtime)
            : null;
    }
}
