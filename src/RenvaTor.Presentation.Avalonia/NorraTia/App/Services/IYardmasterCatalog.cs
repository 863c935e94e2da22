namespace NorraTia.App.Services;

/// <summary>
/// The Yardmaster's read seam.
/// </summary>
public interface IYardmasterCatalog
{
    /// <summary>
    /// A null yard location leaves the choice of yard to the implementation.
    /// </summary>
    Task<YardSnapshot> GetYardAsync(
        Guid layoutId,
        Guid? yardLocationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// What rests on a track side.
    /// </summary>
    Task<YardTrackDetail> GetTrackDetailAsync(
        Guid layoutId,
        Guid trackId,
        CancellationToken cancellationToken = default);
}
