/*
 * Sends backshop field actions: logging work on an item with a captured photo, signing up for a
 * session, and recording a counter. Each call returns a BackshopFieldActionResponse, and
 * IsAvailable tells callers whether the client can be used.
 */
using NorraTia.Shared.Backshop;

namespace NorraTia.App.Services;

public interface IBackshopFieldActionClient
{
    bool IsAvailable { get; }

    Task<BackshopFieldActionResponse> LogWorkAsync(Guid workItemId, BackshopFieldLogRequest request, BackshopFieldCapturedPhoto photo, CancellationToken cancellationToken = default);

    Task<BackshopFieldActionResponse> SignupAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<BackshopFieldActionResponse> RecordCounterAsync(BackshopFieldCounterRequest request, CancellationToken cancellationToken = default);
}
