/*
 * Defines the data shapes that hardware detection produces and reports: devices found during a
 * scan, progress updates, the completion event's arguments, and learn candidates kept between
 * sessions. All are immutable once built, and they share no state. DetectedHardwareDevice derives
 * a display name from whichever of its text fields are present. The completion arguments offer
 * factory methods for the success and cancellation cases.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System;
using System.Collections.Generic;

using HardwareLearnCandidateKind = RenvaTor.Runtime.Core.HardwareLearnCandidateKind;

namespace NorraTia.App.Services
{
    /// <summary>
    /// The USB and baud fields default to zero and the serial number to an empty string, so a
    /// caller that only knows the protocol and path can omit them.
    /// </summary>
    public sealed record DetectedHardwareDevice(
        string DisplayName,
        string ProtocolId,
        string ConnectionPath,
        double Confidence,
        int DetectionLayer,
        string AdditionalInfo,
        int UsbVendorId = 0,
        int UsbProductId = 0,
        int BaudRate = 0,
        string UsbSerialNumber = "")
    {
        /// <summary>Observed facts only. Never requires placeholder vendor/device text.</summary>
        public bool HasProtocol => !string.IsNullOrWhiteSpace(ProtocolId);
        public bool HasConnectionPath => !string.IsNullOrWhiteSpace(ConnectionPath);
        public bool HasDisplayName => !string.IsNullOrWhiteSpace(DisplayName);
        /// <summary>
        /// Whitespace-only text counts as missing, and the fallback order is name, then "protocol
        /// (path)", then path, then protocol. For example, a blank name with ProtocolId "p1" and
        /// ConnectionPath "COM3" gives "p1 (COM3)".
        /// </summary>
        public string EffectiveDisplayName => HasDisplayName
            ? DisplayName
            : HasProtocol && HasConnectionPath
                ? ProtocolId + " (" + ConnectionPath + ")"
                : HasConnectionPath
                    ? ConnectionPath
                    : HasProtocol
                        ? ProtocolId
                        : "Unidentified device";
    }

    /// <summary>
    /// Fraction is not range-checked here.
    /// </summary>
    public sealed record HardwareDetectionProgress(double Fraction);

    public sealed class HardwareDetectionCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// These are fixed strings a caller can pass as reasonToken, so consumers compare against
        /// the constants rather than retyping the text.
        /// </summary>
        public const string MalformedDeviceEntriesToken = "malformed_device_entries";
        public const string OperatingSessionActiveToken = "operating_session_active";
        public const string HardwareConnectionOpenToken = "hardware_connection_open";

        public HardwareDetectionCompletedEventArgs(
            HardwareDetectionCompletionStatus status,
            HardwareDetectionFailureReason failureReason,
            HardwareDetectionMode mode,
            string? reasonToken = null)
        {
            Status = status;
            FailureReason = failureReason;
            Mode = mode;
            ReasonToken = reasonToken;
        }

        public HardwareDetectionCompletionStatus Status { get; }
        public HardwareDetectionFailureReason FailureReason { get; }
        public HardwareDetectionMode Mode { get; }
        public string? ReasonToken { get; }

        /// <summary>
        /// limitationReason becomes ReasonToken, so a run that succeeded but was limited can still
        /// carry a token; Mode defaults to Full.
        /// </summary>
        public static HardwareDetectionCompletedEventArgs Success(
            HardwareDetectionMode mode = HardwareDetectionMode.Full,
            string? limitationReason = null)
        {
            return new HardwareDetectionCompletedEventArgs(
                HardwareDetectionCompletionStatus.Succeeded,
                HardwareDetectionFailureReason.None,
                mode,
                limitationReason);
        }

        /// <summary>
        /// A cancellation always reports Mode None, FailureReason None and a null ReasonToken.
        /// </summary>
        public static HardwareDetectionCompletedEventArgs Cancelled()
        {
            return new HardwareDetectionCompletedEventArgs(
                HardwareDetectionCompletionStatus.Cancelled,
                HardwareDetectionFailureReason.None,
                HardwareDetectionMode.None);
        }
    }

    /// <summary>
    /// Confidence is decimal here but double in DetectedHardwareDevice, so converting from a
    /// detected device needs an explicit cast.
    /// </summary>
    public sealed record PersistedHardwareLearnCandidate(
        Guid Id,
        Guid ConnectionId,
        HardwareLearnCandidateKind Kind,
        string? ProtocolId,
        string? ProtocolAddress,
        string? CanonicalAddress,
        string? DisplayLabel,
        decimal Confidence,
        HardwareLearnCandidateState State,
        DateTime FirstObservedAtUtc,
        DateTime LastObservedAtUtc,
        int ObservationCount,
        IReadOnlyList<string> EvidenceSources,
        Guid? AcceptedAsEntityId);
}
