/*
 * Captures a manual turnout runtime's state at one position version: turnout positions, switch
 * requests and signal device observations.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record ManualTurnoutSnapshot(
    ManualTurnoutRuntime Source,
    long PositionVersion,
    Guid RuntimeEpoch,
    Guid LayoutId,
    bool Active,
    IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> Positions,
    IReadOnlyList<ManualSwitchRequest> Requests,
    IReadOnlyList<SignalDeviceObservation> SignalDevices);
