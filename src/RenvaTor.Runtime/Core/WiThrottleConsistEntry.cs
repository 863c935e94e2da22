namespace RenvaTor.Runtime.Core;

/// <summary>
/// One consist shown to WiThrottle clients: the lead address and whether it is long, the consist id,
/// and the members in order.
/// </summary>
internal sealed record WiThrottleConsistEntry(
    int Address,
    bool LongAddress,
    string ConsistId,
    IReadOnlyList<WiThrottleConsistMemberEntry>? Members);
