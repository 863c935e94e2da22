/*
 * Reads today's backshop field view and the detail of one work item, each wrapped in a
 * BackshopFieldReadResult.
 */
using NorraTia.Shared.Backshop;

namespace NorraTia.App.Services;

public interface IBackshopFieldReadClient
{
    Task<BackshopFieldReadResult<BackshopFieldTodayResponse>> GetTodayAsync(CancellationToken cancellationToken = default);

    Task<BackshopFieldReadResult<BackshopFieldWorkItemDetail>> GetWorkItemAsync(Guid workItemId, CancellationToken cancellationToken = default);
}
