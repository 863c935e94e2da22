namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Describes a USB serial port by its port name, VID/PID and USB descriptor strings.
/// </summary>
public sealed record UsbSerialDevice(
    string PortName,
    int VendorId,
    int ProductId,
    string Manufacturer = "",
    string Product = "",
    string SerialNumber = "");
