using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The default transport (runtime §14.6.8): mutual TLS (1.2 or 1.3) over TCP.
/// The channel is TLS, the node certificate is the peer identity
/// (self-signed, all validation custom), one certificate per node, and there
/// is NO certificate authority anywhere. Peers are enrolled by fingerprint
/// exchange — membership packages or a short session pin — and every trust
/// change is looked up in the custody's trust set, which control owns.
///
/// Lifecycle: <see cref="RequestStop"/> closes the listener and refuses new
/// dials. A stopped component is replaced, not restarted (runtime §14.6).
/// </summary>
internal sealed partial class MeshTlsTransport : IMeshTransport, IAsyncDisposable, IMeshClaimSigning
{
    public IMeshSigner Signer { get; }

    public IMeshPeerVerifier Peers { get; }

    private readonly object gate = new();
    private readonly Func<CancellationToken, ValueTask<MeshPackagePairing?>> packagePairing;
    private readonly Dictionary<Guid, MeshTlsLink> links = new();
    // Links between the TLS handshake and registration, known to the
    // teardown as well.
    private readonly HashSet<MeshTlsLink> opening = new();
    // Dials in flight per peer: a duplicate dial waits on the claimed one's
    // settlement instead of dialling again.
    private readonly Dictionary<Guid, TaskCompletionSource> dialClaims = new();

    // Accepted handshakes still in progress.
    private readonly HashSet<Task> accepting = new();

    // Inbound handshakes still counting against the cap and each source's
    // cap. The per-source count keeps one peer from spending the whole
    // total's handshake capacity.
    internal const int MaximumPendingPerSource = 4;
    private int pendingOpenings;
    private readonly Dictionary<string, int> pendingBySource = new(StringComparer.Ordinal);

    // Outbound work, keyed by the configured endpoint. Status reads this.
    private readonly Dictionary<string, EndpointState> endpoints = new(StringComparer.Ordinal);
    private readonly List<Task> loops = new();
    private long rotations;
    private long rotationsFollowed;
    private long connections;
    private readonly Channel<MeshInboundFrame> inbound = Channel.CreateBounded<MeshInboundFrame>(
        new BoundedChannelOptions(8192) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = false });
    private readonly CancellationTokenSource stop = new();
    private long inboundDropped;
    private TcpListener? listener;
    private X509Certificate2? leaf;
    private SslStreamCertificateContext? leafContext;

    /// <summary>
    /// The immediately superseded leaf, kept until the next rotation.
    /// </summary>
    private X509Certificate2? previousLeaf;
    private DateTimeOffset leafIssuedAt;
    private string? reason;
    private bool started;
    private bool stopping;

    public MeshNodeIdentity Local { get; }

    internal MeshIdentityCustody Custody { get; }

    internal MeshTransportOptions Options { get; }

    internal TimeProvider Clock { get; }

    internal TimeProvider RoundTripClock { get; }

    internal MeshPairingGate Gate { get; }

    /// <summary>
    /// Whether <see cref="RequestStop"/> has been called. Read under the same
    /// mutex that <c>stopping</c> is written under.
    /// </summary>
    internal bool IsStopping { get { lock (gate) return stopping; } }

    public ChannelReader<MeshInboundFrame> Inbound => inbound.Reader;

    internal MeshTlsTransport(
        MeshNodeIdentity local,
        MeshIdentityCustody custody,
        MeshTransportOptions options,
        TimeProvider clock,
        Func<CancellationToken, ValueTask<MeshPackagePairing?>> packagePairing,
        TimeProvider? roundTripClock = null)
    {
        ArgumentNullException.ThrowIfNull(local);
        Custody = custody ?? throw new ArgumentNullException(nameof(custody));
        if (!local.IsValid || local.NodeId != custody.Credentials.NodeId
            || local.CertificateFingerprint != custody.Credentials.Fingerprint)
        {
            throw new ArgumentException(
                "The mesh identity must carry this node's certificate fingerprint.", nameof(local));
        }
        Local = local;
        Options = (options ?? throw new ArgumentNullException(nameof(options))).Validated();
        Clock = clock ?? throw new ArgumentNullException(nameof(clock));
        RoundTripClock = roundTripClock ?? TimeProvider.System;
        this.packagePairing = packagePairing ?? throw new ArgumentNullException(nameof(packagePairing));
        Gate = new MeshPairingGate(Options.PairingAttemptsPerSource, Options.PairingAttemptsTotal, Options.PairingWindow);
        Signer = new MeshNodeKeySigner(custody.Credentials);
        Peers = new MeshTrustVerifier(custody.Trust);
    }

    /// <summary>
    /// The port the listener is bound to, or <c>null</c> when it listens
    /// nowhere (not started, stopping, or the bind failed).
    /// </summary>
    internal int? ListenPort
    {
        get
        {
            lock (gate)
            {
                // A failed bind leaves listener null, so the port reads as null rather than
                // throwing.
                return listener is { } bound ? ((IPEndPoint)bound.LocalEndpoint).Port : null;
            }
        }
    }

    /// <summary>A rotation count the test condition reads.</summary>
    internal long RotationsFollowed => Interlocked.Read(ref rotationsFollowed);

    internal void NoteRotationFollowed() => Interlocked.Increment(ref rotationsFollowed);

    internal void Start()
    {
        PeriodicTimer halfLives;
        lock (gate)
        {
            // A stopped transport is never restarted; a second Start on a running one does
            // nothing.
            ObjectDisposedException.ThrowIf(stopping, this);
            if (started)
            {
                return;
            }
            started = true;
            // The leaf is issued before any loop starts, so CurrentLeaf never sees a null leaf
            // while running.
            IssueLeafLocked(Clock.GetUtcNow());
            try
            {
                var bound = new TcpListener(Options.ListenAddress, Options.ListenPort);
                // On a dual-mode socket IPv4 clients appear as IPv4-mapped IPv6 addresses.
                if (Options.ListenAddress.Equals(IPAddress.IPv6Any))
                {
                    // A wildcard IPv6 bind accepts IPv4 connections too.
                    bound.Server.DualMode = true;
                }
                bound.Start(backlog: 64);
                listener = bound;
            }
            catch (SocketException failure)
            {
                // Launch must survive a busy port: the operator sees why and
                // can repair the port range (runtime §14.6.3).
                reason = "mesh_listen_failed";
                RuntimeTrace.Write($"mesh transport: listen on port {Options.ListenPort} failed ({failure.SocketErrorCode})");
            }
            if (listener != null)
            {
                loops.Add(Task.Run(AcceptLoopAsync));
            }
            // Rotation runs at half of CertificateLifetime.
            halfLives = new PeriodicTimer(Options.CertificateLifetime / 2, Clock);
            loops.Add(Task.Run(() => RotateLoopAsync(halfLives)));
            foreach (var endpoint in Options.Endpoints)
            {
                AddEndpointLocked(endpoint, "configured", pin: null);
            }
        }
    }

    /// <summary>
    /// Issue a fresh leaf, keeping the previous one until the next rotation.
    /// Called under the mutex.
    /// </summary>
    private void IssueLeafLocked(DateTimeOffset now)
    {
        var newLeaf = Custody.Credentials.IssueLeaf(now, Options.CertificateLifetime, Options.CertificateBackdate);
        var context = SslStreamCertificateContext.Create(newLeaf, null, offline: true);
        // Only the leaf from two rotations back is disposed; the one just superseded may still be
        // in use by handshakes in progress.
        previousLeaf?.Dispose();
        previousLeaf = leaf;
        leaf = newLeaf;
        leafContext = context;
        leafIssuedAt = now;
    }

    private (X509Certificate2 Certificate, SslStreamCertificateContext Context) CurrentLeaf()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(stopping || leaf == null, this);
            return (leaf!, leafContext!);
        }
    }

    /// <summary>
    /// Refresh the leaf now and tell every link: established links keep their
    /// certificate, and a peer that re-hellos on a fresh connection presents
    /// the new one. Called on the half-life timer, and by tests.
    /// </summary>
    internal void RotateCertificate()
    {
        string announced;
        MeshTlsLink[] live;
        lock (gate)
        {
            if (stopping || !started)
            {
                return;
            }
            IssueLeafLocked(Clock.GetUtcNow());
            rotations++;
            // The new certificate travels as base64 of its raw bytes inside the rotation notice.
            announced = Convert.ToBase64String(leaf!.RawData);
            live = links.Values.ToArray();
        }
        foreach (var link in live)
        {
            // The sends are not awaited, so one slow peer does not hold up rotation for the rest.
            link.SendLinkAsync(new MeshCertificateRotated(announced), stop.Token).AsTask();
        }
    }

    private async Task RotateLoopAsync(PeriodicTimer halfLives)
    {
        try
        {
            while (await halfLives.WaitForNextTickAsync(stop.Token).ConfigureAwait(false))
            {
                RotateCertificate();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            halfLives.Dispose();
        }
    }

    private async Task AcceptLoopAsync()
    {
        // Captured, because the field may change while this loop is not
        // necessarily out of the accept yet.
        var bound = listener!;
        while (!stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await bound.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
            }
            // A stop must release the port (runtime §14.6.2).
            catch (Exception failure) when (failure is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            // Full backlog: keep going.
            catch (SocketException)
            {
                continue;
            }
            var remote = tcp.Client.RemoteEndPoint?.ToString() ?? "unknown";
            // The count is keyed by address without port, so many connections from one host share
            // the per-source cap.
            var source = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? remote;
            lock (gate)
            {
                // Cap pending handshakes in total and per source.
                pendingBySource.TryGetValue(source, out var openings);
                if (pendingOpenings >= Options.MaximumPendingHandshakes
                    || openings >= MaximumPendingPerSource)
                {
                    // Dropping here closes the socket and accepts the next.
                    tcp.Dispose();
                    continue;
                }
                pendingOpenings++;
                pendingBySource[source] = openings + 1;
            }
            // Set to null first so the continuation can tell whether the task variable was
            // assigned yet; a task that finishes before assignment skips the removal.
            Task? opened = null;
            opened = Task.Run(async () =>
            {
                try
                {
                    await OpenAsync(tcp, dialled: false, null, remote, null).ConfigureAwait(false);
                }
                finally
                {
                    // The counts are always released here, even when the handshake throws, so a
                    // failed peer does not keep a slot.
                    lock (gate)
                    {
                        pendingOpenings--;
                        pendingBySource[source]--;
                        // Empty entries are removed so the dictionary does not grow with every
                        // source address ever seen.
                        if (pendingBySource[source] == 0)
                        {
                            pendingBySource.Remove(source);
                        }
                        if (opened != null)
                        {
                            accepting.Remove(opened);
                        }
                    }
                }
            });
            lock (gate)
            {
                // A task that already completed ran its finally before it could be added, so
                // adding it now would leave it in the set for good.
                if (!opened.IsCompleted)
                {
                    accepting.Add(opened);
                }
            }
        }
    }

    private async Task<MeshHandshakeResult> OpenAsync(
        TcpClient tcp,
        bool dialled,
        MeshDialCredential? credential,
        string remote,
        EndpointState? endpoint)
    {
        (X509Certificate2 Certificate, SslStreamCertificateContext Context) leafPair;
        try
        {
            leafPair = CurrentLeaf();
        }
        catch (ObjectDisposedException)
        {
            // The transport is stopping. The node that wanted in will dial
            // again when this one restarts.
            tcp.Dispose();
            return MeshHandshakeResult.Failed("mesh_transport_stopping");
        }

        tcp.NoDelay = true;
        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        // The timeout uses the injected clock, so tests can advance it.
        var timeout = new CancellationTokenSource(Options.HandshakeTimeout, Clock);
        var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, stop.Token);
        try
        {
            try
            {
                if (dialled)
                {
                    await ssl.AuthenticateAsClientAsync(
                        new SslClientAuthenticationOptions
                        {
                            TargetHost = "renvator-mesh",
                            ClientCertificateContext = leafPair.Context,
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                            // No chains, no validation mode — ANY certificate
                            // handshakes; trust is the custody's pinned set,
                            // judged in Hello.
                            RemoteCertificateValidationCallback =
                                (_, certificate, _, _) => certificate != null,
                        },
                        linked.Token).ConfigureAwait(false);
                }
                else
                {
                    await ssl.AuthenticateAsServerAsync(
                        new SslServerAuthenticationOptions
                        {
                            ServerCertificateContext = leafPair.Context,
                            ClientCertificateRequired = true,
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                            RemoteCertificateValidationCallback =
                                (_, certificate, _, _) => certificate != null,
                        },
                        linked.Token).ConfigureAwait(false);
                }
            }
            catch (Exception failure) when (failure is AuthenticationException or IOException
                or OperationCanceledException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
                ssl.Dispose();
                tcp.Dispose();
                // A cancellation that is not the stop token's came from the handshake timeout.
                return MeshHandshakeResult.Failed(failure is OperationCanceledException && !stop.IsCancellationRequested
                    ? "mesh_handshake_timed_out"
                    : failure is OperationCanceledException
                        ? "mesh_transport_stopping"
                        : "mesh_tls_failed");
            }

            var link = new MeshTlsLink(this, tcp, ssl, dialled, remote, Interlocked.Increment(ref connections));
            // Known to the teardown before Hello runs.
            lock (gate)
            {
                // This check and the add to opening happen under one lock, so the teardown either
                // sees the link or the link closes itself.
                if (stopping)
                {
                    link.Close("mesh_transport_stopping");
                    return MeshHandshakeResult.Failed("mesh_transport_stopping");
                }
                opening.Add(link);
            }
            (Guid Peer, TaskCompletionSource Supersede)? claimed = null;
            try
            {
                // Dialled links claim the peer inside the mutex, atomically
                // with the check for a link already held. Accepted links pass
                // no claim.
                var result = await MeshTlsHandshake.OpenAsync(
                    this,
                    link,
                    leafPair.Certificate,
                    credential,
                    linked.Token,
                    (peer, fingerprint) =>
                    {
                        // An accepted link never claims: registration decides.
                        if (!dialled)
                        {
                            return true;
                        }
                        lock (gate)
                        {
                            // A closing link, or an accepted link this node should supersede, does
                            // not count as held, so the dial goes on.
                            if (links.TryGetValue(peer, out var live)
                                && !live.IsClosing
                                && Keeps(live))
                            {
                                // A kept link to the same peer already stands;
                                // with the same fingerprint it is this
                                // endpoint's peer, so bind the endpoint to it.
                                if (endpoint != null && live.PeerFingerprint == fingerprint)
                                {
                                    // Binding the endpoint here lets its loop see the standing
                                    // link as settled on its next pass.
                                    endpoint.NodeId = peer;
                                    endpoint.DuplicateOf = null;
                                }
                                return false;
                            }
                            // Another dial to this peer is in flight: this
                            // one is a duplicate and waits for its settlement.
                            if (dialClaims.TryGetValue(peer, out var standing))
                            {
                                if (endpoint != null)
                                {
                                    // The endpoint's loop waits on this task before dialling again
                                    // instead of spinning on duplicates.
                                    endpoint.DuplicateOf = standing.Task;
                                }
                                return false;
                            }
                            // The claim is made inside the mutex together with the checks above,
                            // so two concurrent dials to one peer cannot both claim it.
                            claimed = (peer, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
                            // The claim is removed and its task completed in the finally below,
                            // whatever the outcome, so a waiting duplicate never hangs.
                            dialClaims.Add(peer, claimed.Value.Supersede);
                            return true;
                        }
                    }).ConfigureAwait(false);

                if (!result.Linked)
                {
                    link.Close(result.Reason ?? "mesh_link_closed");
                    await link.DisposeAsync().ConfigureAwait(false);
                    return result;
                }

                // Registration runs after Hello because the peer's identity, incarnation and
                // fingerprint are only known then.
                var refused = Register(link, endpoint, out var displaced);
                if (refused != null)
                {
                    // The refused link never reaches the table, so it is disposed here rather than
                    // through Forget.
                    await link.RefuseAsync(refused).ConfigureAwait(false);
                    await link.DisposeAsync().ConfigureAwait(false);
                    return MeshHandshakeResult.Failed(refused);
                }
                if (displaced != null)
                {
                    // Outside the mutex: the refusal is a Bye round to a peer
                    // that may be slow.
                    await displaced.RefuseAsync("mesh_link_duplicate").ConfigureAwait(false);
                }
                // The link starts reading only after it is in the table, so frames it delivers
                // always belong to a registered peer.
                link.Run();
                RuntimeTrace.Write($"mesh transport: linked {link.Peer.NodeId:D} ({link.Trust}, {(dialled ? "dialled" : "accepted")}, {link.TlsProtocol})");
                // Replay every revocation this node knows to a fresh link, so
                // a peer that missed the gossip while down or partitioned
                // still learns what this node learned.
                (_, var revocationsToReplay) = Custody.Trust.Capture();
                foreach (var revocation in revocationsToReplay)
                {
                    await link.SendLinkAsync(
                        new MeshTrustRevoked(revocation.NodeId, revocation.Fingerprint),
                        stop.Token).ConfigureAwait(false);
                }
                return result;
            }
            finally
            {
                lock (gate)
                {
                    opening.Remove(link);
                    // Whatever this attempt settled with wakes a duplicate
                    // still waiting on it.
                    if (claimed != null)
                    {
                        dialClaims.Remove(claimed.Value.Peer);
                        claimed.Value.Supersede.TrySetResult();
                    }
                }
            }
        }
        finally
        {
            linked.Dispose();
            timeout.Dispose();
        }
    }

    /// <returns>null on success, the refusal reason otherwise.</returns>
    private string? Register(MeshTlsLink link, EndpointState? endpoint, out MeshTlsLink? displaced)
    {
        displaced = null;
        var peer = link.Peer;
        lock (gate)
        {
            if (stopping)
            {
                return "mesh_transport_stopping";
            }
            // Registration is the last word: a revocation that landed between
            // Accept and here must not slip a revoked peer onto the table
            // (runtime §14.6.9).
            if (Custody.Trust.IsRevoked(peer.NodeId, link.PeerFingerprint))
            {
                return "mesh_peer_revoked";
            }
            if (links.TryGetValue(peer.NodeId, out var existing) && !existing.IsClosing)
            {
                // Dial supersession (runtime §14.6.8): a peer with a new
                // incarnation replaces the link regardless of direction.
                // Within one incarnation, two links in the same direction
                // keep the later connection; otherwise the link dialled by
                // the preferred dialler (the smaller node id) survives, so
                // both ends compute the same winner.
                bool supersedes;
                // A changed incarnation means the peer restarted, so the old link is stale no
                // matter who dialled it.
                if (existing.Peer.Incarnation != peer.Incarnation)
                {
                    supersedes = true;
                }
                else if (existing.Dialler == link.Dialler)
                {
                    // Connection numbers come from one counter, so a larger number means a later
                    // link on this node.
                    supersedes = link.Connection > existing.Connection;
                }
                else
                {
                    // Both ends compare the same pair of node ids, so they agree on which
                    // direction's link survives without exchanging any message.
                    supersedes = link.Dialler == PreferredDialler(peer.NodeId);
                }
                if (!supersedes)
                {
                    if (endpoint != null)
                    {
                        // The endpoint reaches this peer, even though its
                        // own link lost.
                        endpoint.NodeId = peer.NodeId;
                    }
                    return "mesh_link_duplicate";
                }
                displaced = existing;
            }
            // Storing the winner before the caller refuses the displaced link means Forget on the
            // displaced link finds a different entry and leaves it in place.
            links[peer.NodeId] = link;
            if (endpoint != null)
            {
                endpoint.NodeId = peer.NodeId;
                endpoint.DuplicateOf = null;
            }
            // Every endpoint already bound to this peer re-checks at once and settles on the new
            // link.
            foreach (var state in endpoints.Values.Where(state => state.NodeId == peer.NodeId))
            {
                state.Wake();
            }
            return null;
        }
    }

    private Guid PreferredDialler(Guid peer) =>
        Local.NodeId.CompareTo(peer) < 0 ? Local.NodeId : peer;

    /// <summary>Whether a registered link still stands for this peer.</summary>
    private bool Keeps(MeshTlsLink live) => live.Dialled || live.Dialler == PreferredDialler(live.Peer.NodeId);

    internal void Forget(MeshTlsLink link, string closeReason)
    {
        lock (gate)
        {
            // Stale if supersession already replaced this link.
            if (link.Peer is { } closed && links.TryGetValue(closed.NodeId, out var current) && ReferenceEquals(current, link))
            {
                links.Remove(closed.NodeId);
                RuntimeTrace.Write($"mesh transport: link to {closed.NodeId:D} closed ({closeReason})");
            }
        }
    }

    internal void Deliver(MeshInboundFrame frame)
    {
        // Frames are dropped, not awaited, when the 8192 slot channel is full, so a slow reader
        // never stalls link reads; drops are counted for status.
        if (!inbound.Writer.TryWrite(frame))
        {
            Interlocked.Increment(ref inboundDropped);
        }
    }

    public async ValueTask<MeshSendResult> SendAsync(Guid to, ReadOnlyMemory<byte> frame, CancellationToken cancellationToken)
    {
        // Frames above 256 KiB are refused before a link lookup, as are empty frames.
        if (frame.Length > 262144)
        {
            return MeshSendResult.Refused("mesh_envelope_too_large");
        }
        if (frame.IsEmpty)
        {
            return MeshSendResult.Refused("mesh_message_malformed");
        }
        MeshTlsLink? link;
        lock (gate)
        {
            if (stopping)
            {
                return MeshSendResult.Refused("mesh_transport_stopping");
            }
            links.TryGetValue(to, out link);
        }
        // IsClosing is read outside the lock; a link that closes after this check makes WriteAsync
        // return false instead.
        if (link == null || link.IsClosing)
        {
            return MeshSendResult.Refused("mesh_peer_unknown");
        }
        return await link.WriteAsync(MeshFrameType.Data, frame, cancellationToken).ConfigureAwait(false)
            ? MeshSendResult.Handed
            : MeshSendResult.Refused("mesh_link_closed");
    }

    /// <summary>
    /// A peer with no recorded source in the trust set is reported as session pinned.
    /// </summary>
    internal string TrustSourceOf(Guid nodeId) => Custody.Trust.SourceOf(nodeId) ?? "session_pin";

    /// <summary>
    /// Enrol a peer certificate in the custody's trust set. A session pin
    /// enrolment replaces an existing record.
    /// </summary>
    internal string Enroll(MeshNodeIdentity peer, X509Certificate2 nodeCertificate, string fingerprint, string source, Guid? organizationId, Guid? layoutId) =>
        Custody.Trust.Enroll(new MeshTrustRecord(peer.NodeId, peer.NodeName, nodeCertificate.RawData, fingerprint, source,
            Clock.GetUtcNow(), organizationId, layoutId), source == "session_pin");

    /// <summary>
    /// The pairing secret from control; null when there is none or it is
    /// malformed. A reader that throws counts as unreadable and logs only the
    /// failure's type.
    /// </summary>
    internal async ValueTask<MeshPackagePairing?> ReadPackagePairingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var pairing = await packagePairing(cancellationToken).ConfigureAwait(false);
            // A secret of any length but 32, or an empty organization or layout id, is treated as
            // no pairing at all.
            return pairing is { Secret.Length: 32 }
                && pairing.OrganizationId != Guid.Empty
                && pairing.LayoutId != Guid.Empty
                ? pairing
                : null;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            RuntimeTrace.Write($"mesh transport: pairing secret unreadable ({failure.GetType().Name})");
            return null;
        }
    }

    /// <summary>
    /// An operator revocation of a peer node (runtime §14.6.9). This node's
    /// own identity cannot be revoked here.
    /// </summary>
    internal MeshTransportReceipt Revoke(Guid nodeId)
    {
        if (nodeId == Guid.Empty || nodeId == Local.NodeId)
        {
            return new(false, "mesh_revocation_target_invalid", null);
        }
        // The trusted fingerprint first, the live link's otherwise.
        var fingerprint = Custody.Trust.FingerprintOf(nodeId);
        // A peer that is linked but not in the trust set can still be revoked by its link's
        // fingerprint.
        if (fingerprint == null)
        {
            lock (gate)
            {
                fingerprint = links.TryGetValue(nodeId, out var link) ? link.PeerFingerprint : null;
            }
        }
        // Revoking a node already revoked and no longer known succeeds without doing anything, so
        // repeats are harmless.
        if (fingerprint == null && Custody.Trust.IsRevokedNode(nodeId))
        {
            // Already revoked: nothing left to do.
            return new(true, null, null);
        }
        if (fingerprint == null)
        {
            return new(false, "mesh_revocation_target_invalid", null);
        }
        ApplyRevocation(new MeshRevocation(nodeId, fingerprint, Clock.GetUtcNow()), from: null);
        return new(true, null, null);
    }

    /// <summary>
    /// Apply a revocation, local or gossiped: record it, refuse the revoked
    /// peer's link, wake its endpoints, and pass the notice to every other
    /// peer.
    /// </summary>
    internal void ApplyRevocation(MeshRevocation revocation, MeshTlsLink? from)
    {
        // A notice naming this node by id or by certificate is ignored, so gossip cannot cut this
        // node off from itself.
        if (revocation.NodeId == Local.NodeId || revocation.Fingerprint == Local.CertificateFingerprint)
        {
            // A peer naming THIS node's own certificate is refused.
            return;
        }
        MeshTlsLink? revoked;
        // Only gossiped notices are checked by AcceptsGossip; a local revocation from the operator
        // skips it.
        if (from != null && !Custody.Trust.AcceptsGossip(revocation, out _))
        {
            return;
        }
        // A notice already recorded stops here, which is what ends the gossip instead of passing
        // it round the mesh forever.
        if (!Custody.Trust.Revoke(revocation))
        {
            return;
        }
        RuntimeTrace.Write($"mesh transport: node {revocation.NodeId:D} revoked");
        MeshTlsLink[] peers;
        lock (gate)
        {
            links.TryGetValue(revocation.NodeId, out revoked);
            // The revoked peer and the sender are left out of the forwarding list; the sender
            // already knows.
            peers = links.Values.Where(link => !ReferenceEquals(link, revoked) && !ReferenceEquals(link, from)).ToArray();
            // The endpoint stops matching its revoked peer's link; waking
            // makes it notice at once (runtime §14.6.8).
            foreach (var endpoint in endpoints.Values.Where(endpoint => endpoint.NodeId == revocation.NodeId))
            {
                endpoint.Wake();
            }
        }
        if (revoked != null)
        {
            revoked.RefuseAsync("mesh_peer_revoked");
        }
        var notice = new MeshTrustRevoked(revocation.NodeId, revocation.Fingerprint);
        foreach (var link in peers)
        {
            link.SendLinkAsync(notice, stop.Token).AsTask();
        }
    }

    /// <summary>Add an operator transport address (runtime §14.6.5).</summary>
    internal MeshTransportReceipt AddEndpoint(MeshStaticEndpoint endpoint, string source, string? pin, string? expectedFingerprint = null)
    {
        if (!endpoint.IsWellFormed
            || (pin != null && !MeshTransportProtocol.IsSessionPin(pin))
            || (expectedFingerprint != null && !MeshSignedClaim.IsFingerprint(expectedFingerprint)))
        {
            // A malformed address, pin or fingerprint (runtime §12.4).
            return new(false, "mesh_transport_request_invalid", null);
        }
        lock (gate)
        {
            if (stopping)
            {
                return new(false, "mesh_transport_stopping", null);
            }
            if (!started)
            {
                return new(false, "mesh_transport_request_invalid", null);
            }
            AddEndpointLocked(endpoint, source, pin, expectedFingerprint);
            return new(true, null, null);
        }
    }

    private void AddEndpointLocked(MeshStaticEndpoint endpoint, string source, string? pin, string? expectedFingerprint = null)
    {
        // Endpoints are keyed by their Key, so announcing the same address again never starts a
        // second dial loop.
        if (endpoints.TryGetValue(endpoint.Key, out var existing))
        {
            // Re-announcement refreshes the pin and pulls the loop forward.
            existing.Pin = pin;
            // Clearing failures resets backoff so the next attempt starts from ReconnectInitial.
            existing.Failures = 0;
            // A fingerprint given now replaces the one held.
            existing.ExpectedFingerprint = expectedFingerprint ?? existing.ExpectedFingerprint;
            existing.Wake();
            return;
        }
        var state = new EndpointState(endpoint, source) { Pin = pin, ExpectedFingerprint = expectedFingerprint };
        endpoints[endpoint.Key] = state;
        state.Loop = Task.Run(() => DialLoopAsync(state));
        loops.Add(state.Loop);
    }

    internal MeshTransportReceipt RemoveEndpoint(MeshStaticEndpoint endpoint)
    {
        lock (gate)
        {
            if (!endpoints.Remove(endpoint.Key, out var removed))
            {
                return new(false, "mesh_transport_request_invalid", null);
            }
            // Cancelling Removed ends the endpoint's dial loop; the wake releases a wait that is
            // not on the token.
            removed.Removed.Cancel();
            removed.Wake();
            return new(true, null, null);
        }
    }

    private async Task DialLoopAsync(EndpointState state)
    {
        using var ending = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, state.Removed.Token);
        var token = ending.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                MeshTlsLink? settled = null;
                Task wake;
                lock (gate)
                {
                    // The endpoint is settled while a kept link to its peer
                    // stands in the table.
                    wake = state.Woken;
                    if (state.NodeId is { } host && links.TryGetValue(host, out var held)
                        && !held.IsClosing && Keeps(held))
                    {
                        settled = held;
                    }
                    if (settled != null)
                    {
                        state.State = "linked";
                        state.Reason = null;
                        state.NextAttempt = null;
                    }
                }
                if (settled != null)
                {
                    // Nothing dialling while the link holds; wake only on a
                    // re-announcement, a revocation, or the link's own end.
                    await Task.WhenAny(settled.Closed, wake).WaitAsync(token).ConfigureAwait(false);
                    continue;
                }

                string? pin;
                lock (gate)
                {
                    state.State = "dialling";
                    pin = state.Pin;
                }
                var result = await DialOnceAsync(state, pin, token).ConfigureAwait(false);
                // A duplicate counts as success: another link reaches the peer, so no backoff is
                // applied.
                if (result.Linked || result.Reason == "mesh_link_duplicate")
                {
                    Task? duplicateSettlement;
                    lock (gate)
                    {
                        state.Failures = 0;
                        state.Attempted = true;
                        if (result.Linked)
                        {
                            // A pin is a one-shot secret (runtime §14.6).
                            state.Pin = null;
                        }
                        duplicateSettlement = state.DuplicateOf;
                        state.DuplicateOf = null;
                    }
                    if (duplicateSettlement != null)
                    {
                        // A duplicate waits for the dial it duplicated to
                        // settle before dialling again.
                        await Task.WhenAny(duplicateSettlement, wake).WaitAsync(token).ConfigureAwait(false);
                    }
                    continue;
                }

                // A pin mismatch is final only when a pin was used, since a retry with the same
                // one-shot pin cannot succeed.
                var terminal = result.Terminal
                    || (pin != null && result.Reason == "mesh_pairing_pin_mismatch");
                TimeSpan wait;
                lock (gate)
                {
                    state.Reason = result.Reason;
                    state.Attempted = true;
                    if (terminal)
                    {
                        // No retry until the endpoint is announced again.
                        state.State = "refused";
                        state.Pin = null;
                        state.NextAttempt = null;
                        // An infinite wait parks the loop until the endpoint is announced again,
                        // revoked, or removed.
                        wait = Timeout.InfiniteTimeSpan;
                    }
                    else
                    {
                        state.Failures++;
                        wait = Backoff(state.Failures, state.Endpoint);
                        state.State = "backing_off";
                        // Stamped below once the delay is running.
                        state.NextAttempt = null;
                    }
                }
                if (wait == Timeout.InfiniteTimeSpan)
                {
                    await wake.WaitAsync(token).ConfigureAwait(false);
                    continue;
                }
                var delay = Task.Delay(wait, Clock, token);
                // The next attempt time is stamped only after the delay starts, and only if no
                // other path changed the state meanwhile.
                lock (gate)
                {
                    if (state.State == "backing_off")
                    {
                        state.NextAttempt = Clock.GetUtcNow() + wait;
                    }
                }
                await Task.WhenAny(delay, wake).WaitAsync(token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// One dial of a configured endpoint: resolve it, then try each address in turn (TCP connect
    /// bounded by the handshake timeout, then the TLS handshake) until one links or refuses for
    /// good. Each address's outcome is kept for Status.
    /// </summary>
    private async Task<MeshHandshakeResult> DialOnceAsync(EndpointState state, string? pin, CancellationToken token)
    {
        var endpoint = state.Endpoint;
        var outcomes = ImmutableArray.CreateBuilder<MeshDialOutcome>();
        IPAddress[] addresses;
        try
        {
            addresses = IPAddress.TryParse(endpoint.Host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(endpoint.Host, token).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            lock (gate)
            {
                state.Addresses = [new MeshDialOutcome(endpoint.Host, "unresolved")];
            }
            return MeshHandshakeResult.Failed("mesh_endpoint_unresolved");
        }

        var result = MeshHandshakeResult.Failed("mesh_endpoint_unreachable");
        foreach (var address in addresses)
        {
            token.ThrowIfCancellationRequested();
            var tcp = new TcpClient(address.AddressFamily);
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                connect.CancelAfter(Options.HandshakeTimeout);
                try
                {
                    await tcp.ConnectAsync(address, endpoint.Port, connect.Token).ConfigureAwait(false);
                }
                catch (Exception failure) when (failure is SocketException
                    || (failure is OperationCanceledException && !token.IsCancellationRequested))
                {
                    tcp.Dispose();
                    outcomes.Add(new MeshDialOutcome(address.ToString(), "unreachable"));
                    continue;
                }
            }

            string? expected;
            lock (gate)
            {
                expected = state.ExpectedFingerprint;
            }
            var credential = pin is null ? null : new MeshDialCredential(pin, expected);
            result = await OpenAsync(tcp, dialled: true, credential, address + ":" + endpoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), state).ConfigureAwait(false);
            outcomes.Add(new MeshDialOutcome(address.ToString(), result.Linked ? "linked" : result.Reason ?? "failed"));
            if (result.Linked || result.Terminal || result.Reason == "mesh_link_duplicate")
            {
                break;
            }
        }

        lock (gate)
        {
            state.Addresses = outcomes.ToImmutable();
        }
        return result;
    }

    private TimeSpan Backoff(int failures, MeshStaticEndpoint endpoint)
    {
        // The first failure waits exactly ReconnectInitial (steps 0); failures is at least 1 here
        // because it is incremented before the call.
        var steps = Math.Min(failures - 1, 20);
        // Doubling capped at 20 steps keeps the shift from overflowing: with a 1 s initial delay,
        // the third failure gives 4 s, and anything past the cap is clamped to ReconnectMaximum.
        var grown = Math.Min(Options.ReconnectInitial.Ticks * (1L << steps), Options.ReconnectMaximum.Ticks);
        // Up to 20% trailing jitter: pairs that started together drift apart.
        var jitter = (uint)HashCode.Combine(Local.NodeId, endpoint.Key, failures) % 1000u / 5000d;
        // Jitter only shortens the wait: a grown delay of 10 s with jitter 0.15 gives 8.5 s, never
        // more than the cap.
        return TimeSpan.FromTicks((long)(grown * (1 - jitter)));
    }

    private static string Token(SocketError error) => error switch
    {
        SocketError.ConnectionRefused => "connection_refused",
        SocketError.TimedOut => "timed_out",
        SocketError.HostUnreachable => "host_unreachable",
        SocketError.NetworkUnreachable => "network_unreachable",
        SocketError.AddressNotAvailable => "address_not_available",
        _ => "connect_failed",
    };

    internal MeshSessionPin SessionPin() => Gate.Offer(Clock.GetUtcNow());

    /// <summary>
    /// The aggregate round-trip latency over the live links, and how many
    /// links there are.
    /// </summary>
    internal (double? LatencyMs, int LinksMeasured) Latency()
    {
        MeshTlsLink[] live;
        lock (gate)
        {
            live = links.Values.Where(link => !link.IsClosing).ToArray();
        }
        return (MeshRoundTrip.Aggregate(live.Select(link => link.RoundTrip.Item3)), live.Length);
    }

    /// <summary>
    /// Whether every endpoint has been attempted at least once — the
    /// <c>transport_link_settled</c> condition on the mesh surface
    /// (runtime §14.8).
    /// </summary>
    internal bool FirstDialRoundSettled()
    {
        lock (gate)
        {
            return endpoints.Values.All(state => state.Attempted);
        }
    }

    /// <summary>A live endpoint, for the tunnel command to reuse rather than duplicate.</summary>
    internal bool KnowsEndpoint(MeshStaticEndpoint endpoint)
    {
        lock (gate)
        {
            return endpoints.ContainsKey(endpoint.Key);
        }
    }

    /// <summary>A live endpoint's state, for the temporary tunnel's condition (runtime §12.3).</summary>
    internal (string State, string? Reason, bool Attempted, Guid? Host)? EndpointOf(MeshStaticEndpoint endpoint)
    {
        lock (gate)
        {
            return endpoints.TryGetValue(endpoint.Key, out var state) ? (state.State, state.Reason, state.Attempted, state.NodeId) : null;
        }
    }

    internal ImmutableArray<Guid> LinkedPeers()
    {
        lock (gate)
        {
            return ImmutableCollectionsMarshal.AsImmutableArray(
                links.Where(pair => !pair.Value.IsClosing).Select(pair => pair.Key).Order().ToArray());
        }
    }

    internal MeshTransportStatus Status(string? pairingSecretState)
    {
        lock (gate)
        {
            var peers = links.Values
                .Where(link => !link.IsClosing)
                .OrderBy(link => link.Peer.NodeId)
                .Select(link =>
                {
                    var roundTrip = link.RoundTrip;
                    return new MeshPeerLinkStatus(
                        link.Peer.NodeId,
                        link.Peer.NodeName,
                        link.PeerFingerprint,
                        link.Trust,
                        link.Dialled,
                        link.RemoteAddress,
                        link.TlsProtocol,
                        link.LinkedAtUtc,
                        link.PeerNotAfterUtc,
                        roundTrip.Item1,
                        roundTrip.Item2,
                        roundTrip.Item4);
                })
                .ToImmutableArray();
            var served = endpoints.Values.OrderBy(state => state.Endpoint.Key, StringComparer.Ordinal).Select(state =>
                new MeshEndpointStatus(
                    state.Endpoint.Host,
                    state.Endpoint.Port,
                    state.Source,
                    state.NodeId,
                    state.State,
                    state.Reason,
                    state.Addresses,
                    state.Failures,
                    state.NextAttempt,
                    state.Pin != null))
            .ToImmutableArray();
            // The transport's own reason, such as a failed listen, takes precedence over the
            // custody's.
            return new MeshTransportStatus(
                started && !stopping,
                reason ?? Custody.Reason,
                Local,
                ListenPort,
                Custody.Custody,
                Custody.Reason,
                leaf is { } certificate ? new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero) : null,
                rotations,
                pairingSecretState,
                peers,
                served,
                Custody.Trust.Status(),
                Interlocked.Read(ref inboundDropped),
                null);
        }
    }

    internal void RequestStop()
    {
        lock (gate)
        {
            // Callers may request a stop more than once; all observe one
            // stopping edge.
            if (stopping)
            {
                return;
            }
            // Setting stopping under the lock makes every later check refuse new work before
            // cancellation starts.
            stopping = true;
        }
        try
        {
            stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        try
        {
            // Stopping the listener ends the pending accept, which releases the port.
            listener?.Stop();
        }
        catch (SocketException)
        {
        }
    }

    /// <summary>
    /// Stops, then waits for the accept, dial and rotation work to wind down, closes every link
    /// (opening or registered) and releases the certificates. Safe to call more than once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        RequestStop();
        Task[] pending;
        MeshTlsLink[] open;
        lock (gate)
        {
            pending = [.. loops, .. accepting];
            open = [.. links.Values, .. opening];
            links.Clear();
            opening.Clear();
        }
        try
        {
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is OperationCanceledException or ObjectDisposedException or IOException or SocketException)
        {
            // Work ended by the stop is expected to fault or cancel.
        }
        foreach (var link in open)
        {
            link.Close("mesh_transport_stopping");
            await link.DisposeAsync().ConfigureAwait(false);
        }
        inbound.Writer.TryComplete();
        lock (gate)
        {
            leafContext = null;
            leaf?.Dispose();
            leaf = null;
            previousLeaf?.Dispose();
            previousLeaf = null;
        }
    }

    private sealed class EndpointState
    {
        private TaskCompletionSource woken = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public EndpointState(MeshStaticEndpoint endpoint, string source)
        {
            Endpoint = endpoint;
            Source = source;
        }

        internal MeshStaticEndpoint Endpoint { get; }

        internal string Source { get; }

        internal CancellationTokenSource Removed { get; } = new();

        internal Guid? NodeId { get; set; }

        internal string? Pin { get; set; }

        internal string? ExpectedFingerprint { get; set; }

        internal string State { get; set; } = "dialling";

        internal string? Reason { get; set; }

        internal ImmutableArray<MeshDialOutcome> Addresses { get; set; } = ImmutableArray<MeshDialOutcome>.Empty;

        internal int Failures { get; set; }

        internal bool Attempted { get; set; }

        internal DateTimeOffset? NextAttempt { get; set; }

        internal Task? Loop { get; set; }

        internal Task? DuplicateOf { get; set; }

        internal Task Woken => woken.Task;

        internal void Wake()
        {
            // Each wake swaps in a fresh task before completing the old one, so a waiter that read
            // Woken earlier wakes exactly once and later readers wait for the next wake.
            var previous = woken;
            woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            previous.TrySetResult();
        }
    }
}
