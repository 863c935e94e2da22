/*
 * Holds the shared contract for the hardware detection endpoints: request paths, error codes,
 * payload member names, size limits, and the mode and limitation-reason values a snapshot may
 * carry. Two predicates check incoming mode and reason strings against those constants by exact
 * match.
 */
using System.Collections.Generic;

namespace RenvaTor.Runtime.Contracts;

public static class HardwareDetectionProtocol
{
    /// <summary>
    /// The start, status and cancel paths share one prefix. The inventory paths below extend it
    /// with a loconet-inventory segment, and the inventory status path adds one more segment.
    /// </summary>
    public const string StartPath = "/api/v1/hardware/detect/start";
    public const string StatusPath = "/api/v1/hardware/detect/status";
    public const string CancelPath = "/api/v1/hardware/detect/cancel";

    // LocoNet inventory asks LocoNet, on the port the operator names, what is connected.
    public const string LocoNetInventoryPath = "/api/v1/hardware/detect/loconet-inventory";
    public const string LocoNetInventoryStatusPath = "/api/v1/hardware/detect/loconet-inventory/status";

    // The disclosure an operator reads before agreeing to an inventory.
    public const string LocoNetInventoryReadOnly =
        "RenvaTor asks this LocoNet a fixed list of read-only questions: which " +
        "devices are connected, how the command station is set up, which " +
        "locomotives it holds, and which detectors answer. It never sends a " +
        "locomotive command, speed, function, switch command, track power or CV " +
        "write. It first sends the mode-set that puts a PR3 or PR4 in LocoNet " +
        "mode, which is a write to that interface, not to the layout; other " +
        "interfaces pass it on as a message LocoNet devices ignore. The one " +
        "question every device on the LocoNet hears is the interrogate: switch " +
        "requests to addresses 1017 to 1020 with the output off, first closed " +
        "and then thrown, the same sweep the command station sends at power on. " +
        "A stationary decoder set to one of those addresses would receive them as " +
        "ordinary switch requests.";
    public const string PortMember = "port";
    /// <summary>
    /// The inventory error codes share a loconet_inventory_ prefix. The detection-wide codes
    /// further down use a hardware_ prefix instead.
    /// </summary>
    public const string InventoryPortUnknown = "loconet_inventory_port_unknown";
    public const string InventoryPortUnavailable = "loconet_inventory_port_unavailable";
    public const string InventoryBusy = "loconet_inventory_busy";
    public const string InventoryInterrupted = "loconet_inventory_interrupted";
    public const string InventoryConnectionUnavailable = "loconet_inventory_connection_unavailable";
    public const string InventoryCancelled = "loconet_inventory_cancelled";
    public const string InventoryNone = "loconet_inventory_none";
    public const string InventoryFailed = "loconet_inventory_failed";
    /// <summary>
    /// Caps on device count and on request and response bodies in bytes. The response cap, 262_144
    /// bytes, is 256 KiB, 64 times the 4096-byte request cap.
    /// </summary>
    public const int MaximumDevices = 256;
    public const int MaximumRequestBytes = 4096;
    public const int MaximumResponseBytes = 262_144;
    /// <summary>
    /// These are the only two strings IsMode accepts. Any other value, including a different letter
    /// case, fails it.
    /// </summary>
    public const string ModeFull = "full";
    public const string ModePassiveOnly = "passive_only";
    public const string ReasonOperatingSessionActive = "operating_session_active";
    public const string ReasonHardwareConnectionOpen = "hardware_connection_open";
    public const string DetectorUnavailable = "hardware_detector_unavailable";
    public const string SystemInvalid = "hardware_detection_system_invalid";
    public const string SystemMember = "system";
    /// <summary>
    /// The property initializer builds this list once, and every caller shares it. The system codes
    /// are uppercase, unlike the snake_case error codes.
    /// </summary>
    public static IReadOnlyList<string> SearchableSystems { get; } = ["LOCONET", "NCE", "DCC_EX"];

    /// <summary>
    /// Uses string ==, an ordinal, case-sensitive comparison, so "Full" returns false, and so does
    /// null.
    /// </summary>
    public static bool IsMode(string value) => value == ModeFull || value == ModePassiveOnly;

    /// <summary>
    /// Null counts as valid and means no limitation. Any other value must equal one of the two
    /// reason constants exactly.
    /// </summary>
    public static bool IsLimitationReason(string? value) =>
        value is null or ReasonOperatingSessionActive or ReasonHardwareConnectionOpen;
}
