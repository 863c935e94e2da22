using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Fail-closed native phone throttle board request result.</summary>
internal sealed record NativePhoneThrottleBoardResult(
    bool Accepted,
    NativePhoneThrottleBoard? Board,
    string? Reason)
{
    /// <summary>Creates an opaque refused board result.</summary>
    internal static NativePhoneThrottleBoardResult Refused(string reason) => new(false, null, reason);

    /// <summary>Creates an opaque accepted board result with a current bounded board.</summary>
    internal static NativePhoneThrottleBoardResult Current(NativePhoneThrottleBoard board) => new(true, board, null);
}
