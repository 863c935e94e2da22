using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Driver codes as the backend keys them: a saved DriverType (an identifier or one preserved
/// display alias, see <see cref="HardwareConnectionCapabilities"/>) normalized to its canonical
/// identifier.
/// </summary>
internal static class HardwareDriverCodes
{
    /// <summary>The canonical identifier; an unknown code throws InvalidDataException.</summary>
    internal static string Normalize(string? driver) =>
        HardwareConnectionCapabilities.Find(driver ?? "")?.DriverType
            ?? throw new InvalidDataException("hardware_driver_unknown");

    /// <summary>True for a hosted throttle input (the WiThrottle server), which drives no layout output.</summary>
    internal static bool IsHostedThrottleInput(string? driver) =>
        HardwareConnectionCapabilities.IsHostedInputServer(driver ?? "");
}
