/*
 * Tracks per-node link status for micro-nodes, keyed by the identity's key string in a
 * case-insensitive dictionary guarded by a single lock. Incoming frames go through RecordFrame,
 * which uses modular sequence distance to mark each one duplicate, stale, gapped or accepted, and
 * updates counters, last-seen time and heartbeat telemetry. Readers get copied MicroNodeStatus
 * snapshots rather than live entries. Nodes go offline through explicit or cutoff-based marking,
 * and entries are removed per session or all at once.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed class MicroNodeRegistry
{
    private readonly System.TimeProvider clock;
    private readonly System.Threading.Lock gate = new();
    /// <summary>
    /// Every read and write of this map happens inside gate; keys come from ToKey and differ from
    /// each other by more than letter case.
    /// </summary>
    private readonly Dictionary<string, Entry> statuses = new(MicroNodeText.IgnoreCaseComparer);

    internal MicroNodeRegistry(System.TimeProvider? clock = null)
    {
        this.clock = clock ?? System.TimeProvider.System;
    }

    /// <summary>
    /// Invalid identities are ignored. A new entry starts offline with no sequence, and an identity
    /// already stored for the key is kept.
    /// </summary>
    internal void RegisterDeclared(MicroNodeIdentity identity)
    {
        if (!identity.IsValid)
        {
            return;
        }

        using (this.gate.EnterScope())
        {
            Entry entry = this.FindOrAdd(identity.ToKey());
            if (!entry.Identity.IsValid)
            {
                entry.Identity = identity;
            }
        }
    }

    /// <summary>
    /// Duplicate and Stale return before Online, LastSeenUtc and the counters of accepted frames
    /// change, so only admitted frames refresh the node. The first frame for a key is always
    /// Accepted.
    /// </summary>
    internal MicroNodeFrameAdmission RecordFrame(MicroNodeFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!frame.IsStructurallyValid)
        {
            return MicroNodeFrameAdmission.Invalid;
        }

        using (this.gate.EnterScope())
        {
            MicroNodeIdentity source = frame.Source;
            Entry entry = this.FindOrAdd(source.ToKey());
            if (!entry.Identity.IsValid)
            {
                entry.Identity = frame.Source;
            }

            MicroNodeFrameAdmission admission = MicroNodeFrameAdmission.Accepted;
            if (entry.HasSequence)
            {
                // With LastSequenceNumber 10, frame 10 gives distance 0 (Duplicate), frame 9 gives
                // 0xFFFFFFFF (Stale), and frame 13 gives 3 (two dropped, AcceptedWithGap). After
                // 0xFFFFFFFF, frame 0 gives distance 1 and is accepted normally.
                uint distance = frame.SequenceNumber - entry.LastSequenceNumber;
                if (distance == 0u)
                {
                    entry.FramesDeduped++;
                    return MicroNodeFrameAdmission.Duplicate;
                }

                // Sequence arithmetic is modular; treat the second half of the space as old/replayed.
                if (distance >= 0x80000000u)
                {
                    entry.FramesRejected++;
                    return MicroNodeFrameAdmission.Stale;
                }

                if (distance > 1u)
                {
                    entry.FramesDropped += unchecked(distance - 1u);
                    admission = MicroNodeFrameAdmission.AcceptedWithGap;
                }
            }

            entry.Online = true;
            entry.HasSequence = true;
            entry.LastSequenceNumber = frame.SequenceNumber;
            // The frame's own receive time wins; the injected clock is used only when the frame
            // carries none.
            entry.LastSeenUtc = frame.ReceivedAtUtc ?? this.clock.GetUtcNow();
            entry.FramesReceived++;

            ImmutableArray<byte> payload = frame.Payload;
            // Heartbeat payloads are read little-endian: bytes 0–3 uptime, 4–5 battery, 6 a signed
            // RSSI. Shorter payloads and other kinds leave the previous telemetry untouched.
            if (frame.Kind == MicroNodeFrameKind.Heartbeat && payload.Length >= 7)
            {
                entry.UptimeMs =
                    (uint)payload[0] |
                    ((uint)payload[1] << 8) |
                    ((uint)payload[2] << 16) |
                    ((uint)payload[3] << 24);
                entry.BatteryMv = unchecked((ushort)((byte)payload[4] | ((byte)payload[5] << 8)));
                entry.RssiDbm = unchecked((sbyte)payload[6]);
            }

            return admission;
        }
    }

    /// <summary>
    /// The snapshot is copied under the lock, so the caller gets a consistent status that later
    /// frames do not change.
    /// </summary>
    internal bool TryGetStatus(MicroNodeIdentity identity, out MicroNodeStatus? status)
    {
        using (this.gate.EnterScope())
        {
            if (this.statuses.TryGetValue(identity.ToKey(), out Entry? entry))
            {
                status = entry.Snapshot();
                return true;
            }
        }

        status = null;
        return false;
    }

    internal IReadOnlyList<MicroNodeStatus> GetAllStatuses()
    {
        using (this.gate.EnterScope())
        {
            // ToArray runs inside the lock so the lazy query is fully enumerated before the gate
            // is released; ordinal key order keeps the output order stable.
            return this.statuses
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Value.Snapshot())
                .ToArray();
        }
    }

    /// <summary>
    /// Returns the identities that changed in ordinal key order. Entries with no LastSeenUtc never
    /// compare below the cutoff and are left alone.
    /// </summary>
    internal IReadOnlyList<MicroNodeIdentity> MarkOfflineBefore(DateTimeOffset cutoff)
    {
        List<MicroNodeIdentity> changed = [];
        using (this.gate.EnterScope())
        {
            foreach (KeyValuePair<string, Entry> pair in this.statuses
                .OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                Entry entry = pair.Value;
                if (entry.Online && entry.LastSeenUtc < cutoff)
                {
                    entry.Online = false;
                    changed.Add(entry.Identity);
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Returns true only when the node existed and was online, so repeated calls report the change
    /// once.
    /// </summary>
    internal bool MarkOffline(MicroNodeIdentity identity)
    {
        if (!identity.IsValid)
        {
            return false;
        }

        using (this.gate.EnterScope())
        {
            if (!this.statuses.TryGetValue(identity.ToKey(), out Entry? entry) || !entry.Online)
            {
                return false;
            }

            entry.Online = false;
            return true;
        }
    }

    internal void ClearSession(Guid sessionId)
    {
        using (this.gate.EnterScope())
        {
            // Keys are copied to an array first because removing from the dictionary while
            // enumerating it would throw.
            foreach (string key in this.statuses
                .Where(pair => pair.Value.Identity.SessionId == sessionId)
                .Select(pair => pair.Key)
                .ToArray())
            {
                this.statuses.Remove(key);
            }
        }
    }

    internal void Reset()
    {
        using (this.gate.EnterScope())
        {
            this.statuses.Clear();
        }
    }

    /// <summary>
    /// Callers must already hold gate.
    /// </summary>
    private Entry FindOrAdd(string key)
    {
        if (!this.statuses.TryGetValue(key, out Entry? entry))
        {
            entry = new Entry();
            this.statuses.Add(key, entry);
        }

        return entry;
    }

    /// <summary>
    /// Mutable per-node state, touched only under the registry's gate; Snapshot copies every field
    /// into an independent MicroNodeStatus.
    /// </summary>
    private sealed class Entry
    {
        internal MicroNodeIdentity Identity;
        internal bool Online;
        internal DateTimeOffset? LastSeenUtc;
        internal bool HasSequence;
        internal uint LastSequenceNumber;
        internal ulong FramesReceived;
        internal ulong FramesDropped;
        internal ulong FramesDeduped;
        internal ulong FramesRejected;
        internal uint UptimeMs;
        internal ushort BatteryMv;
        internal sbyte RssiDbm;

        internal MicroNodeStatus Snapshot() => new()
        {
            Identity = this.Identity,
            Online = this.Online,
            LastSeenUtc = this.LastSeenUtc,
            HasSequence = this.HasSequence,
            LastSequenceNumber = this.LastSequenceNumber,
            FramesReceived = this.FramesReceived,
            FramesDropped = this.FramesDropped,
            FramesDeduped = this.FramesDeduped,
            FramesRejected = this.FramesRejected,
            UptimeMs = this.UptimeMs,
            BatteryMv = this.BatteryMv,
            RssiDbm = this.RssiDbm
        };
    }
}
