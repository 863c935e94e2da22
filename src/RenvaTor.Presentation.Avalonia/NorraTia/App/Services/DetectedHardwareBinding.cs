/*
 * Turns a detected serial adapter into a serial driver configuration, and checks whether a stored
 * connection refers to the same physical USB device. BuildSerialDriverConfig writes the USB
 * identity into an extras JSON object under fixed keys. IsSameStableUsbDevice reads those same
 * keys back from the stored JSON's extras object, so the keys must stay in step. A match depends
 * on the serial number; vendor and product IDs can only veto it.
 */
using System.Text.Json;
using NorraTia.Domain.RenvaTor.Hardware;

namespace NorraTia.App.Services;

/// <summary>Utilidades puras para emparejar un adaptador detectado con un enlace serial persistido.</summary>
public static class DetectedHardwareBinding
{
    private const string UsbVendorIdKey = "usbVendorId";
    private const string UsbProductIdKey = "usbProductId";
    private const string UsbSerialNumberKey = "usbSerialNumber";
    private const string DetectionInfoKey = "detectionInfo";

    public static string? BuildSerialDriverConfig(DetectedHardwareDevice device)
    {
        // Returns null when there is no port path, or when the device has no positive baud rate
        // and no USB identity; for example, a path with baud 0, both IDs 0 and a blank serial
        // yields null.
        if (string.IsNullOrWhiteSpace(device.ConnectionPath)
            || (device.BaudRate <= 0 && device.UsbVendorId == 0 && device.UsbProductId == 0
                && string.IsNullOrWhiteSpace(device.UsbSerialNumber)))
        {
            return null;
        }

        // Only nonzero IDs and non-blank strings are added, so a missing value is left out rather
        // than stored as 0 or empty.
        var extras = new Dictionary<string, object?>();
        if (device.UsbVendorId != 0)
        {
            extras[UsbVendorIdKey] = device.UsbVendorId;
        }

        if (device.UsbProductId != 0)
        {
            extras[UsbProductIdKey] = device.UsbProductId;
        }

        if (!string.IsNullOrWhiteSpace(device.UsbSerialNumber))
        {
            extras[UsbSerialNumberKey] = device.UsbSerialNumber.Trim();
        }

        if (!string.IsNullOrWhiteSpace(device.AdditionalInfo))
        {
            extras[DetectionInfoKey] = device.AdditionalInfo.Trim();
        }

        // With no extras, ExtrasJson is an empty string rather than an empty JSON object.
        return DriverConfigSerializer.Serialize(DriverKind.Serial, new DriverConfigParams
        {
            SerialPort = device.ConnectionPath.Trim(),
            BaudRate = device.BaudRate,
            ExtrasJson = extras.Count == 0 ? string.Empty : JsonSerializer.Serialize(extras)
        });
    }

    public static bool IsSameStableUsbDevice(HardwareConnection connection, DetectedHardwareDevice device)
    {
        // Without a detected serial number there is no stable identity to compare, so the method
        // reports no match.
        if (string.IsNullOrWhiteSpace(device.UsbSerialNumber) || string.IsNullOrWhiteSpace(connection.DriverConfig))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(connection.DriverConfig);
            // The stored config must be a JSON object whose kind string is exactly the Serial enum
            // name, and whose extras hold a string serial equal to the detected one after
            // trimming, ignoring case.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("kind", out var kind)
                || kind.ValueKind != JsonValueKind.String
                || !string.Equals(kind.GetString(), NorraTia.Domain.RenvaTor.Hardware.DriverKind.Serial.ToString(), StringComparison.Ordinal)
                || !document.RootElement.TryGetProperty("extras", out var extras)
                || extras.ValueKind != JsonValueKind.Object
                || !extras.TryGetProperty(UsbSerialNumberKey, out var serialNumber)
                || serialNumber.ValueKind != JsonValueKind.String
                || !string.Equals(serialNumber.GetString()?.Trim(), device.UsbSerialNumber.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return MatchesWhenBothPresent(extras, UsbVendorIdKey, device.UsbVendorId)
                && MatchesWhenBothPresent(extras, UsbProductIdKey, device.UsbProductId);
        }
        catch (JsonException)
        {
            // Configuración persistida dañada: no cuenta como coincidencia de enlace.
            return false;
        }
    }

    /// <summary>
    /// A detected 0 or a missing key passes, and a non-number or non-Int32 value fails; for
    /// example, detected 100 matches a stored 0 or 100 but not a stored 200.
    /// </summary>
    private static bool MatchesWhenBothPresent(JsonElement extras, string propertyName, int detectedValue)
    {
        if (detectedValue == 0 || !extras.TryGetProperty(propertyName, out var stored))
        {
            return true;
        }

        if (stored.ValueKind != JsonValueKind.Number || !stored.TryGetInt32(out var storedValue))
        {
            return false;
        }

        // Serializaciones antiguas guardaban 0 cuando el proveedor no exponía identidad fabril.
        return storedValue == 0 || storedValue == detectedValue;
    }
}
