/*
 * Holds the data for LocoNet locomotive command handling: an input cursor, a fence that pairs a
 * driver runtime and command fence with an input epoch, a dispatch outcome, an ownership record
 * and a per-request operation. The operation combines fixed request inputs with mutable progress
 * fields and carries a completion source typed to the dispatch outcome.
 */
using System.Buffers;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record LocoNetInputCursor(Guid ConnectionId, Guid ConnectionEpoch, Guid InputEpoch, long LastSequence);

/// <summary>
/// JsonIgnore keeps the driver, authority and lookup delegate out of JSON, so InputEpoch is the
/// only member serialized.
/// </summary>
internal sealed record LocoNetLocomotiveFence([property: JsonIgnore] IHardwareDriverRuntime Source,
    [property: JsonIgnore] HardwareCommandFence Authority,
    Guid InputEpoch,
    [property: JsonIgnore] Func<int, string?>? ContendedOutput = null)
{
    /// <summary>
    /// Yields null when no lookup delegate was supplied.
    /// </summary>
    internal string? Contended(int address) => ContendedOutput?.Invoke(address);

    /// <summary>
    /// Replaces the generated record text, which would otherwise list every member, with a fixed
    /// string.
    /// </summary>
    public override string ToString() => "LocoNetLocomotiveFence(redacted)";
}

internal sealed record LocoNetLocomotiveDispatch(HardwareWriteResult Result,
    bool StateConfirmed = false,
    bool AlreadySatisfied = false)
{
    /// <summary>
    /// Builds a refusal with both confirmation flags false and passes the uncertain flag through to
    /// the write result.
    /// </summary>
    internal static LocoNetLocomotiveDispatch Refuse(string reason, bool uncertain = false) =>
        new(new HardwareWriteResult(false, reason, uncertain), false, false);
}

internal sealed class LocoNetLocomotiveOperation(bool function,
    int address,
    int value,
    bool flag,
    LocoNetLocomotiveFence fence,
    CancellationToken cancellation,
    long globalStopEpoch,
    long addressStopEpoch)
{
    internal bool IsFunction { get; } = function;
    internal int Address { get; } = address;
    internal int Value { get; } = value;
    internal bool Flag { get; } = flag;
    internal LocoNetLocomotiveFence Fence { get; } = fence;
    internal CancellationToken Cancellation { get; } = cancellation;
    internal long GlobalStopEpoch { get; } = globalStopEpoch;
    internal long AddressStopEpoch { get; } = addressStopEpoch;
    /// <summary>
    /// Takeover is a mutable field, so this value can change after construction: Value 1 with
    /// Takeover false gives true, while Value 2 gives false.
    /// </summary>
    internal bool AdmittedStop => !IsFunction && Value <= 1 && !Takeover;
    /// <summary>
    /// Continuations run asynchronously rather than inline on the thread that sets the result.
    /// </summary>
    internal TaskCompletionSource<LocoNetLocomotiveDispatch> Completion { get; }
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal LocoNetCommandStage Stage;
    internal int SlotNumber;
    internal bool ExpandedAcquisition;
    internal Guid AcquisitionId;
    internal bool IndividualBit;
    internal bool CommandMayHaveLanded;
    internal long CommandObservationSequence;
    internal bool DrainOnly;
    internal bool Takeover;
    internal int PreviousControllerId;
    internal int ObservedSpeed128;
    internal int RampWrites;
    internal bool Unlink;
    internal int? UnlinkTop;
    internal int? TopAddress;
    internal byte TopStatus;
    internal int SpeedAfterUnlink;
}

internal sealed record LocoNetLocomotiveOwnership(int Address, int SlotNumber, Guid AcquisitionId);
