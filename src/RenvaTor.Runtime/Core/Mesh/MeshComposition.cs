using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// One received mesh payload together with the peer that sent it.
/// </summary>
internal sealed record MeshInboundFrame(Guid FromNodeId, ReadOnlyMemory<byte> Frame);

/// <summary>The outcome of one frame send. Sent is true when the frame was handed to the transport (it may still be lost).</summary>
internal readonly record struct MeshSendResult(bool Sent, string Reason)
{
    /// <summary>A frame was refused before it could be handed to the transport.</summary>
    internal static MeshSendResult Refused(string reason) => new(false, reason);

    /// <summary>The frame was handed to the transport.</summary>
    internal static MeshSendResult Handed { get; } = new(true, null);
}

/// <summary>
/// Everything the mesh service reads from its host: who this node is, the clock, the timing, the capability snapshot, and the byte transport.
/// </summary>
/// <param name="Local">This node's identity.</param>
/// <param name="Clock">The host clock.</param>
/// <param name="Timing">Heartbeat cadence, sweep cadence, and silence bound.</param>
/// <param name="Capability">Supplies this node's current capability snapshot.</param>
/// <param name="Transport">The mesh transport; null when none exists.</param>
internal sealed record MeshHostContext(
    MeshNodeIdentity Local,
    TimeProvider Clock,
    MeshTimingOptions Timing,
    Func<NodeCapabilitySnapshot> Capability,
    IMeshTransport Transport);

/// <summary>
/// The mesh service used when mesh membership cannot run. It conforms to the interface and stays inactive; its status carries the reason so an operator sees why mesh membership is off.
/// </summary>
internal sealed class InertMeshService : IMeshService
{
    private readonly MeshStatusSnapshot status;

    public InertMeshService(MeshHostContext context, string reason = "mesh_transport_not_configured")
    {
        // The status is built once here, so the inactive reason never changes for the life of this
        // service.
        status = new MeshStatusSnapshot(context.Local, "inactive", reason, 1, null, [], null);
    }

    /// <inheritdoc />
    public MeshStatusSnapshot Status => status;

    /// <inheritdoc />
    public void Start()
    {
    }

    /// <inheritdoc />
    public void RequestStop()
    {
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Picks the mesh implementation for a host. A host with a transport, an authority, and claim signing gets the membership service; any other host gets the inert service with the reason it is off.
/// </summary>
internal static class MeshComposition
{
    /// <summary>Creates the mesh service for a host context, without a promotion path.</summary>
    internal static IMeshService Create(MeshHostContext context)
        => Create(context, null);

    /// <summary>Creates the mesh service for a host context and, when the peer carries signing material and a promotion surface, the membership service.</summary>
    internal static IMeshService Create(MeshHostContext context, MeshAuthorityComposition? authority)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The checks run in order, so a host lacking several pieces reports only the first missing
        // one.
        if (context.Transport is null)
        {
            return new InertMeshService(context);
        }
        if (authority is null)
        {
            return new InertMeshService(context, "mesh_membership_not_started");
        }
        // The membership service needs the transport itself to sign claims; a transport without
        // IMeshClaimSigning keeps the node inactive.
        if (context.Transport is not IMeshClaimSigning)
        {
            return new InertMeshService(context, "mesh_claim_signing_not_configured");
        }
        return new MeshMembershipService(context, authority);
    }

    /// <summary>
    /// The node name a peer records before its node name is set: the trimmed machine name, or "This computer" when the name is blank, longer than 128 characters, or contains control characters.
    /// </summary>
    internal static string NodeName(string machineName)
    {
        if (string.IsNullOrWhiteSpace(machineName))
        {
            return "This computer";
        }
        var trimmed = machineName.Trim();
        // Length and control characters are checked after trimming, so surrounding whitespace
        // neither counts toward the 128-character limit nor rejects the name.
        if (trimmed.Length > 128 || trimmed.Any(char.IsControl))
        {
            return "This computer";
        }
        return trimmed;
    }
}

/// <summary>From inside to out: whether a negotiation is active, the highest term observed, the term in flight, both survivor sets, and the acknowledgments.</summary>
internal sealed class MeshTermAcquisition
{
    /// <summary>The largest term this coordinator may propose.</summary>
    internal const long MaximumProposableTerm = long.MaxValue - 1;

    private readonly HashSet<Guid> _required = [];

    private readonly HashSet<Guid> _probeAcked = [];

    private readonly HashSet<Guid> _claimAcked = [];

    /// <summary>The negotiation phase.</summary>
    internal MeshTermPhase Phase { get; private set; }

    /// <summary>Every term any survivor reported, including against refusals. The next bid must sit strictly above it.</summary>
    internal long HighestObservedTerm { get; private set; }

    /// <summary>The term the in-flight negotiation seeks; zero when none.</summary>
    internal long InFlightTerm { get; private set; }

    /// <summary>The nonce that correlates replies.</summary>
    internal Guid InFlightNonce { get; private set; }

    /// <summary>The digest the acknowledgments must echo.</summary>
    internal string? FrozenDigest { get; private set; }

    /// <summary>The survivor set frozen at start.</summary>
    internal ImmutableArray<Guid> TermSet => [.. _required.Order()];

    /// <summary>The takeover this negotiation belongs to, if any.</summary>
    internal Guid? TakeoverId { get; private set; }

    /// <summary>When the negotiation started.</summary>
    internal DateTimeOffset StartedAtUtc { get; private set; }

    /// <summary>The exact required membership snapshot frozen at the start of the negotiation.</summary>
    internal ImmutableArray<MeshRequiredMember> FrozenRequiredSet { get; private set; } = [];

    /// <summary>Survivors that have not yet acknowledged at the current phase.</summary>
    internal ImmutableArray<Guid> Missing =>
        Phase switch
        {
            MeshTermPhase.Probing => [.. _required.Where(node => !_probeAcked.Contains(node)).Order()],
            MeshTermPhase.Claiming => [.. _required.Where(node => !_claimAcked.Contains(node)).Order()],
            _ => [],
        };

    /// <summary>The claimed generation; zero unless claimed.</summary>
    internal long ClaimedTerm => Phase == MeshTermPhase.Claimed ? InFlightTerm : 0L;

    /// <summary>Opens a negotiation over a frozen survivor set.</summary>
    internal void BeginProbe(
        IEnumerable<Guid> termSet,
        ImmutableArray<MeshRequiredMember> requiredSet,
        Guid nonce,
        DateTimeOffset now,
        Guid? takeoverId)
    {
        // Reset keeps HighestObservedTerm, so terms seen in earlier negotiations still bound later
        // proposals.
        Reset();
        foreach (var node in termSet)
        {
            // Empty ids are dropped, and the HashSet drops duplicates, so the quorum counts
            // distinct real nodes only.
            if (node != Guid.Empty)
            {
                _required.Add(node);
            }
        }
        FrozenRequiredSet = MeshRequiredSets.Canonical(requiredSet);
        FrozenDigest = MeshRequiredSets.Digest(FrozenRequiredSet);
        InFlightNonce = nonce;
        StartedAtUtc = now;
        TakeoverId = takeoverId;
        // An empty survivor set or empty nonce leaves the negotiation Idle, so no probe reply can
        // be accepted for it.
        Phase = _required.Count > 0 && nonce != Guid.Empty ? MeshTermPhase.Probing : MeshTermPhase.Idle;
    }

    /// <summary>
    /// Drift is never reported while no negotiation has frozen a digest.
    /// </summary>
    internal bool HasDrifted(string liveDigest) =>
        FrozenDigest is not null
        && !string.Equals(liveDigest, FrozenDigest, StringComparison.Ordinal);

    /// <summary>Records one probe reply. Wrong-phase or wrong-nonce replies say "mesh_ack_of_unexpected_message" or "mesh_ack_of_stale_request", and a non-required responder "mesh_not_required_member", without effect.</summary>
    internal string? RecordProbeAck(Guid node, MeshTermProbeAck ack)
    {
        if (Phase != MeshTermPhase.Probing)
        {
            return "mesh_ack_of_unexpected_message";
        }
        if (ack.Nonce != InFlightNonce)
        {
            return "mesh_ack_of_stale_request";
        }
        if (!_required.Contains(node))
        {
            return "mesh_not_required_member";
        }
        // Every probe reply raises the highest observed term, so one survivor that has seen a
        // later term is enough to push the next proposal above it.
        HighestObservedTerm = Math.Max(HighestObservedTerm, ack.Term);
        _probeAcked.Add(node);
        return null;
    }

    /// <summary>
    /// An empty required set never counts as complete, so a claim cannot succeed with no voters.
    /// </summary>
    internal bool IsProbeComplete => Phase == MeshTermPhase.Probing && _required.Count > 0 && _probeAcked.Count == _required.Count;

    /// <summary>The smallest term this coordinator may claim; zero when the probe is incomplete or a claim would exceed the cap.</summary>
    internal long ProposeTerm(long localDurableFloor)
    {
        if (!IsProbeComplete)
        {
            return 0;
        }
        // Negative floors are clamped so an unset floor cannot pull the proposal below one.
        var maximum = Math.Max(HighestObservedTerm, Math.Max(localDurableFloor, 0L));
        // The floor is the larger of every term a survivor reported and this node's durable floor,
        // with a negative floor treated as zero; e.g. observed 7 and floor 9 propose 10. Zero
        // means "do not claim", whether the probe is incomplete or the next term would pass
        // MaximumProposableTerm.
        return maximum < MaximumProposableTerm ? maximum + 1L : 0;
    }

    internal void BeginClaim(long term, Guid nonce)
    {
        // Invalid input is ignored silently and the phase stays as it was; callers tell this apart
        // from success by reading Phase.
        if (term <= 0 || !IsProbeComplete || nonce == Guid.Empty)
        {
            return;
        }
        Phase = MeshTermPhase.Claiming;
        InFlightTerm = term;
        InFlightNonce = nonce;
        // Probe acks are kept while the claim runs, so IsProbeComplete only holds again after a
        // refusal resets them.
        _claimAcked.Clear();
    }

    /// <summary>Records one claim reply. A refused claim raises the highest observed term through its carried term, ends the negotiation, and returns the refusal's reason; a digest mismatch or non-required responder refuses with that reason.</summary>
    internal string? RecordClaimAck(Guid node, MeshTermClaimAck ack)
    {
        if (Phase != MeshTermPhase.Claiming)
        {
            return "mesh_ack_of_unexpected_message";
        }
        // A reply must match both the nonce and the term; a late reply from an earlier claim round
        // carries a different pair and is dropped without effect.
        if (ack.Nonce != InFlightNonce || ack.Term != InFlightTerm)
        {
            return "mesh_ack_of_stale_request";
        }
        if (!_required.Contains(node))
        {
            return "mesh_not_required_member";
        }
        // An acknowledgment for a different required-set digest does not count toward the quorum,
        // and the negotiation stays in Claiming.
        if (!string.Equals(ack.RequiredSetDigest, FrozenDigest, StringComparison.Ordinal))
        {
            return "mesh_required_set_mismatch";
        }
        // A refusal anywhere ends the whole round: the carried term lifts the floor and the probe
        // acks are cleared, so the next attempt must probe again before it can claim.
        if (!ack.Accepted)
        {
            NoteClaimSuperseded(ack.HighestTerm);
            return ack.Reason;
        }
        _claimAcked.Add(node);
        // Claimed needs every frozen survivor; the set is checked against _required, so duplicate
        // acks from one node count once.
        if (_claimAcked.Count == _required.Count)
        {
            Phase = MeshTermPhase.Claimed;
        }
        return null;
    }

    internal void NoteAtCeiling()
    {
        // The observed term and the probe acks are left in place at the ceiling; only the
        // in-flight claim is dropped.
        Phase = MeshTermPhase.AtCeiling;
        InFlightTerm = 0;
        InFlightNonce = Guid.Empty;
        _claimAcked.Clear();
    }

    internal void NoteClaimSuperseded(long observedTerm)
    {
        HighestObservedTerm = Math.Max(HighestObservedTerm, observedTerm);
        // Unlike Reset, the frozen survivor set, digest and takeover id stay in place, so a retry
        // runs over the same membership.
        Phase = MeshTermPhase.Idle;
        InFlightTerm = 0;
        InFlightNonce = Guid.Empty;
        _claimAcked.Clear();
        _probeAcked.Clear();
    }

    internal void Reset()
    {
        Phase = MeshTermPhase.Idle;
        _required.Clear();
        _probeAcked.Clear();
        _claimAcked.Clear();
        InFlightTerm = 0;
        InFlightNonce = Guid.Empty;
        FrozenDigest = null;
        FrozenRequiredSet = [];
        TakeoverId = null;
    }
}

/// <summary>The mesh cadence values. Internal and injectable so tests drive the time-dependent paths with a short interval and a fake clock.</summary>
/// <param name="HeartbeatInterval">How often an available node sends a heartbeat.</param>
/// <param name="NodeTimeout">How long a node may stay silent before it is treated as lost.</param>
/// <param name="PruneInterval">How often the coordinator sweeps members for overdue heartbeats.</param>
internal sealed record MeshTimingOptions(
    TimeSpan HeartbeatInterval,
    TimeSpan NodeTimeout,
    TimeSpan PruneInterval)
{
    /// <summary>The shipping timing.</summary>
    internal static MeshTimingOptions Default { get; } = new(
        MeshProtocol.HeartbeatInterval, MeshProtocol.NodeTimeout, MeshProtocol.PruneInterval);

    /// <summary>The bound within which a stopped coordinator is replaced: node timeout plus one sweep.</summary>
    internal TimeSpan LeaderLossBound => NodeTimeout + PruneInterval;

    /// <summary>Rejects unusable cadence before any runner starts, and returns the values unchanged.</summary>
    internal MeshTimingOptions Validated()
    {
        // All three checks throw before any cadence is built, because MeshCadence also rejects a
        // non-positive interval.
        if (HeartbeatInterval <= TimeSpan.Zero || NodeTimeout <= TimeSpan.Zero || PruneInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(HeartbeatInterval), "Mesh intervals must be positive.");
        }
        // With at least three heartbeats per timeout, one or two lost heartbeats do not mark a
        // node as lost; e.g. a 1 s heartbeat needs a timeout of at least 3 s.
        if (NodeTimeout < HeartbeatInterval * 3)
        {
            throw new ArgumentOutOfRangeException(nameof(NodeTimeout), "The node timeout must cover at least three heartbeats.");
        }
        // A sweep longer than the timeout would let a silent node outlive its bound by more than
        // one timeout; LeaderLossBound assumes at most one sweep of delay.
        if (PruneInterval > NodeTimeout)
        {
            throw new ArgumentOutOfRangeException(nameof(PruneInterval), "The sweep may not be longer than the node timeout.");
        }
        return this;
    }
}

/// <summary>
/// A deadline cadence the caller polls. The first deadline is the start itself or one interval after it, as the caller chooses. <see cref="Due"/> returns true at most once per interval, and the next deadline is exactly one interval after a firing, so there is no anchor to drift and no callback to register.
/// </summary>
internal sealed class MeshCadence
{
    private readonly TimeSpan _interval;

    private DateTimeOffset _next;

    internal MeshCadence(TimeSpan interval, DateTimeOffset start, bool fireAtStart)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }
        _interval = interval;
        // With fireAtStart the first poll at or after start fires; otherwise nothing fires until
        // one full interval has passed, e.g. start 10:00 with a 5 s interval first fires at
        // 10:00:05.
        _next = fireAtStart ? start : start + interval;
    }

    internal DateTimeOffset Next => _next;

    /// <summary>True and rescheduled when the deadline has arrived; false, with no effect, until then.</summary>
    internal bool Due(DateTimeOffset now)
    {
        // A poll exactly at the deadline counts as due, so Due fires when now equals Next.
        if (now < _next)
        {
            return false;
        }
        // The next deadline counts from the poll time, not from the missed deadline, so a late
        // poll fires once and later deadlines shift with it instead of firing repeatedly to catch
        // up.
        _next = now + _interval;
        return true;
    }
}
