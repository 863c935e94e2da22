namespace RenvaTor.Runtime.Core;

/// <summary>
/// Binds one turnout write to the driver that captured it, the command authority it was admitted
/// under, and the input epoch current at capture.
/// </summary>
internal sealed record LocoNetTurnoutFence(
    IHardwareDriverRuntime Source,
    HardwareCommandFence Authority,
    Guid InputEpoch)
{
    /// <summary>Keeps the driver source and the authority out of logged text.</summary>
    public override string ToString() => "LocoNetTurnoutFence(redacted)";
}
