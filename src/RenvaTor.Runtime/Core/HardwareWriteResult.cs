namespace RenvaTor.Runtime.Core;

/// <summary>
/// Outcome of one fenced hardware write. A refused write carries its Reason; EffectUncertain says the
/// transport may have put bytes on the wire although the write did not complete as admitted.
/// </summary>
public sealed record HardwareWriteResult(bool Accepted, string? Reason = null, bool EffectUncertain = false)
{
    public static HardwareWriteResult Refuse(string reason) => new(false, reason);
}
