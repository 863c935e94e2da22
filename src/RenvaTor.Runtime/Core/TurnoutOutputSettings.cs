/*
 * Nullable switch-off flag paired with a switch time in milliseconds.
 */
namespace RenvaTor.Runtime.Core
{
    internal sealed record TurnoutOutputSettings(
        bool? SendSwitchOff,
        int SwitchTimeMs);
}
