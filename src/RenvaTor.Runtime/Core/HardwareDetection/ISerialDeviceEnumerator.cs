namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Enumerates the machine's serial ports and USB-serial devices (newest Windows 10/11 stable host API),
/// exposing only the registry-style device name and the preserved value - the same two facts JMRI's own
/// WMI/SetupAPI walk in <c>SerialDriverAdapter.configureSerialDevices</c> uses, so an SPROG or LocoNet
/// box's VID/PID and name (including attached customer USB hardware such as a Digitrax DT400) stay
/// visible for the configuration preview.
/// Implementations live in the startup composition; the core uses only the abstraction.
/// Reasons: CONFIG-CC-DETECT-ALL.
/// </summary>
public interface ISerialDeviceEnumerator
{
    /// <summary>JMRI's <c>SerialPortAdapter.getSystemPortNames()</c> joined walk: WMI
    /// <c>SELECT * FROM Win32_SerialPort</c> falling back to the registry serial-port root, plus
    /// SetupAPI <c>DBT_DEVICEARRIVAL</c> notifications for every serial port class device already
    /// installed via <c>SetupDiGetClassDevsW</c>/<c>SetupDiEnumDeviceInfo</c>/<c>SetupDiGetDeviceRegistryPropertyW(SPDRP_FRIENDLYNAME)</c> - so an SPROG or LocoNet
    /// interface with no
    /// WMI/registry serial-port entry (a real newly plugged SPROG 4.x box) is still found. Deduped in
    /// first-seen order.</summary>
    IReadOnlyList<string> EnumeratePorts();

    /// <summary>
    /// JMRI's <c>WindowsHidDeviceNameMap.getHidNamesUsingWmi</c> WMI query
    /// <c>SELECT DeviceID, Name, Manufacturer, Description FROM Win32_USBControllerDevice where
    /// DeviceID like '%VID_%&amp;PID_%'</c>, exposing <c>DeviceID</c> (e.g.
    /// <c>"USB\VID_04D8&amp;PID_000A&amp;MI_00\7&amp;2C772ED9&amp;0&amp;0000"</c>), <c>Name</c>/<c>Description</c>
    /// as a preferred device name (whichever Name resolves non-blank, descriptors only when both name
    /// fields are blank - matching JMRI's own Manufacturer/Name/Description preference order), and
    /// <c>Manufacturer</c> for any adapter that wants to use the reference-normalized vendor/model description
    /// that still contains browsing booster brands (CP290/CP290ML/DCS52Plus/PR5 etc.) instead of the raw USB
    /// name. Keyed by the device name JMRI would display - the same JMRI would name a
    /// <c>SerialPortAdapter</c> with that identifier - never just the raw USB name, in a sorted,
    /// deduplicated list (first-seen wins when the same name appears more than once).
    /// </summary>
    IReadOnlyList<UsbSerialDevice> EnumerateUsbDevices();
}
