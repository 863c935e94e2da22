
/*
 * Provides a photo capture that reports itself unavailable and completes every capture with null.
 */
namespace NorraTia.App.Services;

public sealed class UnavailableBackshopPhotoCapture : IBackshopPhotoCapture
{
    public bool IsAvailable => false;

    public Task<BackshopFieldCapturedPhoto?> CaptureAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<BackshopFieldCapturedPhoto?>(null);
}
