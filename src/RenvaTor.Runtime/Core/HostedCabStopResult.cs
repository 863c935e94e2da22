namespace RenvaTor.Runtime.Core;

/// <summary>
/// The answer to a hosted cab's stop or power-off request: whether it took effect, the control
/// result behind it when there is one, and the reason when refused.
/// </summary>
internal sealed record HostedCabStopResult(
    bool Accepted,
    NativeManualControlResult? Stop = null,
    string? Reason = null)
{
    /// <summary>A refusal can still carry the control result that caused it.</summary>
    internal static HostedCabStopResult Refuse(string reason, NativeManualControlResult? stop = null) =>
        new(false, stop, reason);
}
