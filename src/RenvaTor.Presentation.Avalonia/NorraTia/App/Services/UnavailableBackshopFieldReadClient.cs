/*
 * Provides a field read client that never fetches anything. The today view and the single work
 * item lookup both complete at once with no data, marked as an offline snapshot with an error
 * message.
 */
using NorraTia.Shared.Backshop;

namespace NorraTia.App.Services;

/// <summary>Explicit unavailable reader state.</summary>
public sealed class UnavailableBackshopFieldReadClient : IBackshopFieldReadClient
{
    public Task<BackshopFieldReadResult<BackshopFieldTodayResponse>> GetTodayAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new BackshopFieldReadResult<BackshopFieldTodayResponse>(
            null,
            IsOfflineSnapshot: true,
            ErrorMessage: "Backshop is offline and no verified snapshot is available."));

    /// <summary>
    /// The workItemId is ignored, so every ID gives the same empty offline result.
    /// </summary>
    public Task<BackshopFieldReadResult<BackshopFieldWorkItemDetail>> GetWorkItemAsync(
        Guid workItemId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new BackshopFieldReadResult<BackshopFieldWorkItemDetail>(
            null,
            IsOfflineSnapshot: true,
            ErrorMessage: "Backshop is offline and no verified snapshot is available."));
}
