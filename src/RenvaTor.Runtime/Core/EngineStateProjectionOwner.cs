/*
 * Keeps an in-memory, sequence-numbered log of JSON events alongside a snapshot of engine-state
 * facets, and lets callers long-poll for events after a given sequence. Engine-state transitions
 * enter through Publish, which normalizes them per kind, drops a repeat of the last event of the
 * same kind, appends an envelope and updates the snapshot. Other event objects enter through
 * AppendLive after shape and size checks. One lock guards the queue, snapshot, counter, waiter
 * count and change signal, and each append swaps in a new signal and completes the old one to wake
 * pollers. After Stop, calls that reach the lock throw ObjectDisposedException, and Drained
 * completes once no poll is in progress.
 */
namespace RenvaTor.Runtime.Core;

using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using NorraTia.RenvaTor.Contracts;

internal sealed class EngineStateProjectionOwner
{
    internal const int PageSize = 100;
    internal const int MaxTimeoutMs = 30000;
    internal const int MaxWaiters = 128;
    /// <summary>
    /// Default and upper bound for the retained event count; BoundedBuffer also uses it as its
    /// starting allocation in bytes.
    /// </summary>
    internal const int MaximumCapacity = 1024;
    internal const int MaximumEventBytes = 65536;
    private readonly object gate = new();
    /// <summary>
    /// Ordered by ascending sequence and holding at most capacity entries; the oldest entry is
    /// evicted first.
    /// </summary>
    private readonly Queue<(long Sequence, JsonElement Envelope)> events = new();
    /// <summary>
    /// Last normalized event per kind, used by Publish to skip a transition equal to the previous
    /// one of that kind.
    /// </summary>
    private readonly Dictionary<string, EngineStateEvent> lastPublished = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed at most once, when the owner is stopped and no poll is in progress.
    /// </summary>
    private readonly TaskCompletionSource drained = NewSignal();
    private readonly TimeProvider clock;
    private readonly int capacity;
    private readonly int maximumWaiters;
    private EngineStateSnapshot current;
    /// <summary>
    /// Replaced on every append; pollers read its Task under the lock and await it.
    /// </summary>
    private TaskCompletionSource changed = NewSignal();
    private long nextSequence = 1;
    /// <summary>
    /// Counts PollAsync calls between admission and their finally block, bounded by maximumWaiters.
    /// </summary>
    private int activePolls;
    private bool stopped;

    /// <summary>
    /// Capacity must be 1..1024 and maximumWaiters 1..128. A null epoch gets a fresh Guid, so each
    /// instance created without one reports its own emitter_epoch.
    /// </summary>
    internal EngineStateProjectionOwner(
        TimeProvider? clock = null,
        Guid? epoch = null,
        int capacity = MaximumCapacity,
        int maximumWaiters = MaxWaiters)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(capacity, MaximumCapacity);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumWaiters, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumWaiters, MaxWaiters);
        var boundedEpoch = epoch ?? Guid.NewGuid();
        if (boundedEpoch == Guid.Empty)
        {
            throw new ArgumentException("emitter_epoch_required", nameof(epoch));
        }

        this.clock = clock ?? TimeProvider.System;
        this.capacity = capacity;
        this.maximumWaiters = maximumWaiters;
        // The snapshot starts with the epoch in hyphenated "D" form and every facet null.
        current = new EngineStateSnapshot(boundedEpoch.ToString("D"), 0, null, null, null, null, null, null, null, null);
    }

    internal Task Drained => drained.Task;

    /// <summary>
    /// The time is read before taking the lock. NextSince is the last assigned sequence (0 before
    /// any append), so passing it to PollAsync returns only events appended after the capture.
    /// </summary>
    internal EngineStateSnapshot Capture()
    {
        var observedAt = clock.GetUtcNow();
        lock (gate)
        {
            EnsureRunning();
            return current with
            {
                NextSince = LastSequence(),
                ObservedAt = observedAt,
            };
        }
    }

    internal bool Publish(EngineStateEvent transition)
    {
        ArgumentNullException.ThrowIfNull(transition);

        // Normalization and payload encoding run outside the lock, so a validation or size failure
        // throws before the log, snapshot or dedupe map change.
        var normalized = Prepare(transition);
        var payload = EncodePayload(normalized.Event, normalized.Facet);
        var publishedAt = clock.GetUtcNow();
        lock (gate)
        {
            EnsureRunning();
            if (lastPublished.TryGetValue(normalized.Event.Kind, out var previous) &&
                previous == normalized.Event)
            {
                return false;
            }

            // Appending comes first: if it throws (envelope over MaximumEventBytes or sequence
            // overflow), current and lastPublished stay as they were.
            AppendCore(payload, publishedAt);
            current = normalized.Facet switch
            {
                EngineScopeFacet engineScope => current with { EngineScope = engineScope },
                CloudReachabilityFacet reachability => current with
                {
                    CloudReachability = reachability,
                },
                CloudUplinkFacet uplink => current with { CloudUplink = uplink },
                MountedPackageFacet mounted => current with { MountedPackage = mounted },
                BriefcaseSyncFacet briefcase => current with { BriefcaseSync = briefcase },
                PackageStageFacet stage => current with { PackageStage = stage },
                _ => throw new InvalidOperationException("engine_facet_invalid"),
            };
            lastPublished[normalized.Event.Kind] = normalized.Event;
            // The signal is swapped before it is completed, so a woken poller that re-reads
            // changed.Task gets the fresh one. Asynchronous continuations keep pollers from
            // resuming inline while gate is held.
            var wake = changed;
            changed = NewSignal();
            wake.TrySetResult();
            return true;
        }
    }

    internal JsonElement AppendLive(JsonElement eventData)
    {
        if (eventData.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("event_object_required");
        }

        // Re-encoding through BoundedBuffer caps the object at 65280 bytes, 256 below
        // MaximumEventBytes, which AppendCore applies after adding seq and at. The writer also
        // caps depth at 40.
        var envelope = Encode(
            eventData.WriteTo,
            65280);
        var values = 0;
        ValidateJson(envelope, 0, ref values);
        string? kind = null;
        // seq and at are rejected in any casing. kind must match exactly; since ValidateJson
        // already rejected case-insensitive duplicate names, a lone "Kind" leaves kind null and
        // fails below.
        foreach (var property in envelope.EnumerateObject())
        {
            if (property.Name.Equals("seq", StringComparison.OrdinalIgnoreCase) ||
                property.Name.Equals("at", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("event_envelope_owned");
            }

            if (property.Name == "kind")
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("event_kind_required");
                }

                kind = property.Value.GetString();
            }
        }

        if (string.IsNullOrWhiteSpace(kind) || kind.Length > 128)
        {
            throw new InvalidDataException("event_kind_required");
        }

        // Engine-state kinds may only enter through Publish, which also updates the snapshot and
        // the dedupe map.
        if (EngineStateProjectionContract.IsEngineStateKind(kind))
        {
            throw new InvalidDataException("engine_facet_requires_publish");
        }

        var at = clock.GetUtcNow();
        lock (gate)
        {
            EnsureRunning();
            // Returns the stored envelope, which includes the assigned seq and at.
            var retained = AppendCore(envelope, at);
            var wake = changed;
            changed = NewSignal();
            wake.TrySetResult();
            return retained;
        }
    }

    internal async Task<JsonElement> PollAsync(
        long since,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(since);
        ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(timeoutMs, MaxTimeoutMs);
        cancellationToken.ThrowIfCancellationRequested();
        var started = clock.GetTimestamp();

        Page page;
        Task wait;
        lock (gate)
        {
            EnsureRunning();
            // With the default limit, a 129th concurrent poll is refused here.
            if (activePolls >= maximumWaiters)
            {
                throw new InvalidOperationException("event_wait_capacity");
            }

            // The count rises only after EnsureRunning and the capacity check pass, matching the
            // single decrement in finally.
            page = ReadCore(since);
            ++activePolls;
            // The wait task is taken in the same lock as the read, so an append after that read
            // completes this task and no wake-up is lost.
            wait = changed.Task;
        }

        try
        {
            // Events, a gap, or a zero timeout all return at once without waiting.
            if (page.Events.Length > 0 || page.Gap || timeoutMs == 0)
            {
                return EncodePage(page);
            }

            bool changedSignaled;
            bool timedOut;
            do
            {
                // Remaining time is recomputed from the start timestamp on each pass. With
                // timeoutMs 30000, a wake after 12000 ms with nothing new waits another 18000 ms.
                var remaining = TimeSpan.FromMilliseconds(timeoutMs) - clock.GetElapsedTime(started);
                timedOut = remaining <= TimeSpan.Zero;
                if (!timedOut)
                {
                    try
                    {
                        // A TimeoutException ends the wait as timed out; an
                        // OperationCanceledException propagates, and finally still releases the
                        // slot.
                        await wait.WaitAsync(remaining, clock, cancellationToken).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        timedOut = true;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // After Stop this throws, so woken pollers end with ObjectDisposedException
                    // rather than a page.
                    EnsureRunning();
                    page = ReadCore(since);
                    wait = changed.Task;
                }

                // A wake can bring no matching events, for example when since is above every
                // retained sequence, and the loop then waits again.
                changedSignaled = page.Events.Length > 0 || page.Gap;
            }
            while (!changedSignaled && !timedOut);

            return EncodePage(page);
        }
        finally
        {
            // The last poll to leave after Stop completes Drained, outside the lock.
            var drainsOwner = false;
            lock (gate)
            {
                --activePolls;
                drainsOwner = stopped && activePolls == 0;
            }

            if (drainsOwner)
            {
                drained.TrySetResult();
            }
        }
    }

    /// <summary>
    /// Repeated calls return early. The current signal is completed without being replaced, which
    /// wakes every waiting poll.
    /// </summary>
    internal void Stop()
    {
        TaskCompletionSource wake;
        bool drains;
        lock (gate)
        {
            if (stopped)
            {
                return;
            }

            stopped = true;
            wake = changed;
            // With no poll in progress Drained completes here; otherwise the last poll's finally
            // does it.
            drains = activePolls == 0;
        }

        wake.TrySetResult();
        if (drains)
        {
            drained.TrySetResult();
        }
    }

    private JsonElement AppendCore(JsonElement payload, DateTimeOffset at)
    {
        // checked throws on overflow before anything is enqueued. The field is updated only after
        // encoding and enqueue succeed, so a throw leaves the counter unchanged. Sequence numbers
        // start at 1.
        var nextSequence = checked(this.nextSequence + 1L);
        var envelope = Encode(
            writer =>
            {
                writer.WriteStartObject();
                writer.WriteNumber("seq", this.nextSequence);
                writer.WriteString("at", at);
                foreach (var property in payload.EnumerateObject())
                {
                    property.WriteTo(writer);
                }

                writer.WriteEndObject();
            },
            MaximumEventBytes);
        events.Enqueue((this.nextSequence, envelope));
        // With capacity 3, a fourth append evicts sequence 1 and leaves 2, 3, 4.
        if (events.Count > capacity)
        {
            events.Dequeue();
        }

        this.nextSequence = nextSequence;
        return envelope;
    }

    private Page ReadCore(long since)
    {
        // The queue is empty only before the first append; oldest is then nextSequence, 1, and no
        // since value reports a gap.
        var oldest = events.TryPeek(out var first) ? first.Sequence : nextSequence;
        // Worked example: with capacity 1024 after 1030 appends, the retained sequences are
        // 7..1030. since 6 gives no gap, but since 4 gives a gap because 4 < 6.
        var gap = oldest > 0 && since < oldest - 1;
        // since 0 takes from the oldest retained event, and once eviction has happened it also
        // reports a gap. At most PageSize events are taken, and NextSince is the last returned
        // sequence or since unchanged. With 1..250 retained, since 0 returns 1..100 and next_since
        // 100.
        var retained = events.Where(item => since == 0 || item.Sequence > since)
            .Take(PageSize)
            .ToArray();
        return new Page(
            current.EmitterEpoch,
            retained.Select(item => item.Envelope).ToArray(),
            gap,
            retained.Length == 0 ? since : retained[^1].Sequence);
    }

    /// <summary>
    /// The limit 6553856 equals PageSize times MaximumEventBytes plus 256, enough for a full page
    /// of maximum-size envelopes plus the wrapper fields.
    /// </summary>
    private static JsonElement EncodePage(Page page)
    {
        return Encode(
            writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("emitter_epoch", page.Epoch);
                writer.WriteStartArray("events");
                foreach (var envelope in page.Events)
                {
                    envelope.WriteTo(writer);
                }

                writer.WriteEndArray();
                writer.WriteBoolean("gap", page.Gap);
                writer.WriteNumber("next_since", page.NextSince);
                writer.WriteEndObject();
            },
            6553856);
    }

    /// <summary>
    /// Sequences start at 1, so the last assigned is nextSequence − 1, and 0 when nothing was
    /// appended.
    /// </summary>
    private long LastSequence() => nextSequence == 0 ? 0 : nextSequence - 1;

    private void EnsureRunning() => ObjectDisposedException.ThrowIf(stopped, this);

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Rebuilds the event with only the fields of its kind, sequence 0 and a null third argument,
    /// so lastPublished and the payload carry only those fields. Null required flags and a null or
    /// negative generation throw, as does an unknown kind.
    /// </summary>
    private static (EngineStateEvent Event, object Facet) Prepare(EngineStateEvent value)
    {
        var normalized = value.Kind switch
        {
            "engine_scope_delta" => new EngineStateEvent(
                0,
                value.Kind,
                null,
                OrganizationId: value.OrganizationId,
                LayoutId: value.LayoutId,
                Authenticated: Required(value.Authenticated),
                DesktopAdmitted: Required(value.DesktopAdmitted),
                Credential: value.Credential),
            "cloud_reachability_delta" => new EngineStateEvent(
                0,
                value.Kind,
                null,
                Reachable: Required(value.Reachable),
                Reason: value.Reason,
                Measured: value.Measured),
            "cloud_uplink_delta" => new EngineStateEvent(
                0,
                value.Kind,
                null,
                OwnerNodeId: value.OwnerNodeId,
                Generation: RequiredGeneration(value.Generation),
                Fenced: Required(value.Fenced),
                IsLocal: Required(value.IsLocal),
                CandidacyRefusal: value.CandidacyRefusal,
                WitnessRefusal: value.WitnessRefusal),
            "mounted_package_delta" => new EngineStateEvent(
                0,
                value.Kind,
                null,
                LayoutId: value.LayoutId,
                Role: value.Role,
                Mounted: Required(value.Mounted),
                Sha256: value.Sha256,
                PackagePath: value.PackagePath),
            "briefcase_sync_delta" => new EngineStateEvent(
                0,
                value.Kind,
                null,
                LayoutId: value.LayoutId,
                RequestId: value.RequestId,
                Operation: value.Operation,
                Stage: value.Stage,
                Terminal: Required(value.Terminal),
                Error: value.Error,
                StageToken: value.StageToken),
            "package_stage_delta" => new EngineStateEvent(
                0,
                value.Kind,
                null,
                Sha256: value.Sha256,
                StageToken: value.StageToken,
                State: value.State),
            _ => throw new InvalidDataException("engine_facet_kind_required"),
        };

        // Each text field of the normalized event is limited to 8192 characters; null fields are
        // skipped.
        foreach (var bounded in new[]
        {
            normalized.OrganizationId,
            normalized.LayoutId,
            normalized.Credential,
            normalized.Reason,
            normalized.OwnerNodeId,
            normalized.CandidacyRefusal,
            normalized.WitnessRefusal,
            normalized.Role,
            normalized.Sha256,
            normalized.RequestId,
            normalized.Operation,
            normalized.Stage,
            normalized.Error,
            normalized.StageToken,
            normalized.State,
            normalized.PackagePath,
        })
        {
            if (bounded?.Length > 8192)
            {
                throw new InvalidDataException("event_text_limit");
            }
        }

        // The facet is built from the normalized event, using the same kind names as the first
        // switch.
        object facet = normalized.Kind switch
        {
            "engine_scope_delta" => new EngineScopeFacet(
                normalized.OrganizationId!,
                normalized.LayoutId,
                normalized.Authenticated!.Value,
                normalized.DesktopAdmitted!.Value,
                normalized.Credential),
            "cloud_reachability_delta" => new CloudReachabilityFacet(
                normalized.Reachable!.Value,
                normalized.Reason,
                normalized.Measured),
            "cloud_uplink_delta" => new CloudUplinkFacet(
                normalized.OwnerNodeId!,
                normalized.Generation!.Value,
                normalized.Fenced!.Value,
                normalized.IsLocal!.Value,
                normalized.CandidacyRefusal,
                normalized.WitnessRefusal),
            "mounted_package_delta" => new MountedPackageFacet(
                normalized.Role!,
                normalized.LayoutId!,
                normalized.Sha256!,
                normalized.Mounted!.Value,
                normalized.PackagePath,
                null),
            "briefcase_sync_delta" => new BriefcaseSyncFacet(
                normalized.RequestId!,
                normalized.Operation!,
                normalized.Stage!,
                normalized.Terminal!.Value,
                normalized.Error,
                normalized.StageToken),
            "package_stage_delta" => new PackageStageFacet(
                normalized.StageToken!,
                normalized.State!,
                normalized.Sha256!),
            _ => throw new InvalidDataException("engine_facet_kind_required"),
        };

        return (normalized, facet);
    }

    private static bool Required(bool? value) =>
        value ?? throw new InvalidDataException("engine_facet_required_field");

    /// <summary>
    /// Zero is accepted; only null or negative values throw.
    /// </summary>
    private static long RequiredGeneration(long? value)
    {
        if (value is null or < 0)
        {
            throw new InvalidDataException("engine_facet_generation_required");
        }

        return value.Value;
    }

    /// <summary>
    /// Writes kind first, then the facet's serialized properties. layout_id is added for briefcase
    /// events because BriefcaseSyncFacet is built without LayoutId.
    /// </summary>
    private static JsonElement EncodePayload(EngineStateEvent normalized, object facet)
    {
        var fields = JsonSerializer.SerializeToElement(facet, facet.GetType());
        return Encode(
            writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("kind", normalized.Kind);
                foreach (var property in fields.EnumerateObject())
                {
                    property.WriteTo(writer);
                }

                if (facet is BriefcaseSyncFacet)
                {
                    writer.WriteString("layout_id", normalized.LayoutId);
                }

                writer.WriteEndObject();
            },
            65280);
    }

    /// <summary>
    /// Every element, containers included, counts toward 8192 values. {"kind":"x","a":[1,2]} counts
    /// the root, "x", the array, 1 and 2, five in all. Depth starts at 0 for the root and may reach
    /// 32.
    /// </summary>
    private static void ValidateJson(JsonElement element, int depth, ref int values)
    {
        if (++values > 8192)
        {
            throw new InvalidDataException("event_values_limit");
        }

        if (depth > 32)
        {
            throw new InvalidDataException("event_depth_limit");
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            var properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                // The count check runs before Add, so an object may have at most 128 properties,
                // and names differing only in case are rejected.
                if (properties.Count == 128 || !properties.Add(property.Name))
                {
                    throw new InvalidDataException("event_properties_invalid");
                }

                ValidateJson(property.Value, depth + 1, ref values);
            }

            return;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            if (element.GetArrayLength() > 4096)
            {
                throw new InvalidDataException("event_array_limit");
            }

            foreach (var item in element.EnumerateArray())
            {
                ValidateJson(item, depth + 1, ref values);
            }

            return;
        }

        if (element.ValueKind == JsonValueKind.Undefined)
        {
            throw new InvalidDataException("event_value_invalid");
        }
    }

    /// <summary>
    /// Disposing the writer flushes it into the bounded buffer before parsing; exceeding
    /// maximumBytes surfaces as event_bytes_limit. Clone keeps the element usable after the
    /// document is disposed.
    /// </summary>
    private static JsonElement Encode(Action<Utf8JsonWriter> write, int maximumBytes)
    {
        var bytes = new BoundedBuffer(maximumBytes);
        using (var writer = new Utf8JsonWriter(bytes, new JsonWriterOptions { MaxDepth = 40 }))
        {
            write(writer);
        }

        using var document = JsonDocument.Parse(bytes.Written);
        return document.RootElement.Clone();
    }

    private readonly record struct Page(
        string Epoch,
        JsonElement[] Events,
        bool Gap,
        long NextSince);

    /// <summary>
    /// Grows by doubling up to limit. With limit 65536, 1024 bytes allocated, count 1000 and hint
    /// 200, required is 1200, so the array is resized to 2048.
    /// </summary>
    private sealed class BoundedBuffer(int limit) : IBufferWriter<byte>
    {
        private byte[] bytes = new byte[Math.Min(limit, MaximumCapacity)];
        private int count;

        internal ReadOnlyMemory<byte> Written => bytes.AsMemory(0, count);

        public void Advance(int amount)
        {
            // Negative advances and advances past the allocated array are rejected.
            if (amount < 0 || amount > bytes.Length - count)
            {
                throw new InvalidDataException("event_bytes_limit");
            }

            count += amount;
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            // A request of at least one byte must fit within the remaining limit, not just the
            // current array.
            if (sizeHint < 0 || Math.Max(sizeHint, 1) > limit - count)
            {
                throw new InvalidDataException("event_bytes_limit");
            }

            var required = count + Math.Max(sizeHint, 1);
            if (required > bytes.Length)
            {
                Array.Resize(ref bytes, Math.Min(limit, Math.Max(required, bytes.Length * 2)));
            }

            return bytes.AsMemory(count);
        }

        public Span<byte> GetSpan(int sizeHint = 0) => GetMemory(sizeHint).Span;
    }
}
