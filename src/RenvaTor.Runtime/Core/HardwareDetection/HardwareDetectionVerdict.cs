namespace RenvaTor.Runtime.Core.HardwareDetection
{
    /// <summary>Two shapes cross the engine boundary, nothing more.</summary>
    public enum HardwareDetectionAdmission { Full, PassiveUsbOnly }

    /// <summary>
    /// The verdict sits with its reason: the admission that detection may use
    /// and, when it is restricted, why.
    /// </summary>
    public readonly record struct HardwareDetectionVerdict(HardwareDetectionAdmission Admission, string? Reason)
    {
        /// <summary>Full hardware detection is admitted.</summary>
        public static HardwareDetectionVerdict Full { get; } = new HardwareDetectionVerdict(HardwareDetectionAdmission.Full, null);

        /// <summary>A hardware connection is open; only passive USB detection is admitted.</summary>
        public static HardwareDetectionVerdict HardwareConnectionOpen { get; } = new HardwareDetectionVerdict(HardwareDetectionAdmission.PassiveUsbOnly, "hardware_connection_open");

        /// <summary>An operating session is active; only passive USB detection is admitted.</summary>
        public static HardwareDetectionVerdict OperatingSessionActive { get; } = new HardwareDetectionVerdict(HardwareDetectionAdmission.PassiveUsbOnly, "operating_session_active");

        /// <summary>The detector's mode value.</summary>
        public string? Mode => Admission switch { HardwareDetectionAdmission.PassiveUsbOnly => "passive_only", HardwareDetectionAdmission.Full => "full", _ => null };
    }
}
