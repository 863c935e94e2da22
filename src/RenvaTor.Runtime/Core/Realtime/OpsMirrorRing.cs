using System;
using System.Collections.Generic;

namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// The bounded replay ring behind the shared ops mirror. The host appends wire records with
/// <see cref="Append(string, string, string, string)"/>, streams <see cref="SnapshotSince"/>
/// backfill to new clients, and resolves cursors with <see cref="DecideResume"/>. The ring keeps
/// sequence numbers monotonic within an epoch; when records fall off, a stale cursor gets a gap
/// reset instead of a silently incomplete replay.
/// </summary>
internal sealed class OpsMirrorRing
{
    internal const int DefaultCapacity = 512;

    private readonly int capacity;
    private readonly List<OpsMirrorRecord> records = [];

    /// <summary>The epoch identifier; regenerated on every restart so stale cursors reset.</summary>
    internal string Epoch { get; private set; } = Guid.NewGuid().ToString("D");

    /// <summary>
    /// Starts at 1 so that seq 0 can mean "nothing seen yet", which OldestSeq and DecideResume both
    /// rely on.
    /// </summary>
    internal ulong NextSeq { get; private set; } = 1;

    internal OpsMirrorRing(int capacity = DefaultCapacity)
    {
        // Clamped to at least 1: a capacity of zero or less would make Append evict every record,
        // including the one it just added.
        this.capacity = Math.Max(1, capacity);
    }

    /// <summary>The oldest record still retained, or 0 when the ring is empty.</summary>
    internal ulong OldestSeq => records.Count > 0 ? records[0].Seq : 0;

    internal int Count => records.Count;

    /// <summary>Assigns the next sequence number and retains the record, trimming the head.</summary>
    internal OpsMirrorRecord Append(OpsMirrorRecord record)
    {
        // The caller's Seq is always overwritten. The ring hands out the current NextSeq and then
        // increments it: with NextSeq 5 the record gets 5 and NextSeq becomes 6.
        OpsMirrorRecord sequenced = record with { Seq = NextSeq++ };
        records.Add(sequenced);
        // Evicts from the head, so the retained seqs stay contiguous and ascending. That is what
        // lets DecideResume test only the oldest seq.
        while (records.Count > capacity)
        {
            records.RemoveAt(0);
        }

        return sequenced;
    }

    internal OpsMirrorRecord Append(string channel, string kind, string payloadJson, string invocationId = "")
    {
        return Append(new()
        {
            Channel = channel,
            Kind = kind,
            PayloadJson = payloadJson,
            InvocationId = invocationId
        });
    }

    /// <summary>All retained records strictly after the given sequence, oldest first.</summary>
    internal List<OpsMirrorRecord> SnapshotSince(ulong since)
    {
        // Returns a fresh list, so callers never hold the ring's own storage.
        List<OpsMirrorRecord> snapshot = [];
        foreach (OpsMirrorRecord record in records)
        {
            if (record.Seq > since)
            {
                snapshot.Add(record);
            }
        }

        return snapshot;
    }

    /// <summary>Regenerates the epoch and empties the ring, invalidating every held cursor.</summary>
    internal void Restart()
    {
        Epoch = Guid.NewGuid().ToString("D");
        // Seqs restart at 1 and so repeat across restarts. Only the new epoch tells an old cursor
        // apart.
        NextSeq = 1;
        records.Clear();
    }

    /// <summary>
    /// Decides how a (re)subscribing client's cursor should be honored. A cursor from a previous
    /// epoch, or one older than the head of the ring, gets <see cref="OpsMirrorResume.GapReset"/>
    /// so the client reloads current server truth instead of trusting an incomplete replay.
    /// </summary>
    internal static OpsMirrorResumeDecision DecideResume(
        bool hasCursor,
        string cursorEpoch,
        ulong cursorSeq,
        string currentEpoch,
        ulong oldestSeq,
        ulong nextSeq)
    {
        if (!hasCursor)
        {
            // No cursor means following from the newest assigned seq. For example, NextSeq 10
            // gives 9. The guard keeps 0 from underflowing.
            return new OpsMirrorResumeDecision(OpsMirrorResume.Live, nextSeq > 0 ? nextSeq - 1 : 0, false);
        }

        if (!string.Equals(cursorEpoch, currentEpoch, StringComparison.Ordinal))
        {
            return new OpsMirrorResumeDecision(OpsMirrorResume.GapReset, 0, true);
        }

        // The cursor is at or past the newest record, so there is nothing to replay. For example,
        // NextSeq 10 with cursor 9 stays live.
        if (cursorSeq + 1 >= nextSeq)
        {
            return new OpsMirrorResumeDecision(OpsMirrorResume.Live, cursorSeq, false);
        }

        // Replay only if the record right after the cursor is still retained. With oldest 5,
        // cursor 4 replays from 5, but cursor 3 resets because 4 is gone. An oldest of 0 means an
        // empty ring.
        if (oldestSeq > 0 && cursorSeq + 1 >= oldestSeq)
        {
            return new OpsMirrorResumeDecision(OpsMirrorResume.Replay, cursorSeq, false);
        }

        return new OpsMirrorResumeDecision(OpsMirrorResume.GapReset, 0, true);
    }
}
