using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Bounded, epoch-scoped journal of applied engine-state transitions.</summary>
public sealed class EngineStateEventJournal
{
    private readonly object gate = new();
    private readonly int capacity;
    private readonly TimeProvider clock;
    private readonly Queue<EngineStateEvent> events = [];
    private long nextSequence;

    public EngineStateEventJournal(int capacity, TimeProvider clock, Guid epoch)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentNullException.ThrowIfNull(clock);
        if (epoch == Guid.Empty) throw new ArgumentException("An emitter epoch must be nonempty.", nameof(epoch));

        this.capacity = capacity;
        this.clock = clock;
        EmitterEpoch = epoch.ToString("D");
    }

    public string EmitterEpoch { get; }

    public EngineStateEvent Append(EngineStateEvent transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        if (!EngineStateProjectionContract.IsEngineStateKind(transition.Kind))
            throw new ArgumentException("Expected an engine-state event kind.", nameof(transition));

        lock (gate)
        {
            // The increment is checked before anything changes, so an overflow throws and leaves
            // the queue and counter as they were.
            var next = checked(nextSequence + 1);
            // Sequence numbers start at 1 and the journal's clock stamps each event, replacing
            // whatever Seq and At the caller passed.
            var stored = transition with { Seq = next, At = clock.GetUtcNow() };
            events.Enqueue(stored);
            // Once the journal holds more than capacity events, the oldest is dropped. With
            // capacity 3 after 5 appends, it keeps Seq 3, 4 and 5.
            if (events.Count > capacity) events.Dequeue();
            nextSequence = next;
            return stored;
        }
    }

    public EngineStateEventBatch Read(long since, int maximumEvents)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(since);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumEvents, 1);
        lock (gate)
        {
            var oldest = events.TryPeek(out var first) ? first.Seq : nextSequence;
            // In that example, oldest is 3, so a reader with since 1 is told to resync, while a
            // reader with since 2 is not.
            var resyncRequired = oldest > 0 && since < oldest - 1;
            var returned = events
                .Where(item => since == 0 || item.Seq > since)
                .Take(maximumEvents)
                .ToArray();
            // When nothing is returned, the watermark stays at since, so the caller can pass it
            // back unchanged.
            var watermark = returned.Length == 0 ? since : returned[^1].Seq;
            return new EngineStateEventBatch(
                EmitterEpoch, Array.AsReadOnly(returned), resyncRequired, watermark);
        }
    }
}
