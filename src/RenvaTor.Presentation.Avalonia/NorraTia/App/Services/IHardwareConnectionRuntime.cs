namespace NorraTia.App.Services;

/// <summary>
/// Observes, connects and disconnects a layout's runtime connections, each
/// named by its connection id.
/// </summary>
public interface IHardwareConnectionRuntime
{
    /// <summary>
    /// Every method returns the same read shape, so a caller can redraw from any of the three calls
    /// without a separate observe.
    /// </summary>
    Task<HardwareConnectionRuntimeRead> ObserveAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The connection id names one connection of the given layout, and the returned read reflects
    /// the layout after the attempt.
    /// </summary>
    Task<HardwareConnectionRuntimeRead> ConnectAsync(
        Guid layoutId,
        Guid connectionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mirrors ConnectAsync: same ids, same read shape, so connect and disconnect can share one
    /// result path.
    /// </summary>
    Task<HardwareConnectionRuntimeRead> DisconnectAsync(
        Guid layoutId,
        Guid connectionId,
        CancellationToken cancellationToken = default);
}
