namespace RenvaTor.Runtime.Core;

/// <summary>Whether a phone train grant is still current, and the refusal reason when it is not.</summary>
internal sealed record NativePhoneTrainGrantCurrentResult(
    bool Accepted,
    string? Reason = null);
