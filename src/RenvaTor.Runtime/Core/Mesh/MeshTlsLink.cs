/*
 * Runs one authenticated mesh link over a TLS stream. Authenticated records the peer and arms a
 * ping timer, then Run starts a read loop and a keepalive loop that share the stream and one
 * cancellation source. Frames carry a channel byte: user frames are checked against the peer and
 * handed to the transport, and every other frame is dispatched as a link message (ping, pong,
 * rotation, revocation, refusal). All writes pass through one semaphore, so pings, answers and
 * callers never interleave frames. Close can only take effect once: it cancels the loops, disposes
 * the stream and socket, tells the transport, and completes Closed with that first reason.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// The framed session of a dialled or accepted Node link once both proofs
/// land: link ping and pong, round-trip measurement, certificate
/// rotation, revocation, and orderly refusal. Application messages ride
/// the same stream.
internal sealed class MeshTlsLink(MeshTlsTransport transport, TcpClient tcp, SslStream ssl,
    bool dialled, string remoteAddress, long connection) : IAsyncDisposable
{
    /// <summary>
    /// Frame channel tags. ReadLinkAsync accepts only LinkChannel, while the read loop sends
    /// UserChannel to the transport and decodes any other value as a link message.
    /// </summary>
    private const byte LinkChannel = 1;
    private const byte UserChannel = 2;

    /// <summary>
    /// A single permit, so one frame is written at a time from pings, ping answers, refusals and
    /// outside callers.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    /// <summary>
    /// Cancelled once by Close; the read loop, the keepalive timer wait and every write observe it.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Closed does not run inline inside Close.
    /// </summary>
    private readonly TaskCompletionSource<string> closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly MeshRoundTrip roundTrip = new();
    private long sequence;
    private long pingSequence;
    /// <summary>
    /// UTC ticks of the last frame of any channel; the keepalive loop measures LinkTimeout from it.
    /// </summary>
    private long lastReceivedTicks;
    /// <summary>
    /// Set at authentication and only ever raised by a followed rotation; the keepalive loop
    /// refuses the link once the clock reaches it.
    /// </summary>
    private long peerNotAfterTicks;
    private Task? reader;
    private Task? keeper;
    private PeriodicTimer? ticks;
    /// <summary>
    /// The last ping write, kept so at most one ping waits on the write gate.
    /// </summary>
    private Task? pendingPing;
    /// <summary>
    /// 0 while open, 1 once Close has started; flipped with Interlocked.Exchange.
    /// </summary>
    private int closeStarted;

    internal SslStream Ssl { get; } = ssl;
    internal bool Dialled { get; } = dialled;
    internal string RemoteAddress { get; } = remoteAddress;
    internal long Connection { get; } = connection;
    internal MeshNodeIdentity? Peer { get; private set; }
    internal X509Certificate2? PeerNodeCertificate { get; private set; }
    internal string? PeerFingerprint { get; private set; }
    internal string Trust { get; private set; } = "";
    internal string TlsProtocol { get; private set; } = "";
    internal DateTimeOffset LinkedAtUtc { get; private set; }

    /// <summary>
    /// On an accepted link this dereferences Peer, so it needs Authenticated to have run.
    /// </summary>
    internal Guid Dialler => this.Dialled ? transport.Local.NodeId : this.Peer!.NodeId;

    internal DateTimeOffset PeerNotAfterUtc =>
        new(Interlocked.Read(ref this.peerNotAfterTicks), TimeSpan.Zero);

    internal Task<string> Closed => this.closed.Task;

    internal bool IsClosing => Volatile.Read(ref this.closeStarted) != 0;

    internal CancellationToken Closing => this.closing.Token;

    internal (double? Latest, double? Average, double? Best, long Samples) RoundTrip =>
        this.roundTrip.Read();

    /// <summary>
    /// Must run before Run: both loops dereference Peer and the timer created here. Setting
    /// lastReceivedTicks to now makes the timeout count from the moment of linking.
    /// </summary>
    internal void Authenticated(
        MeshNodeIdentity peer,
        X509Certificate2 nodeCertificate,
        string fingerprint,
        string trust,
        DateTimeOffset peerNotAfter,
        DateTimeOffset now)
    {
        this.Peer = peer;
        this.PeerNodeCertificate = nodeCertificate;
        this.PeerFingerprint = fingerprint;
        this.Trust = trust;
        this.LinkedAtUtc = now;
        this.TlsProtocol = this.Ssl.SslProtocol.ToString();
        Interlocked.Exchange(ref this.peerNotAfterTicks, peerNotAfter.UtcTicks);
        Interlocked.Exchange(ref this.lastReceivedTicks, now.UtcTicks);
        this.ticks = new PeriodicTimer(transport.Options.PingInterval, transport.Clock);
    }

    /// <summary>
    /// Each link message takes the next link sequence number; before authentication the recipient
    /// id is null. Returns false when the link is closing or the write failed.
    /// </summary>
    internal async ValueTask<bool> SendLinkAsync<T>(T message, CancellationToken cancellationToken)
        where T : IMeshMessage
    {
        var envelope = MeshWire.Wrap(
            transport.Local,
            this.Peer?.NodeId,
            Interlocked.Increment(ref this.sequence),
            transport.Clock.GetUtcNow(),
            message);
        return await this.WriteAsync(LinkChannel, MeshWire.Encode(envelope), cancellationToken)
            .ConfigureAwait(false);
    }

    /// One frame, serialised against the keepalive ping and the rotation
    /// push. A broken stream closes the link and the write reports false.
    internal async ValueTask<bool> WriteAsync(byte channel, ReadOnlyMemory<byte> envelope,
        CancellationToken cancellationToken)
    {
        if (this.IsClosing)
        {
            return false;
        }

        // Either the caller's token or the link closing aborts both the wait and the write.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.closing.Token);
        try
        {
            await this.writeGate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The gate was not acquired here, so this returns before the finally that releases it.
            return false;
        }

        try
        {
            await MeshFrameIo.WriteAsync(this.Ssl, channel, envelope, linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception error) when (
            error is IOException or ObjectDisposedException or OperationCanceledException
                or InvalidOperationException or SocketException)
        {
            // A cancelled write closes the whole link too, not only a broken stream.
            this.Close("mesh_link_closed");
            return false;
        }
        finally
        {
            this.writeGate.Release();
        }
    }

    internal async ValueTask<MeshEnvelope?> ReadLinkAsync(CancellationToken cancellationToken)
    {
        // Reads straight from the stream and returns null when MeshFrameIo reports no frame; the
        // sender check below is skipped while Peer is still null.
        var frame = await MeshFrameIo.ReadAsync(this.Ssl, cancellationToken).ConfigureAwait(false);
        if (frame is not var (channel, payload))
        {
            return null;
        }

        if (channel != LinkChannel)
        {
            throw new InvalidDataException("mesh_link_protocol_violation");
        }

        var decoded = MeshWire.Decode(payload);
        var envelope = decoded.Envelope
            ?? throw new InvalidDataException(decoded.Reason ?? "mesh_link_protocol_violation");
        if (this.Peer is not null && envelope.From.NodeId != this.Peer.NodeId)
        {
            throw new InvalidDataException("mesh_sender_identity_mismatch");
        }

        return envelope;
    }

    // -- link lifetime -------------------------------------------------

    internal void Run()
    {
        // Both loops run on the thread pool; DisposeAsync awaits these two tasks.
        this.reader = Task.Run(this.ReadLoopAsync);
        this.keeper = Task.Run(this.KeepLoopAsync);
    }

    private async Task ReadLoopAsync()
    {
        // Used when the stream ends or throws one of the stream errors caught below.
        var reason = "mesh_link_closed";
        try
        {
            while (!this.closing.IsCancellationRequested)
            {
                var frame = await MeshFrameIo.ReadAsync(this.Ssl, this.closing.Token)
                    .ConfigureAwait(false);
                if (frame is not var (channel, payload))
                {
                    break;
                }

                // Any frame counts as liveness, even one that ends the loop just below.
                Interlocked.Exchange(ref this.lastReceivedTicks, transport.Clock.GetUtcNow().UtcTicks);
                if (channel == UserChannel)
                {
                    var decoded = MeshWire.Decode(payload);
                    var envelope = decoded.Envelope;
                    if (envelope is null)
                    {
                        reason = decoded.Reason ?? "mesh_message_malformed";
                        break;
                    }
                    if (envelope.From.NodeId != this.Peer!.NodeId)
                    {
                        reason = "mesh_sender_identity_mismatch";
                        break;
                    }

                    // The raw payload goes to the transport with the peer id, after the envelope
                    // was decoded only to check the sender.
                    transport.Deliver(new MeshInboundFrame(this.Peer.NodeId, payload));
                    continue;
                }

                var link = MeshWire.Decode(payload);
                // A failed decode closes with the decoder's reason; a decode without a reason, or
                // a wrong sender, closes with the identity-mismatch reason.
                if (link.Envelope is not { } message || message.From.NodeId != this.Peer!.NodeId)
                {
                    reason = link.Reason ?? "mesh_sender_identity_mismatch";
                    break;
                }

                // The handler returns null to keep reading or a reason to close.
                var verdict = await this.HandleLinkMessageAsync(message).ConfigureAwait(false);
                if (verdict is not null)
                {
                    reason = verdict;
                    break;
                }
            }
        }
        catch (InvalidDataException error) when (MeshProtocol.IsToken(error.Message))
        {
            // Only messages MeshProtocol.IsToken accepts become the close reason.
            reason = error.Message;
        }
        catch (Exception error) when (
            error is IOException or ObjectDisposedException or OperationCanceledException
                or SocketException or InvalidOperationException)
        {
            // Peer or process closed under us; that is the common case.
        }

        // Reached after every handled exit, so the link always closes when the loop stops.
        this.Close(reason);
    }

    /// Link verdicts and the link manager's own control messages: a ping is
    /// answered, a pong is measured, a refusal ends the link with the peer's
    /// reason, a rotation checks the replacement certificate, a revocation
    /// keeps the link.
    private async ValueTask<string?> HandleLinkMessageAsync(MeshEnvelope envelope)
    {
        if (MeshWire.TryRead<MeshPing>(envelope, out var ping, out _))
        {
            // A failed answer closes the link through WriteAsync; the loop keeps going until it
            // sees the cancellation.
            await this.SendLinkAsync(MeshRoundTrip.Answer(ping), this.closing.Token).ConfigureAwait(false);
            return null;
        }

        if (MeshWire.TryRead<MeshPong>(envelope, out var pong, out _))
        {
            // The pong carries the RoundTripClock timestamp the ping sent; when Measure gives
            // null, nothing is recorded.
            if (MeshRoundTrip.Measure(pong, transport.RoundTripClock) is { } milliseconds)
            {
                this.roundTrip.Record(milliseconds);
            }
            return null;
        }

        if (MeshWire.TryRead<MeshCertificateRotated>(envelope, out var rotated, out _))
        {
            return this.FollowRotation(rotated);
        }

        if (MeshWire.TryRead<MeshTrustRevoked>(envelope, out var revoked, out _))
        {
            // This link returns null, so whether it closes after a revocation is left to the
            // transport.
            transport.ApplyRevocation(
                new MeshRevocation(revoked.NodeId, revoked.CertificateFingerprint, transport.Clock.GetUtcNow()),
                this);
            return null;
        }

        if (MeshWire.TryRead<MeshLinkRefused>(envelope, out var refused, out _))
        {
            // The peer's refusal reason becomes this side's close reason.
            return refused.Reason;
        }

        // Unrecognised link messages are ignored and the link stays up.
        return null;
    }

    /// <summary>
    /// Decodes the base64 certificate and checks it against the current peer certificate and node
    /// id. PeerNodeCertificate itself is not replaced; only the expiry can move, and the loaded
    /// replacement is disposed on return.
    /// </summary>
    private string? FollowRotation(MeshCertificateRotated rotated)
    {
        X509Certificate2 replacement;
        try
        {
            replacement = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(rotated.Certificate));
        }
        catch (Exception error) when (error is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return "mesh_peer_certificate_invalid";
        }

        using (replacement)
        {
            var refused = MeshCertificates.CheckLeaf(
                replacement,
                this.PeerNodeCertificate!,
                this.Peer!.NodeId,
                transport.Clock.GetUtcNow());
            if (refused is not null)
            {
                return refused;
            }

            // X509Certificate2.NotAfter is local time, so it is turned into UTC before comparing
            // ticks.
            var notAfter = new DateTimeOffset(replacement.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            // The expiry only moves later: with 30 days left, a replacement valid for 20 days
            // leaves the deadline at 30.
            if (notAfter.UtcTicks > Interlocked.Read(ref this.peerNotAfterTicks))
            {
                Interlocked.Exchange(ref this.peerNotAfterTicks, notAfter.UtcTicks);
            }

            transport.NoteRotationFollowed();
            return null;
        }
    }

    /// <summary>
    /// Pings once right away, then on each tick checks expiry before the timeout, so an expired
    /// certificate gets an orderly refusal even on a silent link. With a 10 s interval and a 30 s
    /// timeout, a peer silent since T is closed at the tick at or after T+30 s.
    /// </summary>
    private async Task KeepLoopAsync()
    {
        try
        {
            this.Ping();
            while (await this.ticks!.WaitForNextTickAsync(this.closing.Token).ConfigureAwait(false))
            {
                var now = transport.Clock.GetUtcNow();
                if (now.UtcTicks >= Interlocked.Read(ref this.peerNotAfterTicks))
                {
                    await this.RefuseAsync("mesh_peer_certificate_expired").ConfigureAwait(false);
                    return;
                }

                if (now.UtcTicks - Interlocked.Read(ref this.lastReceivedTicks) >= transport.Options.LinkTimeout.Ticks)
                {
                    this.Close("mesh_link_timed_out");
                    return;
                }

                this.Ping();
            }
        }
        catch (OperationCanceledException)
        {
            // The link is closing.
        }
        finally
        {
            // The timer is disposed on every exit from the loop.
            this.ticks!.Dispose();
        }
    }

    private void Ping()
    {
        // Skips this tick while the previous ping is still writing, so a slow stream does not pile
        // pings behind the gate.
        if (this.pendingPing is { IsCompleted: false })
        {
            return;
        }

        var ping = new MeshPing(
            Interlocked.Increment(ref this.pingSequence),
            transport.RoundTripClock.GetTimestamp());
        // Stored, not awaited; a failed send closes the link inside WriteAsync.
        this.pendingPing = this.SendLinkAsync(ping, this.closing.Token).AsTask();
    }

    internal void Close(string reason)
    {
        // Only the first caller gets past here, so the first reason is the one reported.
        if (Interlocked.Exchange(ref this.closeStarted, 1) != 0)
        {
            return;
        }

        // Cancelling first stops the loops and pending writes before the stream and socket go
        // away.
        try { this.closing.Cancel(); }
        catch (ObjectDisposedException) { }
        try { this.Ssl.Dispose(); }
        catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException) { }
        try { tcp.Dispose(); }
        catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException) { }
        // Forget returns before Closed completes, so code awaiting Closed runs after the transport
        // has dropped this link.
        transport.Forget(this, reason);
        this.closed.TrySetResult(reason);
    }

    /// Sends an orderly refusal and closes with the same reason; the peer
    /// reads it as the link verdict instead of a bare stream error.
    internal async Task RefuseAsync(string reason)
    {
        // The refusal gets at most two seconds to be written.
        using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await this.SendLinkAsync(new MeshLinkRefused(reason), bound.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // The refusal is best effort; the close below is what matters.
        }

        try
        {
            // Shuts down and drains the socket before Close disposes it, giving the peer a chance
            // to read the refusal.
            await GracefulSocketClose.ShutdownAndDrainAsync(tcp.Client, GracefulSocketClose.DrainBound)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is ObjectDisposedException or SocketException)
        {
        }

        this.Close(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Closing first cancels the loops, so awaiting them below does not wait on live traffic.
        this.Close("mesh_transport_stopping");
        foreach (var task in new[] { this.reader, this.keeper })
        {
            if (task is null)
            {
                continue;
            }

            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
            {
                // The loops end on their own once the link closes.
            }
        }

        // Disposed only after both loops have stopped, because FollowRotation reads this
        // certificate.
        this.PeerNodeCertificate?.Dispose();
    }
}
