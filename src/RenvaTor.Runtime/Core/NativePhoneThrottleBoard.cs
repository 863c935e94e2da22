using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The phone throttle board sent to a paired phone: the train assignments its grant covers, the
/// address the phone opens on, the consists it may pick and the visible cabs it may take. The
/// owner session and lease generation are absent (null) on an empty board.
/// </summary>
internal sealed record NativePhoneThrottleBoard(
    IReadOnlyList<NativePhoneThrottleAssignment> Assignments,
    int DefaultAddress,
    IReadOnlyList<int> AvailableAddresses,
    IReadOnlyList<NativePhoneThrottleConsist> Consists,
    IReadOnlyList<NativePhoneThrottleCabCandidate> CabCandidates,
    Guid? OwnerSessionId,
    long? LeaseGeneration);
