/*
 * Collects round-trip samples for one connection and summarises them. Record keeps the latest
 * value, a smoothed average, the last 32 samples and a count, all under one lock. Read derives the
 * median from those samples under the same lock. Answer echoes a ping back as a pong, Measure
 * turns a returned pong into milliseconds, and Aggregate takes the median of the per-peer medians.
 */
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

// Round-trip time measured over an already-encrypted confirmed mesh connection.
internal sealed class MeshRoundTrip
{
    internal const int Window = 32;

    private readonly object gate = new();
    private readonly Queue<double> samples = new();
    private double? last;
    private double? smoothed;
    private long pongs;

    internal void Record(double milliseconds)
    {
        // NaN, infinities and negative values are ignored and leave every statistic unchanged.
        if (!double.IsFinite(milliseconds) || milliseconds < 0) return;
        lock (gate)
        {
            // Example of the smoothing below: starting from 40 ms, a 120 ms sample moves the
            // average to 40 + 80/8 = 50 ms.
            last = milliseconds;
            // Exponential smoothing with a 1/8 weight keeps one congestion spike
            // from masquerading as a trend.
            smoothed = smoothed is { } previous
                ? previous + (milliseconds - previous) / 8
                : milliseconds;
            samples.Enqueue(milliseconds);
            while (samples.Count > Window) samples.Dequeue();
            // Counts every accepted sample, including samples already dropped from the window.
            pongs++;
        }
    }

    internal (double? Last, double? Smoothed, double? Median, long Pongs) Read()
    {
        lock (gate)
        {
            double? median = null;
            if (samples.Count > 0)
            {
                var ordered = samples.Order().ToArray();
                // An even count averages the middle two values: 10, 20, 30 and 40 give 25.
                median = ordered.Length % 2 == 1
                    ? ordered[ordered.Length / 2]
                    : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
            }
            return (last, smoothed, median, pongs);
        }
    }

    internal static MeshPong Answer(MeshPing ping) => new(ping.Sequence, ping.SentTimestamp);

    // Elapsed time is monotonic, so a clock step on either host cannot produce a
    // negative or inflated sample.
    internal static double? Measure(MeshPong pong, TimeProvider clock)
    {
        var now = clock.GetTimestamp();
        // A sent timestamp later than the current timestamp cannot be in this clock's past, so it
        // yields no sample.
        return pong.SentTimestamp > now
            ? null
            : clock.GetElapsedTime(pong.SentTimestamp, now).TotalMilliseconds;
    }

    internal static double? Aggregate(IEnumerable<double?> perPeerMedians)
    {
        // Peers with no median are dropped, and if no peer has one the result is null.
        var values = perPeerMedians.OfType<double>().Order().ToArray();
        return values.Length == 0
            ? null
            : values.Length % 2 == 1 ? values[values.Length / 2] : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;
    }
}
