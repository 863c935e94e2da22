/*
 * Captures a photo for backshop work, and the capture may yield null.
 */
namespace NorraTia.App.Services;

public interface IBackshopPhotoCapture
{
    bool IsAvailable { get; }

    Task<BackshopFieldCapturedPhoto?> CaptureAsync(CancellationToken cancellationToken = default);
}
