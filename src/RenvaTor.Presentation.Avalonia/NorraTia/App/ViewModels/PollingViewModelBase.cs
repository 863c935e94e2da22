using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Base for view-models that show periodically-refreshed, read-only data.
/// <see cref="Activate"/> loads immediately and starts a <see cref="PeriodicTimer"/>;
/// <see cref="Deactivate"/> cancels it. A generated <c>RefreshCommand</c> reloads on demand.
/// Derived classes implement only <see cref="RefreshCoreAsync"/>.
/// </summary>
public abstract partial class PollingViewModelBase(TimeSpan? pollInterval = null) : ViewModelBase, IActivatableViewModel
{
    private readonly TimeSpan _pollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
    private CancellationTokenSource? _pollCts;

    /// <summary>Loads the underlying data and updates the bindings.</summary>
    protected abstract Task RefreshCoreAsync();

    /// <summary>
    /// The most recently started refresh. Lets callers await freshly loaded data
    /// instead of polling for a state transition.
    /// </summary>
    public Task LastRefresh { get; private set; }

    /// <summary>
    /// Starts a refresh now and publishes it on <see cref="LastRefresh"/>.
    /// </summary>
    protected Task RefreshNow() => LastRefresh = RefreshCoreAsync();

    [RelayCommand]
    private Task Refresh() => RefreshNow();

    public void Activate()
    {
        // Load now and keep polling while this page is the one being viewed.
        _ = RefreshNow();
        StartPolling();
    }

    public void Deactivate()
    {
        StopPolling();
        OnDeactivated();
    }

    /// <summary>Hook for derived view-models to release resources when deactivated.</summary>
    protected virtual void OnDeactivated() { }

    private void StartPolling()
    {
        // Stops any earlier loop first, so repeated Activate calls never leave two timers polling.
        StopPolling();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _ = PollLoopAsync(cts.Token);
    }

    private void StopPolling()
    {
        if (_pollCts is null)
        {
            return;
        }
        // Cancelling makes the loop's pending wait throw and end. Clearing the field makes later
        // calls return early.
        _pollCts.Cancel();
        _pollCts.Dispose();
        _pollCts = null;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(_pollInterval);
            // Activate already refreshed, so the first tick comes one interval after that.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // ConfigureAwait(false) resumes off the UI thread, so the refresh is sent back to
                // it because it updates bindings.
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() => RefreshNow());
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed tick is skipped; the next tick tries again.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the page is deactivated.
        }
    }
}
