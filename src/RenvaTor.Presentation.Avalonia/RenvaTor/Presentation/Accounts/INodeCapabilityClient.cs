namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

/// <summary>
/// Native client for LAN decoder and track physical capability snapshot, calibration/
/// preview, and lab-validation report. Commands return identity-free, receipt-shaped
/// observations; the app shell owns native HTTP, stale cancellation, and expiry.
/// </summary>
public interface INodeCapabilityClient
{
    /// <summary>
    /// Returns a snapshot with no identity; the app shell owns HTTP, stale cancellation and expiry.
    /// </summary>
    Task<NodeCapabilitySnapshot> ReadNodeCapabilityAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a receipt-shaped observation rather than the calibration result itself.
    /// </summary>
    Task<NodeCapabilityReceipt> RequestNodeCalibrationRunAsync(CancellationToken cancellationToken = default);
    Task<NodeCapabilityReceipt> ReportNodeRenderAsync(NodeRenderReport report, CancellationToken cancellationToken = default);
}
