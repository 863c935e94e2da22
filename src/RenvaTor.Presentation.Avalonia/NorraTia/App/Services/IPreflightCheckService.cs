namespace NorraTia.App.Services;

/// <summary>Read-only Start readiness boundary; checks must report honest status rather than optimistically passing.</summary>
public interface IPreflightCheckService
{
    /// <summary>Checks whether the local Studio/operations service is reachable.</summary>
    Task<PreflightResult> CheckNetworkAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks whether learning/engine execution has discoverable local evidence.</summary>
    Task<PreflightResult> CheckEngineSidecarAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks whether the shell has packaged localized resources.</summary>
    Task<PreflightResult> CheckLocalizationAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks whether DCC command output is available.</summary>
    Task<PreflightResult> CheckDccAsync(CancellationToken cancellationToken = default);
}
