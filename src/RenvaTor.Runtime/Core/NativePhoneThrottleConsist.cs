namespace RenvaTor.Runtime.Core;

/// <summary>A consist a phone throttle board offers, by id, train name and virtual address.</summary>
internal sealed record NativePhoneThrottleConsist(
    string ConsistId,
    string ConsistName,
    int VirtualAddress);
