namespace RenvaTor.Runtime.Host;

/// <summary>
/// Held across an account change: the driver-usage sequence reached before the change, and the
/// completion that tells the waiting change the usage was marked.
/// </summary>
internal sealed record AccountTransitionLease(long Sequence, TaskCompletionSource? Completion);
