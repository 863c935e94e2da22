namespace NorraTia.App.Services;

/// <summary>
/// Simulated scan: delivers the configured devices one per step delay and reports progress as a
/// fraction from 0 to 1.
/// </summary>
public sealed class MockHardwareDetectionClient : IHardwareDetectionClient
{
    private readonly TimeSpan _stepDelay;
    private readonly IReadOnlyList<DetectedHardwareDevice> _devices;
    private CancellationTokenSource? _runCts;

    // Devices already delivered to a subscriber in the current run. An event fires once
    // per device even when a second subscriber attaches while the run is still in
    // flight, so that consumer replays this list instead of waiting out the delay.
    private readonly object _runLock = new();
    private readonly List<DetectedHardwareDevice> _runDevices = new();

    public MockHardwareDetectionClient(
        TimeSpan? stepDelay = null,
        IReadOnlyList<DetectedHardwareDevice>? devices = null)
    {
        // 450 ms per device, so the three default devices take about 1.35 s in all.
        _stepDelay = stepDelay ?? TimeSpan.FromMilliseconds(450);
        _devices = devices ?? DefaultDevices;
    }

    public event EventHandler<DetectedHardwareDevice>? DeviceDetected;

    public event EventHandler<HardwareDetectionProgress>? ProgressChanged;

    public event EventHandler<HardwareDetectionCompletedEventArgs>? DetectionCompleted;

    public HardwareDetectionPhase Phase { get; private set; }

    public async Task StartDetectionAsync(CancellationToken cancellationToken = default)
    {
        // A second call during a run never starts another run. It returns at once after the
        // replay.
        if (Phase == HardwareDetectionPhase.Running)
        {
            // A scan is already in flight and events are single-fire per run: replay what
            // the live run has surfaced so far instead of leaving a late attach waiting
            // out the whole mock delay for a device the first subscriber already saw.
            ReplaySeenDevices();
            return;
        }

        // Linked, so either the caller's token or CancelDetectionAsync stops the run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runCts = cts;
        Phase = HardwareDetectionPhase.Running;
        lock (_runLock)
        {
            // Cleared under the lock so a replay never mixes in devices from an earlier run.
            _runDevices.Clear();
        }

        var cancelled = false;
        try
        {
            ProgressChanged?.Invoke(this, new HardwareDetectionProgress(0));
            for (var i = 0; i < _devices.Count; i++)
            {
                // Cancellation throws here, between devices, so every device already recorded was
                // also announced.
                await Task.Delay(_stepDelay, cts.Token).ConfigureAwait(false);
                lock (_runLock)
                {
                    _runDevices.Add(_devices[i]);
                }

                DeviceDetected?.Invoke(this, _devices[i]);
                // The 1d makes the division floating-point. After the 2nd of 3 devices this
                // reports 2/3 ≈ 0.667, not 0.
                ProgressChanged?.Invoke(this, new HardwareDetectionProgress((i + 1d) / _devices.Count));
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        finally
        {
            // Runs on cancellation too, so subscribers always get final progress of 1 and a
            // completion event, marked Cancelled in that case.
            Phase = HardwareDetectionPhase.Complete;
            ProgressChanged?.Invoke(this, new HardwareDetectionProgress(1));
            DetectionCompleted?.Invoke(
                this,
                cancelled
                    ? HardwareDetectionCompletedEventArgs.Cancelled()
                    : HardwareDetectionCompletedEventArgs.Success(HardwareDetectionMode.Full));
            Interlocked.CompareExchange(ref _runCts, null, cts);
            cts.Dispose();
        }
    }

    public Task CancelDetectionAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when no run has ever started.
        _runCts?.Cancel();
        return Task.CompletedTask;
    }

    private void ReplaySeenDevices()
    {
        DetectedHardwareDevice[] seen;
        lock (_runLock)
        {
            // Copied under the lock and raised outside it, so handlers never run while the lock is
            // held.
            seen = [.. _runDevices];
        }

        foreach (var device in seen)
        {
            DeviceDetected?.Invoke(this, device);
        }
    }

    /// <summary>
    /// The third default device has an empty driver code, which leaves its driver for the user to
    /// choose.
    /// </summary>
    public static IReadOnlyList<DetectedHardwareDevice> DefaultDevices { get; } =
    [
        new("Digitrax PR4 (LocoNet)", "LOCONET", "COM3", 1.0d, 1, "USB 04D8:00DD · firmware 1.2", 1240, 221, 57600),
        new("DCC-EX CommandStation", "DCC_EX", "192.168.1.42:2560", 0.9d, 2, "mDNS _withrottle._tcp", 0, 0, 0),
        new("Generic FTDI adapter", string.Empty, "COM5", 0.3d, 1, "Shared VID 0403:6001 — select a driver", 0, 0, 0),
    ];
}
