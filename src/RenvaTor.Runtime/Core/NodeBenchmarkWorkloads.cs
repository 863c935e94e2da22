/*
 * Provides two fixed, repeatable workloads for timing a node: a shortest-path search over a sparse
 * graph and a stream of synthetic operation events. Both build their inputs from arithmetic on
 * indices and from fixed ids, so instances built with the same arguments do the same work.
 * SyntheticGraph reuses its distance and settled arrays on every RunDijkstra call. EventStream
 * keeps a running sequence counter and the latest event per stream across ProcessBatch calls.
 * Neither class synchronises its state.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>Fixed workloads used to score a node's processing speed.</summary>
internal static class NodeBenchmarkWorkloads
{
    internal const int SyntheticGraphNodes = 500;
    internal const double ScoreNormalisationDivisor = 1000d;
    /// <summary>
    /// Number of events each ProcessBatch call generates, which is also the value it returns.
    /// </summary>
    internal const int EventBatch = 64;

    /// <summary>A deterministic sparse graph searched with a plain Dijkstra pass.</summary>
    internal sealed class SyntheticGraph
    {
        private readonly float[] distance;
        private readonly bool[] settled;

        internal SyntheticGraph(int nodeCount)
        {
            // Counts below two are raised to two, so a count of zero still builds a two-node
            // graph.
            NodeCount = Math.Max(2, nodeCount);
            Neighbours = new int[NodeCount][];
            Weights = new float[NodeCount][];

            for (int node = 0; node < NodeCount; node++)
            {
                // Each node gets three edges; in a 500-node graph, node 10 links to 11, 83 and
                // 315. The node+1 edge forms a ring, so every node is reachable from any source.
                Neighbours[node] = new[]
                {
                    (node + 1) % NodeCount,
                    (node * 7 + 13) % NodeCount,
                    (node * 31 + 5) % NodeCount,
                };
                // Edge weights for node 10 are 1, 1 + 10 % 9 = 2 and 1 + 10 % 17 = 11; all weights
                // are at least 1.
                Weights[node] = new float[] { 1f, 1 + node % 9, 1 + node % 17 };
            }

            distance = new float[NodeCount];
            settled = new bool[NodeCount];
        }

        internal int NodeCount { get; }

        internal int[][] Neighbours { get; }

        internal float[][] Weights { get; }

        internal float DistanceTo(int node) => distance[node];

        /// <summary>Settles every reachable node from the source and returns how many were settled.</summary>
        internal int RunDijkstra(int source)
        {
            // State is reset on every run, so results never depend on an earlier source; the
            // source must be a valid index or the write below throws.
            Array.Fill(distance, float.MaxValue);
            Array.Clear(settled);
            distance[source] = 0f;

            int settledCount = 0;
            // Uses a linear scan for the nearest unsettled node instead of a priority queue, so
            // each run costs on the order of NodeCount squared.
            for (int round = 0; round < NodeCount; round++)
            {
                int nearest = -1;
                float nearestDistance = float.MaxValue;

                for (int candidate = 0; candidate < NodeCount; candidate++)
                {
                    // The strict less-than means a node still at float.MaxValue is never chosen,
                    // so unreachable nodes stay unsettled.
                    if (!settled[candidate] && distance[candidate] < nearestDistance)
                    {
                        nearestDistance = distance[candidate];
                        nearest = candidate;
                    }
                }

                // Stops early if only unreachable nodes remain; with the ring edges every node
                // gets settled, so the count equals NodeCount.
                if (nearest < 0) break;

                settled[nearest] = true;
                settledCount++;

                int[] neighbours = Neighbours[nearest];
                float[] weights = Weights[nearest];
                for (int edge = 0; edge < neighbours.Length; edge++)
                {
                    // Relaxes each outgoing edge; a shorter path through the node just settled
                    // replaces the stored distance.
                    float through = nearestDistance + weights[edge];
                    if (through < distance[neighbours[edge]])
                    {
                        distance[neighbours[edge]] = through;
                    }
                }
            }

            return settledCount;
        }
    }

    /// <summary>A deterministic stream of operation events folded into per-stream heads.</summary>
    internal sealed class EventStream
    {
        private const string Subscribed = "operations.engineer.arrived";

        private static readonly string[] Kinds = { "arrived", "departed", "work-done", "car-spotted" };
        private static readonly string[] Sources = { "engineer", "conductor", "yardmaster", "ground" };

        private readonly Guid[] jobs;
        private readonly Guid session = new("6e0f3a1c-7d52-4d8b-9a41-2f5b8c0d1e27");
        private readonly Guid train = new("0b7c2d4e-91a3-4f68-b5d0-3c8e1f2a6b94");
        private readonly Dictionary<string, NativeAutomationOperationEvent> latest = new(StringComparer.Ordinal);
        /// <summary>
        /// Never reset, so sequences and stream heads keep rising across batches.
        /// </summary>
        private long counter;

        internal EventStream()
        {
            // The sixteen job ids differ only in their last byte, index + 1, so they are distinct
            // and the same on every run.
            jobs = new Guid[16];
            byte[] bytes = new byte[16];
            for (int index = 0; index < jobs.Length; index++)
            {
                bytes[0] = 90;
                bytes[15] = (byte)(index + 1);
                jobs[index] = new Guid(bytes);
            }
        }

        internal int Streams => latest.Count;

        internal long Matched { get; private set; }

        internal long Head(string streamId) =>
            latest.TryGetValue(streamId, out var head) ? head.Sequence : 0L;

        internal int ProcessBatch()
        {
            for (int index = 0; index < EventBatch; index++)
            {
                long sequence = ++counter;
                // Sequence 1 gives slot 1, with source index 1 % 4 and kind index 31 % 4 = 3.
                // Because 31 leaves remainder 3 mod 4, the engineer source and the arrived kind
                // fall on the same sequences, the multiples of 4.
                int slot = (int)(sequence % jobs.Length);
                var operation = new NativeAutomationOperationEvent(
                    Sources[slot % Sources.Length],
                    jobs[slot],
                    train,
                    sequence,
                    session,
                    sequence / 10L,
                    Kinds[(int)(sequence * 31L % Kinds.Length)]);
                NativeRuleExpressionValue expression = operation.ExpressionValue;

                // Keeps only the highest sequence per stream; an equal sequence also replaces, and
                // since sequences only rise, each new event becomes its stream's head.
                if (!latest.TryGetValue(operation.StreamId, out var head) || operation.Sequence >= head.Sequence)
                {
                    latest[operation.StreamId] = operation;
                }

                // Counts events whose expression type field equals the subscribed string; events
                // without a type field are not counted.
                if (expression.Fields.TryGetValue("type", out var type) && type.StringValue == Subscribed)
                {
                    Matched++;
                }
            }

            return EventBatch;
        }
    }
}
