using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.App.Services.EngineState;

namespace NorraTia.App.Services;

/// <summary>
/// Real soft pre-flight signals: connectivity from the OS, engine reachability
/// from the hardware telemetry snapshot, and localization/DCC presence.
/// </summary>
public sealed class PreflightCheckService : IPreflightCheckService
{
    private readonly IHardwareTelemetryService _telemetry;
    private readonly IEngineProcessLivenessProbe? _engineLiveness;
    private readonly Func<bool> _networkAvailable;
    private readonly Func<int> _localeCount;

    public PreflightCheckService(
        IHardwareTelemetryService telemetry,
        Func<bool>? networkAvailable = null,
        Func<int>? localeCount = null,
        // The view reports unreachable either because the engine is down or because
        // it answered something we could not read. Asking liveness separates the
        // repairable case (Readable) from genuine corruption (Unreadable).
        IEngineProcessLivenessProbe? engineLiveness = null)
    {
        _telemetry = telemetry;
        _engineLiveness = engineLiveness;
        // Without a supplied delegate the check asks the OS. A delegate passed in replaces that
        // query entirely.
        _networkAvailable = networkAvailable ?? NetworkInterface.GetIsNetworkAvailable;
        // With no locale counter the check always sees one locale, so it always passes.
        _localeCount = localeCount ?? (() => 1);
    }

    public Task<PreflightResult> CheckNetworkAsync(CancellationToken cancellationToken = default)
    {
        // Any exception from the delegate becomes a warning rather than a faulted task, so a
        // broken probe never stops start-up.
        try
        {
            return Task.FromResult(
                _networkAvailable() ? PreflightResult.Passed("Connected") : PreflightResult.Warning("No network — offline mode"));
        }
        catch
        {
            return Task.FromResult(PreflightResult.Warning("Network status unknown"));
        }
    }

    public async Task<PreflightResult> CheckEngineSidecarAsync(CancellationToken cancellationToken = default)
    {
        if (_telemetry is null)
        {
            return PreflightResult.Warning("Not configured");
        }

        // Each check fetches its own health snapshot, so the engine and DCC results can come from
        // different readings.
        var health = await _telemetry.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        // Null means the engine could not be read at all. The wording then depends on whether the
        // process is still alive.
        if (health is null)
        {
            return PreflightResult.Warning(UnreadableDetail());
        }

        // A degraded engine still answered, so it is a warning, not an unreachable result.
        return health.IsDegraded ? PreflightResult.Warning("Degraded data mode") : PreflightResult.Passed("Reachable");
    }

    /// <summary>
    /// The reason shown next to an unreachable engine, taken from the shared reachability
    /// projection: an engine that has gone away is a restart the user owes, not a defect.
    /// </summary>
    private string UnreadableDetail()
    {
        // With no liveness probe the label is chosen for Unknown.
        return EngineReachabilityProjection.UnreadableLabel(
            _engineLiveness?.Liveness ?? EngineProcessLiveness.Unknown);
    }

    public Task<PreflightResult> CheckLocalizationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var count = _localeCount();
            return Task.FromResult(count > 0 ? PreflightResult.Passed($"{count} locale(s)") : PreflightResult.Warning("No locales found"));
        }
        catch
        {
            return Task.FromResult(PreflightResult.Warning("Localization status unknown"));
        }
    }

    public async Task<PreflightResult> CheckDccAsync(CancellationToken cancellationToken = default)
    {
        if (_telemetry is null)
        {
            return PreflightResult.Warning("Not configured");
        }

        var health = await _telemetry.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        if (health is null)
        {
            return PreflightResult.Warning(UnreadableDetail());
        }

        // A station that is online but unnamed reads as "Online".
        return health.CommandStationOnline
            ? PreflightResult.Passed(health.CommandStationName ?? "Online")
            : PreflightResult.Warning("No command station (soft mode)");
    }
}
