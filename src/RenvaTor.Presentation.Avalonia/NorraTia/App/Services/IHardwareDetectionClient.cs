/*
 * Declares how a client runs hardware detection: callers start or cancel a run and follow it
 * through events for each found device, for progress and for completion, plus a phase property.
 * Two members have default bodies, so implementers can skip them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

public interface IHardwareDetectionClient
{
    event EventHandler<DetectedHardwareDevice>? DeviceDetected;
    event EventHandler<HardwareDetectionProgress>? ProgressChanged;
    event EventHandler<HardwareDetectionCompletedEventArgs>? DetectionCompleted;

    HardwareDetectionPhase Phase { get; }

    Task StartDetectionAsync(CancellationToken cancellationToken = default);

    Task CancelDetectionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// By default the system argument is ignored and a plain detection starts.
    /// </summary>
    Task SearchDetectionAsync(string system, CancellationToken cancellationToken = default) => StartDetectionAsync(cancellationToken);

    /// <summary>
    /// Unless overridden, this returns an already-completed result with both flags false, a null
    /// value and the "hardware_detector_unavailable" code, and never uses the port.
    /// </summary>
    Task<LocoNetInventoryResult> InventoryLocoNetAsync(string port, CancellationToken cancellationToken = default) =>
        Task.FromResult(new LocoNetInventoryResult(false, false, null, "hardware_detector_unavailable"));
}
