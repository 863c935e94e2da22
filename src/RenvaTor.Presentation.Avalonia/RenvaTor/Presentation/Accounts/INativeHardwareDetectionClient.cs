/*
 * Declares the asynchronous operations a client offers for native hardware detection: starting,
 * searching by a system string, observing, cancelling and draining a detection, plus starting and
 * observing a LocoNet inventory on a port. Each detection call except the drain returns a
 * HardwareDetectionResult. The two LocoNet methods have default bodies, so implementers need not
 * supply them.
 */
using RenvaTor.Runtime.Contracts;
using System.Threading;
using System.Threading.Tasks;


namespace RenvaTor.Presentation.Accounts;




public interface INativeHardwareDetectionClient
{
    

    Task<HardwareDetectionResult> StartHardwareDetectionAsync(CancellationToken cancellationToken = default);

    
    Task<HardwareDetectionResult> SearchHardwareAsync(
        string system,
        CancellationToken cancellationToken = default);

    
    Task<HardwareDetectionResult> ObserveHardwareDetectionAsync(
        CancellationToken cancellationToken = default);

    Task<HardwareDetectionResult> CancelHardwareDetectionAsync(
        CancellationToken cancellationToken = default);

    Task DrainHardwareDetectionAsync();

    

    /// <summary>
    /// Implementers that do not override this get Success false, Running false, no inventory and
    /// the error "hardware_detector_unavailable".
    /// </summary>
    Task<LocoNetInventoryResult> StartLocoNetInventoryAsync(
        string port,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new LocoNetInventoryResult(
            Success: false,
            Running: false,
            Inventory: null,
            ErrorMessage: "hardware_detector_unavailable"));

    
    /// <summary>
    /// Uses the same unavailable default as the start method, so an implementer that overrides only
    /// one of the two still gets that result from the other.
    /// </summary>
    Task<LocoNetInventoryResult> ObserveLocoNetInventoryAsync(
        string port,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new LocoNetInventoryResult(
            Success: false,
            Running: false,
            Inventory: null,
            ErrorMessage: "hardware_detector_unavailable"));
}
