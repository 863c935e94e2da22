/*
 * Two reads with no input, rolling stock and consists, which both return CloudRosterResult.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeRosterCatalogClient
{
    Task<CloudRosterResult> ListRollingStockAsync(CancellationToken cancellationToken = default);

    Task<CloudRosterResult> ListConsistsAsync(CancellationToken cancellationToken = default);
}
