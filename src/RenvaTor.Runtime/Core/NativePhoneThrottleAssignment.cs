using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One train on a phone throttle board: its printed virtual address, the consist behind it, the
/// real DCC address of the current lead unit (null when it has none) and the connections commands
/// and throttle-bus traffic go through.
/// </summary>
internal sealed record NativePhoneThrottleAssignment(
    int VirtualAddress,
    string ConsistId,
    string ConsistName,
    string? CabDisplay,
    Guid DeviceId,
    Guid TrainId,
    int? RealDccAddress,
    Guid? ThrottleBusConnectionId,
    Guid? OutputConnectionId,
    bool? BackwardByDefault,
    NativePhoneSafetyNotice? SafetyNotice)
{
    /// <summary>The rule notices still to be delivered for this train; empty when none.</summary>
    internal IReadOnlyList<NativePhoneRuleNotice> RuleNotices { get; init; } = [];
}
