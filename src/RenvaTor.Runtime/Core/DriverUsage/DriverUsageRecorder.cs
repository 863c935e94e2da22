using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.DriverUsage;

/// <remarks>
/// <para>
/// Records the adapter process's driver connections into the five-minute buckets the
/// ledger is priced from.
/// </para>
/// <para>
/// The clock is swappable and defaults to wall time. Nothing in the recorder reads
/// it except to place an interval in a bucket and to measure how much of that interval
/// the connection was live for.
/// </para>
/// </remarks>
internal sealed class DriverUsageRecorder
{
    /// <summary>
    ///     Fixed storage units for driver occupancy. A bucket can span at most this many
    ///     minutes and hold at most the distinct codes below.
    /// </summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    /// <summary>
    ///     The most distinct message codes a single 5-minute bucket stores before
    ///     further codes are counted under <see cref="OtherCode"/>.
    /// </summary>
    internal const int MaximumCodesPerBucket = 256;

    /// <summary>
    ///     The code counted in place of a new one once <see cref="MaximumCodesPerBucket"/>
    ///     distinct codes have been stored in a bucket.
    /// </summary>
    internal const string OtherCode = "other";

    /// <summary>
    ///     A month of five-minute buckets: the most a single drain walks through.
    /// </summary>
    private const int MaximumBucketsPerClose = 8928;

    /// <summary>
    ///     The wall instant this recorder was constructed, truncated to the
    ///     storage clock's millisecond resolution. It bounds how far back a bucket
    ///     may claim a connection was live.
    /// </summary>
    private readonly DateTimeOffset startedAt;

    internal TimeProvider Clock { get; }

    private readonly object gate = new();
    private readonly List<DriverUsageConnection> connections = new();

    internal DriverUsageRecorder(TimeProvider? clock = null)
    {
        Clock = clock ?? TimeProvider.System;
        startedAt = DriverUsageRecorder.Truncate(Clock.GetUtcNow());
    }

    internal DriverUsageConnection? Open(Guid organizationId, string driverCode)
    {
        var driverId = DriverUsageDrivers.IdFor(driverCode);
        // Returns null for an empty organization or an unknown driver code, so nothing is recorded
        // for them.
        if (organizationId == Guid.Empty || driverId is null) { return null; }
        var connection = new DriverUsageConnection(this, organizationId, driverId, driverCode);
        lock (gate) { connections.Add(connection); }
        return connection;
    }

    /// <summary>
    ///     Whether any connection remains recorded, that is, not yet closed and
    ///     drained through its close.
    /// </summary>
    internal bool HasOpenConnections
    {
        get
        {
            lock (gate) { return connections.Count > 0; }
        }
    }

    /// <summary>
    ///     In one pass over the buckets, returns the occupancy through the close,
    ///     and forgets every connection that has been closed and drained through
    ///     its close.
    /// </summary>
    /// <param name="final">
    ///     The close is the process exiting, so the drain runs up to the current
    ///     instant rather than to the last five-minute boundary.
    /// </param>
    internal ImmutableArray<DriverUsageInterval> Close(bool final = false)
    {
        // Every instant is truncated to whole milliseconds, so comparisons between clock readings
        // line up with the storage resolution.
        var now = DriverUsageRecorder.Truncate(Clock.GetUtcNow());
        // A non-final drain stops at the last five-minute boundary, leaving the current window
        // open for the next drain.
        var drainedThrough = final ? now : DriverUsageRecorder.BucketStart(now);

        DriverUsageConnection[] open;
        // The list is copied under the recorder's lock, so draining runs outside that lock. Each
        // connection takes only its own lock, so Open and Message can continue while Close runs.
        lock (gate) { open = connections.ToArray(); }
        // The sorted key orders the result by organization, then driver, then bucket start.
        // Buckets from different connections with the same key are merged into one interval.
        var pending = new SortedDictionary<(Guid Organization, string Driver, long Tick), DriverUsageRecorder.Bucket>();
        foreach (var connection in open)
        {
            // A connection leaves the set once it is closed and drained through its close.
            if (!connection.Drain(drainedThrough, final, pending)) { continue; }
            lock (gate) { connections.Remove(connection); }
        }

        var intervals = ImmutableArray.CreateBuilder<DriverUsageInterval>();
        foreach (var ((organizationId, driverId, tick), bucket) in pending)
        {
            var start = new DateTimeOffset(tick, TimeSpan.Zero);

            // A bucket never claims time before this recorder was constructed, even when its
            // window starts earlier.
            var from = start < startedAt ? startedAt : start;
            var to = start + DriverUsageRecorder.Interval < drainedThrough ? start + DriverUsageRecorder.Interval : drainedThrough;
            // This applies when the drain boundary falls within this interval.
            if (to <= from) { continue; }     // the drain stopped within this interval, so it is next time's

            var connectedWithin = bucket.ConnectedWithin(from, to);
            // A bucket with no connects, errors, messages or live time yields no interval.
            if (bucket.Connects == 0 && bucket.Errors == 0 && bucket.Counts.Count == 0 && connectedWithin <= TimeSpan.Zero) { continue; }
            var span = to - from;
            // Connected minutes are rounded to the nearest minute, with halves rounding up. They
            // are capped at the interval's length rounded up. For example, 4m30s live becomes 5,
            // but in a clipped 3m20s interval the result is capped at 4.
            var minutes = (int)Math.Min(Math.Round(connectedWithin.TotalMinutes, MidpointRounding.AwayFromZero), Math.Ceiling(span.TotalMinutes));
            intervals.Add(new DriverUsageInterval(
                organizationId,
                driverId,
                from,
                to,
                minutes,
                bucket.Connects,
                bucket.Errors,
                ImmutableCollectionsMarshal.AsImmutableArray(DriverUsageCanonical.Ordered(bucket.Counts.Select(static pair =>
                    new DriverUsageCounter(pair.Key.Code, pair.Key.Transmitted ? "tx" : "rx", pair.Value))).ToArray())));
        }
        return intervals.ToImmutable();
    }

    /// <summary>
    /// This rounds down to a multiple of five minutes since the epoch in UTC. For example, 12:07:41
    /// becomes 12:05:00.
    /// </summary>
    internal static DateTimeOffset BucketStart(DateTimeOffset at) =>
        new(at.UtcTicks - at.UtcTicks % DriverUsageRecorder.Interval.Ticks, TimeSpan.Zero);

    internal static DateTimeOffset Truncate(DateTimeOffset at) =>
        new(at.UtcTicks - at.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);

    /// <summary>
    ///     One driver on one window of a connection. <see cref="Open"/> holds the
    ///     segments within the window the connection was actually live for.
    /// </summary>
    internal sealed class Bucket
    {
        internal int Connects;
        internal int Errors;

        internal readonly List<(DateTimeOffset From, DateTimeOffset To)> Open = new();
        internal readonly Dictionary<(string Code, bool Transmitted), int> Counts = new();

        internal void Merge(DriverUsageRecorder.Bucket other)
        {
            // The checked arithmetic throws OverflowException instead of wrapping if a merged
            // total exceeds int.MaxValue.
            Connects = checked(Connects + other.Connects);
            Errors = checked(Errors + other.Errors);
            Open.AddRange(other.Open);
            foreach (var ((code, transmitted), count) in other.Counts)
            {
                var key = (code, transmitted);
                Counts[key] = checked(Counts.GetValueOrDefault(key) + count);
            }
        }

        /// <summary>
        ///     The time of the window the connection was live for: how much of the
        ///     sessions, clipped to <c>(from, to]</c>, without counting an overlap twice.
        /// </summary>
        internal TimeSpan ConnectedWithin(DateTimeOffset from, DateTimeOffset to)
        {
            var connected = TimeSpan.Zero;
            var position = from;
            // The segments are swept in start order. The position marks the end of time already
            // counted, so overlapping sessions merged from several connections are counted only
            // once. Two sessions spanning 0–3 and 2–5 give 5 minutes, not 6.
            foreach (var (sessionFrom, sessionTo) in Open.OrderBy(static segment => segment.From))
            {
                var beginning = sessionFrom > position ? sessionFrom : position;
                var ending = sessionTo < to ? sessionTo : to;
                if (ending <= beginning) { continue; }
                connected += ending - beginning;
                position = ending;
            }
            return connected;
        }
    }

    internal sealed class DriverUsageConnection
    {
        private readonly DriverUsageRecorder recorder;
        private readonly DateTimeOffset openedAt;
        private DateTimeOffset? closedAt;
        private DateTimeOffset drainedThrough;
        private readonly object gate = new();
        private readonly Dictionary<long, DriverUsageRecorder.Bucket> buckets = new();

        internal DriverUsageConnection(DriverUsageRecorder recorder, Guid organizationId, string driverId, string driverCode)
        {
            this.recorder = recorder;
            OrganizationId = organizationId;
            DriverId = driverId;
            DriverCode = driverCode;
            openedAt = DriverUsageRecorder.Truncate(recorder.Clock.GetUtcNow());
            drainedThrough = DriverUsageRecorder.BucketStart(openedAt);
            // The connect is counted once, in the bucket containing the moment the connection was
            // opened.
            BucketFor(openedAt).Connects = 1;
        }

        internal Guid OrganizationId { get; }
        internal string DriverId { get; }
        internal string DriverCode { get; }

        internal void Message(string code, bool transmitted)
        {
            // Close, Drain and recording share this lock, so a message is never counted in a
            // bucket while that bucket is being drained.
            lock (gate)
            {
                // A message arriving after the connection closed records nothing.
                if (closedAt is not null) { return; }
                var counts = BucketFor(DriverUsageRecorder.Truncate(recorder.Clock.GetUtcNow())).Counts;
                var key = (code, transmitted);
                // Once a bucket holds the maximum number of distinct code and direction pairs, any
                // new pair is counted under the other code. Direction is kept, so the dictionary
                // can reach one more than the maximum per direction.
                if (!counts.ContainsKey(key) && counts.Count >= DriverUsageRecorder.MaximumCodesPerBucket)
                {
                    key = (DriverUsageRecorder.OtherCode, transmitted);
                }
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }

        internal void Error()
        {
            lock (gate)
            {
                if (closedAt is not null) { return; }
                BucketFor(DriverUsageRecorder.Truncate(recorder.Clock.GetUtcNow())).Errors++;
            }
        }

        /// <summary>
        ///     Freezes the session's extent; later messages and errors are ignored.
        /// </summary>
        internal void Close()
        {
            lock (gate)
            {
                // Only the first Close sets the close instant, so repeated calls keep the original
                // end.
                if (closedAt is null) { closedAt = DriverUsageRecorder.Truncate(recorder.Clock.GetUtcNow()); }
            }
        }

        /// <summary>
        ///     The bucket holding the instant, created on first use.
        /// </summary>
        private DriverUsageRecorder.Bucket BucketFor(DateTimeOffset at)
        {
            var start = DriverUsageRecorder.BucketStart(at);
            // An instant in a window that has already been drained is charged to the first
            // undrained bucket. This keeps a message timestamped just before a drain from landing
            // in a bucket the drain loop will never visit again.
            if (start < drainedThrough) { start = drainedThrough; }
            if (!buckets.TryGetValue(start.UtcTicks, out var bucket))
            {
                buckets[start.UtcTicks] = bucket = new DriverUsageRecorder.Bucket();
            }
            return bucket;
        }

        internal bool Drain(DateTimeOffset boundary, bool final, SortedDictionary<(Guid Organization, string Driver, long Tick), DriverUsageRecorder.Bucket> into)
        {
            lock (gate)
            {
                // On a final drain that lands exactly on a five-minute boundary, the bucket
                // starting at that boundary has zero width and would never be emitted. Its counts
                // are folded into the bucket just before it so they are still reported. For
                // example, a boundary of 12:05 moves the 12:05 bucket's counts into 12:00.
                if (final && boundary > drainedThrough && DriverUsageRecorder.BucketStart(boundary) == boundary &&
                    buckets.Remove(boundary.UtcTicks, out var arrived))
                {
                    // The process ends at boundary, so the bucket starting there is
                    // folded into the one before it rather than written as a row of its own.
                    var compacted = boundary - DriverUsageRecorder.Interval;
                    var compactedTick = compacted.UtcTicks;
                    if (buckets.TryGetValue(compactedTick, out var existing)) { existing.Merge(arrived); }
                    else { buckets[compactedTick] = arrived; }
                }

                // If there is nothing new to drain, a connection can be forgotten only if it
                // closed by the last drain point and holds no leftover buckets.
                if (boundary <= drainedThrough) { return closedAt is not null && closedAt.Value <= drainedThrough && buckets.Count == 0; }

                var from = drainedThrough;
                // 8928 is 31 × 24 × 12, one month of five-minute buckets. If the gap is larger,
                // only the latest month is walked, and the buckets older than that are removed so
                // they cannot come back later.
                if ((boundary - from).Ticks / DriverUsageRecorder.Interval.Ticks > DriverUsageRecorder.MaximumBucketsPerClose)
                {
                    // Keep at most MaximumBucketsPerClose buckets; older ones are dropped.
                    from = DriverUsageRecorder.BucketStart(boundary - DriverUsageRecorder.Interval * DriverUsageRecorder.MaximumBucketsPerClose);
                    foreach (var stale in buckets.Keys.Where(key => key < from.UtcTicks).ToArray())
                    {
                        buckets.Remove(stale);
                    }
                }

                for (var start = DriverUsageRecorder.BucketStart(from); start < boundary; start += DriverUsageRecorder.Interval)
                {
                    var end = start + DriverUsageRecorder.Interval < boundary ? start + DriverUsageRecorder.Interval : boundary;
                    // Only the first window can begin before from. Clipping it there keeps live
                    // time from being counted twice across drains.
                    var intervalFrom = start < from ? from : start;
                    var sessionFrom = openedAt > intervalFrom ? openedAt : intervalFrom;
                    var sessionTo = closedAt is not null && closedAt.Value < end ? closedAt.Value : end;

                    // Windows that had no traffic still get a bucket, so the connection's live
                    // segment for that window gets recorded.
                    var bucket = buckets.Remove(start.UtcTicks, out var open) ? open : new DriverUsageRecorder.Bucket();
                    if (sessionTo > sessionFrom) { bucket.Open.Add((sessionFrom, sessionTo)); }
                    if (bucket.Connects != 0 || bucket.Errors != 0 || bucket.Counts.Count != 0 || bucket.Open.Count != 0)
                    {
                        var key = (OrganizationId, DriverId, start.UtcTicks);
                        if (into.TryGetValue(key, out var merged)) { merged.Merge(bucket); }
                        else { into[key] = bucket; }
                    }
                }

                drainedThrough = boundary;
                // A closed connection is kept until a drain has reached its close instant. Until
                // then, the live time up to the close is still owed.
                return closedAt is not null && closedAt.Value <= boundary;
            }
        }
    }
}

/// <summary>
///     One message counter of a usage interval, by code and direction.
/// </summary>
internal sealed record DriverUsageCounter(string MessageCode, string Direction, int Count);
