/*
 * Runs the launch preflight checks, each returning only Passed or Warning, so no check blocks
 * launch. Every check first throws if already cancelled. The network and engine checks are
 * synchronous snapshots wrapped in completed tasks, and localization always passes. The DCC check
 * counts the configured hardware connections for the open layout. It then compares that count with
 * the connections the account's held runtime reports as connected.
 */
using System.Net.NetworkInformation;
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;

namespace NorraTia.App.Navigation;

public sealed class NativePreflightCheckService(
    IEngineReachability reachability,
    IUserAccountClient account,
    ICurrentLayoutContext layout,
    IHardwareConnectionCatalog hardware) : IPreflightCheckService
{
    public Task<PreflightResult> CheckNetworkAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Availability means some network interface is up; it does not prove internet access.
            return Task.FromResult(NetworkInterface.GetIsNetworkAvailable()
                ? PreflightResult.Passed("Connected")
                : PreflightResult.Warning("No network, offline mode"));
        }
        catch (NetworkInformationException)
        {
            return Task.FromResult(PreflightResult.Warning("Network status unknown"));
        }
    }

    // An unreachable or absent engine sidecar reports a warning rather than
    // blocking launch here.
    public Task<PreflightResult> CheckEngineSidecarAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any reachability kind not listed falls to the unknown warning.
        PreflightResult result = reachability.Current.Kind switch
        {
            EngineReachabilityKind.Live => PreflightResult.Passed("Reachable"),
            EngineReachabilityKind.Connecting => PreflightResult.Warning("Starting"),
            EngineReachabilityKind.NotRunning => PreflightResult.Warning("Not running"),
            EngineReachabilityKind.Unreachable => PreflightResult.Warning("Unreachable"),
            _ => PreflightResult.Warning("Status unknown"),
        };

        return Task.FromResult(result);
    }

    public Task<PreflightResult> CheckLocalizationAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A fixed result; nothing is inspected.
        return Task.FromResult(PreflightResult.Passed("1 locale"));
    }

    public async Task<PreflightResult> CheckDccAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var selected = layout.Current;
        if (selected is null)
        {
            return PreflightResult.Warning("No layout selected");
        }

        int configured;
        try
        {
            // Empty slots are excluded, so only real configured connections count.
            configured = (await hardware.ListAsync(selected.LayoutId, cancellationToken).ConfigureAwait(true))
                .Count(row => !row.IsEmptySlot);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that only other read failures become the unread warning.
            throw;
        }
        catch (Exception)
        {
            return PreflightResult.Warning("Configuration unread");
        }

        if (configured == 0)
        {
            return PreflightResult.Warning("No command station (soft mode)");
        }

        var runtime = (account as IHardwareRuntimeClient)?.CurrentHardwareRuntime;
        // Connections count only when the held runtime is for the selected layout, with the phase
        // matched case-insensitively; e.g. 2 configured and none connected gives "2 configured,
        // none connected".
        var connected = runtime is { } held && held.LayoutId == selected.LayoutId
            ? held.Connections.Count(row => string.Equals(row.Phase, "Connected", StringComparison.OrdinalIgnoreCase))
            : 0;
        return connected > 0
            ? PreflightResult.Passed(connected == 1 ? "1 connected" : $"{connected} connected")
            : PreflightResult.Warning(configured == 1 ? "1 configured, not connected" : $"{configured} configured, none connected");
    }
}
