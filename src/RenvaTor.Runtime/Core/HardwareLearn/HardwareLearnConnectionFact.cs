namespace RenvaTor.Runtime.Core.HardwareLearn;

/// <summary>
/// What learning needs to know about one enabled saved connection: its protocol, live status
/// (a listener's phase or the connection state) and slot, and whether it is a throttle-input
/// link or a feedback bus with a DTR line.
/// </summary>
internal sealed record HardwareLearnConnectionFact(
    Guid ConnectionId,
    string ProtocolId,
    string Status,
    int SlotNumber,
    bool CandidateLinkAvailable,
    bool DtrLineAvailable)
{
    internal bool Connected => Status == "Connected";

    internal bool Connecting => Status is "Opening" or "Created" or "Connecting";

    /// <summary>The feedback-only buses (HSI88, LocoNet BDL, BiDiB feedback), the ones with a DTR line.</summary>
    internal bool FeedbackBus => DtrLineAvailable;

    /// <summary>A throttle-input link (a listener, or WiThrottle) carries cab input, not layout feedback.</summary>
    internal bool ThrottleSource => CandidateLinkAvailable;
}
