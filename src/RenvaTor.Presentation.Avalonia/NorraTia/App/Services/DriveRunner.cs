using Microsoft.Extensions.Logging;

namespace NorraTia.App.Services;

/// <summary>
/// What one stop request came back with: <see cref="Stopped"/> true when the stop
/// went through cleanly, otherwise the reason given and the words to say it in.
/// </summary>
/// <param name="Stopped">True when the stop came back clean.</param>
/// <param name="Reason">The supplied name for why, when not stopped.</param>
/// <param name="Message">Words to say it with; when stopped is false, always say them.</param>
public sealed record DriveStop(bool Stopped, string? Reason = null, string? Message = null)
{
    /// <summary>The stop went through cleanly.</summary>
    public static DriveStop Clean { get; } = new(Stopped: true);
}

/// <summary>
/// A drive runner the cabin can start, stop and connect the layout's drive cycle through.
/// <see cref="StartAsync"/> starts the block's drive cycle; <see cref="StopAsync"/> stops
/// it and reports whether it could do so safely.
/// </summary>
public interface IDriveRunner
{
    /// <summary>The drive supervisor's state as of the last read or action.</summary>
    DriveRunState State { get; }

    /// <summary>What kind of session is running.</summary>
    CtcDriveKind Kind { get; }

    /// <summary>The layout the running session is for; null when no session is running.</summary>
    Guid? LayoutId { get; }

    /// <summary>
    /// The recent supervisor message behind a current stop, a refused start, or the
    /// last session's failure reason. Null when there is no message to give.
    /// </summary>
    string? Message { get; }

    /// <summary>True when the last start was refused.</summary>
    bool Refused { get; }

    /// <summary>Where the connected session is stopped waiting for its next movement.</summary>
    CtcDriveNextStep NextStep { get; }

    /// <summary>True when a cabin can connect to the running session.</summary>
    bool CanConnect { get; }

    /// <summary>The station a connected session is waiting on, for a cabin's connect button.</summary>
    string StationName { get; }

    /// <summary>The saved session the running block is on, for a cabin's connect flow.</summary>
    CtcDriveSession Session { get; }

    /// <summary>The session the last Stop left running, for a cabin's connect flow; null when nothing was left.</summary>
    CtcDriveSession? LeftRunning { get; }

    /// <summary>True when the runner only simulates and nothing on the layout moves; false by default.</summary>
    bool SimulationOnly => false;

    /// <summary>True when the session reaches the station the layout's drive answers to; false by default.</summary>
    bool StationConnected => false;

    /// <summary>
    /// Fires after every refresh or action. The UI also polls, but the pip and
    /// the button want the change right away.
    /// </summary>
    event EventHandler Changed;

    /// <summary>Starts the block's drive cycle for the given layout.</summary>
    Task<CtcDriveStart> StartAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>Stops the drive cycle and reports whether it could do so safely.</summary>
    Task<DriveStop> StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Connects a cabin session to a running drive cycle for the given layout,
    /// reporting the outcome like <see cref="StartAsync"/>.
    /// </summary>
    Task<CtcDriveStart> ConnectAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>How many trains are moving right now, for a cabin's updating count.</summary>
    Task<int> CountMovingTrainsAsync(CancellationToken cancellationToken = default);
}
