using Avalonia.Threading;

namespace NorraTia.App.Services;

/// <summary>
/// Runs work on the UI thread. Until the desktop application says it is live
/// (<see cref="NoteApplicationIsLive"/>) there is no UI loop to post to, so work runs inline on the
/// calling thread and no timer is made.
/// </summary>
public static class UiDispatch
{
    private static volatile bool _live;

    /// <summary>Called once the Avalonia application runs its UI loop.</summary>
    public static void NoteApplicationIsLive() => _live = true;

    private static bool Inline => !_live || Dispatcher.UIThread.CheckAccess();

    /// <summary>Queues the action on the UI thread (inline when already there or not live).</summary>
    public static void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Inline) action();
        else Dispatcher.UIThread.Post(action);
    }

    /// <summary>Queues the action on the UI thread; the task completes when it has run, or faults with its exception.</summary>
    public static Task PostTracked(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Inline)
        {
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }

    /// <summary>Runs the action on the UI thread.</summary>
    public static Task InvokeAsync(Action action) => PostTracked(action);

    /// <summary>Runs the asynchronous work on the UI thread and completes when it does.</summary>
    public static Task InvokeAsync(Func<Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (Inline)
        {
            try { return work(); }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        return Dispatcher.UIThread.InvokeAsync(work);
    }

    /// <summary>
    /// A UI-thread timer with the given interval and tick handler, not yet started; null when the
    /// application is not live (so there is no UI loop to tick on). The name is for diagnostics.
    /// </summary>
    public static DispatcherTimer? CreateTimer(string name, TimeSpan interval, DispatcherPriority priority, EventHandler tick)
    {
        ArgumentNullException.ThrowIfNull(tick);
        if (!_live) return null;
        var timer = new DispatcherTimer(priority) { Interval = interval, Tag = name };
        timer.Tick += tick;
        return timer;
    }
}
