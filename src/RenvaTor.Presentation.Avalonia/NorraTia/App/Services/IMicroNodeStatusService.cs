namespace NorraTia.App.Services;

/// <summary>
/// Reads the local Micro Node roster for the diagnostics surface.
/// </summary>
public interface IMicroNodeStatusService
{
    /// <summary>
    /// Reads the local roster only, for display; nothing here changes node state.
    /// </summary>
    Task<MicroNodeStatusRead> ReadAsync(CancellationToken cancellationToken = default);
}
