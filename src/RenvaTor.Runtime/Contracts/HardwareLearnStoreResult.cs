namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The answer to a hardware-learn session request: whether it succeeded, whether a stored session
/// was found, that session, or the refusal reason.
/// </summary>
public sealed record HardwareLearnStoreResult(
    bool Success,
    bool Found,
    HardwareLearnStoreSession? Session,
    string? ErrorMessage = null);
