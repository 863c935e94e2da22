using Avalonia.Threading;

namespace NorraTia.App.Services;

/// <summary>
/// A DispatcherTimer paired with a surface-tick registration (ADR 0015 B1, paired lifecycle). The wrapper subscribes the
/// handler on creation, registers the surface's tick on Start, and releases the registration + unsubscribes on Dispose —
/// so a consumer that forgets either half gets neither a leaked subscription NOR a leaked registration (the registration
/// is what keeps the shared tick firing; pausing it on every surface wedges the shared device).
/// </summary>
public sealed class UiTimer : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly EventHandler _onTick;
    private readonly string _surface;
    private long? _registration;

    internal UiTimer(DispatcherTimer timer, EventHandler onTick, string surface)
    {
        _timer = timer;
        _onTick = onTick;
        _surface = surface;
    }

    public bool IsRunning => _timer.IsEnabled;

    /// <summary>Registers this surface's tick and starts the timer. Idempotent.</summary>
    public void Start()
    {
        // ??= keeps repeated Start calls from taking a second registration, so only one is held
        // while running.
        _registration ??= SurfaceTickRegistry.Register(_surface);
        _timer.Start();
    }

    /// <summary>Stops the timer and releases the tick registration (the timer may restart; the subscription is kept).</summary>
    public void Stop()
    {
        // Clearing the id lets a later Start register again, and keeps a second Stop from
        // releasing the same id twice.
        if (_registration is { } id)
        {
            SurfaceTickRegistry.Release(id);
            _registration = null;
        }
        _timer.Stop();
    }

    public void Dispose()
    {
        Stop();
        // Removing a handler that is no longer attached does nothing, so Dispose can run more than
        // once.
        _timer.Tick -= _onTick;
    }
}
