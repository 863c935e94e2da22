namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Result of the client asking the authoritative World server to apply a turn.
/// </summary>
public sealed record CloudMelrarenConfirmation(
    CloudMelrarenApplyReceipt Receipt,
    bool AlreadyApplied = false,
    string? Error = null);
