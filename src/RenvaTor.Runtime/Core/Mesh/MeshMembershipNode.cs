using System.Buffers;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// The membership node. It tracks its peers, gossips signed heartbeats, and elects a
/// sequencer whose operate certificate the required members install.
///
/// The class knows no sockets and no clock. [Tick] advances it, [Receive] feeds it
/// what arrived, and outbound frames queue where [TakeOutbox] takes them up —
/// which makes every decision in it a function of its inputs.
internal sealed class MeshMembershipNode
{
    const int MaxReasons = 256;

    readonly List<(Guid To, byte[] Frame)> outbox = new();
    readonly List<MeshAuthorityEvent> events = new();
    readonly List<string> refusals = new();
    readonly MeshTermAcquisition acquisition = new();
    ImmutableArray<Guid> acquisitionMissing = ImmutableArray<Guid>.Empty;
    readonly Dictionary<Guid, HeardClaim> heard = new();
    readonly List<Guid> roundRobin = new();

    SequencerState? sequencer;
    MeshOperateInstall? installed;
    readonly MeshNodeIdentity local;
    readonly MeshTimingOptions timing;
    readonly MeshAuthorityOptions options;
    readonly IMeshSigner signer;
    readonly IMeshPeerVerifier peers;
    readonly IMeshAuthorityStore store;
    readonly MeshAuthorityInputs inputs;
    readonly MeshMemberTable members;
    readonly MeshCadence heartbeatCadence;
    readonly MeshCadence pruneCadence;
    readonly DateTimeOffset startedAt;
    long sequence;
    DateTimeOffset lastNow;
    MeshAuthorityRecord record;
    bool stopped;
    Guid? clockMaster;
    MeshTakeoverRecord? pendingTakeover;
    MeshTakeoverRecord? lastTakeover;
    MeshTakeoverRecord? displacement;
    Guid? displacedNotifiedIncarnation;
    Guid? conflictWith;
    readonly Random shuffle;
    int roundRobinIndex;
    long beat;

    enum SequencerPhase
    {
        Installing,
        Finalized,
        Retiring,
        Reacquiring
    }

    sealed class SequencerState(
        Guid leader,
        long term,
        ImmutableArray<MeshRequiredMember> requiredSet,
        Guid sessionId,
        Guid? layoutId,
        Guid? takeoverId)
    {
        public readonly Guid Leader = leader;
        public long Term = term;
        public ImmutableArray<MeshRequiredMember> RequiredSet = requiredSet;

        /// <summary>
        /// The digest of the required set, derived once per term rather than per send or
        /// ack. Reset with the term, its only writes.
        /// </summary>
        public string Digest = MeshRequiredSets.Digest(requiredSet);
        public readonly Guid SessionId = sessionId;
        public Guid? LayoutId = layoutId;

        /// <summary>
        /// The takeover this sequencer's acquisition completes, carried into every
        /// reacquisition and install.
        /// </summary>
        public readonly Guid? TakeoverId = takeoverId;
        public long Generation = 1;
        public long InstallSequence = 1;
        public SequencerPhase Phase = SequencerPhase.Installing;
        public readonly HashSet<Guid> InstallAcked = new();
        public readonly HashSet<Guid> FinalizeAcked = new();
        public readonly HashSet<Guid> DeactivateAcked = new();
        public readonly Dictionary<Guid, string> InstallRefusals = new();
        public MeshOperateCertificate? Certificate;
        public MeshSignedClaim? SignedCertificate;
        public DateTimeOffset LastSend;
        public DateTimeOffset LastFinalizeSentAt;
        public DateTimeOffset? OverlapUntil;
        public string? Reason;

        public MeshOperateInstall Install =>
            new(SessionId, LayoutId, Leader, Term, Generation, InstallSequence, Digest, RequiredSet, TakeoverId);

        public void AdoptTerm(
            MeshMembershipNode node,
            long term,
            ImmutableArray<MeshRequiredMember> required,
            ImmutableArray<Guid> termSet,
            DateTimeOffset now)
        {
            Term = term;
            RequiredSet = required;
            Digest = MeshRequiredSets.Digest(required);
            Generation = 1;
            // The install sequence keeps increasing across terms, so acks to an install from the
            // previous term are discarded.
            InstallSequence += 1;
            // A layout input that fails to read keeps the previous layout.
            LayoutId = SafeRead(node.inputs.LayoutId, (Guid?)null) ?? LayoutId;
            Phase = SequencerPhase.Installing;
            ResetRound();
            OverlapUntil = node.OverlapFenceFor(termSet, now);
            node.sequencerTerm = term;
        }

        public void ResetRound()
        {
            InstallAcked.Clear();
            FinalizeAcked.Clear();
            DeactivateAcked.Clear();
            InstallRefusals.Clear();
            Certificate = null;
            SignedCertificate = null;
            Reason = null;
            LastSend = default;
        }

        public void OnMemberClaims(MeshMembershipNode node, MeshHeartbeatClaims claims, DateTimeOffset now)
        {
            if (Phase != SequencerPhase.Finalized || Certificate is null)
                return;
            // A member is asked to confirm again only two retransmit intervals after the last
            // finalize, which leaves time for the heartbeat to catch up with a fresh certificate.
            if (now - LastFinalizeSentAt < node.options.RetransmitInterval * 2)
                return;
            if (!RequiredSet.Any(member => member.NodeId == claims.Node.NodeId))
                return;
            // A member whose heartbeat shows the current term and generation keeps its ack. A
            // member showing anything else is resent the finalize.
            if (claims.CertificateTerm == Term && claims.CertificateGeneration == Generation)
                return;
            FinalizeAcked.Remove(claims.Node.NodeId);
        }

        public void OnMemberGone(Guid node, DateTimeOffset now)
        {
            InstallAcked.Remove(node);
            FinalizeAcked.Remove(node);
        }

        public void OnInstallAck(
            MeshMembershipNode node,
            Guid from,
            MeshOperateInstallAck ack,
            DateTimeOffset now)
        {
            if (ack.LeaderNodeId != node.local.NodeId || ack.Term != Term || ack.Generation != Generation
                || ack.Sequence != InstallSequence || ack.RequiredSetDigest != Digest
                || !RequiredSet.Any(member => member.NodeId == from))
                return;
            if (!ack.Accepted)
            {
                InstallRefusals[from] = ack.Reason!;
                // These two refusals mean the member's promise moved past this term, so the
                // sequencer reacquires rather than retrying the install.
                if (ack.Reason is "mesh_term_not_claimed" or "mesh_term_stale")
                    node.StartReacquire(now);
                return;
            }

            InstallRefusals.Remove(from);
            InstallAcked.Add(from);
            if (Phase == SequencerPhase.Finalized && SignedCertificate is not null)
                node.SendAuthority(from, new MeshOperateFinalize(SignedCertificate));
        }

        public void OnFinalizeAck(Guid from, MeshOperateFinalizeAck ack)
        {
            if (Certificate is null || ack.Term != Term || ack.Generation != Generation)
                return;
            if (ack.Accepted)
            {
                // Only an ack of the latest expiry counts. An ack of an earlier renewal leaves the
                // member pending.
                if (ack.ExpiresAtUtc == Certificate.ExpiresAtUtc)
                    FinalizeAcked.Add(from);
                return;
            }

            if (ack.Reason == "mesh_operate_finalize_without_install")
                InstallAcked.Remove(from);
        }

        public void OnDeactivateAck(Guid from, MeshOperateDeactivateAck ack)
        {
            if (ack.Term == Term && ack.Generation == Generation)
                DeactivateAcked.Add(from);
        }
    }

    sealed record HeardClaim(MeshHeartbeatClaims Claims, MeshSignedClaim Signed, DateTimeOffset HeardAtUtc);

    internal MeshMembershipNode(
        MeshNodeIdentity local,
        MeshTimingOptions timing,
        MeshAuthorityOptions options,
        IMeshSigner signer,
        IMeshPeerVerifier peers,
        IMeshAuthorityStore store,
        MeshAuthorityInputs inputs,
        TimeProvider gateClock,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(local);
        this.signer = signer ?? throw new ArgumentNullException(nameof(signer));
        // The signer must match the identity's fingerprint, or peers verifying heartbeats against
        // it would refuse every claim.
        if (!local.IsValid || local.CertificateFingerprint != signer.Fingerprint)
            throw new ArgumentException("The mesh identity must name the signer's fingerprint.", nameof(local));
        this.local = local;
        this.timing = (timing ?? throw new ArgumentNullException(nameof(timing))).Validated();
        this.options = (options ?? throw new ArgumentNullException(nameof(options))).Validated();
        this.peers = peers ?? throw new ArgumentNullException(nameof(peers));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
        members = new MeshMemberTable(local.NodeId, this.timing);
        heartbeatCadence = new MeshCadence(this.timing.HeartbeatInterval, now, fireAtStart: true);
        pruneCadence = new MeshCadence(this.timing.PruneInterval, now, fireAtStart: false);
        startedAt = now;
        lastNow = now;
        // The seed is derived from the node id, so a node's gossip order repeats across runs.
        shuffle = new Random(local.NodeId.GetHashCode());
        try
        {
            record = store.Load();
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable record is not treated as a fresh one: the node stays out of
            // the election and names the failure.
            record = MeshAuthorityRecord.Empty;
            storeFailure = "mesh_authority_record_unreadable";
        }

        Gate = new MeshOperateGate(
            gateClock ?? throw new ArgumentNullException(nameof(gateClock)),
            storeFailure ?? "mesh_operate_certificate_missing");
        lastTakeover = LoadLastTakeover();
    }

    internal MeshNodeIdentity Local => local;
    internal MeshOperateGate Gate { get; }
    internal IReadOnlyList<string> Refusals => refusals;
    internal bool IsSequencer => sequencer is not null;
    internal Guid? SequencerNodeId => sequencerId;
    internal long PromisedTerm => record.Term;
    internal bool HardStopLatched => latched;
    internal Guid? ClockMasterNodeId => clockMaster;

    /// <summary>Outgoing frames, each tagged with the member it is for.</summary>
    internal IReadOnlyList<(Guid To, byte[] Frame)> TakeOutbox()
    {
        var frames = outbox.ToArray();
        outbox.Clear();
        return frames;
    }

    internal IReadOnlyList<MeshAuthorityEvent> TakeEvents()
    {
        var taken = events.ToArray();
        events.Clear();
        return taken;
    }

    /// <summary>Advance the node's notion of time.</summary>
    internal void Tick(DateTimeOffset now)
    {
        if (stopped)
            return;
        lastNow = now;

        if (heartbeatCadence.Due(now))
            Beat(now);
        if (pruneCadence.Due(now))
            Sweep(now);
        RefreshFollowedSequencer(now);
        RunClockMaster(now);
        // With an unreadable record, the node still gossips and tracks members, but never elects,
        // acquires or sequences.
        if (storeFailure is not null)
            return;

        EvaluateSessionConflict(now);
        if (sequencer is not null)
            RunSequencer(now);
        else if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
            RunAcquisition(now);
        else
            RunElection(now);
    }

    /// <summary>Feed an arriving frame to the node.</summary>
    internal void Receive(MeshInboundFrame frame, DateTimeOffset now)
    {
        if (stopped)
            return;
        lastNow = now;

        var decode = MeshWire.Decode(frame.Frame.Span);
        if (decode.Envelope is null)
        {
            Refuse(decode.Reason!);
            return;
        }

        var envelope = decode.Envelope;
        // The sender named in the envelope must be the transport's peer, since signatures are
        // checked against the envelope's sender.
        if (envelope.From.NodeId != frame.FromNodeId)
        {
            // The frame arrived from a socket; whatever the envelope names is a claim.
            Refuse("mesh_sender_identity_mismatch");
            return;
        }
        if (envelope.To is { } addressee && addressee != local.NodeId)
        {
            // A frame for another member, which a multicast group hands to this one.
            Refuse("mesh_message_malformed");
            return;
        }

        switch (envelope.Kind)
        {
            case var caseKind when caseKind == MeshGossip.Kind:
                if (MeshWire.TryRead<MeshGossip>(envelope, out var gossip, out var reason))
                    ReceiveGossip(envelope.From, gossip!, now);
                else
                    Refuse(reason!);
                break;

            case var caseKind when caseKind == MeshAuthorityMessage.Kind:
                if (MeshWire.TryRead<MeshAuthorityMessage>(envelope, out var authority, out reason))
                    ReceiveAuthority(envelope.From, authority!.Claim, now);
                else
                    Refuse(reason!);
                break;

            case var caseKind when caseKind == MeshGoodbye.Kind:
                if (MeshWire.TryRead<MeshGoodbye>(envelope, out var goodbye, out reason))
                {
                    if (members.ObserveGoodbye(envelope.From) == MeshMemberChange.Left)
                        OnMemberGone(envelope.From.NodeId, now, "mesh_node_left");
                }
                else
                    Refuse(reason!);
                break;

            case var caseKind when caseKind == MeshNoOp.Kind:
                // Accepted and discarded.
                break;
        }
    }

    internal void Leave(DateTimeOffset now)
    {
        if (stopped)
            return;
        lastNow = now;
        // Deactivates go out before the goodbyes, while the required members still treat this node
        // as sequencer.
        if (sequencer?.Certificate is not null)
        {
            foreach (var member in sequencer.RequiredSet.Where(member => member.NodeId != local.NodeId))
                SendAuthority(member.NodeId, new MeshOperateDeactivate(
                    local.NodeId, sequencer.Term, sequencer.Generation, "mesh_stopping"));
        }

        WithdrawCertificate("mesh_stopping", now);

        foreach (var member in members.Snapshot().Where(member => member.Liveness != "left"))
            Send(member.Node.NodeId, new MeshGoodbye("mesh_node_left"));

        if (sequencer is not null)
            StepDown("mesh_stopping", now);
        stopped = true;
    }

    void Send<T>(Guid to, T message) where T : Contracts.Mesh.IMeshMessage
    {
        if (to == local.NodeId)
            return;
        // Each outgoing message gets a fresh sequence number, starting at 1, and the time of the
        // last input.
        var envelope = MeshWire.Wrap(local, to, ++sequence, lastNow, message);
        outbox.Add((to, MeshWire.Encode(envelope)));
    }

    void SendAuthority<T>(Guid to, T payload) where T : Contracts.Mesh.IMeshSignedPayload =>
        Send(to, new MeshAuthorityMessage(MeshClaims.Sign(signer, payload)));

    void Refuse(string reason)
    {
        refusals.Add(reason);
        // Only the newest 256 refusal reasons are kept, oldest dropped first.
        if (refusals.Count > MaxReasons)
            refusals.RemoveRange(0, refusals.Count - MaxReasons);
    }

    /// Record one occurrence for whoever reads the status.
    void Raise(MeshAuthorityEventKind kind, DateTimeOffset now, string detail) =>
        events.Add(new MeshAuthorityEvent(kind, now, detail));

    readonly string? storeFailure;
    DateTimeOffset lastAcquisitionSend;
    DateTimeOffset? lastAcquisitionStart;
    string? acquisitionReason;
    string? electionReason;
    Guid? sequencerId;
    long sequencerTerm;
    Guid? followedSessionId;
    MeshHeartbeatClaims? lastSequencerClaims;
    DateTimeOffset? lastJoinedAt;
    DateTimeOffset? dialRoundSettledAt;
    bool latched;
    string? latchReason;
    DateTimeOffset? latchedAt;
    string? layoutStopOutcome;
    Guid? rehomeFrom;

    Guid? CurrentSessionId() => sequencer is { } serving ? serving.SessionId : followedSessionId;

    /// <summary>
    /// Take up the won term. The session carries over from whatever this node last
    /// followed or heard; a takeover resumes the recorded one, and only a mesh with
    /// none starts a new session.
    /// </summary>
    void BecomeSequencer(
        long term,
        ImmutableArray<MeshRequiredMember> required,
        ImmutableArray<Guid> termSet,
        Guid? takeoverId,
        DateTimeOffset now)
    {
        // Session precedence runs from the last followed sequencer's session, to the followed
        // session, to the lowest session id among live heard members, to the recorded one (only
        // for a takeover), and finally to a new id. A re-elected mesh therefore keeps its session.
        var sessionId = lastSequencerClaims?.MeshSessionId
            ?? followedSessionId
            ?? heard.Values
                .Where(entry => members.IsAlive(entry.Claims.Node.NodeId))
                .Select(entry => entry.Claims.MeshSessionId)
                .Where(id => id.HasValue)
                .OrderBy(id => id)
                .FirstOrDefault()
            ?? (takeoverId is null ? null : record.MeshSessionId)
            ?? Guid.NewGuid();

        sequencer = new SequencerState(
            local.NodeId,
            term,
            required,
            sessionId,
            SafeRead(inputs.LayoutId, (Guid?)null),
            takeoverId)
        {
            OverlapUntil = OverlapFenceFor(termSet, now),
        };
        sequencerId = local.NodeId;
        sequencerTerm = term;
        followedSessionId = sessionId;
        rehomeFrom = null;
        // The sequencer assumes the clock master role only when it is unset or held by a dead
        // peer. A live clock master is kept.
        if (clockMaster is not { } master || (master != local.NodeId && !members.IsAlive(master)))
            SetClockMaster(local.NodeId, now, "sequencer");
        electionReason = null;
        // The session is persisted only on change, and the result is ignored. A failed write
        // leaves the old session recorded.
        if (record.MeshSessionId != sessionId)
            Persist(record with { MeshSessionId = sessionId });
        Raise(MeshAuthorityEventKind.BecameSequencer, now, $"term {term}");
        // The takeover is completed only if this acquisition carried the pending takeover's id.
        if (pendingTakeover is { } takeover && takeover.TakeoverId == takeoverId)
            CompleteTakeover(takeover, now);
        RunSequencer(now);
    }

    /// <summary>
    /// How long a certificate outside the new term set may still authorize its holders:
    /// the last one this node recorded, and any a heard member claims to hold.
    /// </summary>
    DateTimeOffset? OverlapFenceFor(ImmutableArray<Guid> termSet, DateTimeOffset now)
    {
        DateTimeOffset? fence = null;
        // The last certificate this node recorded fences only when its set names a node outside
        // the new term set. That node could still act on it until its local expiry plus the skew
        // margin.
        if (record.LastCertificate is { } last && record.LastCertificateLocalExpiryUtc is { } lastExpiry
            && last.RequiredSet.Any(member => !termSet.Contains(member.NodeId)))
        {
            var until = SaturatingAdd(lastExpiry, options.ClockSkewMargin);
            if (until > now)
                fence = until;
        }

        // A heard member reporting a certificate term but outside the term set is assumed to hold
        // authority for a full lifetime plus skew from when it was last heard. The fence is the
        // latest of all such bounds. For example, heard at 10:00, with a 30 s lifetime and a 2 s
        // margin, the fence is 10:00:32.
        foreach (var entry in heard.Values.Where(entry => entry.Claims.CertificateTerm.HasValue && !termSet.Contains(entry.Claims.Node.NodeId)))
        {
            var until = SaturatingAdd(entry.HeardAtUtc, options.CertificateLifetime + options.ClockSkewMargin);
            if (until > now)
                fence = Later(fence, until);
        }

        return fence;
    }

    void StepDown(string reason, DateTimeOffset now)
    {
        if (sequencer is null)
            return;
        sequencer = null;
        // A followed id is kept unless it was this node's own.
        if (sequencerId == local.NodeId)
        {
            sequencerId = null;
            sequencerTerm = 0;
        }
        if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
            acquisition.Reset();
        Raise(MeshAuthorityEventKind.SteppedDown, now, reason);
    }

    void StartReacquire(DateTimeOffset now)
    {
        if (sequencer is not { } held || held.Phase == SequencerPhase.Reacquiring)
            return;
        held.Phase = SequencerPhase.Reacquiring;
        held.ResetRound();
        BeginAcquisition(now, held.TakeoverId);
    }

    void RunSequencer(DateTimeOffset now)
    {
        if (sequencer is not { } held)
            return;

        switch (held.Phase)
        {
            case SequencerPhase.Reacquiring:
                if (acquisition.Phase is MeshTermPhase.Idle or MeshTermPhase.AtCeiling)
                {
                    // An idle reacquisition retries at most once per retransmit interval. At the
                    // ceiling it waits without retrying.
                    if (acquisition.Phase == MeshTermPhase.Idle
                        && (lastAcquisitionStart is not { } begun || now - begun >= options.RetransmitInterval))
                        BeginAcquisition(now, held.TakeoverId);
                    held.Reason = acquisitionReason ?? "mesh_required_set_expansion";
                    return;
                }

                held.Reason = "mesh_required_set_expansion";
                if (RunAcquisitionCore(now))
                    OnTermClaimed(now);
                return;

            case SequencerPhase.Installing:
                RunInstall(held, now);
                return;

            case SequencerPhase.Finalized:
                RunFinalized(held, now);
                return;

            case SequencerPhase.Retiring:
                RunRetire(held, now);
                return;
        }
    }

    /// <summary>
    /// Install the term on every required member; once all have accepted, mint the
    /// certificate. Nothing is sent while an older certificate may still authorize.
    /// </summary>
    void RunInstall(SequencerState held, DateTimeOffset now)
    {
        if (held.RequiredSet.IsEmpty)
        {
            held.Phase = SequencerPhase.Finalized;
            held.Reason = null;
            return;
        }
        // No install is sent until every older certificate that could authorize a node outside
        // this term has lapsed. Two overlapping certificates could otherwise authorize different
        // sets at once.
        if (held.OverlapUntil is { } fence && now < fence)
        {
            held.Reason = "mesh_operate_overlap_fence";
            return;
        }

        held.Reason = held.InstallRefusals.Values.FirstOrDefault();
        var install = held.Install;
        // The local member's install goes through the same OnInstall checks a remote one would.
        // Its ack can refuse and trigger reacquisition, which replaces the phase, hence the check
        // that follows.
        if (!held.InstallAcked.Contains(local.NodeId) && held.RequiredSet.Any(member => member.NodeId == local.NodeId))
        {
            var ownAck = OnInstall(install, local, now);
            held.OnInstallAck(this, local.NodeId, ownAck, now);
            if (sequencer != held || held.Phase != SequencerPhase.Installing)
                return;
        }

        // The certificate is minted only when every required member, local included, has acked
        // this exact install sequence and digest.
        if (held.RequiredSet.All(member => held.InstallAcked.Contains(member.NodeId)))
        {
            Mint(held, now);
            return;
        }

        if (now - held.LastSend < options.RetransmitInterval)
            return;
        held.LastSend = now;
        foreach (var member in held.RequiredSet.Where(member => member.NodeId != local.NodeId && !held.InstallAcked.Contains(member.NodeId)))
            SendAuthority(member.NodeId, install);
    }

    /// <summary>
    /// Sign a certificate for the installed term, after its evidence is persisted, and
    /// send it to every live member.
    /// </summary>
    void Mint(SequencerState held, DateTimeOffset now)
    {
        var certificate = new MeshOperateCertificate(
            held.SessionId,
            held.LayoutId,
            local.NodeId,
            held.Term,
            held.Generation,
            held.Digest,
            held.RequiredSet,
            now,
            now + options.CertificateLifetime,
            held.TakeoverId);
        // The certificate is recorded locally before it is signed or sent. After a restart, the
        // node's overlap fence then covers a certificate it may already have issued.
        if (!Persist(record with { LastCertificate = certificate, LastCertificateLocalExpiryUtc = certificate.ExpiresAtUtc }))
        {
            held.Reason = "mesh_certificate_evidence_not_persisted";
            return;
        }

        held.Certificate = certificate;
        held.SignedCertificate = MeshClaims.Sign(signer, certificate);
        held.Phase = SequencerPhase.Finalized;
        held.Reason = null;
        held.LastFinalizeSentAt = now;
        held.LastSend = now;
        held.FinalizeAcked.Clear();
        // The local member finalizes through OnFinalize directly. It peeks rather than verifies
        // its own signature, and only an accepted answer counts as its ack.
        if (held.RequiredSet.Any(member => member.NodeId == local.NodeId)
            && OnFinalize(held.SignedCertificate, local, now) is { Accepted: true })
            held.FinalizeAcked.Add(local.NodeId);

        // The finalize goes to every live member, not only the required ones. Members outside the
        // set record it as evidence for their own overlap fences.
        foreach (var member in members.Snapshot().Where(member => member.Liveness == "alive"))
            SendAuthority(member.Node.NodeId, new MeshOperateFinalize(held.SignedCertificate));
    }

    /// <summary>
    /// Keep the certificate standing: retire when new hardware appears, reacquire when a
    /// required member stays gone past the certificate's life, renew on schedule, and
    /// resend to members that have not confirmed it.
    /// </summary>
    void RunFinalized(SequencerState held, DateTimeOffset now)
    {
        var hardware = heard.Values
            .Where(entry => entry.Claims.HasHardwareIo && members.IsAlive(entry.Claims.Node.NodeId))
            .Select(entry => entry.Claims.Node.NodeId)
            .ToList();
        if (SafeRead(inputs.HasHardwareIo, false))
            hardware.Add(local.NodeId);
        // Any live hardware node missing from the required set forces a retire. A certificate must
        // never authorize a set that leaves hardware out.
        if (hardware.Any(node => !held.RequiredSet.Any(member => member.NodeId == node)))
        {
            BeginRetire(held, "mesh_required_set_expansion", now);
            return;
        }

        // A required member that has gone silent is waited out for a full lifetime plus skew since
        // the last finalize. Only then does reacquisition start, because that member may still
        // hold the certificate until that time.
        if (held.RequiredSet.Any(member => member.NodeId != local.NodeId && !members.IsAlive(member.NodeId)))
        {
            held.Reason = "mesh_term_acquisition_incomplete";
            if (now >= SaturatingAdd(held.LastFinalizeSentAt, options.CertificateLifetime + options.ClockSkewMargin))
                StartReacquire(now);
            return;
        }

        if (held.Certificate is null)
        {
            held.Reason = null;
            return;
        }

        // The renewal check comes after the liveness checks, so a certificate is never renewed
        // while a required member is gone.
        if (now - held.LastFinalizeSentAt >= options.RenewInterval)
        {
            Mint(held, now);
            return;
        }

        if (now - held.LastSend < options.RetransmitInterval)
            return;
        held.LastSend = now;
        foreach (var member in held.RequiredSet.Where(member => member.NodeId != local.NodeId && !held.FinalizeAcked.Contains(member.NodeId)))
        {
            // A member that never acked the install gets the install again rather than the
            // finalize. Without an install it would refuse the finalize as
            // mesh_operate_finalize_without_install.
            if (held.InstallAcked.Contains(member.NodeId))
                SendAuthority(member.NodeId, new MeshOperateFinalize(held.SignedCertificate!));
            else
                SendAuthority(member.NodeId, held.Install);
        }

        if (held.RequiredSet.Any(member => member.NodeId == local.NodeId) && !held.FinalizeAcked.Contains(local.NodeId)
            && OnFinalize(held.SignedCertificate!, local, now) is { Accepted: true })
            held.FinalizeAcked.Add(local.NodeId);
    }

    void BeginRetire(SequencerState held, string reason, DateTimeOffset now)
    {
        held.Phase = SequencerPhase.Retiring;
        held.Reason = reason;
        held.DeactivateAcked.Clear();
        held.LastSend = default;
        RunRetire(held, now);
    }

    /// <summary>
    /// Deactivate the term on every required member before reacquiring against the
    /// larger set; a silent member is waited out until its certificate has lapsed.
    /// </summary>
    void RunRetire(SequencerState held, DateTimeOffset now)
    {
        held.Reason = "mesh_required_set_expansion";
        if (held.RequiredSet.Any(member => member.NodeId == local.NodeId) && !held.DeactivateAcked.Contains(local.NodeId))
        {
            OnDeactivate(
                new MeshOperateDeactivate(local.NodeId, held.Term, held.Generation, "mesh_required_set_expansion"),
                local.NodeId,
                now);
            held.DeactivateAcked.Add(local.NodeId);
        }

        var pending = held.RequiredSet
            .Where(member => member.NodeId != local.NodeId && !held.DeactivateAcked.Contains(member.NodeId))
            .ToArray();
        // The bound is measured from the last finalize sent. A silent member's certificate cannot
        // outlast LastFinalizeSentAt plus lifetime plus skew on its own clock, give or take the
        // margin.
        var silentBound = SaturatingAdd(held.LastFinalizeSentAt, options.CertificateLifetime + options.ClockSkewMargin);
        // Reacquisition waits until every unacked member is both dead and past that bound. If no
        // certificate was minted, dead is enough. With an empty pending list this holds at once.
        if (pending.All(member => !members.IsAlive(member.NodeId) && (held.Certificate is null || now >= silentBound)))
        {
            held.Phase = SequencerPhase.Reacquiring;
            held.ResetRound();
            BeginAcquisition(now, held.TakeoverId);
            return;
        }

        if (now - held.LastSend < options.RetransmitInterval)
            return;
        held.LastSend = now;
        // Deactivates go only to live members. Dead ones are waited out by the bound above
        // instead.
        foreach (var member in pending.Where(member => members.IsAlive(member.NodeId)))
            SendAuthority(member.NodeId, new MeshOperateDeactivate(
                local.NodeId, held.Term, held.Generation, "mesh_required_set_expansion"));
    }

    bool IsLocalMember(MeshRequiredMember member) =>
        member.NodeId == local.NodeId && member.CertificateFingerprint == local.CertificateFingerprint;

    /// <summary>
    /// Accept an install only for the term and set this node has promised, and only when
    /// it is itself named in the set.
    /// </summary>
    MeshOperateInstallAck OnInstall(MeshOperateInstall install, MeshNodeIdentity from, DateTimeOffset now)
    {
        MeshOperateInstallAck Answer(string? reason) => new(
            install.LeaderNodeId,
            install.Term,
            install.Generation,
            install.Sequence,
            install.RequiredSetDigest,
            reason is null,
            reason);

        if (storeFailure is not null)
            return Answer("mesh_term_binding_not_persisted");
        if (conflictWith is not null)
            return Answer("mesh_sequencer_conflict");
        if (install.LeaderNodeId != from.NodeId)
            return Answer("mesh_sender_identity_mismatch");
        if (install.Term < record.Term)
            return Answer("mesh_term_stale");
        // The install must carry exactly the term and leader this node promised. A higher,
        // unpromised term is refused too.
        if (install.Term != record.Term || install.LeaderNodeId != record.LeaderNodeId)
            return Answer("mesh_term_not_claimed");
        if (install.RequiredSetDigest != record.RequiredSetDigest
            || MeshRequiredSets.Digest(install.RequiredSet) != install.RequiredSetDigest)
            return Answer("mesh_required_set_mismatch");
        // Membership requires both id and fingerprint to match, so a node re-keyed since the set
        // froze is refused.
        if (!install.RequiredSet.Any(IsLocalMember))
            return Answer("mesh_not_required_member");
        if (LayoutMismatch(install.LayoutId))
            return Answer("mesh_operate_layout_mismatch");
        // While latched, only a takeover's install is accepted. That is how an operator override
        // resumes a hard-stopped mesh.
        if (latched && install.TakeoverId is null)
            return Answer("mesh_failover_hard_stop");

        installed = install;
        return Answer(null);
    }

    bool LayoutMismatch(Guid? certified) =>
        certified is { } layout && SafeRead(inputs.LayoutId, (Guid?)null) is { } current && layout != current;

    /// <summary>
    /// Take up a signed certificate. A member outside its required set only records it as
    /// evidence and answers nothing; a required member publishes it to the gate once it
    /// matches the promise and the install it accepted.
    /// </summary>
    MeshOperateFinalizeAck? OnFinalize(MeshSignedClaim signed, MeshNodeIdentity from, DateTimeOffset now)
    {
        string? reason = null;
        MeshOperateCertificate? opened;
        if (from.NodeId == local.NodeId)
            opened = MeshClaims.Peek<MeshOperateCertificate>(signed);
        else if (!MeshClaims.TryOpen<MeshOperateCertificate>(signed, from.NodeId, peers, out opened, out reason))
            opened = null;

        // The certificate's signer fingerprint and leader must both be the sending peer.
        if (opened is null || signed.SignerFingerprint != from.CertificateFingerprint || opened.LeaderNodeId != from.NodeId)
        {
            Refuse(reason ?? "mesh_claim_signature_invalid");
            return null;
        }

        MeshOperateCertificate certificate = opened;
        MeshOperateFinalizeAck Answer(string? refusal) => new(
            certificate.LeaderNodeId,
            certificate.Term,
            certificate.Generation,
            certificate.ExpiresAtUtc,
            refusal is null,
            refusal);

        var required = certificate.RequiredSet.Any(IsLocalMember);
        // A zero, negative or over-maximum lifetime is refused outright rather than clamped.
        if (certificate.Lifetime <= TimeSpan.Zero || certificate.Lifetime > MeshAuthorityRules.MaximumCertificateLifetime)
            return required ? Answer("mesh_operate_certificate_lifetime_out_of_range") : null;

        if (certificate.Term != record.Term || certificate.LeaderNodeId != record.LeaderNodeId
            || certificate.RequiredSetDigest != record.RequiredSetDigest
            || MeshRequiredSets.Digest(certificate.RequiredSet) != certificate.RequiredSetDigest)
            return required
                ? Answer(certificate.Term < record.Term ? "mesh_term_stale" : "mesh_term_not_claimed")
                : null;

        // The local expiry is counted from local receipt, not from the issuer's IssuedAt, and the
        // lifetime is capped at the maximum. The issuer's clock therefore never extends the gate.
        // For example, a lifetime of 30 s received at 10:00:00 expires at 10:00:30 local, whatever
        // the issuer's clock reads.
        var expiry = SaturatingAdd(
            now,
            certificate.Lifetime < MeshAuthorityRules.MaximumCertificateLifetime
                ? certificate.Lifetime
                : MeshAuthorityRules.MaximumCertificateLifetime);
        var gate = Gate.Current;
        // A renewal of the certificate already held (same lineage) never shortens the local
        // expiry. A delayed renewal that arrives after a fresher one keeps the later expiry.
        var sameLineage = gate.Certificate is { } current && current.SameLineage(certificate);
        if (sameLineage && gate.LocalExpiryUtc is { } heldExpiry && heldExpiry > expiry)
            expiry = heldExpiry;

        if (!required)
        {
            // A member outside the set keeps the highest-term certificate it hears as evidence.
            // That record feeds the overlap fence if this node is later elected.
            if (record.LastCertificate is null || record.LastCertificate.Term <= certificate.Term)
                Persist(record with { LastCertificate = certificate, LastCertificateLocalExpiryUtc = expiry });
            // A takeover-carrying certificate clears the latch even on a member outside the set,
            // since the mesh has been deliberately resumed.
            if (latched && certificate.TakeoverId is not null)
                ClearLatch($"takeover {certificate.TakeoverId:D}", now);
            return null;
        }

        if (latched && certificate.TakeoverId is null)
            return Answer("mesh_failover_hard_stop");

        // Outside a renewal of the held lineage, a certificate is accepted only if it matches
        // field for field the install this node accepted. The sequencer's answer to the refusal
        // drops the member's install ack, so the next round resends the install.
        if (!sameLineage
            && !(installed is { } install
                && install.MeshSessionId == certificate.MeshSessionId
                && install.LayoutId == certificate.LayoutId
                && install.LeaderNodeId == certificate.LeaderNodeId
                && install.Term == certificate.Term
                && install.Generation == certificate.Generation
                && install.RequiredSetDigest == certificate.RequiredSetDigest
                && install.TakeoverId == certificate.TakeoverId))
            return Answer("mesh_operate_finalize_without_install");

        if (LayoutMismatch(certificate.LayoutId))
            return Answer("mesh_operate_layout_mismatch");
        // The evidence is persisted before the gate is published. If the write fails, the gate is
        // never opened on the certificate.
        if (!Persist(record with { LastCertificate = certificate, LastCertificateLocalExpiryUtc = expiry }))
            return Answer("mesh_term_binding_not_persisted");

        Gate.Publish(certificate, from.CertificateFingerprint, expiry);
        if (!sameLineage)
            Raise(
                MeshAuthorityEventKind.CertificateChanged,
                now,
                $"installed term {certificate.Term} generation {certificate.Generation}");
        if (latched && certificate.TakeoverId is not null)
            ClearLatch($"takeover {certificate.TakeoverId:D}", now);
        return Answer(null);
    }

    MeshOperateDeactivateAck OnDeactivate(MeshOperateDeactivate deactivate, Guid from, DateTimeOffset now)
    {
        // A certificate is withdrawn only if it is held from that same leader at the exact term
        // and generation. Deactivates are still acked regardless, so the sequencer's retire always
        // completes.
        if (deactivate.LeaderNodeId == from && Gate.Current.Certificate is { } held
            && held.LeaderNodeId == from && held.Term == deactivate.Term && held.Generation == deactivate.Generation)
            WithdrawCertificate(deactivate.Reason, now);
        if (installed is { } install && install.LeaderNodeId == from
            && install.Term == deactivate.Term && install.Generation == deactivate.Generation)
            installed = null;
        return new MeshOperateDeactivateAck(deactivate.LeaderNodeId, deactivate.Term, deactivate.Generation);
    }

    void WithdrawCertificate(string reason, DateTimeOffset now)
    {
        if (Gate.Current.Certificate is not null)
            Raise(MeshAuthorityEventKind.CertificateChanged, now, "withdrawn: " + reason);
        Gate.Withdraw(reason);
    }

    /// <summary>
    /// Persist the record before anything is sent on its strength. A node whose store has
    /// gone from under it cannot promise a term, and the caller refuses.
    /// </summary>
    bool Persist(MeshAuthorityRecord next)
    {
        try
        {
            store.Save(next);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            return false;
        }
        record = next;
        return true;
    }

    /// <summary>
    /// The last entry of the takeover audit log. An unreadable log is not a reason to
    /// refuse to run, so it reads as an empty one.
    /// </summary>
    MeshTakeoverRecord? LoadLastTakeover()
    {
        try
        {
            return store.ReadTakeoverAudit().LastOrDefault();
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Everything the status reports about this node's standing.</summary>
    internal MeshStatusSnapshot Status(DateTimeOffset now)
    {
        var (role, reason) = RoleAndReason(now);
        var gate = Gate.Current;
        MeshCertificateStatus? certificate = gate.Certificate is { } held && gate.LocalExpiryUtc is { } expiry
            ? new MeshCertificateStatus(
                held.LeaderNodeId,
                held.Term,
                held.Generation,
                held.RequiredSetDigest,
                expiry,
                held.TakeoverId)
            : null;
        var authority = new MeshAuthorityStatus(
            role,
            reason,
            CurrentSessionId(),
            sequencerId,
            sequencerTerm,
            record.Term,
            sequencer?.RequiredSet ?? record.RequiredSet,
            certificate,
            certificate is null ? gate.Reason : null,
            clockMaster,
            options.ClockFailoverMode,
            options.SequencerRehomeOnPrimaryLoss,
            latched,
            latchReason,
            latchedAt,
            layoutStopOutcome,
            lastTakeover,
            displacement,
            null);
        return new MeshStatusSnapshot(local, role, reason, 1, sequencerId, members.Snapshot(), authority);
    }

    (string Role, string? Reason) RoleAndReason(DateTimeOffset now)
    {
        if (storeFailure is not null)
            return ("discovering", storeFailure);
        if (latched)
            return ("hard_stop", latchReason);
        if (conflictWith is not null)
            return ("session_conflict", "mesh_sequencer_conflict");
        if (sequencer is not null)
            return ("sequencer", sequencer.Reason);
        if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
            return ("electing", acquisitionReason);
        if (sequencerId is not null)
            return ("follower", Gate.Current.Certificate is null ? Gate.Current.Reason : null);
        return Settled(now) ? ("electing", acquisitionReason ?? electionReason) : ("discovering", "mesh_election_settling");
    }

    internal ImmutableArray<MeshHeartbeatClaims> HeardClaims() =>
        [.. heard.Values.Select(entry => entry.Claims).OrderBy(claims => claims.Node.NodeId)];

    internal ImmutableArray<MeshMember> Members() => members.Snapshot();

    void ObserveDialRound(DateTimeOffset now)
    {
        // With no dial-round input, the round counts as settled at start. A round that reports
        // unsettled again clears the anchor, so a later settle restarts the window.
        if (inputs.DialRoundSettled is null)
            dialRoundSettledAt ??= startedAt;
        else if (!SafeRead(inputs.DialRoundSettled, true))
            dialRoundSettledAt = null;
        else
            dialRoundSettledAt ??= now;
    }

    /// <summary>
    /// Whether the election may decide. The stability window runs from the later of
    /// node start, the end of the discovery dial round, and the last join — so a
    /// round that completes at a different offset for every node still converges.
    /// </summary>
    bool Settled(DateTimeOffset now)
    {
        if (now - startedAt >= options.MaximumElectionSettle)
            return true;
        if (dialRoundSettledAt is not { } settled)
            return false;
        var anchor = Later(Later(startedAt, settled), lastJoinedAt ?? startedAt);
        // For example, with a 5 s settle, a start at 0 s, a dial round done at 3 s and a last join
        // at 4 s, the election may decide from 9 s. MaximumElectionSettle caps that wait
        // regardless of joins.
        return now - anchor >= options.ElectionSettle;
    }

    /// <summary>The missing voters of the running acquisition, named for the status.</summary>
    internal ImmutableArray<Guid> AcquisitionMissing => acquisitionMissing;
    internal string? AcquisitionReason => acquisitionReason;

    /// <summary>
    /// Decide whether this node should stand — every member computes the same
    /// candidate from the same heard claims.
    /// </summary>
    void RunElection(DateTimeOffset now)
    {
        if (pendingTakeover is { } succession)
        {
            // A pending takeover acquires directly, without standing in the election.
            if (lastAcquisitionStart is not { } begun || now - begun >= options.RetransmitInterval)
                BeginAcquisition(now, succession.TakeoverId);
            return;
        }

        ObserveDialRound(now);
        if (!Settled(now))
        {
            electionReason = "mesh_election_settling";
            return;
        }
        if (conflictWith is not null)
        {
            electionReason = "mesh_sequencer_conflict";
            return;
        }
        if (latched)
            return;
        // Any live member in hard stop blocks the election for everyone, and latched members are
        // also left out of the candidates below.
        if (heard.Values.Any(entry => entry.Claims.HardStopLatched && members.IsAlive(entry.Claims.Node.NodeId)))
        {
            electionReason = "mesh_hard_stop_latched";
            return;
        }
        // The promised term says who may run: the standing sequencer first, then
        // the node that won the last round, until either vanishes from the set.
        if (sequencerId is { } standing && (standing == local.NodeId || members.IsAlive(standing)))
            return;
        if (record.LeaderNodeId is { } prior && prior != local.NodeId
            && members.IsAlive(prior))
        {
            electionReason = "mesh_awaiting_sequencer";
            return;
        }

        var candidate = MeshElection.Best(
            heard.Values
                .Where(entry => members.IsAlive(entry.Claims.Node.NodeId) && !entry.Claims.HardStopLatched)
                .Select(entry => new MeshElection.Candidate(
                    entry.Claims.Node.NodeId,
                    entry.Claims.HasSourceTenure,
                    entry.Claims.HasHardwareIo,
                    entry.Claims.CpuScore))
                .Append(new MeshElection.Candidate(
                    local.NodeId,
                    SafeRead(inputs.HasSourceTenure, false),
                    SafeRead(inputs.HasHardwareIo, false),
                    ValidScore(SafeRead(inputs.CpuScore, (double?)null)))));
        if (candidate?.NodeId != local.NodeId)
        {
            electionReason = "mesh_awaiting_sequencer";
            return;
        }

        if (lastAcquisitionStart is not { } last || now - last >= options.RetransmitInterval)
        {
            electionReason = null;
            BeginAcquisition(now, null);
        }
    }

    /// <summary>The required set as this node sees it now, and until when a member
    /// outside it may still hold authority.</summary>
    (ImmutableArray<MeshRequiredMember> Set, DateTimeOffset? Expiry) RequiredSetNow(DateTimeOffset now)
    {
        var set = new Dictionary<Guid, string>();

        void Add(Guid node, string fingerprint) => set.TryAdd(node, fingerprint);

        string AuthorityFingerprint(Guid node, string fallback) =>
            heard.TryGetValue(node, out var entry) && members.IsAlive(node)
                ? entry.Claims.Node.CertificateFingerprint
                : fallback;

        // The set starts from current hardware claims, then adds enrolled hardware, then carries
        // over the recorded set. TryAdd keeps the first fingerprint seen for a node.
        if (SafeRead(inputs.HasHardwareIo, false))
            Add(local.NodeId, local.CertificateFingerprint);
        foreach (var entry in heard.Values.Where(entry => entry.Claims.HasHardwareIo && members.IsAlive(entry.Claims.Node.NodeId)))
            Add(entry.Claims.Node.NodeId, entry.Claims.Node.CertificateFingerprint);
        // Enrolled hardware stays required even while unreachable; a live member's
        // heard fingerprint is preferred over the enrolled one.
        foreach (var enrolled in SafeRead(inputs.EnrolledHardware, ImmutableArray<MeshRequiredMember>.Empty))
        {
            if (enrolled is null || !enrolled.IsWellFormed)
                continue;
            Add(enrolled.NodeId, AuthorityFingerprint(enrolled.NodeId, enrolled.CertificateFingerprint));
        }

        DateTimeOffset? wait = null;
        foreach (var member in record.RequiredSet)
        {
            // A recorded member that is live, or the local node, is kept. The local node is kept
            // only while it still has hardware.
            if (member.NodeId == local.NodeId || members.IsAlive(member.NodeId))
            {
                if (member.NodeId != local.NodeId || SafeRead(inputs.HasHardwareIo, false))
                    Add(member.NodeId, AuthorityFingerprint(member.NodeId, member.CertificateFingerprint));
                continue;
            }
            // Gone: left out of the set, but noted for as long as the last certificate
            // may still authorize it.
            if (MayStillAuthorizeUntil(member.NodeId) is { } until && until > now)
                wait = Later(wait, until);
        }

        foreach (var entry in heard.Values.Where(entry => entry.Claims.CertificateTerm.HasValue && !members.IsAlive(entry.Claims.Node.NodeId)))
        {
            var until = entry.HeardAtUtc + options.CertificateLifetime + options.ClockSkewMargin;
            if (until > now && !set.ContainsKey(entry.Claims.Node.NodeId))
                wait = Later(wait, until);
        }

        return (MeshRequiredSets.Canonical(set.Select(pair => new MeshRequiredMember(pair.Key, pair.Value))), wait);
    }

    DateTimeOffset? MayStillAuthorizeUntil(Guid node)
    {
        if (record.LastCertificate is not { } certificate || record.LastCertificateLocalExpiryUtc is not { } expiry)
            return null;
        return certificate.RequiredSet.Any(member => member.NodeId == node)
            ? SaturatingAdd(expiry, options.ClockSkewMargin)
            : null;
    }

    static DateTimeOffset Later(DateTimeOffset? held, DateTimeOffset next) => held is { } value && value > next ? value : next;

    /// <summary>
    /// The addition clamps to MaxValue rather than throwing on a far-future expiry or a huge
    /// lifetime.
    /// </summary>
    static DateTimeOffset SaturatingAdd(DateTimeOffset at, TimeSpan by) =>
        at.UtcTicks <= DateTimeOffset.MaxValue.UtcTicks - by.Ticks ? at + by : DateTimeOffset.MaxValue;

    /// <summary>
    /// Start a term acquisition. The required set freezes here and the round's
    /// digest is what every vote answer and install is bound to: a set that changes
    /// mid-round restarts the round at a higher term against the set as it then is.
    /// </summary>
    void BeginAcquisition(DateTimeOffset now, Guid? takeoverId)
    {
        // The set is frozen once per round. The wait bound also returned here is not used by the
        // acquisition.
        var (frozenSet, _) = RequiredSetNow(now);
        // The voters are the frozen set, this node, and every live member heard.
        var candidates = frozenSet.Select(member => member.NodeId)
            .Append(local.NodeId)
            .Concat(heard.Keys.Where(members.IsAlive))
            .Distinct();
        acquisition.BeginProbe(
            candidates,
            frozenSet,
            Guid.NewGuid(),
            now,
            takeoverId);
        lastAcquisitionStart = now;

        // This node is one of its own voters and answers with its recorded promise.
        acquisition.RecordProbeAck(
            local.NodeId,
            new MeshTermProbeAck(
                acquisition.InFlightNonce,
                record.Term,
                record.LeaderNodeId,
                record.RequiredSetDigest));

        SendAcquisitionRound(now);
        AdvanceAcquisition(now);
    }

    /// <summary>Drive any live acquisition once; returns whether it completed this beat.</summary>
    bool RunAcquisitionCore(DateTimeOffset now)
    {
        var (frozenSet, _) = RequiredSetNow(now);
        // The frozen digest is compared with the set recomputed now. A drift restarts the whole
        // round, so votes gathered against the old set are never mixed with the new one.
        if (acquisition.HasDrifted(MeshRequiredSets.Digest(frozenSet)))
        {
            // The required set moved since the round froze it: start over against the
            // set as it is now.
            BeginAcquisition(now, acquisition.TakeoverId);
            return acquisition.Phase == MeshTermPhase.Claimed;
        }

        // A timed-out round records who never answered and goes idle. RunElection or the
        // Reacquiring phase restarts it no sooner than one retransmit interval after the last
        // start.
        if (now - acquisition.StartedAtUtc > options.AcquisitionTimeout)
        {
            acquisitionMissing = acquisition.Missing;
            acquisitionReason = "mesh_term_acquisition_incomplete";
            acquisition.Reset();
            return false;
        }

        if (now - lastAcquisitionSend >= options.RetransmitInterval)
            SendAcquisitionRound(now);
        return acquisition.Phase == MeshTermPhase.Claimed;
    }

    /// <summary>Drive a term acquisition that owns its own candidacy.</summary>
    void RunAcquisition(DateTimeOffset now)
    {
        // The acquisition ends the moment another live member is sequencing, unless
        // it is a takeover's.
        if (sequencerId is { } standing && standing != local.NodeId && members.IsAlive(standing)
            && acquisition.TakeoverId is null)
        {
            acquisition.Reset();
            return;
        }

        if (RunAcquisitionCore(now))
            OnTermClaimed(now);
    }

    void SendAcquisitionRound(DateTimeOffset now)
    {
        lastAcquisitionSend = now;
        foreach (var peer in acquisition.Missing.Where(node => node != local.NodeId))
        {
            if (acquisition.Phase == MeshTermPhase.Probing)
                SendAuthority(peer, new MeshTermProbe(acquisition.InFlightNonce, local.NodeId, acquisition.FrozenDigest));
            else if (acquisition.Phase == MeshTermPhase.Claiming)
                SendAuthority(peer, new MeshTermClaim(
                    acquisition.InFlightNonce,
                    acquisition.InFlightTerm,
                    local.NodeId,
                    acquisition.FrozenDigest,
                    acquisition.FrozenRequiredSet,
                    acquisition.TakeoverId));
        }
    }

    void AdvanceAcquisition(DateTimeOffset now)
    {
        if (acquisition.IsProbeComplete)
        {
            // A proposed term of zero means the term cannot climb above the highest answer. The
            // acquisition parks at the ceiling instead of wrapping.
            var term = acquisition.ProposeTerm(record.Term);
            if (term == 0)
            {
                // The term cannot climb further; the mesh stays up, only issuance stops.
                acquisition.NoteAtCeiling();
                acquisitionReason = "mesh_term_at_ceiling";
                return;
            }

            acquisition.BeginClaim(term, Guid.NewGuid());
            // This node promises its own claim first, like any other voter.
            var ownClaim = new MeshTermClaim(
                acquisition.InFlightNonce,
                term,
                local.NodeId,
                acquisition.FrozenDigest,
                acquisition.FrozenRequiredSet,
                acquisition.TakeoverId);
            // The candidate's own vote goes through RespondToClaim, which persists the promise
            // before any claim is sent. If that persist or check fails, nothing goes out.
            var ownAck = RespondToClaim(ownClaim, local.NodeId, now);
            acquisition.RecordClaimAck(local.NodeId, ownAck);
            if (!ownAck.Accepted)
            {
                acquisitionReason = ownAck.Reason;
                return;
            }

            SendAcquisitionRound(now);
        }

        if (acquisition.Phase == MeshTermPhase.Claimed)
            OnTermClaimed(now);
    }

    /// <summary>
    /// The claimed term, frozen set, takeover id and term set are copied out before Reset because
    /// Reset clears the acquisition. A reused sequencer adopts the new term in place and keeps its
    /// session id and takeover id. A fresh one goes through BecomeSequencer.
    /// </summary>
    void OnTermClaimed(DateTimeOffset now)
    {
        // Every value the branch needs, drawn from the acquisition before reset. The
        // frozen required set and the takeover id are what the new sequencer must
        // install and mint under — rereading them would let a peer that drifted since
        // the claim change what is being installed under an already-won term.
        var claimed = acquisition.ClaimedTerm;
        // The set installed and minted under is the one frozen when the round began, not the set
        // as it is now. Every voter promised against this set's digest, and an install carrying
        // any other digest would be refused as mesh_required_set_mismatch.
        var leaseSet = acquisition.FrozenRequiredSet;
        var takeoverId = acquisition.TakeoverId;
        var termSet = acquisition.TermSet;
        acquisition.Reset();
        acquisitionReason = null;
        acquisitionMissing = ImmutableArray<Guid>.Empty;

        if (sequencer is not null)
        {
            // Already sequencing: adopt the new term and install it afresh.
            sequencer.AdoptTerm(this, claimed, leaseSet, termSet, now);
            return;
        }
        BecomeSequencer(claimed, leaseSet, termSet, takeoverId, now);
    }

    void ReceiveAuthority(MeshNodeIdentity from, MeshSignedClaim claim, DateTimeOffset now)
    {
        // The fingerprint has to be the one heard in this member's heartbeats, or a
        // claim could ask to be verified against whatever certificate it names.
        if (claim.SignerFingerprint != from.CertificateFingerprint)
        {
            Refuse("mesh_claim_signer_unknown");
            return;
        }

        string? openReason;
        switch (claim.Kind)
        {
            case var caseKind when caseKind == MeshTermProbe.ClaimKind:
                if (MeshClaims.TryOpen<MeshTermProbe>(claim, from.NodeId, peers, out var probe, out openReason))
                {
                    if (probe!.CandidateNodeId != from.NodeId)
                    {
                        openReason = "mesh_sender_identity_mismatch";
                        break;
                    }
                    if (storeFailure is not null)
                        return;
                    // Answer with whatever is recorded, whatever the candidate's term.
                    SendAuthority(from.NodeId, new MeshTermProbeAck(
                        probe.Nonce,
                        record.Term,
                        record.LeaderNodeId,
                        record.RequiredSetDigest));
                    return;
                }
                break;

            case var caseKind when caseKind == MeshTermProbeAck.ClaimKind:
                if (MeshClaims.TryOpen<MeshTermProbeAck>(claim, from.NodeId, peers, out var probeAck, out openReason))
                {
                    if (acquisition.RecordProbeAck(from.NodeId, probeAck!) is null)
                        AdvanceAcquisition(now);
                    return;
                }
                break;

            case var caseKind when caseKind == MeshTermClaim.ClaimKind:
                if (MeshClaims.TryOpen<MeshTermClaim>(claim, from.NodeId, peers, out var termClaim, out openReason))
                {
                    SendAuthority(from.NodeId, RespondToClaim(termClaim!, from.NodeId, now));
                    return;
                }
                break;

            case var caseKind when caseKind == MeshTermClaimAck.ClaimKind:
                if (MeshClaims.TryOpen<MeshTermClaimAck>(claim, from.NodeId, peers, out var termAck, out openReason))
                {
                    var fenced = acquisition.RecordClaimAck(from.NodeId, termAck!);
                    if (!termAck!.Accepted && fenced == termAck.Reason)
                        acquisitionReason = termAck.Reason;
                    if (acquisition.Phase == MeshTermPhase.Claimed)
                        OnTermClaimed(now);
                    return;
                }
                break;

            case var caseKind when caseKind == MeshOperateInstall.ClaimKind:
                if (MeshClaims.TryOpen<MeshOperateInstall>(claim, from.NodeId, peers, out var install, out openReason))
                {
                    SendAuthority(from.NodeId, OnInstall(install!, from, now));
                    return;
                }
                break;

            case var caseKind when caseKind == MeshOperateInstallAck.ClaimKind:
                if (MeshClaims.TryOpen<MeshOperateInstallAck>(claim, from.NodeId, peers, out var installAck, out openReason))
                {
                    sequencer?.OnInstallAck(this, from.NodeId, installAck!, now);
                    return;
                }
                break;

            case var caseKind when caseKind == MeshOperateFinalize.ClaimKind:
                if (MeshClaims.TryOpen<MeshOperateFinalize>(claim, from.NodeId, peers, out var finalize, out openReason))
                {
                    if (OnFinalize(finalize!.Certificate, from, now) is { } finalizeAck)
                        SendAuthority(from.NodeId, finalizeAck);
                    return;
                }
                break;

            case var caseKind when caseKind == MeshOperateFinalizeAck.ClaimKind:
                if (MeshClaims.TryOpen<MeshOperateFinalizeAck>(claim, from.NodeId, peers, out var receivedFinalizeAck, out openReason))
                {
                    sequencer?.OnFinalizeAck(from.NodeId, receivedFinalizeAck!);
                    return;
                }
                break;

            case var caseKind when caseKind == MeshOperateDeactivate.ClaimKind:
                if (MeshClaims.TryOpen<MeshOperateDeactivate>(claim, from.NodeId, peers, out var deactivate, out openReason))
                {
                    SendAuthority(from.NodeId, OnDeactivate(deactivate!, from.NodeId, now));
                    return;
                }
                break;

            case var caseKind when caseKind == MeshOperateDeactivateAck.ClaimKind:
                if (MeshClaims.TryOpen<MeshOperateDeactivateAck>(claim, from.NodeId, peers, out var deactivateAck, out openReason))
                {
                    sequencer?.OnDeactivateAck(from.NodeId, deactivateAck!);
                    return;
                }
                break;

            case var caseKind when caseKind == MeshTakeoverRecord.ClaimKind:
                if (MeshClaims.TryOpen<MeshTakeoverRecord>(claim, from.NodeId, peers, out var notice, out openReason))
                {
                    OnTakeoverNotice(notice!, from, now);
                    return;
                }
                break;

            default:
                return;
        }
        Refuse(openReason ?? "mesh_message_malformed");
    }

    /// <summary>
    /// Answer a term claim: a repeat of the recorded promise is accepted again, a claim at
    /// or below the recorded term is refused, and a higher one is persisted before it is
    /// accepted. Every refusal names the recorded term.
    /// </summary>
    MeshTermClaimAck RespondToClaim(MeshTermClaim claim, Guid from, DateTimeOffset now)
    {
        MeshTermClaimAck Refused(string reason) => new(
            claim.Nonce,
            claim.Term,
            claim.RequiredSetDigest,
            false,
            reason,
            record.Term);

        if (storeFailure is not null)
            return Refused("mesh_term_binding_not_persisted");
        if (claim.LeaderNodeId != from)
            return Refused("mesh_sender_identity_mismatch");
        if (MeshRequiredSets.Digest(claim.RequiredSet) != claim.RequiredSetDigest)
            return Refused("mesh_required_set_mismatch");

        // A repeat of the exact recorded promise (same term, leader and digest) is accepted
        // without persisting again. A retransmitted claim, or this node's own claim heard back,
        // therefore stays idempotent.
        if (claim.Term == record.Term && claim.LeaderNodeId == record.LeaderNodeId
            && claim.RequiredSetDigest == record.RequiredSetDigest)
            return new MeshTermClaimAck(claim.Nonce, claim.Term, claim.RequiredSetDigest, true, null, record.Term);
        // Equal term with a different leader or digest lands here and is refused. Two candidates
        // can never both hold a promise for the same term from one voter.
        if (claim.Term <= record.Term)
            return Refused("mesh_term_superseded");

        // The promise is written to the store before the accepting ack is built. A voter that
        // restarts after answering still refuses a lower or equal term.
        if (!Persist(record with
        {
            Term = claim.Term,
            LeaderNodeId = claim.LeaderNodeId,
            RequiredSetDigest = claim.RequiredSetDigest,
            RequiredSet = MeshRequiredSets.Canonical(claim.RequiredSet),
        }))
            return Refused("mesh_term_binding_not_persisted");

        // OnPromised runs only after the promise is durable. It withdraws or drops anything older
        // than the promised term.
        OnPromised(claim, now);
        return new MeshTermClaimAck(claim.Nonce, claim.Term, claim.RequiredSetDigest, true, null, record.Term);
    }

    void OnPromised(MeshTermClaim claim, DateTimeOffset now)
    {
        // A held certificate under a lower term is an authority this member has
        // promised to move past, and an install under a lower term is one it can no
        // longer finalize, so the successor has to install its own.
        if (Gate.Current.Certificate is { } held && held.Term < claim.Term)
            WithdrawCertificate("mesh_term_stale", now);
        if (installed is { } stale && stale.Term < claim.Term)
            installed = null;

        // Any other standing is over when a higher term is promised; a promise that
        // carries a takeover's id names the takeover as the reason.
        if (claim.LeaderNodeId == local.NodeId)
            return;
        // A node that promised someone else's higher term can no longer sequence under its lower
        // one.
        if (sequencer is { } at && at.Term < claim.Term)
            StepDown(claim.TakeoverId is null ? "mesh_term_stale" : "mesh_displaced_by_takeover", now);
        // A round of this node's own is superseded by the higher promise.
        if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
            acquisition.NoteClaimSuperseded(claim.Term);
    }

    void OnPrimaryLost(Guid node, DateTimeOffset now, string reason)
    {
        // The name comes from the last heartbeat if it was this node's, else the bare id, for the
        // event detail.
        var name = lastSequencerClaims?.Node.NodeId == node ? lastSequencerClaims.Node.NodeName : node.ToString("D");
        sequencerId = null;
        sequencerTerm = 0;
        if (latched)
            return;
        // Under re-home mode, the loss only clears the followed sequencer, and the next election
        // tick acquires a higher term. Otherwise the node latches a hard stop, which blocks
        // elections and any install without a takeover id.
        if (MeshFailover.OnPrimaryLost(options.SequencerRehomeOnPrimaryLoss) == MeshFailoverAction.RehomeSequencer)
        {
            // Re-home: the election runs again as an ordinary acquisition at a higher term.
            rehomeFrom = node;
            electionReason = null;
            return;
        }
        EngageHardStop($"mesh_primary_lost: {name} ({reason})", now, "mesh_failover_hard_stop");
    }

    /// <summary>
    /// The session-conflict's standing condition, re-derived from the heard claims each
    /// beat the way the clock master's is — so it clears the moment the other sequencer
    /// stops being alive rather than waiting for a heartbeat that names it.
    /// </summary>
    void EvaluateSessionConflict(DateTimeOffset now)
    {
        // A conflict exists only while this node itself has source tenure and another live member
        // does too. The lowest node id is named, so every node reports the same peer.
        var other = SafeRead(inputs.HasSourceTenure, false)
            ? heard.Values
                .Where(entry => entry.Claims.HasSourceTenure && members.IsAlive(entry.Claims.Node.NodeId))
                .Select(entry => entry.Claims.Node)
                .OrderBy(node => node.NodeId)
                .FirstOrDefault()
            : null;

        // On entering conflict, this node drops every form of authority: sequencer role, running
        // acquisition, accepted install and published certificate. Installs are also refused while
        // the conflict lasts.
        if (other is not null && conflictWith is null)
        {
            conflictWith = other.NodeId;
            StepDown("mesh_sequencer_conflict", now);
            if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
                acquisition.Reset();
            installed = null;
            WithdrawCertificate("mesh_sequencer_conflict", now);
            Raise(
                MeshAuthorityEventKind.SessionConflict,
                now,
                $"mesh_sequencer_conflict: {other.NodeName} ({other.NodeId:D}) also runs a session of this layout");
            return;
        }
        if (other is null && conflictWith is { } ended)
        {
            conflictWith = null;
            electionReason = null;
            Raise(MeshAuthorityEventKind.SessionConflictCleared, now, $"the session conflict with {ended:D} ended");
        }
    }

    void EngageHardStop(string detail, DateTimeOffset now, string latchAs)
    {
        latched = true;
        latchReason = latchAs;
        latchedAt = now;
        layoutStopOutcome = null;
        installed = null;
        if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
            acquisition.Reset();
        WithdrawCertificate(latchAs, now);
        Raise(MeshAuthorityEventKind.HardStopEngaged, now, detail);
    }

    void ClearLatch(string detail, DateTimeOffset now)
    {
        if (!latched)
            return;
        latched = false;
        latchReason = null;
        latchedAt = null;
        Raise(MeshAuthorityEventKind.HardStopCleared, now, detail);
    }

    /// <summary>
    /// Recorded for the status once the host has said what it did about the layout;
    /// without a reason it reads as "stopped".
    /// </summary>
    internal void RecordLayoutStopOutcome(string? reason) => layoutStopOutcome = reason ?? "stopped";

    internal string? RestartMesh(string operatorName, DateTimeOffset now)
    {
        lastNow = now;
        if (!latched)
            return "mesh_not_latched";
        var who = string.IsNullOrWhiteSpace(operatorName) ? "an operator" : operatorName.Trim();
        ClearLatch($"restarted by {who}", now);
        return null;
    }

    /// <summary>
    /// The clock master is gone: elect a replacement among the live members, or leave
    /// the role empty, as the failover mode says.
    /// </summary>
    void OnClockMasterLost(Guid node, DateTimeOffset now)
    {
        if (MeshFailover.OnClockMasterLost(options.ClockFailoverMode) == MeshFailoverAction.ElectClockMaster)
        {
            var replacement = MeshElection.BestClockMaster(
                heard.Values
                    .Where(entry => entry.Claims.Node.NodeId != node && members.IsAlive(entry.Claims.Node.NodeId))
                    .Select(entry => new MeshElection.Candidate(entry.Claims.Node.NodeId, false, false, entry.Claims.CpuScore))
                    .Append(new MeshElection.Candidate(
                        local.NodeId,
                        false,
                        false,
                        ValidScore(SafeRead(inputs.CpuScore, (double?)null)))));

            SetClockMaster(replacement, now, $"elected after {node:D} was lost");
            return;
        }

        SetClockMaster(null, now, "mesh_clock_master_lost");
    }

    /// <summary>
    /// Each beat: the sequencer takes the role when nobody live holds it; any other node
    /// follows whoever the sequencer's heard claims name. Re-derived rather than stored.
    /// </summary>
    void RunClockMaster(DateTimeOffset now)
    {
        if (sequencer is not null)
        {
            if (clockMaster is not { } held || (held != local.NodeId && !members.IsAlive(held)))
                SetClockMaster(local.NodeId, now, "sequencer");
            return;
        }
        // A follower takes the clock master only from the live followed sequencer's heard claims,
        // and only if the nominee is itself or alive.
        if (sequencerId is not { } leader || !heard.TryGetValue(leader, out var claims) || !members.IsAlive(leader))
            return;
        if (claims.Claims.ClockMasterNodeId is { } nominee && (nominee == local.NodeId || members.IsAlive(nominee)))
            SetClockMaster(nominee, now, "sequencer's word");
    }

    void SetClockMaster(Guid? node, DateTimeOffset now, string detail)
    {
        // Repeated assignments of the same holder raise no event.
        if (clockMaster == node)
            return;
        clockMaster = node;
        Raise(MeshAuthorityEventKind.ClockMasterChanged, now, $"{node?.ToString("D") ?? "none"}: {detail}");
    }

    /// <summary>
    /// The admissible takeover: validate the declaration, read the mesh's own belief
    /// about who is primary, persist the attributed record *before* force, and only
    /// then begin the higher-term acquisition whose immediate candidacy overrides
    /// standing tenure.
    /// </summary>
    internal MeshTakeoverResult Takeover(MeshTakeoverRequest request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        lastNow = now;

        if (!IsAuditText(request.OperatorName) || !IsAuditText(request.Statement)
            || (request.Attestation is not null && !IsAuditText(request.Attestation)))
            return new MeshTakeoverResult(false, "mesh_takeover_request_invalid", null);
        if (storeFailure is not null)
            return new MeshTakeoverResult(false, storeFailure, null);

        // The primary this takeover overrides — what the mesh believed at the moment
        // of the decision, which is what the audit record must say.
        var primary = conflictWith is { } conflicting && heard.TryGetValue(conflicting, out var conflictHeard)
            ? conflictHeard.Claims
            : lastSequencerClaims;
        var context = new TakeoverContext(request, primary, now);

        // A node already sequencing has nothing to take over.
        if (sequencer is not null)
            return Refuse("mesh_takeover_already_primary", context);
        if (primary is null)
            return Refuse("mesh_takeover_no_primary_known", context);

        var store = SafeRead(inputs.StoreGeneration, (MeshStoreGeneration?)null);

        // Without a store generation on both sides the loss cannot be ruled out; the
        // override then needs the operator to accept and attest it.
        string? gap =
            primary.StoreGeneration is { } expected && store is not null
                ? store.Generation == expected ? null : "mesh_takeover_store_generation_gap"
                : "mesh_takeover_store_generation_unknown";

        var outcome = "accepted";
        if (gap is not null)
        {
            if (!request.AcceptLoss)
                return Refuse(gap, context);
            if (string.IsNullOrWhiteSpace(request.Attestation))
                return Refuse("mesh_takeover_attestation_required", context);
            outcome = "accepted_with_attested_loss";
        }

        var record = RecordTakeover(
            outcome,
            null,
            outcome == "accepted_with_attested_loss" ? request.Attestation : null,
            context);

        // Persist the decision before anything is sent on its strength — the same order
        // the promise is kept in — so a machine that dies mid-override still names the
        // override when it is read back, and an audit that cannot be written is the same
        // as one that was not.
        try
        {
            this.store.AppendTakeoverAudit(record);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            return new MeshTakeoverResult(false, "mesh_takeover_audit_not_persisted", null);
        }

        pendingTakeover = record;
        lastTakeover = record;
        ClearLatch($"takeover {record.TakeoverId:D} by {request.OperatorName}", now);
        Raise(MeshAuthorityEventKind.Takeover, now, $"{outcome}: {record.TakeoverId:D}");

        // The takeover acquires a higher term at once, carrying its id in the claim and
        // the install.
        acquisition.Reset();
        BeginAcquisition(now, record.TakeoverId);
        return new MeshTakeoverResult(true, null, record);
    }

    /// <summary>
    /// Audit text must be 1 to 500 characters, with no control characters and no leading or
    /// trailing whitespace. A log line therefore cannot be split or padded.
    /// </summary>
    static bool IsAuditText(string? value) =>
        value is { Length: >= 1 and <= 500 }
        && !value.Any(char.IsControl) && value.Trim().Length == value.Length;

    /// <summary>
    /// The takeover's acquisition completed: tell every member, and the displaced
    /// primary, and note which incarnation of the displaced primary has been told.
    /// </summary>
    void CompleteTakeover(MeshTakeoverRecord takeover, DateTimeOffset now)
    {
        pendingTakeover = null;
        var notify = members.Snapshot()
            .Where(member => member.Liveness != "left")
            .Select(member => member.Node.NodeId)
            .Concat(takeover.DisplacedNodeId is { } displaced ? [displaced] : [])
            .Where(node => node != local.NodeId)
            .Distinct()
            .Order();
        foreach (var node in notify)
            SendAuthority(node, takeover);

        // The displaced primary's current incarnation is noted only if it is alive. A later
        // restart under a new incarnation is told again through TellDisplacedIfBack.
        displacedNotifiedIncarnation = takeover.DisplacedNodeId is { } primary
                                       && heard.TryGetValue(primary, out var primaryHeard)
                                       && members.IsAlive(primary)
            ? primaryHeard.Claims.Node.Incarnation
            : null;
        Raise(MeshAuthorityEventKind.Takeover, now, $"completed: {takeover.TakeoverId:D}");
    }

    /// <summary>A displaced primary that reappears under a new incarnation is told of
    /// the takeover once.</summary>
    void TellDisplacedIfBack(MeshHeartbeatClaims claims)
    {
        // Only the successor of an admitted takeover that is still sequencing repeats the notice,
        // and at most once per incarnation of the displaced node.
        if (sequencer is not { } serving || lastTakeover is not { } takeover
            || takeover.SuccessorNodeId != local.NodeId || takeover.Outcome == "refused"
            || takeover.DisplacedNodeId != claims.Node.NodeId
            || displacedNotifiedIncarnation == claims.Node.Incarnation)
            return;

        displacedNotifiedIncarnation = claims.Node.Incarnation;
        SendAuthority(claims.Node.NodeId, takeover);
    }

    /// <summary>
    /// A takeover heard on the wire: a held latch clears, and the displaced primary
    /// records the notice and steps down.
    /// </summary>
    void OnTakeoverNotice(MeshTakeoverRecord notice, MeshNodeIdentity from, DateTimeOffset now)
    {
        // A notice must come from its own successor, and refused takeovers are never acted on. A
        // repeat of the last known takeover id is ignored.
        if (notice.SuccessorNodeId != from.NodeId || notice.Outcome == "refused")
        {
            Refuse("mesh_author_refused");
            return;
        }
        if (lastTakeover?.TakeoverId == notice.TakeoverId)
            return;

        lastTakeover = notice;
        if (latched)
            ClearLatch($"takeover {notice.TakeoverId:D} on {notice.SuccessorNodeName}", now);
        if (notice.DisplacedNodeId == local.NodeId)
        {
            displacement = notice;
            // The displaced node keeps its own copy of the notice in the audit, but a failed write
            // does not stop it stepping down.
            try
            {
                store.AppendTakeoverAudit(notice);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or InvalidDataException or ArgumentException)
            {
                // Recorded for a later reader; it cannot be worth the daemon.
            }

            if (sequencer is not null)
                StepDown("mesh_displaced_by_takeover", now);
            Raise(
                MeshAuthorityEventKind.Displaced,
                now,
                $"{notice.OperatorName} took over on {notice.SuccessorNodeName} at {notice.AtUtc:O}: {notice.Outcome}");
            return;
        }

        Raise(MeshAuthorityEventKind.Takeover, now, $"told: {notice.TakeoverId:D} on {notice.SuccessorNodeName}");
    }

    void Beat(DateTimeOffset now)
    {
        beat += 1;
        var claims = OwnClaims();
        var signed = MeshClaims.Sign(signer, claims);
        var ordered = GossipTargets();

        foreach (var target in ordered)
        {
            var piggyback = ImmutableArray.CreateBuilder<MeshSignedClaim>();
            piggyback.Add(signed);
            // Each gossip carries this node's claims plus up to PiggybackLimit of the freshest
            // live claims, excluding the target's own. Ties are broken by node id, so the choice
            // is deterministic.
            foreach (var entry in heard.Values
                .Where(entry => entry.Claims.Node.NodeId != target && members.IsAlive(entry.Claims.Node.NodeId))
                .OrderByDescending(entry => entry.HeardAtUtc)
                .ThenBy(entry => entry.Claims.Node.NodeId)
                .Take(options.PiggybackLimit))
            {
                piggyback.Add(entry.Signed);
            }

            Send(target, new MeshGossip(piggyback.ToImmutable()));
        }
    }

    MeshHeartbeatClaims OwnClaims()
    {
        var store = SafeRead(inputs.StoreGeneration, (MeshStoreGeneration?)null);
        var gate = Gate.Current;
        return new MeshHeartbeatClaims(
            local,
            beat,
            CurrentSessionId(),
            SafeRead(inputs.LayoutId, (Guid?)null),
            SafeRead(inputs.HasSourceTenure, false),
            SafeRead(inputs.HasHardwareIo, false),
            ValidScore(SafeRead(inputs.CpuScore, (double?)null)),
            sequencerId,
            sequencerId is null ? 0 : sequencerTerm,
            sequencer is not null,
            record.Term,
            record.LeaderNodeId,
            gate.Certificate?.Term,
            gate.Certificate?.Generation,
            clockMaster,
            latched,
            store?.Generation,
            store?.CommittedAtUtc,
            store?.IsReplica ?? false);
    }

    /// <summary>
    /// A NaN, infinite or negative score is reported as no score.
    /// </summary>
    static double? ValidScore(double? score) =>
        score is { } value && double.IsFinite(value) && value >= 0 ? value : null;

    /// <summary>A reader's failure is a reading and no more — the node it is read for keeps running.</summary>
    static T SafeRead<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    ImmutableArray<Guid> GossipTargets()
    {
        var all = members.Snapshot()
            .Where(member => member.Liveness != "left")
            .Select(member => member.Node.NodeId)
            .Concat(SafeRead(inputs.Seeds, (IReadOnlyCollection<Guid>)[]))
            .Where(node => node != local.NodeId && node != Guid.Empty)
            .Distinct()
            .Order()
            .ToArray();

        var targets = new List<Guid>();
        // The sequencer gossips to every known member each beat. Others send to the sequencer plus
        // a fanout.
        if (sequencer is not null)
            return [.. all];

        // Everyone still gossips to the sequencer, so it always knows the whole heard set.
        if (sequencerId is { } follow && follow != local.NodeId && all.Contains(follow))
            targets.Add(follow);

        // Then a fanout drawn round-robin over shuffled orderings, so each member is
        // expected to be visited within about ceil(n / fanout) beats and accepted
        // gossip still reaches everyone.
        var pool = all.Where(node => !targets.Contains(node)).ToArray();
        // The ordering is reshuffled whenever the pool changes, and again after each full pass.
        // The shuffle is seeded from the node id, so runs repeat for a given node.
        if (!roundRobin.ToHashSet().SetEquals(pool))
        {
            roundRobin.Clear();
            roundRobin.AddRange(pool.OrderBy(_ => shuffle.Next()));
            roundRobinIndex = 0;
        }
        // For example, with 10 peers and a fanout of 3, every peer is visited within 4 beats of a
        // pass.
        for (var i = 0; i < Math.Min(options.GossipFanout, roundRobin.Count); i++)
        {
            if (roundRobinIndex >= roundRobin.Count)
            {
                var reshuffle = roundRobin.ToArray();
                roundRobin.Clear();
                roundRobin.AddRange(reshuffle.OrderBy(_ => shuffle.Next()));
                roundRobinIndex = 0;
            }

            targets.Add(roundRobin[roundRobinIndex++]);
        }
        return [.. targets.Distinct()];
    }

    void ReceiveGossip(MeshNodeIdentity from, MeshGossip gossip, DateTimeOffset now)
    {
        foreach (var signed in gossip.Heartbeats)
        {
            var peeked = MeshClaims.Peek<MeshHeartbeatClaims>(signed);
            if (peeked is null)
            {
                Refuse("mesh_message_malformed");
                continue;
            }
            var node = peeked.Node;
            if (node.NodeId == local.NodeId)
                continue;

            // Stale or repeated beats of the same incarnation are skipped before the signature
            // check, so relayed duplicates cost nothing. A new incarnation always passes.
            if (heard.TryGetValue(node.NodeId, out var held)
                && held.Claims.Node.Incarnation == node.Incarnation
                && peeked.Beat <= held.Claims.Beat)
                continue;

            // The claims read alone name who they are about, not who signed them, so the
            // signature is checked against the fingerprint the claims carry.
            if (signed.SignerFingerprint != node.CertificateFingerprint)
            {
                Refuse("mesh_claim_signer_unknown");
                continue;
            }
            if (!MeshClaims.TryOpen<MeshHeartbeatClaims>(signed, node.NodeId, peers, out var claims, out var reason))
            {
                Refuse(reason!);
                continue;
            }

            var change = members.ObserveHeartbeat(claims!.Node, claims.Beat, now);
            // Beats the member table ignores (this node's own, or stale) are not stored as heard.
            if (change is MeshMemberChange.Self or MeshMemberChange.Stale)
                continue;
            if (change == MeshMemberChange.Joined)
                lastJoinedAt = now;
            heard[node.NodeId] = new HeardClaim(claims, signed, now);
            OnClaims(claims, change, now);
        }
    }

    void Sweep(DateTimeOffset now)
    {
        foreach (var loss in members.Prune(now))
            OnMemberGone(loss.Node.NodeId, now, loss.Reason);
    }

    /// <summary>
    /// A member's fresh heartbeat: meet a rival sequencer, follow a sequencer at or above
    /// the promised term, and forget what a restarted member held.
    /// </summary>
    void OnClaims(MeshHeartbeatClaims claims, MeshMemberChange change, DateTimeOffset now)
    {
        var met = false;
        if (sequencer is { } running && claims.IsSequencer && claims.Node.NodeId != local.NodeId && !latched)
            met = MeetSequencer(running, claims, now);
        // A member that promised a higher term to another node (its own candidacy, begun before
        // this node's claims reached it) never follows this term: reacquire above its promise.
        else if (sequencer is { } held && claims.Node.NodeId != local.NodeId && !latched
            && claims.PromisedTerm > held.Term && claims.PromisedLeaderNodeId != local.NodeId)
            StartReacquire(now);

        // A rival's term is followed only at or above this node's promise, so a stale sequencer
        // heartbeat cannot pull a node backward.
        if (!met && conflictWith is null && claims.IsSequencer
            && claims.SequencerTerm >= record.Term && claims.Node.NodeId != local.NodeId)
        {
            if (sequencer is { } standing && standing.Term < claims.SequencerTerm)
                StepDown("mesh_term_stale", now);
            // A new sequencer is adopted only for a strictly higher term, or the same term from
            // the one already noted. Equal-term rivals do not flip the followed node.
            if (sequencer is null
                && (sequencerId is not { } noted
                    || claims.SequencerTerm > sequencerTerm
                    || (claims.SequencerTerm == sequencerTerm && claims.Node.NodeId == noted)))
                Follow(claims, now);
        }

        if (claims.Node.NodeId == sequencerId)
            lastSequencerClaims = claims;
        if (change == MeshMemberChange.Restarted)
            sequencer?.OnMemberGone(claims.Node.NodeId, now);
        // A followed sequencer that restarted and no longer claims the role is treated as lost,
        // which can trigger failover.
        if (change == MeshMemberChange.Restarted && claims.Node.NodeId == sequencerId
            && !claims.IsSequencer && sequencer is null)
            OnMemberGone(claims.Node.NodeId, now, "mesh_node_restarted");
        sequencer?.OnMemberClaims(this, claims, now);
        TellDisplacedIfBack(claims);
    }

    /// <summary>Another live member claims to sequence while this node does: the merge
    /// rule decides whether this node keeps the role, yields it, or is in conflict.</summary>
    bool MeetSequencer(SequencerState running, MeshHeartbeatClaims claims, DateTimeOffset now)
    {
        var mine = new MeshElection.Candidate(
            local.NodeId,
            SafeRead(inputs.HasSourceTenure, false),
            SafeRead(inputs.HasHardwareIo, false),
            ValidScore(SafeRead(inputs.CpuScore, (double?)null)));
        var theirs = new MeshElection.Candidate(
            claims.Node.NodeId,
            claims.HasSourceTenure,
            claims.HasHardwareIo,
            claims.CpuScore);

        switch (MeshElection.Meet(mine, running.Term, theirs, claims.SequencerTerm))
        {
            case MeshMergeOutcome.Keep:
                // A kept role at an equal or higher rival term reacquires above both, so the rival
                // steps down on the promise. Skipped if a reacquisition is already under way.
                if (claims.SequencerTerm >= running.Term && running.Phase != SequencerPhase.Reacquiring)
                {
                    Raise(MeshAuthorityEventKind.SequencersMerged, now, $"mesh_sequencers_merged: {claims.Node.NodeName} ({claims.Node.NodeId:D}) at term {claims.SequencerTerm}");
                    // Reacquire at a higher term so the merged mesh has one sequencer.
                    StartReacquire(now);
                }

                return true;

            // Yielding withdraws the certificate before stepping down, so the gate closes even
            // though StepDown does not touch it.
            case MeshMergeOutcome.Yield:
                WithdrawCertificate("mesh_sequencer_yielded", now);
                StepDown("mesh_sequencer_yielded", now);
                return false;

            default:
                EvaluateSessionConflict(now);
                return true;
        }
    }

    void Follow(MeshHeartbeatClaims claims, DateTimeOffset now)
    {
        var changed =
            sequencerId != claims.Node.NodeId
            || sequencerTerm != claims.SequencerTerm;
        sequencerId = claims.Node.NodeId;
        sequencerTerm = claims.SequencerTerm;
        followedSessionId = claims.MeshSessionId;
        lastSequencerClaims = claims;

        // Following a sequencer ends any acquisition this node was running.
        if (acquisition.Phase is MeshTermPhase.Probing or MeshTermPhase.Claiming)
        {
            acquisition.Reset();
            acquisitionReason = null;
        }
        if (changed)
            electionReason = null;
        if (claims.MeshSessionId is { } live && record.MeshSessionId != live)
            Persist(record with { MeshSessionId = live });
    }

    /// <summary>Re-read each tick from the followed sequencer's heard claims, so a
    /// sequencer that stopped sequencing is no longer followed.</summary>
    void RefreshFollowedSequencer(DateTimeOffset now)
    {
        if (sequencer is not null || sequencerId is not { } follow || !heard.TryGetValue(follow, out var entry))
            return;
        followedSessionId = entry.Claims.MeshSessionId ?? followedSessionId;
        // The same incarnation has re-gossiped itself out of office.
        if (!entry.Claims.IsSequencer && members.IsAlive(follow)
            && entry.Claims.Node.Incarnation == lastSequencerClaims?.Node.Incarnation)
        {
            sequencerId = null;
            sequencerTerm = 0;
        }
    }

    void OnMemberGone(Guid node, DateTimeOffset now, string reason)
    {
        // Failover fires only for a followed sequencer. A sequencing node handles lost members
        // through its own state.
        if (node == sequencerId && sequencer is null)
            OnPrimaryLost(node, now, reason);
        if (node == clockMaster && node != local.NodeId)
            OnClockMasterLost(node, now);
        sequencer?.OnMemberGone(node, now);
    }

    /// <summary>
    /// The device registry's report, present only while this node sequences, computed
    /// fresh at each call. The recency instant here is the host's: the table has no clock
    /// of its own to age by.
    /// </summary>
    internal MeshRegistryReport? RegistryReport(DateTimeOffset now, bool ended)
    {
        if (sequencer is not { } serving)
            return null;

        var builder = ImmutableArray.CreateBuilder<MeshRegistryNode>();
        builder.Add(new MeshRegistryNode(
            local.NodeId,
            MeshRegistryReport.MachineName(local.NodeName),
            "alive",
            IsPrimary: true,
            IsClockMaster: clockMaster == local.NodeId,
            ValidScore(SafeRead(inputs.CpuScore, (double?)null)),
            SafeRead(inputs.HasHardwareIo, false)));
        foreach (var member in members.Snapshot())
        {
            heard.TryGetValue(member.Node.NodeId, out var latest);
            builder.Add(new MeshRegistryNode(
                member.Node.NodeId,
                MeshRegistryReport.MachineName(member.Node.NodeName),
                member.Liveness,
                IsPrimary: false,
                IsClockMaster: clockMaster == member.Node.NodeId,
                CpuScore: latest?.Claims.CpuScore,
                HasHardware: latest?.Claims.HasHardwareIo ?? false));
        }

        return new MeshRegistryReport(
            serving.SessionId,
            serving.LayoutId,
            local.NodeId,
            serving.Term,
            clockMaster,
            ended,
            now,
            builder.ToImmutable());
    }

    /// <summary>
    /// The audit record an admitted or refused takeover leaves behind, naming exactly what
    /// the primary's own heartbeat claimed so "what did the primary promise?" is a question
    /// the log answers rather than one an operator reassembles.
    /// </summary>
    MeshTakeoverRecord RecordTakeover(string outcome, string? reason, string? attestation, TakeoverContext context) =>
        new(
            Guid.NewGuid(),
            context.Now,
            local.NodeId,
            local.NodeName,
            context.Primary?.Node.NodeId,
            context.Primary?.Node.NodeName,
            context.Request.OperatorName,
            context.Request.Statement,
            context.Primary?.StoreGeneration,
            context.Primary?.StoreCommittedAtUtc,
            SafeRead(inputs.StoreGeneration, (MeshStoreGeneration?)null)?.Generation,
            outcome,
            reason,
            attestation);

    /// <summary>Record the refusal in the audit log and report it; a log that cannot
    /// take the record names the failure instead of hiding behind a refusal.</summary>
    MeshTakeoverResult Refuse(string reason, TakeoverContext context)
    {
        // Refusals are audited too, and a failed write is reported as such rather than as the
        // refusal.
        var record = RecordTakeover("refused", reason, context.Request.Attestation, context);
        try
        {
            store.AppendTakeoverAudit(record);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            return new MeshTakeoverResult(false, "mesh_takeover_audit_not_persisted", record);
        }
        lastTakeover = record;
        return new MeshTakeoverResult(false, reason, record);
    }

    /// <summary>Everything a takeover admission reads once and then decides with, shared
    /// by the refusal and the record it leaves.</summary>
    sealed record TakeoverContext(MeshTakeoverRequest Request, MeshHeartbeatClaims? Primary, DateTimeOffset Now);
}
