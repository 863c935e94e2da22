namespace NorraTia.App.Navigation;

/// <summary>
/// A request to start the layout's "Try It" walkthrough.
///
/// A session surface attaches its runner when it activates and consumes a
/// pending request then. If a runner is already attached, the request starts
/// the walkthrough at once.
/// </summary>
public sealed class SimulationTryItRequest
{
    private bool pending;
    private Func<Task>? live;

    /// <summary>
    /// With a live runner the walkthrough starts immediately and nothing stays pending; otherwise
    /// the request waits for the next activation.
    /// </summary>
    public void Request()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (live is not null)
        {
            pending = false;
            _ = live();
            return;
        }
        pending = true;
    }

    public void Clear()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        pending = false;
    }

    public bool IsPending => pending;
    public bool IsLive => live is not null;

    /// <summary>
    /// Returns whether a request was pending and clears it, so each request starts at most one
    /// walkthrough.
    /// </summary>
    internal bool Consume()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        var was = pending;
        pending = false;
        return was;
    }

    internal void Attach(Func<Task> run)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        live = run;
    }

    internal void Detach(Func<Task> run)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (ReferenceEquals(live, run))
            live = null;
    }
}
