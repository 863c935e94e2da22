namespace NorraTia.App.Services;

/// <summary>
/// Performs the <b>Refresh</b>-it-from-saved-files pass for one Workspace.
/// </summary>
public interface ILayoutRefresher
{
    /// <summary>
    /// The name travels with the id so the pass can report or match the Workspace by name as well
    /// as by id.
    /// </summary>
    Task<LayoutRefreshResult> RefreshAsync(
        Guid layoutId,
        string layoutName,
        CancellationToken cancellationToken = default);
}
