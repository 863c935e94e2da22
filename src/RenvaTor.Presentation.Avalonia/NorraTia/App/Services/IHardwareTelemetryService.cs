/*
 * Reads host health and the list of throttle states asynchronously, each call cancellable.
 */
namespace NorraTia.App.Services;

public interface IHardwareTelemetryService
{
    Task<HostHealthView> GetHealthAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ThrottleStateView>> GetThrottlesAsync(CancellationToken cancellationToken = default);
}
