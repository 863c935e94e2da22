namespace RenvaTor.Runtime.Core;

/// <summary>
/// A connection's turnout output settings: whether a switch-off follows each pulse, how long a
/// switch is driven (null: the device default), and the pause between turnout commands (null: the
/// default spacing).
/// </summary>
internal sealed record ConnectionTurnoutSettings(
    bool SendSwitchOff,
    int? SwitchTimeMilliseconds,
    int? TurnoutIntervalMilliseconds)
{
    internal static ConnectionTurnoutSettings Default { get; } = new(false, null, null);
}
