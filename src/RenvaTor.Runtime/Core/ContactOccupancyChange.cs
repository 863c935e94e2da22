/*
 * Sorts a contact's before and after readings into unknown, off or on. It decides whether a change
 * is reported and whether it counts as an activation.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record ContactOccupancyChange(
    Guid TargetId,
    SensorReading Before,
    SensorReading After)
{
    internal enum ContactState
    {
        Unknown,
        KnownOff,
        KnownOn
    }

    /// <summary>
    /// A known off-to-on edge only counts within one input epoch; the same edge across epochs is
    /// not an activation.
    /// </summary>
    internal bool Activated =>
        StateOf(Before) is ContactState.KnownOff &&
        StateOf(After) is ContactState.KnownOn &&
        Before.InputEpoch == After.InputEpoch;

    internal static bool Reported(SensorReading before, SensorReading after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        if (StateOf(before) != StateOf(after))
        {
            return true;
        }

        // Equal states are still reported when both are known and the epoch changed, e.g. KnownOn
        // in epoch 1 then KnownOn in epoch 2.
        return before.Known && after.Known && before.InputEpoch != after.InputEpoch;
    }

    internal static ContactState StateOf(SensorReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        if (!reading.Known)
        {
            return ContactState.Unknown;
        }

        return reading.Active ? ContactState.KnownOn : ContactState.KnownOff;
    }
}
