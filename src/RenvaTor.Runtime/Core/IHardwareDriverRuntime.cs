using RenvaTor.Runtime.Core.LocoNetInventory;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Contract for one accepted LocoNet driver connection; members with bodies are refusing or empty
/// defaults, so a driver opts in to each optional capability by overriding it.
/// </summary>
internal interface IHardwareDriverRuntime
{
    /// <summary>
    /// Returns a bool rather than throwing, so a caller can tell whether a terminal release attempt
    /// went through and decide on another retry.
    /// </summary>
    bool RetryTerminalTransportRelease();

    Guid ConnectionId { get; }
    /// <summary>
    /// Kept apart from ConnectionId so a caller can tell one connection from another, while the
    /// epoch marks a single run of it.
    /// </summary>
    Guid ConnectionEpoch { get; }
    Task<LocoNetConnectionSnapshot> Ready { get; }
    Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default);
    LocoNetConnectionSnapshot Snapshot();
    /// <summary>
    /// The default reason is the wire string recorded when a caller gives none.
    /// </summary>
    void Close(string closedReason = "connection_closed");
    IDisposable EnterNativeStartupGuard();
    bool Supports(HardwareDriverOperation operation);
    bool ReadinessPending(LocoNetConnectionSnapshot snapshot);

    /// <summary>
    /// Open a short, exclusive, frame-only inventory bus over the same
    /// accepted driver. The default returns no bus together with a refusal
    /// reason, so a driver that does not override this never shares the line.
    /// </summary>
    ILocoNetInventoryBus? OpenLocoNetInventoryBus(LocoNetInventoryTiming timing, out string refusal)
    {
        // The refusal is set before returning null, so callers always get a reason whenever no bus
        // is handed out.
        refusal = "loconet_inventory_connection_unavailable";
        return null;
    }

    /// <summary>
    /// Close the inventory bus without closing the connection. A no-op by
    /// default.
    /// </summary>
    void CloseLocoNetInventoryBus()
    {
    }

    /// <summary>
    /// Status requests take no fence, unlike track power, locomotive, turnout and signal writes.
    /// </summary>
    HardwareWriteResult RequestStatus(CancellationToken cancellation = default);

    /// <summary>
    /// Take over a locomotive decoder. Refused by default.
    /// </summary>
    Task<LocoNetTakeoverResult> TakeoverAsync(int address, LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
        => Task.FromResult(LocoNetTakeoverResult.Refuse("decoder_takeover_unsupported", false));

    /// <summary>
    /// Explicit removal of a locomotive from a consist. Refused by default.
    /// </summary>
    Task<LocoNetConsistUnlinkResult> UnlinkConsistAsync(
        int address,
        int? topSlot,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
        => Task.FromResult(LocoNetConsistUnlinkResult.Refuse("consist_unlink_unsupported", false));

    /// <summary>
    /// Mark the bytes the station has produced so far, for a later
    /// <see cref="SettleStationAnswersAsync"/>. Null on a driver without mark
    /// support.
    /// </summary>
    long? StationRefusalMark() => null;

    /// <summary>
    /// Wait for the station's answers since the mark to settle. Null on a
    /// driver without that support.
    /// </summary>
    Task<long?> SettleStationAnswersAsync() => Task.FromResult<long?>(null);

    /// <summary>
    /// Drive one NMRA extended accessory packet on the accepted driver.
    /// `readings` are the observed positions of the targets this packet does
    /// not drive. Refused by default.
    /// </summary>
    Task<LocoNetPulseDispatch> SetExtendedAccessoryAsync(
        int address,
        NmraExtendedAccessory packet,
        IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> readings,
        LocoNetTurnoutFence fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand? device = null)
        => Task.FromResult(LocoNetPulseDispatch.Refuse("turnout_single_decoder_driver_unsupported"));

    /// <summary>
    /// Whether the connected driver supports LocoNet inventory. False by
    /// default.
    /// </summary>
    bool SupportsLocoNetInventory => false;

    /// <summary>
    /// Track power on needs a captured tenure for the operator, while power off takes only the
    /// locomotive safety fence, so stopping never waits on operator tenure.
    /// </summary>
    LocoNetTrackPowerFence CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity);
    HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default);
    HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default);
    /// <summary>
    /// A fence is captured before each write and passed into it; the write methods take no bare
    /// addresses without one.
    /// </summary>
    LocoNetLocomotiveFence CaptureLocomotiveFence(HardwareCommandFence? admitted = null);
    /// <summary>
    /// explicitHumanStop defaults to false, so only a caller that passes true marks a stop as asked
    /// for by a person.
    /// </summary>
    LocoNetLocomotiveSafetyFence CaptureLocomotiveSafetyFence(bool explicitHumanStop = false);
    Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default);
    Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default);

    /// <summary>
    /// Whether this driver has acquired motion authority for the address
    /// through this runtime's own writes.
    /// </summary>
    bool HasAcquiredMotion(int address);

    /// <summary>
    /// Whether commanded motion may still be held for this address.
    /// </summary>
    bool MayHoldCommandedMotion(int address);

    /// <summary>
    /// Emergency stops return synchronously and take the safety fence, so they do not queue behind
    /// awaited locomotive writes.
    /// </summary>
    HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence);
    HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence);

    /// <summary>
    /// Capture the short-lived pre-write turnout fence for the next admitted
    /// turnout write.
    /// </summary>
    LocoNetTurnoutFence CaptureTurnoutFence(HardwareCommandFence? admitted = null, int? address = default);
    /// <summary>
    /// device and settings are optional; callers that leave them null get whatever the driver does
    /// without them.
    /// </summary>
    Task<LocoNetPulseDispatch> SetTurnoutAsync(int address, TurnoutPosition position, LocoNetTurnoutFence fence, CancellationToken cancellationToken = default, PoweredTurnoutCommand? device = null, TurnoutOutputSettings? settings = null);

    /// <summary>
    /// Capture the turnout fence for a device reset under the given lease and
    /// observed position.
    /// </summary>
    LocoNetTurnoutFence CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position);

    /// <summary>
    /// The confirmed signal output epoch, if any.
    /// </summary>
    Guid? CurrentSignalOutputEpoch();

    /// <summary>
    /// Capture the short-lived signal-output fence after kernel admission.
    /// </summary>
    LocoNetSignalOutputFence CaptureSignalOutputFence(NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence positive);

    /// <summary>
    /// writeWhileCurrent wraps the final write, letting the caller run it only while its own
    /// admission still holds.
    /// </summary>
    Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command,
        LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        CancellationToken cancellation = default);

    /// <summary>
    /// Read the throttle input that arrived after the cursor.
    /// </summary>
    LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor);
}
