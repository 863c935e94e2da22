/*
 * Fetches backshop data. One call takes no input and the other takes a work item Guid, and both
 * return CloudBackshopResult.
 */
using System.Collections.Concurrent;

using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeBackshopCatalogClient
{
    Task<CloudBackshopResult> GetBackshopTodayAsync(
        CancellationToken cancellationToken = default);

    Task<CloudBackshopResult> GetBackshopWorkItemAsync(
        Guid workItemId,
        CancellationToken cancellationToken = default);
}
