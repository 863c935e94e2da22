/*
 * Immutable snapshot of powered-turnout state: layout and runtime-epoch identity, a version,
 * activity and hold reason, plus read-only turnout positions, feedback readings and signal
 * observations, with two extra counters defaulting to zero.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record PoweredTurnoutSnapshot(
    PoweredTurnoutRuntime Source,
    Guid LayoutId,
    Guid RuntimeEpoch,
    long Version,
    bool Active,
    string? MovementHoldReason,
    IReadOnlyDictionary<TurnoutIdentity, PoweredTurnoutPosition> Positions,
    IReadOnlyDictionary<TurnoutFeedbackAddress, TurnoutFeedbackReading> Feedback,
    IReadOnlyList<SignalDeviceObservation> SignalDevices,
    long MirrorVersion = 0,
    long IncompleteOutputVersion = 0);
