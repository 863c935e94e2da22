using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The bounded cab-event history of one WiThrottle listener, fenced by its connection and input
/// epochs under its own gate. Each reset starts a new input tenure with an empty history; each
/// published event gets the next sequence; a reader asks from a cursor and gets every retained event
/// after it, or a refusal when its cursor is invalid, belongs to another tenure or fell behind the
/// retained window.
/// </summary>
internal sealed class WiThrottleCabInputHistory
{
    private readonly object gate = new();
    private readonly int capacity;
    private readonly Queue<CabInputEvent> events = new();
    private Guid connectionId;
    private Guid connectionEpoch;
    private Guid inputEpoch;
    private long sequence;
    private long firstRetainedSequence = 1;

    internal WiThrottleCabInputHistory(int capacity)
    {
        if (capacity is < 1 or > 1_000_000)
            throw new InvalidDataException("withrottle_event_history_invalid");
        this.capacity = capacity;
    }

    /// <summary>Starts a new input tenure: earlier events are dropped and sequences start again.</summary>
    internal void Reset(Guid connectionId, Guid connectionEpoch, Guid inputEpoch)
    {
        if (connectionId == Guid.Empty || connectionEpoch == Guid.Empty || inputEpoch == Guid.Empty)
            throw new InvalidDataException("withrottle_input_tenure_invalid");
        lock (gate)
        {
            this.connectionId = connectionId;
            this.connectionEpoch = connectionEpoch;
            this.inputEpoch = inputEpoch;
            events.Clear();
            sequence = 0;
            firstRetainedSequence = 1;
        }
    }

    /// <summary>
    /// Appends an event of the current tenure with the next sequence; an event captured under
    /// another tenure throws <see cref="InvalidDataException"/>.
    /// </summary>
    internal CabInputEvent Publish(CabInputEvent cabEvent, Guid connectionEpoch, Guid inputEpoch)
    {
        ArgumentNullException.ThrowIfNull(cabEvent);
        lock (gate)
        {
            if (connectionEpoch != this.connectionEpoch || inputEpoch != this.inputEpoch
                || cabEvent.ConnectionId != connectionId || cabEvent.ConnectionEpoch != connectionEpoch
                || cabEvent.InputEpoch != inputEpoch)
                throw new InvalidDataException("withrottle_input_tenure_changed");
            // Checked, so an overflow throws rather than wrapping the order cursors rely on.
            var published = cabEvent with { Sequence = checked(sequence + 1) };
            sequence = published.Sequence;
            events.Enqueue(published);
            while (events.Count > capacity)
            {
                events.Dequeue();
                firstRetainedSequence = events.Count == 0 ? sequence + 1 : events.Peek().Sequence;
            }

            return published;
        }
    }

    internal CabInputBatch Read(CabInputCursor? cursor, Guid connectionEpoch, Guid inputEpoch,
        SourceTenureProof? connectionProof, SourceTenureProof? inputProof)
    {
        lock (gate)
        {
            CabInputBatch Fail(string reason) => CabInputBatch.Fail(reason, connectionId, this.connectionEpoch,
                this.inputEpoch, sequence) with { ConnectionProof = connectionProof, InputProof = inputProof };

            // The tenure the caller captured must still be this history's, with both proofs live.
            if (connectionEpoch != this.connectionEpoch || inputEpoch != this.inputEpoch
                || connectionProof is not { IsValid: true } || inputProof is not { IsValid: true })
                return Fail(CabInputBatch.Changed);
            if (cursor is not null)
            {
                // A malformed cursor is refused before the epochs are compared, so a cursor of another
                // connection never reads as a changed input.
                if (cursor.ConnectionId != connectionId || cursor.ConnectionEpoch == Guid.Empty
                    || cursor.InputEpoch == Guid.Empty || cursor.LastSequence < 0)
                    return Fail(CabInputBatch.CursorInvalid);
                if (cursor.ConnectionEpoch != this.connectionEpoch || cursor.InputEpoch != this.inputEpoch)
                    return Fail(CabInputBatch.Changed);
                if (cursor.LastSequence > sequence) return Fail(CabInputBatch.CursorInvalid);
                // Rows from LastSequence + 1 on are needed; a cursor behind the oldest retained row
                // has lost events.
                if (cursor.LastSequence + 1 < firstRetainedSequence) return Fail(CabInputBatch.HistoryGap);
            }

            var after = cursor?.LastSequence ?? 0;
            return CabInputBatch.Complete(connectionId, this.connectionEpoch, this.inputEpoch, sequence,
                    [.. events.Where(row => row.Sequence > after)])
                with { ConnectionProof = connectionProof, InputProof = inputProof };
        }
    }
}
