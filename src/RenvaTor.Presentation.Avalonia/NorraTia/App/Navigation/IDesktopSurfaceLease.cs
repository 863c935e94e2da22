namespace NorraTia.App.Navigation;

/// <summary>
/// One desktop screen held by the navigation owner: its view, its activation, and the hand-over
/// it reserves when the desktop leaves it.
/// </summary>
public interface IDesktopSurfaceLease : IAsyncDisposable
{
    Guid LeaseId { get; }

    DesktopSurfaceView Current { get; }

    event EventHandler? Changed;

    Avalonia.Controls.Control CreateView();

    Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken);

    Task<IDesktopDepartureReservation> BeginDepartureAsync(DesktopDepartureRequest request, CancellationToken cancellationToken);
}

/// <summary>A screen's answer to a departure: keep or release its hand-over, or refuse to leave.</summary>
public interface IDesktopDepartureReservation : IAsyncDisposable
{
    Guid SourceLeaseId { get; }

    DesktopDepartureDisposition Disposition { get; }

    string? Refusal { get; }

    Task CommitAsync(CancellationToken cancellationToken);

    Task AbortAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What a departing screen does with its hand-over. The default value, Refuse, neither keeps nor
/// releases it, so the departure is refused.
/// </summary>
public enum DesktopDepartureDisposition
{
    Refuse,
    Retain,
    Release,
}
