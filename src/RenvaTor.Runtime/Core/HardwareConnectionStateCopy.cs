using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The operator's words for one saved connection's live phase: a short state and, where the
/// reason alone would not say what to do, a detail. A null detail leaves the reason to the head.
/// </summary>
internal static class HardwareConnectionStateCopy
{
    internal static (string State, string? Detail) Describe(HardwareConnectionSettings saved, string phase, string? reason)
    {
        if (!saved.IsEnabled || phase == "Disabled") return ("Turned off", null);
        return phase switch
        {
            "Connected" or "Listening" => ("Connected", null),
            "Opening" or "Created" or "Connecting" => ("Connecting", null),
            _ when reason == "hardware_driver_not_implemented" => ("Not available",
                $"This program has no driver for {saved.DriverType} connections, so {saved.DisplayName} cannot be opened."),
            _ => ("Not connected", null),
        };
    }
}
