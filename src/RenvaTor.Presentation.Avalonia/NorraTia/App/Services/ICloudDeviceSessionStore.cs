/*
 * Saves, loads and clears a cloud device session credential asynchronously, each call taking an
 * optional cancellation token.
 */
namespace NorraTia.App.Services;

public interface ICloudDeviceSessionStore
{
    Task SaveCloudSessionAsync(CloudDeviceSessionCredential credential, CancellationToken cancellationToken = default);
    Task<CloudDeviceSessionCredential> LoadCloudSessionAsync(CancellationToken cancellationToken = default);
    Task ClearCloudSessionAsync(CancellationToken cancellationToken = default);
}
