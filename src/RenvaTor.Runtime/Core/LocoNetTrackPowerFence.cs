namespace RenvaTor.Runtime.Core;

/// <summary>
/// Binds one track power write to the driver that captured it, the input epoch current at capture
/// and the operator who asked for it.
/// </summary>
internal sealed record LocoNetTrackPowerFence(
    IHardwareDriverRuntime Source,
    Guid InputEpoch,
    HardwareOperatorIdentity Operator)
{
    /// <summary>Keeps the driver source out of logged text.</summary>
    public override string ToString() => "LocoNetTrackPowerFence(redacted)";
}
