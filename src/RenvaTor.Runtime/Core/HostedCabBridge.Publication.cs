/*
 * Keeps a bounded log of decoder-function edges and snapshots it into an immutable record. Each
 * edge is stamped with a sequence number drawn from the source passed in. Record appends an edge
 * and trims the log to the newest 64. Capture reads the source's stream and latest sequence, then
 * copies the queue in order. Latest comes from the source, so it can exceed the last retained
 * sequence when other logs draw from the same source.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenvaTor.Runtime.Core;

/// <summary>Applied speed step and direction with their known and uncertain flags.</summary>
internal sealed record HostedCabAppliedMotion(
    int AppliedSpeedStep,
    bool AppliedForward,
    bool SpeedKnown,
    bool DirectionKnown,
    bool Uncertain);

/// <summary>Stream identity and monotonic edge order carried by one publication.</summary>
internal sealed class HostedCabFunctionEdgeSource
{
    private long latest;
    internal Guid Stream { get; } = Guid.NewGuid();
    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms.
    /// </summary>
    internal long Latest => Interlocked.Read(in latest);
    /// <summary>
    /// Atomic increment; the first edge gets sequence 1 because the counter starts at 0.
    /// </summary>
    internal long Next() => Interlocked.Increment(ref latest);
}

/// <summary>Bounded most-recent decoder-function edge log for one publication stream.</summary>
internal sealed class HostedCabFunctionEdgeLog
{
    private HostedCabFunctionEdgeSource source;
    internal const int MaximumRetained = 64;
    private readonly Queue<HostedCabFunctionEdge> recent;

    public HostedCabFunctionEdgeLog(HostedCabFunctionEdgeSource source)
    {
        this.source = source;
        recent = new Queue<HostedCabFunctionEdge>();
    }

    internal void Record(int number, bool on)
    {
        recent.Enqueue(new HostedCabFunctionEdge(source.Next(), number, on));
        // Evicts oldest first, so a 65th edge drops the lowest sequence and leaves 64.
        while (recent.Count > MaximumRetained)
        {
            recent.Dequeue();
        }
    }

    internal HostedCabFunctionEdges Capture()
    {
        Guid stream = source.Stream;
        long latest = source.Latest;
        HostedCabFunctionEdge[] retained = new HostedCabFunctionEdge[recent.Count];
        int retainedOffset = 0;
        foreach (HostedCabFunctionEdge edge in recent)
        {
            retained[retainedOffset] = edge;
            retainedOffset += 1;
        }

        // Wraps the fresh array without copying it; retained is not referenced anywhere else
        // afterwards.
        return new HostedCabFunctionEdges(stream, latest, ImmutableCollectionsMarshal.AsImmutableArray(retained));
    }
}
