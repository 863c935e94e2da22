using Microsoft.Extensions.Logging;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Hardware detection over the backend's detection routes (start, status, cancel): a run starts the
/// backend's scan and then polls its status until the scan stops, raising each newly seen device
/// once, progress, and one completion. A device is new when its protocol and connection path have
/// not been seen in this run.
/// </summary>
public sealed class NativeHardwareDetectionClient : IHardwareDetectionClient
{
    private readonly IUserAccountClient account;
    private readonly ILogger? logger;
    private readonly TimeSpan pollInterval;
    private readonly TimeProvider time;
    private CancellationTokenSource? run;

    public NativeHardwareDetectionClient(IUserAccountClient account, ILogger? logger, TimeSpan? pollInterval, TimeProvider time)
    {
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        this.logger = logger;
        this.pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(500);
        this.time = time ?? TimeProvider.System;
    }

    public event EventHandler<DetectedHardwareDevice>? DeviceDetected;

    public event EventHandler<HardwareDetectionProgress>? ProgressChanged;

    public event EventHandler<HardwareDetectionCompletedEventArgs>? DetectionCompleted;

    public HardwareDetectionPhase Phase { get; private set; } = HardwareDetectionPhase.Complete;

    public Task StartDetectionAsync(CancellationToken cancellationToken = default) =>
        RunAsync(client => client.StartHardwareDetectionAsync(cancellationToken), cancellationToken);

    public Task SearchDetectionAsync(string system, CancellationToken cancellationToken = default) =>
        RunAsync(client => client.SearchHardwareAsync(system, cancellationToken), cancellationToken);

    public async Task CancelDetectionAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to cancel when no run is in flight.
        if (Interlocked.Exchange(ref run, null) is not { } current)
        {
            return;
        }

        current.Cancel();
        var client = Client();
        try
        {
            await client.CancelHardwareDetectionAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await client.DrainHardwareDetectionAsync().ConfigureAwait(false);
        }
    }

    private async Task RunAsync(Func<INativeHardwareDetectionClient, Task<HardwareDetectionResult>> start, CancellationToken cancellationToken)
    {
        // A second start while a run is in flight starts nothing.
        if (Phase == HardwareDetectionPhase.Running)
        {
            return;
        }

        var client = Client();
        var current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        run = current;
        Phase = HardwareDetectionPhase.Running;
        ProgressChanged?.Invoke(this, new HardwareDetectionProgress(0));
        var seen = new HashSet<(string, string)>();
        HardwareDetectionCompletedEventArgs completion;
        try
        {
            var result = await Send(client, () => start(client)).ConfigureAwait(false);
            while (true)
            {
                if (!result.Success)
                {
                    completion = Failed(result.ErrorMessage);
                    break;
                }

                var detection = result.Detection;
                foreach (var device in detection.Devices)
                {
                    if (seen.Add((device.ProtocolId, device.ConnectionPath)))
                    {
                        DeviceDetected?.Invoke(this, new DetectedHardwareDevice(
                            device.DisplayName, device.ProtocolId, device.ConnectionPath, device.Confidence,
                            device.DetectionLayer, device.AdditionalInfo, device.UsbVendorId, device.UsbProductId,
                            device.BaudRate, device.UsbSerialNumber));
                    }
                }

                if (!detection.Scanning)
                {
                    completion = HardwareDetectionCompletedEventArgs.Success(Mode(detection.Mode), detection.LimitationReason);
                    break;
                }

                await Task.Delay(pollInterval, time, current.Token).ConfigureAwait(false);
                result = await Send(client, () => client.ObserveHardwareDetectionAsync(current.Token)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            completion = HardwareDetectionCompletedEventArgs.Cancelled();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            logger?.LogWarning(ex, "Hardware detection failed");
            completion = new HardwareDetectionCompletedEventArgs(
                HardwareDetectionCompletionStatus.Failed, HardwareDetectionFailureReason.TransportFailure, HardwareDetectionMode.None);
        }
        finally
        {
            Interlocked.CompareExchange(ref run, null, current);
            current.Dispose();
        }

        // Every run ends with progress 1 and exactly one completion.
        Phase = HardwareDetectionPhase.Complete;
        ProgressChanged?.Invoke(this, new HardwareDetectionProgress(1));
        DetectionCompleted?.Invoke(this, completion);
    }

    private static async Task<HardwareDetectionResult> Send(INativeHardwareDetectionClient client, Func<Task<HardwareDetectionResult>> send)
    {
        try
        {
            return await send().ConfigureAwait(false);
        }
        finally
        {
            await client.DrainHardwareDetectionAsync().ConfigureAwait(false);
        }
    }

    private INativeHardwareDetectionClient Client() =>
        account as INativeHardwareDetectionClient
        ?? throw new InvalidOperationException("This backend does not detect hardware.");

    private static HardwareDetectionMode Mode(string mode) => mode switch
    {
        HardwareDetectionProtocol.ModeFull => HardwareDetectionMode.Full,
        HardwareDetectionProtocol.ModePassiveOnly => HardwareDetectionMode.PassiveOnly,
        _ => HardwareDetectionMode.None,
    };

    /// <summary>The backend's refusal codes, as the detection screen's failure reasons.</summary>
    private static HardwareDetectionCompletedEventArgs Failed(string? error)
    {
        var (reason, token) = error switch
        {
            HardwareDetectionProtocol.ReasonOperatingSessionActive => (HardwareDetectionFailureReason.OperatingSessionActive, error),
            HardwareDetectionProtocol.DetectorUnavailable => (HardwareDetectionFailureReason.DetectorUnavailable, error),
            "auth_required" or "account_disconnected" => (HardwareDetectionFailureReason.AuthenticationRequired, error),
            "engine_unreachable" or "runtime_unavailable" => (HardwareDetectionFailureReason.EngineUnavailable, error),
            null or "" => (HardwareDetectionFailureReason.InvalidResponse, null),
            _ => (HardwareDetectionFailureReason.EngineRefused, error),
        };
        return new HardwareDetectionCompletedEventArgs(HardwareDetectionCompletionStatus.Failed, reason, HardwareDetectionMode.None, token);
    }
}
