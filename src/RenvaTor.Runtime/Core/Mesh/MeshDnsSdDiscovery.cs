using System.Collections.Immutable;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using RenvaTor.Runtime.Core.HardwareDetection;
using RenvaTor.Runtime.Contracts.Mesh;
using System.Net.Sockets;
using System.IO;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>Opportunistic LAN discovery over DNS-SD, zero-config by default (§5.7, §5.10).
/// Announces this node as <c>_rsp-rc._tcp</c> with the four §11.7 keys and briskly queries
/// for peers; every pass runs the shipped <see cref="SocketHardwareDetectionNetwork"/> from
/// the same mDNS code the shell's query rides. Each new peer is admitted the same way §5.10's
/// static endpoints are — through TOFU pinning and the signed handshake — and a peer already
/// confirmed on this mesh (§5.8.5) keeps its address on file without a second dial. Neither
/// announce nor browse failures end the loop: the next pass says it again.</summary>
internal sealed class MeshDnsSdDiscovery : IAsyncDisposable
{
    /// <summary>The brisk-phase browse cadence (§5.7).</summary>
    internal static readonly TimeSpan BrowseInterval = TimeSpan.FromSeconds(3);

    /// <summary>One browse window — comfortably over one §11.3 response interval.</summary>
    internal static readonly TimeSpan BrowseWindow = TimeSpan.FromSeconds(1);

    private readonly MeshTlsTransport transport;
    private readonly TimeProvider clock;
    private readonly Func<CancellationToken, Task<IReadOnlyList<DnsSdService>>> browse;
    private readonly Func<MeshNodeIdentity, int, IAsyncDisposable> announce;
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    private IAsyncDisposable? announcement;
    private Task? loop;
    private long browses;
    private long added;

    internal MeshDnsSdDiscovery(
        MeshTlsTransport transport,
        TimeProvider clock,
        Func<CancellationToken, Task<IReadOnlyList<DnsSdService>>> browse,
        Func<MeshNodeIdentity, int, IAsyncDisposable> announce)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.browse = browse ?? throw new ArgumentNullException(nameof(browse));
        this.announce = announce ?? throw new ArgumentNullException(nameof(announce));
    }

    /// <summary>The loop the mesh ships with: brisk browses of the <c>mesh</c>-profile wire
    /// name, announced with this node's <see cref="MeshDiscoveryRecords.Profile"/> sidecar.</summary>
    internal static MeshDnsSdDiscovery ForNetwork(MeshTlsTransport transport, TimeProvider clock)
    {
        return new(
            transport, clock,
            token => new SocketHardwareDetectionNetwork().BrowseAsync("_rsp-rc._tcp.local", BrowseWindow, token),
            (local, port) => DnsSdAnnouncement.Start(MeshDiscoveryRecords.Profile(local), port, clock, "mesh"));
    }

    /// <summary>True once the first browse pass has completed — the mesh console's "continuing
    /// to discover" line (docs/spec/rc.md §9.6) switches to "is listening" then, whether or
    /// not the pass found anyone; the listening fallback (§5.7) stays answerable either way.</summary>
    internal bool FirstBrowseDone => Interlocked.Read(ref browses) > 0;

    /// <summary>Zeroconf peers found since start (test/diagnostic observability).</summary>
    internal long Added => Interlocked.Read(ref added);

    internal void Start()
    {
        lock (gate)
        {
            // Start runs at most once, and never after DisposeAsync: a set loop means already
            // started, and a cancelled stop means disposed, so a late Start cannot revive a
            // torn-down instance.
            if (loop is not null || stop.IsCancellationRequested) return;
            // Announce only once the transport is listening — the record carries the port.
            if (transport.ListenPort is int port)
            {
                try
                {
                    announcement = announce(transport.Local, port);
                }
                catch (Exception exception) when (exception is SocketException or IOException or InvalidOperationException or InvalidDataException)
                {
                    // The browse half still works; replies to the next pass announce again.
                    RuntimeTrace.Write("mesh discovery: announcement failed (" + exception.GetType().Name + ")");
                }
            }
            // Started under the gate so DisposeAsync either sees no loop or sees this task and
            // awaits it; it cannot slip between the check and the assignment.
            loop = Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            IReadOnlyList<DnsSdService> found;
            try
            {
                found = await browse(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception) when (exception is SocketException or IOException or InvalidDataException or ObjectDisposedException)
            {
                RuntimeTrace.Write("mesh discovery: browse failed (" + exception.GetType().Name + ")");
                // A failed browse is treated as an empty pass, so the pass still counts toward
                // FirstBrowseDone and the loop keeps its cadence instead of ending.
                found = Array.Empty<DnsSdService>();
            }
            Admit(found);
            // Counted after Admit, so FirstBrowseDone turns true only once the first pass's peers
            // have been offered to the transport.
            Interlocked.Increment(ref browses);
            try
            {
                // Delaying on the injected clock lets tests advance time instead of waiting the
                // real three seconds per pass.
                await Task.Delay(BrowseInterval, clock, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Admit(IReadOnlyList<DnsSdService> found)
    {
        // Snapshot taken once per pass; a peer that links while this pass runs is caught by
        // KnowsEndpoint or by the next pass.
        var linked = transport.LinkedPeers();
        foreach (var service in found)
        {
            // Records that are not valid candidates, and this node's own announcement, yield no
            // peer and are skipped.
            if (MeshDiscoveryRecords.Candidate(service, transport.Local.NodeId) is not { } peer) continue;
            if (linked.Contains(peer.NodeId)) continue; // already confirmed on this mesh
            if (transport.KnowsEndpoint(peer.Endpoint)) continue; // configured or seen before
            // Only accepted endpoints count toward Added; a rejection is left for the next pass to
            // offer again.
            if (!transport.AddEndpoint(peer.Endpoint, "discovered", pin: null).Accepted) continue;
            Interlocked.Increment(ref added);
            RuntimeTrace.Write($"mesh discovery: found {peer.NodeId:D} at {peer.Endpoint.Key}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? running;
        IAsyncDisposable? announced;
        lock (gate)
        {
            // Cancel inside the lock so a racing Start observes the cancellation and returns
            // instead of launching a loop nobody will await.
            stop.Cancel();
            running = loop;
            announced = announcement;
            // Cleared under the lock so the announcement is disposed exactly once, outside the
            // lock, since awaiting while holding a monitor is not allowed.
            announcement = null;
        }
        if (running is not null)
        {
            try
            {
                await running.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        if (announced is not null) await announced.DisposeAsync().ConfigureAwait(false);
        // Disposed last, after the loop has finished, so no pending browse or delay still reads
        // stop.Token.
        stop.Dispose();
    }
}
