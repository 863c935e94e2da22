namespace RenvaTor.Runtime.Core;

/// <summary>
/// Outcome of issuing or revoking a phone train grant: the grant when accepted, the refusal reason
/// otherwise.
/// </summary>
internal sealed record NativePhoneTrainGrantResult(
    bool Accepted,
    NativePhoneTrainGrant? Grant,
    string? Reason = null);
