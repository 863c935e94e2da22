/*
 * Converts LocoNet input cursors, batches and slot observations into their cab input forms. Batch
 * handles both failed and completed batches, passes the connection and input proofs through, and
 * builds each event with Event. Event decides the attribution and keeps only the speed, direction
 * and function bits that the observation reports.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal static class LocoNetCabInput
{
    /// <summary>
    /// A null cursor gives null; otherwise the connection id, both epochs and the last sequence are
    /// copied across.
    /// </summary>
    internal static LocoNetInputCursor? Cursor(CabInputCursor? cursor)
    {
        return cursor is null ? null : new LocoNetInputCursor(
            cursor.ConnectionId,
            cursor.ConnectionEpoch,
            cursor.InputEpoch,
            cursor.LastSequence);
    }

    internal static CabInputBatch Batch(LocoNetInputBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // A failed batch keeps its reason, or a fixed default when none is given, and still
        // carries both proofs.
        if (!batch.Success)
        {
            return CabInputBatch.Fail(
                batch.Reason ?? "loconet_input_unavailable",
                batch.ConnectionId,
                batch.ConnectionEpoch,
                batch.InputEpoch,
                batch.LatestSequence)
                with
            {
                ConnectionProof = batch.ConnectionProof,
                InputProof = batch.InputProof
            };
        }

        // A default or empty event array gives an empty list; otherwise each row goes through
        // Event with the batch's connection id and proofs.
        var events = batch.Events.IsDefaultOrEmpty
            ? ImmutableArray<CabInputEvent>.Empty
            : batch.Events.Select(row => Event(batch.ConnectionId, row, batch.ConnectionProof, batch.InputProof)).ToImmutableArray();
        return CabInputBatch.Complete(
            batch.ConnectionId,
            batch.ConnectionEpoch,
            batch.InputEpoch,
            batch.LatestSequence,
            events)
            with
        {
            ConnectionProof = batch.ConnectionProof,
            InputProof = batch.InputProof
        };
    }

    internal static CabInputEvent Event(
        Guid connectionId,
        LocoNetSlotObservation observation,
        SourceTenureProof? connectionProof,
        SourceTenureProof? inputProof)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // The event is attributed only for the two cab attribution kinds when a cab id exists;
        // otherwise the cab id is dropped.
        var cabSlot = observation.Attribution is LocoNetCabAttribution.ExactCabSlot or LocoNetCabAttribution.SharedConsistCommand
            && observation.CabId is not null;
        int? speed = null;
        bool? forward = null;
        var motion = observation.Motion;
        // Speed and direction stay null unless motion exists and the observation reports that
        // part.
        if (motion is not null)
        {
            if (observation.ReportsSpeed)
            {
                speed = motion.Speed128;
            }

            if (observation.ReportsDirection)
            {
                forward = motion.Forward;
            }
        }

        // Only reported function bits pass, so states 0b1011 with bits 0b0011 give 0b0011; no
        // reported bits gives 0.
        var bits = observation.ReportedFunctions;
        return new CabInputEvent(
            connectionId,
            observation.ConnectionEpoch,
            observation.InputEpoch,
            observation.InputEpoch,
            observation.Sequence,
            cabSlot ? observation.CabId : null,
            observation.Slot.Address,
            cabSlot ? CabInputAttribution.Attributed : CabInputAttribution.Unattributed,
            speed,
            forward,
            bits == 0 ? 0u : observation.Slot.FunctionStates & bits,
            bits)
        {
            ConnectionProof = connectionProof,
            InputProof = inputProof,
            ClientProof = inputProof,
            DecoderCustody = observation.DecoderCustody,
            ForeignMotion = observation.ForeignMotion
        };
    }
}
