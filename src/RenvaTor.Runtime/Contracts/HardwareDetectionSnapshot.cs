/*
 * Immutable records that carry hardware detection results: one record per found device, a snapshot
 * of the device list with scan state, and result wrappers that pair a success flag and an error
 * message with a snapshot.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record HardwareDetectionDevice(
    string DisplayName,
    string ProtocolId,
    string ConnectionPath,
    double Confidence,
    int DetectionLayer,
    string AdditionalInfo,
    int UsbVendorId,
    int UsbProductId,
    int BaudRate,
    string UsbSerialNumber)
{
    /// <summary>
    /// Every string is empty and every number is zero, giving a device with no field set.
    /// </summary>
    public static HardwareDetectionDevice Empty { get; } = new("", "", "", 0, 0, "", 0, 0, 0, "");
}

public sealed record HardwareDetectionSnapshot(
    ImmutableArray<HardwareDetectionDevice> Devices,
    bool Scanning,
    string Mode,
    string? LimitationReason)
{
    /// <summary>
    /// No devices, not scanning, full mode, and a null limitation reason, which IsLimitationReason
    /// accepts.
    /// </summary>
    public static HardwareDetectionSnapshot Empty { get; } = new(
        ImmutableArray<HardwareDetectionDevice>.Empty,
        false,
        HardwareDetectionProtocol.ModeFull,
        null);
}

public sealed record HardwareDetectionResult(
    bool Success,
    HardwareDetectionSnapshot Detection,
    string ErrorMessage);

/// <summary>
/// Wraps a feedback snapshot the same way HardwareDetectionResult wraps a detection snapshot.
/// </summary>
public sealed record HardwareLayoutFeedbackResult(
    bool Success,
    HardwareLayoutFeedbackSnapshot Feedback,
    string ErrorMessage);
