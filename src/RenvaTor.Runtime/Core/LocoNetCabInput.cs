/*
 * Holds immutable records for reading cab input from a LocoNet connection in batches. A cursor
 * names a connection, its connection and input epochs, and the last sequence seen. Each event
 * carries that same identity plus the cab, address, speed, direction and function state. A batch
 * either holds events with its latest sequence, or a failure reason with no events.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record CabInputCursor(
    Guid ConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    long LastSequence);

internal sealed record CabInputEvent(
    Guid ConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    Guid ClientTenureId,
    long Sequence,
    string CabId,
    int Address,
    CabInputAttribution Attribution,
    int? SpeedStep,
    bool? Forward,
    uint FunctionBits,
    uint ReportedFunctions)
{
    internal LocoNetDecoderCustody DecoderCustody { get; init; }
    internal SourceTenureProof ConnectionProof { get; init; }
    internal SourceTenureProof InputProof { get; init; }
    internal SourceTenureProof ClientProof { get; init; }
    internal CabInputFunctionAction? FunctionAction { get; init; }
    internal bool ForeignMotion { get; init; }
}

internal sealed record CabInputBatch(
    bool Success,
    string? Reason,
    Guid ConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    long LatestSequence,
    ImmutableArray<CabInputEvent> Events)
{
    internal const string Unavailable = "loconet_input_unavailable";
    internal const string Changed = "loconet_input_changed";
    internal const string CursorInvalid = "loconet_input_cursor_invalid";
    internal const string HistoryGap = "loconet_input_history_gap";

    /// <summary>
    /// Built anew on each access from the batch's identity and LatestSequence. For a Fail batch
    /// given no arguments, this gives default Guids and sequence 0.
    /// </summary>
    internal CabInputCursor Cursor => new(
        ConnectionId,
        ConnectionEpoch,
        InputEpoch,
        LatestSequence);

    internal SourceTenureProof ConnectionProof { get; init; }
    internal SourceTenureProof InputProof { get; init; }

    /// <summary>
    /// Reason is null on success, and latest is stored as given without being checked against the
    /// events' sequences.
    /// </summary>
    internal static CabInputBatch Complete(
        Guid connectionId,
        Guid connectionEpoch,
        Guid inputEpoch,
        long latest,
        ImmutableArray<CabInputEvent> events) =>
        new(true, null, connectionId, connectionEpoch, inputEpoch, latest, events);

    /// <summary>
    /// A failed batch gets ImmutableArray.Empty rather than a default array, so Events can be
    /// enumerated without throwing.
    /// </summary>
    internal static CabInputBatch Fail(
        string reason,
        Guid connectionId = default,
        Guid connectionEpoch = default,
        Guid inputEpoch = default,
        long latest = 0) =>
        new(false, reason, connectionId, connectionEpoch, inputEpoch,
            latest, ImmutableArray<CabInputEvent>.Empty);
}
