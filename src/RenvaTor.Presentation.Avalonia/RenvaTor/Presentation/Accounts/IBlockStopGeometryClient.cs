using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Native access to the stop geometry of a layout's blocks.
/// </summary>
public interface IBlockStopGeometryClient
{
    Task<BlockStopGeometryResult> ReadBlockStopGeometryAsync(
        ReadBlockStopGeometryRequest request,
        CancellationToken cancellationToken = default);

    Task<BlockStopGeometryResult> SaveBlockStopGeometryAsync(
        SaveBlockStopGeometryRequest request,
        CancellationToken cancellationToken = default);

    Task DrainBlockStopGeometryAsync();
}
