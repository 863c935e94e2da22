/*
 * Result of draining LocoNet slot observations: either a successful batch with events up to
 * LatestSequence, or a failure with a reason code and no events. The connection id, connection
 * epoch, input epoch and latest sequence together form the Cursor from which the next drain can
 * resume. The two proofs are set through initializers, not by Complete or Fail.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One additive LocoNet observation drain carrying
/// <see cref="LocoNetSlotObservation"/> values up to a latest sequence.
/// </summary>
internal sealed record LocoNetInputBatch(
    bool Success,
    string? Reason,
    Guid ConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    long LatestSequence,
    ImmutableArray<LocoNetSlotObservation> Events)
{
    /// <summary>
    /// Reason codes passed to Fail.
    /// </summary>
    internal const string Unavailable = "loconet_input_unavailable";
    internal const string Changed = "loconet_input_changed";
    internal const string CursorInvalid = "loconet_input_cursor_invalid";
    internal const string HistoryGap = "loconet_input_history_gap";

    internal static LocoNetInputBatch Complete(
        Guid connectionId,
        Guid connectionEpoch,
        Guid inputEpoch,
        long latest,
        ImmutableArray<LocoNetSlotObservation> events) =>
        new(true, null, connectionId, connectionEpoch, inputEpoch,
            latest, events);

    /// <summary>
    /// Identity fields default to empty Guids and sequence 0 unless supplied, and Events is an
    /// empty array rather than a default one, so callers can enumerate it safely.
    /// </summary>
    internal static LocoNetInputBatch Fail(
        string reason,
        Guid connectionId = default,
        Guid connectionEpoch = default,
        Guid inputEpoch = default,
        long latest = 0) =>
        new(false, reason, connectionId, connectionEpoch, inputEpoch,
            latest, ImmutableArray<LocoNetSlotObservation>.Empty);

    /// <summary>
    /// Built fresh on each read from the four identity fields; a failed batch yields whatever
    /// identity was passed to Fail.
    /// </summary>
    internal LocoNetInputCursor Cursor => new(
        ConnectionId, ConnectionEpoch, InputEpoch, LatestSequence);
    internal SourceTenureProof ConnectionProof { get; init; }
    internal SourceTenureProof InputProof { get; init; }
}
