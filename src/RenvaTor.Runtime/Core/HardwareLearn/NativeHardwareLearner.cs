/*
 * Runs one time-bounded passive learn session at a time and gathers candidate addresses from line
 * observations on the connections admitted when it started. Start checks the request and looks for
 * a replay under the gate, reads admission facts outside it, then checks again under the gate
 * before opening the session. Start, Stop and Status first reconcile the session against fresh
 * admission facts. Every locked entry point, including each observation, first ends an overdue
 * session. Ending a session stores its snapshot in a bounded history keyed by session id, so
 * Status still answers afterwards. All mutable fields are guarded by gate, and the admission
 * delegate is only called outside it.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.HardwareLearn;

/// <summary>
/// The bounded Native passive learn tenure. Candidates from line observations are
/// collected only while a command-owned session is open.
/// </summary>
internal sealed partial class NativeHardwareLearner : IHardwareLearnObservationSink
{
    /// <summary>
    /// How many finished-session snapshots are kept; completedSessions keeps every finished id, so
    /// Status can tell an evicted snapshot from an unknown id.
    /// </summary>
    private const int MaximumCompletedSnapshots = 32;

    private readonly TimeProvider clock;
    private readonly Func<HardwareLearnAdmission> admission;
    private readonly Action<string>? trace;
    /// <summary>
    /// Guards every mutable field below. Start and ReconcileTenure call the admission delegate
    /// before taking this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Candidate> candidates = new(StringComparer.Ordinal);
    /// <summary>
    /// Connection facts captured at Start. Observations and connection-failure endings are honoured
    /// only for these ids.
    /// </summary>
    private readonly Dictionary<Guid, HardwareLearnConnectionFact> admitted = new();
    private readonly HashSet<Guid> completedSessions = new();
    private readonly Dictionary<Guid, HardwareLearnSessionSnapshot> completedSnapshots = new();
    /// <summary>
    /// Recent observation lines, capped at 200 by Note.
    /// </summary>
    private readonly Queue<HardwareLearnActivityLine> activity = new();
    private readonly List<Guid> completedOrder = new();
    private bool active;
    private Guid sessionId;
    private string mode = "passive";
    private int durationSeconds;
    /// <summary>
    /// Monotonic start time used for expiry and elapsed seconds; startedAtUtc and expiresAtUtc are
    /// wall-clock values used only in snapshots.
    /// </summary>
    private long startedTimestamp;
    private DateTimeOffset startedAtUtc;
    private DateTimeOffset expiresAtUtc;
    private string? endReason;
    private string? limitReason;
    private ImmutableArray<Guid> connectionFilter = ImmutableArray<Guid>.Empty;
    private bool allConnectionsRequested;
    private ImmutableArray<HardwareLearnCandidateKind> kindFilter = ImmutableArray<HardwareLearnCandidateKind>.Empty;
    /// <summary>
    /// Saturates at int.MaxValue, while activitySequence keeps counting as a long.
    /// </summary>
    private int eventCount;
    private long activitySequence;

    internal NativeHardwareLearner(
        Func<HardwareLearnAdmission> admission,
        TimeProvider? clock = null,
        Action<string>? trace = null)
    {
        this.admission = admission;
        this.clock = clock ?? TimeProvider.System;
        this.trace = trace;
    }

    internal Guid ActiveSessionId
    {
        get { lock (gate) return active ? sessionId : Guid.Empty; }
    }

    internal HardwareLearnResult Start(HardwareLearnStartCommand request)
    {
        if (request.LearnSessionId == Guid.Empty)
        {
            return Refuse("invalid_session_id");
        }

        // The inclusive range is 1 to 600, so 0 or 601 is refused before any state is read.
        if (request.DurationSeconds is < 1 or > 600)
        {
            return Refuse("duration_out_of_range");
        }

        if (!HardwareLearnProtocol.IsMode(request.Mode))
        {
            return Refuse("invalid_mode");
        }

        var passive = request.Mode == "passive";

        // A default array counts as empty, duplicate ids collapse, and a single empty id refuses
        // the whole request.
        var requestedIds = new HashSet<Guid>();
        foreach (var id in request.ConnectionIds.IsDefault ? ImmutableArray<Guid>.Empty : request.ConnectionIds)
        {
            if (id == Guid.Empty)
            {
                return Refuse("invalid_connection_id");
            }

            requestedIds.Add(id);
        }

        // No requested ids means every admissible connection is taken.
        var allConnections = requestedIds.Count == 0;
        var kinds = new HashSet<HardwareLearnCandidateKind>();
        foreach (var value in request.KindFilters.IsDefault ? ImmutableArray<string>.Empty : request.KindFilters)
        {
            if (!HardwareLearnAddress.TryParseKind(value, out var kind))
            {
                return Refuse("invalid_kind_filter");
            }

            kinds.Add(kind);
        }

        // Reconciling first can end the open session, so a replay after its connection drops
        // reports learn_session_completed instead of a match.
        ReconcileTenure();

        lock (gate)
        {
            ExpireIfNeeded();
            // A finished session id can never be started again.
            if (completedSessions.Contains(request.LearnSessionId))
            {
                return new HardwareLearnResult(true, false, Capture(), "learn_session_completed");
            }

            // Idempotent replay of the identical start returns the current snapshot.
            if (active)
            {
                if (sessionId != request.LearnSessionId)
                {
                    return new HardwareLearnResult(true, false, Capture(), "learn_session_already_active");
                }

                // Compares as sets, so a replay of [B, A] matches a start of [A, B]. For an
                // all-connections request only the flag is compared, because connectionFilter
                // holds whichever connections were admissible at that time.
                var sameConnections = allConnections
                    ? allConnectionsRequested
                    : connectionFilter.Length == requestedIds.Count && requestedIds.All(connectionFilter.Contains);
                var sameKinds = kindFilter.Length == kinds.Count && kinds.All(kindFilter.Contains);
                // An exact replay returns the live snapshot with the second flag true; any
                // difference in mode, duration, connections or kinds is a conflict.
                return mode == request.Mode && durationSeconds == request.DurationSeconds && sameConnections && sameKinds
                    ? new HardwareLearnResult(true, true, Capture(), null)
                    : new HardwareLearnResult(true, false, Capture(), "learn_session_conflict");
            }
        }

        var admissionSnapshot = admission();
        if (admissionSnapshot.OperatingSessionActive)
        {
            return Refuse("operating_session_active");
        }

        if (admissionSnapshot.Connections.IsDefaultOrEmpty)
        {
            return Refuse("connection_not_connected");
        }

        var admittedConnections = new List<HardwareLearnConnectionFact>();
        // In all-connections mode inadmissible rows are skipped. With explicit ids, one unknown or
        // inadmissible id refuses the whole request.
        if (allConnections)
        {
            admittedConnections.AddRange(
                admissionSnapshot.Connections.Where(row => HardwareLearnAdmission.Admissible(row, passive)));
            if (admittedConnections.Count == 0)
            {
                return Refuse("connection_not_connected");
            }
        }
        else
        {
            foreach (var requested in requestedIds)
            {
                var row = admissionSnapshot.Connections.FirstOrDefault(row => row.ConnectionId == requested);
                if (row is null)
                {
                    return Refuse("connection_invalid");
                }

                if (!HardwareLearnAdmission.Admissible(row, passive))
                {
                    return Refuse("connection_not_connected");
                }

                admittedConnections.Add(row);
            }
        }

        // Every admitted connection needs a positive slot number.
        if (admittedConnections.Any(row => row.SlotNumber <= 0))
        {
            return Refuse("connection_slot_unassigned");
        }

        // Only passive learning is supported.
        if (!passive)
        {
            return Refuse("active_probe_not_supported");
        }

        lock (gate)
        {
            // The gate was released while admission was read, so another Start or an expiry may
            // have changed the state since the first check.
            ExpireIfNeeded();
            if (completedSessions.Contains(request.LearnSessionId))
            {
                return new HardwareLearnResult(true, false, Capture(), "learn_session_completed");
            }

            if (active)
            {
                return new HardwareLearnResult(true, false, Capture(), "learn_session_already_active");
            }

            active = true;
            sessionId = request.LearnSessionId;
            mode = request.Mode;
            durationSeconds = request.DurationSeconds;
            allConnectionsRequested = allConnections;
            startedTimestamp = clock.GetTimestamp();
            startedAtUtc = clock.GetUtcNow();
            expiresAtUtc = startedAtUtc.AddSeconds(request.DurationSeconds);
            endReason = null;
            limitReason = null;
            // Data from the previous session is cleared only here and not in Finish. An ended
            // session therefore keeps showing its candidates and activity until the next start.
            admitted.Clear();
            foreach (var row in admittedConnections)
            {
                admitted[row.ConnectionId] = row;
            }

            // Sorting ids by their "D" text with ordinal comparison gives the snapshots a stable
            // order.
            connectionFilter = ImmutableCollectionsMarshal.AsImmutableArray(
                admitted.Keys.OrderBy(id => id.ToString("D"), StringComparer.Ordinal).ToArray());
            kindFilter = ImmutableCollectionsMarshal.AsImmutableArray(kinds.OrderBy(kind => (int)kind).ToArray());
            candidates.Clear();
            activity.Clear();
            eventCount = 0;
            activitySequence = 0;
            trace?.Invoke(
                $"hardware-learn start session={sessionId:D} mode={mode} duration={durationSeconds}s connections={connectionFilter.Length}");
            return new HardwareLearnResult(true, true, Capture(), null);
        }
    }

    internal HardwareLearnResult Stop(Guid expectedSessionId)
    {
        if (expectedSessionId == Guid.Empty)
        {
            return Refuse("invalid_session_id");
        }

        // If reconciling ends the session, Stop then reports no_active_learn_session rather than
        // stopping it.
        ReconcileTenure();
        lock (gate)
        {
            ExpireIfNeeded();
            if (!active)
            {
                return new HardwareLearnResult(true, false, Capture(), "no_active_learn_session");
            }

            if (sessionId != expectedSessionId)
            {
                return new HardwareLearnResult(true, false, Capture(), "stale_learn_session_id");
            }

            Finish("operator_stopped");
            return new HardwareLearnResult(true, true, Capture(), null);
        }
    }

    internal HardwareLearnResult Status(Guid expectedSessionId)
    {
        if (expectedSessionId == Guid.Empty)
        {
            return Refuse("invalid_session_id");
        }

        ReconcileTenure();
        lock (gate)
        {
            ExpireIfNeeded();
            // An open session returns a live capture, and a finished one returns the snapshot
            // frozen at Finish.
            if (active && sessionId == expectedSessionId)
            {
                return new HardwareLearnResult(true, false, Capture(), null);
            }

            if (completedSnapshots.TryGetValue(expectedSessionId, out var snapshot))
            {
                return new HardwareLearnResult(true, false, snapshot, null);
            }

            // The id is known but its snapshot was evicted, or the id was never finished here.
            return Refuse(completedSessions.Contains(expectedSessionId)
                ? "learn_session_snapshot_expired"
                : "learn_session_not_found");
        }
    }

    internal bool RecordObservation(
        Guid connectionId,
        HardwareLearnCandidateKind kind,
        string protocolAddress,
        double confidence,
        string evidenceSource)
    {
        // Null becomes empty and values are trimmed before the length limits are applied; the
        // limits are 255 characters for the address and 200 for the evidence.
        var address = protocolAddress?.Trim() ?? "";
        var evidence = evidenceSource?.Trim() ?? "";
        if (connectionId == Guid.Empty || address.Length == 0 || evidence.Length == 0)
        {
            return false;
        }

        if (address.Length > 255
            || evidence.Length > 200)
        {
            return false;
        }

        // The timestamp is read before the lock, so it is the time the call arrived rather than
        // the time it got the gate.
        var now = clock.GetUtcNow();
        lock (gate)
        {
            ExpireIfNeeded();
            // Observations arriving outside a session, or from a connection that was not admitted,
            // are dropped.
            if (!active || !admitted.TryGetValue(connectionId, out var connection))
            {
                return false;
            }

            // An empty kind filter accepts every kind.
            if (!kindFilter.IsEmpty && !kindFilter.Contains(kind))
            {
                return false;
            }

            // The family is the trimmed, upper-cased protocol id, or "UNKNOWN" when it is blank.
            // The canonical form is computed from the untrimmed protocol id.
            var family = (connection.ProtocolId.Trim().Length == 0 ? "UNKNOWN" : connection.ProtocolId.Trim())
                .ToUpperInvariant();
            var canonicalAddress = HardwareLearnAddress.Canonical(
                connection.ProtocolId, connection.SlotNumber, kind, address);
            // The key uses the trimmed raw address, not the canonical one, so two spellings that
            // canonicalise the same stay separate candidates.
            var key = Key(connectionId, family, kind, address);
            // Activity is logged before the candidate cap is checked, so observations refused at
            // the cap still count as events.
            Note(connectionId, family, kind, address, evidence, now);
            if (!candidates.TryGetValue(key, out var candidate))
            {
                // This cap of 4096 applies only to new keys; existing candidates keep being
                // updated.
                if (candidates.Count >= 4096)
                {
                    NoteLimit("candidate_limit_reached");
                    return false;
                }

                candidates[key] = new Candidate(connectionId, family, kind, address)
                {
                    CanonicalAddress = canonicalAddress,
                    FirstObservedAt = now,
                    LastObservedAt = now,
                    ObservationCount = 1,
                    Confidence = Math.Clamp(confidence, 0, 0.99),
                    Evidence = { evidence },
                };
                trace?.Invoke(
                    $"hardware-learn candidate session={sessionId:D} connection={connectionId:D} kind={HardwareLearnAddress.KindName(kind)} address={address}");
                return true;
            }

            candidate.LastObservedAt = now;
            // checked throws OverflowException instead of wrapping when the count would pass
            // int.MaxValue.
            candidate.ObservationCount = checked(candidate.ObservationCount + 1);
            // Evidence strings are kept distinct and capped at 128 per candidate.
            var addedEvidence = !candidate.Evidence.Contains(evidence);
            if (addedEvidence && candidate.Evidence.Count < 128)
            {
                candidate.Evidence.Add(evidence);
            }
            else if (addedEvidence)
            {
                addedEvidence = false;
                NoteLimit("evidence_limit_reached");
            }

            // Worked example: confidence 0.6 and a report of 0.5 with new evidence gives max(0.6,
            // 0.5) + 0.05 = 0.65. A repeat of known evidence leaves 0.65, and 0.97 plus the bonus
            // is capped at 0.99.
            var bonus = addedEvidence ? 0.05 : 0;
            candidate.Confidence = Math.Min(0.99, Math.Max(candidate.Confidence, Math.Clamp(confidence, 0, 0.99)) + bonus);
            // A canonical address found on a later observation fills an empty one, but a canonical
            // address that is already set is never replaced.
            if (candidate.CanonicalAddress.Length == 0 && canonicalAddress.Length > 0)
            {
                candidate.CanonicalAddress = canonicalAddress;
            }

            return true;
        }
    }

    /// <summary>
    /// The sink interface discards the accept/refuse result.
    /// </summary>
    public void Observe(HardwareLearnObservation observation)
    {
        RecordObservation(
            observation.ConnectionId, observation.Kind,
            observation.ProtocolAddress, observation.Confidence, observation.EvidenceSource);
    }

    public void ObserveConnectionEnded(Guid connectionId, string? reason)
    {
        // A blank reason becomes connection_lost.
        EndForConnectionFailure(connectionId, string.IsNullOrWhiteSpace(reason) ? "connection_lost" : reason);
    }

    internal void EndForConnectionFailure(Guid connectionId, string reason)
    {
        lock (gate)
        {
            // Only a connection admitted into the open session can end it.
            if (!active || !admitted.ContainsKey(connectionId))
            {
                return;
            }

            Finish(reason);
        }
    }

    internal void Shutdown()
    {
        lock (gate)
        {
            if (!active)
            {
                return;
            }

            Finish("runtime_shutdown");
        }
    }

    /// <summary>
    /// Ends an open session whose admitted connection has since left the admission facts
    /// (removed) or no longer qualifies (lost), or that an operating session has overtaken.
    /// The admission is read before the gate is taken, since it consults the live registry.
    /// </summary>
    private void ReconcileTenure()
    {
        var current = admission();
        lock (gate)
        {
            if (!active)
            {
                return;
            }

            if (current.OperatingSessionActive)
            {
                Finish("operating_session_active");
                return;
            }

            var passive = mode == "passive";
            // The first admitted connection that is missing ends the session as removed, and one
            // that no longer qualifies ends it as lost. Default admission facts count as every
            // connection being removed.
            foreach (var connectionId in admitted.Keys)
            {
                var row = current.Connections.IsDefault ? null : current.Connections.FirstOrDefault(row => row.ConnectionId == connectionId);
                if (row is null)
                {
                    Finish("connection_removed");
                    return;
                }

                if (!HardwareLearnAdmission.Admissible(row, passive))
                {
                    Finish("connection_lost");
                    return;
                }
            }
        }
    }

    private void ExpireIfNeeded()
    {
        if (!active)
        {
            return;
        }

        // Uses the monotonic clock, so wall-clock changes do not matter. A 10-second session ends
        // at any check made at or after 10 elapsed seconds.
        if (clock.GetElapsedTime(startedTimestamp, clock.GetTimestamp())
            < TimeSpan.FromSeconds(durationSeconds))
        {
            return;
        }

        Finish("duration_expired");
    }

    private void Finish(string reason)
    {
        // Candidates and activity stay in place so the snapshot taken next records them.
        active = false;
        endReason = reason;
        trace?.Invoke($"hardware-learn stop session={sessionId:D} reason={reason} candidates={candidates.Count}");
        RememberCompleted();
    }

    private void RememberCompleted()
    {
        if (sessionId == Guid.Empty)
        {
            return;
        }

        completedSessions.Add(sessionId);
        // A snapshot is stored only once per id, taken at the moment the session ends.
        if (!completedSnapshots.ContainsKey(sessionId))
        {
            completedSnapshots[sessionId] = Capture();
            completedOrder.Add(sessionId);
        }

        // Eviction is first-in first-out. For example, the 33rd completion drops the oldest
        // snapshot, and Status then reports learn_session_snapshot_expired for it.
        while (completedOrder.Count > MaximumCompletedSnapshots)
        {
            var oldest = completedOrder[0];
            completedOrder.RemoveAt(0);
            completedSnapshots.Remove(oldest);
        }
    }

    private void Note(
        Guid connectionId, string protocol, HardwareLearnCandidateKind kind,
        string address, string evidence, DateTimeOffset at)
    {
        eventCount = eventCount == int.MaxValue ? eventCount : eventCount + 1;
        activitySequence += 1;
        activity.Enqueue(new HardwareLearnActivityLine(
            activitySequence, at, connectionId, protocol,
            HardwareLearnAddress.KindName(kind), address, evidence));
        // Keeps only the latest 200 lines, while activitySequence keeps their original numbering.
        while (activity.Count > 200)
        {
            activity.Dequeue();
        }
    }

    private void NoteLimit(string reason)
    {
        // candidate_limit_reached is sticky for the session. For example, evidence_limit followed
        // by candidate_limit leaves candidate_limit, but the reverse order never goes back. Each
        // change is traced once.
        if (limitReason == reason || limitReason == "candidate_limit_reached")
        {
            return;
        }

        limitReason = reason;
        trace?.Invoke($"hardware-learn limit session={sessionId:D} reason={reason} candidates={candidates.Count}");
    }

    private HardwareLearnSessionSnapshot Capture()
    {
        // The queue is copied oldest first.
        var lines = new HardwareLearnActivityLine[activity.Count];
        var index = 0;
        foreach (var line in activity)
        {
            lines[index++] = line;
        }

        var snapshot = new HardwareLearnSessionSnapshot(
            active,
            sessionId == Guid.Empty ? null : sessionId,
            mode,
            durationSeconds,
            sessionId == Guid.Empty ? null : startedAtUtc,
            sessionId == Guid.Empty ? null : expiresAtUtc,
            string.IsNullOrEmpty(endReason) ? null : endReason,
            string.IsNullOrEmpty(limitReason) ? null : limitReason,
            connectionFilter,
            ImmutableCollectionsMarshal.AsImmutableArray(kindFilter.Select(HardwareLearnAddress.KindName).ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(HardwareLearnProtocol.SupportedKinds.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(HardwareLearnProtocol.UnsupportedKinds.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(candidates.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Value.Snapshot())
                .ToArray()))
        {
            // Whole seconds are truncated and clamped to the duration. For example, 12.7 seconds
            // into a 10-second session reports 10. Before any session has started, the result is 0
            // and the times are null.
            ElapsedSeconds = sessionId == Guid.Empty
                ? 0
                : (int)Math.Clamp(clock.GetElapsedTime(startedTimestamp).TotalSeconds, 0, durationSeconds),
            EventCount = eventCount,
            ActivitySequence = activitySequence,
            Activity = ImmutableCollectionsMarshal.AsImmutableArray(lines),
        };
        return snapshot;
    }

    /// <summary>
    /// Both flags are false and there is no snapshot, which marks a request rejected before any
    /// session state applies.
    /// </summary>
    private static HardwareLearnResult Refuse(string reason) => new(false, false, null, reason);

    /// <summary>
    /// Unit-separator characters keep the fields from running together. Snapshots order candidates
    /// by this key, so by connection id text, then family, kind and address.
    /// </summary>
    private static string Key(Guid connectionId, string protocol, HardwareLearnCandidateKind kind, string address)
        => $"{connectionId:D}\u001f{protocol}\u001f{HardwareLearnAddress.KindName(kind)}\u001f{address}";

    /// <summary>
    /// Mutable per-address state that is read and written only under the owning learner's gate.
    /// </summary>
    private sealed class Candidate(
        Guid connectionId, string protocolId, HardwareLearnCandidateKind kind, string protocolAddress)
    {
        internal string CanonicalAddress { get; set; } = "";
        internal DateTimeOffset FirstObservedAt { get; init; }
        internal DateTimeOffset LastObservedAt { get; set; }
        internal int ObservationCount { get; set; }
        internal double Confidence { get; set; }
        internal List<string> Evidence { get; init; } = [];

        /// <summary>
        /// Evidence is listed in ordinal order rather than arrival order, and the resolved flag is
        /// true whenever a canonical address exists.
        /// </summary>
        internal HardwareLearnCandidateSnapshot Snapshot() => new(
            connectionId,
            protocolId,
            HardwareLearnAddress.KindName(kind),
            protocolAddress,
            CanonicalAddress,
            HardwareLearnAddress.Status(CanonicalAddress),
            CanonicalAddress.Length > 0,
            Confidence,
            FirstObservedAt,
            LastObservedAt,
            ObservationCount,
            ImmutableCollectionsMarshal.AsImmutableArray(
                Evidence.OrderBy(value => value, StringComparer.Ordinal).ToArray()));
    }
}
