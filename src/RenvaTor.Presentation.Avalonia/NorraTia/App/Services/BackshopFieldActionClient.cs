/*
 * Supplies a field action client that never reaches a backend. Its work log with photo, session
 * signup and counter calls each finish at once with the same failed response and a fixed message.
 */
using NorraTia.Shared.Backshop;

namespace NorraTia.App.Services;

/// <summary>
/// Holds captured photo bytes together with the file name and content type that LogWorkAsync
/// receives.
/// </summary>
public sealed record BackshopFieldCapturedPhoto(byte[] Data, string FileName, string ContentType);

/// <summary>Explicit unavailable writer.</summary>
public sealed class UnavailableBackshopFieldActionClient : IBackshopFieldActionClient
{
    public bool IsAvailable => false;

    public Task<BackshopFieldActionResponse> LogWorkAsync(
        Guid workItemId,
        BackshopFieldLogRequest request,
        BackshopFieldCapturedPhoto photo,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<BackshopFieldActionResponse> SignupAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<BackshopFieldActionResponse> RecordCounterAsync(
        BackshopFieldCounterRequest request,
        CancellationToken cancellationToken = default) => Unavailable();

    /// <summary>
    /// The three actions share this helper, so each returns false, a null second value and the same
    /// message.
    /// </summary>
    private static Task<BackshopFieldActionResponse> Unavailable() =>
        Task.FromResult(new BackshopFieldActionResponse(
            false,
            null,
            "Backshop writes are unavailable on this surface."));
}
