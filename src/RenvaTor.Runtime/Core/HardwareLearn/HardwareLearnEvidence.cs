/*
 * Builds the evidence text and confidence weight for each kind of learned hardware observation.
 * Numbers are formatted with the invariant culture, so the text does not change with locale.
 */
namespace RenvaTor.Runtime.Core.HardwareLearn;

using System.Globalization;

internal static class HardwareLearnEvidence
{
    /// <summary>
    /// Weights run from 0.65 for throttle and function up to 0.95 for transponder.
    /// </summary>
    internal const double SensorConfidence = 0.75;
    internal const double TurnoutConfidence = 0.8;
    internal const double ThrottleConfidence = 0.65;
    internal const double FunctionConfidence = 0.65;
    internal const double TransponderConfidence = 0.95;

    internal static string Sensor(bool active) => active ? "sensor_active" : "sensor_inactive";

    internal static string Turnout(bool thrown) => thrown
        ? "turnout_thrown_feedback"
        : "turnout_closed_feedback";

    /// <summary>
    /// A null cabId becomes empty, and slot_status is appended only when given. For example, speed
    /// 40, forward, cab 3 gives throttle_state:speed=40:direction=forward:cab=3.
    /// </summary>
    internal static string Throttle(int speed128, bool forward, string cabId, string slotStatus = "")
        => string.Create(CultureInfo.InvariantCulture, $"throttle_state:speed={speed128}:direction={(forward ? "forward" : "reverse")}:cab={cabId ?? ""}{(string.IsNullOrEmpty(slotStatus) ? "" : ":slot_status=" + slotStatus)}");

    /// <summary>
    /// Unlike Throttle, a null or empty cab leaves out the cab segment entirely.
    /// </summary>
    internal static string Function(int function, bool on, string cabId) => string.IsNullOrEmpty(cabId)
        ? string.Create(
            CultureInfo.InvariantCulture,
            $"function_state:F{function}={(on ? "on" : "off")}")
        : string.Create(
            CultureInfo.InvariantCulture,
            $"function_state:F{function}={(on ? "on" : "off")}:cab={cabId}");

    internal static string Transponder(bool enter, int zoneAddress)
        => string.Create(CultureInfo.InvariantCulture, $"transponder:{(enter ? "enter" : "exit")}:zone={zoneAddress}");
}
