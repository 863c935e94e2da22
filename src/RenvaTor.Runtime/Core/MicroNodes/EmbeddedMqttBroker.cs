/*
 * Runs a small MQTT 3.1.1 broker over TLS that requires a client certificate, and also carries
 * in-process subscriptions and publishes. Background tasks accept sockets, perform each TLS
 * handshake, and run one read loop and one write loop per client. Every change to broker state
 * happens inside a section taken with EnterSection and released with ExitSection on the shared
 * gate. The outermost ExitSection removes closed clients, moves staged packets onto client queues,
 * then, outside the lock, aborts transports, wakes writers and invokes local message handlers. The
 * host must call Tick periodically to drive handshake timeouts, peer revalidation, QoS 1 retries,
 * keep-alive expiry and accept-loop resumption.
 */
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Buffers.Binary;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Strict mutually authenticated TLS 1.2/1.3 broker accepting only MQTT 3.1.1.
/// </summary>
internal sealed class EmbeddedMqttBroker : IAsyncDisposable
{
    /// <summary>
    /// Counts every accepted socket, including those still in the TLS handshake; it is also the
    /// listen backlog and the cap on stored persistent sessions.
    /// </summary>
    internal const int MaxClients = 64;
    /// <summary>
    /// Largest remaining length accepted for one inbound packet; a larger one closes the connection
    /// before its body is read.
    /// </summary>
    internal const int MaxPacketBytes = 16 * 1024;
    internal const int MaxApplicationPayloadBytes = 4096;
    internal const int MaxTopicBytes = 256;
    /// <summary>
    /// Cap on unparsed bytes held per client; going over it after an append closes the client.
    /// </summary>
    internal const int MaxReceiveBufferBytes = 32 * 1024;
    /// <summary>
    /// Per-client outbound limits; they are counted when a packet is staged and released when the
    /// writer dequeues it.
    /// </summary>
    internal const int MaxQueuedBytesPerClient = 1024 * 1024;
    internal const int MaxQueuedPacketsPerClient = 256;
    internal const int MaxSubscriptionsPerClient = 32;
    internal const int MaxPersistentSessions = MaxClients;
    internal const int MaxOfflineMessagesPerSession = 64;
    internal const int MaxRetainedMessages = 512;
    internal const int MaxPendingQos1PerClient = 32;
    /// <summary>
    /// Number of most recent inbound QoS 1 packet identifiers kept per client for spotting DUP
    /// retransmissions.
    /// </summary>
    internal const int MaxRecentInboundQos1 = 256;
    internal const int MaxReceiveBytesPerRead = 4096;
    /// <summary>
    /// Most packets decoded in one section, so a busy client releases the gate between batches.
    /// </summary>
    internal const int MaxPacketsPerSection = 32;
    /// <summary>
    /// Budget for retained messages plus persistent session contents, as measured by
    /// GetStoredStateBytes.
    /// </summary>
    internal const long MaxStoredStateBytes = 2 * 1024 * 1024;
    internal static readonly TimeSpan QosRetryInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan TlsHandshakeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A connected client's certificate fingerprint is checked again through ConnectedPeerValidator
    /// at least this often.
    /// </summary>
    internal static readonly TimeSpan PeerRevalidationInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Counts every transmission of a QoS 1 packet, including the first.
    /// </summary>
    internal const int MaxQosRetries = 5;

    /// <summary>
    /// MQTT control packet types, kept in the high nibble of the fixed header byte.
    /// </summary>
    private const byte ConnectPacket = 1 << 4;
    private const byte PublishPacket = 3 << 4;
    private const byte PubAckPacket = 4 << 4;
    private const byte SubscribePacket = 8 << 4;
    private const byte UnsubscribePacket = 10 << 4;
    private const byte PingReqPacket = 12 << 4;
    private const byte DisconnectPacket = 14 << 4;

    /// <summary>
    /// Guards all broker and client state; it is entered only through EnterSection, apart from the
    /// read-only properties and Clients.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Separate lock for the task list, so tasks can be tracked without holding the broker gate.
    /// </summary>
    private readonly object tasksGate = new();
    private readonly List<Task> backgroundTasks = [];
    private readonly List<BrokerClient> clients = [];
    private readonly Dictionary<string, PersistentSession> persistentSessions = new(MicroNodeText.IgnoreCaseComparer);
    private readonly Dictionary<string, RetainedMessage> retainedMessages = new(MicroNodeText.IgnoreCaseComparer);
    private readonly HashSet<string> localSubscriptions = new(MicroNodeText.IgnoreCaseComparer);
    private readonly TimeProvider clock;
    /// <summary>
    /// Work gathered during a section and taken at the outermost ExitSection; each list is swapped
    /// for a fresh one so it can be processed after the gate is released.
    /// </summary>
    private List<Delivery> pendingDeliveries = [];
    private List<StagedPacket> stagedPackets = [];
    private List<BrokerClient> pendingAborts = [];
    private List<BrokerClient> pendingSignals = [];
    /// <summary>
    /// Nesting depth of EnterSection on the thread that holds the gate; only the exit that brings
    /// it to zero flushes the pending work.
    /// </summary>
    private int sectionDepth;
    private BrokerRun? run;
    private bool running;
    private int boundPort;
    private bool disposed;

    internal EmbeddedMqttBroker(TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Called on CONNECT with client id, username, password text, remote endpoint and TLS peer;
    /// Start refuses to run unless all four validators are set.
    /// </summary>
    internal Func<string, string, string, string, MqttTlsPeerIdentity, bool>? AuthorizationValidator { get; set; }
    /// <summary>
    /// Called with client id and certificate fingerprint, both on every receive batch and from
    /// Tick, to keep a connected peer allowed.
    /// </summary>
    internal Func<string, string, bool>? ConnectedPeerValidator { get; set; }
    /// <summary>
    /// Called with client id, loopback flag, topic, QoS and retain for each inbound PUBLISH and for
    /// a CONNECT will.
    /// </summary>
    internal Func<string, bool, string, byte, bool, bool>? PublishAuthorizationValidator { get; set; }
    internal Func<string, bool, string, byte, bool>? SubscribeAuthorizationValidator { get; set; }
    /// <summary>
    /// Receives messages for in-process subscriptions; it is always invoked outside the gate.
    /// </summary>
    internal Action<MqttBrokerMessage>? MessageHandler { get; set; }
    internal bool IsRunning { get { lock (gate) return running; } }
    internal int Port { get { lock (gate) return boundPort; } }

    internal int ConnectedClientCount
    {
        // Excludes clients already marked for closing, which stay in the list until the next
        // outermost ExitSection.
        get { lock (gate) { var count = 0; foreach (var client in clients) if (client.Connected && !client.CloseRequested) count++; return count; } }
    }

    internal int ActiveBackgroundTaskCount
    {
        get
        {
            lock (tasksGate)
            {
                var count = 0;
                foreach (var task in backgroundTasks)
                    if (!task.IsCompleted) count++;
                return count;
            }
        }
    }

    /// <summary>
    /// Returns false instead of throwing for an invalid port, missing validators, a certificate
    /// without a private key, an unusable certificate or a bind failure. Port 0 lets the OS choose,
    /// and the chosen port is read back from the listener.
    /// </summary>
    internal bool Start(IPAddress bindAddress, int port, X509Certificate2 serverCertificate)
    {
        ArgumentNullException.ThrowIfNull(bindAddress);
        EnterSection();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A second Start while running returns false instead of rebinding.
            if (running || port < 0 || port > 0xFFFF) return false;
            if (AuthorizationValidator is null || ConnectedPeerValidator is null
                || PublishAuthorizationValidator is null || SubscribeAuthorizationValidator is null)
                return false;
            if (serverCertificate is null || !serverCertificate.HasPrivateKey) return false;
            SslStreamCertificateContext certificateContext;
            try
            {
                // The certificate context is built offline, so no chain data is fetched from the
                // network.
                certificateContext = SslStreamCertificateContext.Create(serverCertificate, additionalCertificates: null, offline: true);
            }
            catch (Exception exception) when (exception is CryptographicException or NotSupportedException or ArgumentException)
            {
                return false;
            }

            var listener = new Socket(bindAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // A socket on the IPv6 any address is switched to dual mode so that it also
                // accepts IPv4 connections.
                if (bindAddress.AddressFamily == AddressFamily.InterNetworkV6 && bindAddress.Equals(IPAddress.IPv6Any))
                    listener.DualMode = true;
                ConfigureExclusiveRebind(listener);
                listener.Bind(new IPEndPoint(bindAddress, port));
                listener.Listen(MaxClients);
            }
            catch (SocketException)
            {
                listener.Dispose();
                return false;
            }
            if (listener.LocalEndPoint is not IPEndPoint boundAddress || boundAddress.Port <= 0)
            {
                listener.Dispose();
                return false;
            }
            // Each Start creates its own BrokerRun; accept and client tasks keep a reference to
            // it, so work from an earlier run can be recognised and dropped.
            var started = new BrokerRun(listener, certificateContext);
            run = started;
            boundPort = boundAddress.Port;
            running = true;
            Track(Task.Run(() => AcceptLoopAsync(started)));
            return true;
        }
        finally { ExitSection(); }
    }

    /// <summary>
    /// Stop drops every client together with its queued packets and publishes no wills; the clients
    /// are cleared before RemoveClosedClients runs, so their sessions are not saved either. Stored
    /// sessions and retained messages stay until ClearStoredState.
    /// </summary>
    internal void Stop()
    {
        EnterSection();
        BrokerRun? current;
        try
        {
            foreach (var client in clients)
            {
                client.Removed = true;
                client.DropQueuedPackets();
                pendingAborts.Add(client);
            }
            clients.Clear();
            current = run;
            run = null;
            boundPort = 0;
            running = false;
        }
        finally { ExitSection(); }
        // Cancelling the run and disposing the listener happen after the gate is released, which
        // ends the accept loop.
        current?.Stop();
    }

    internal void ClearStoredState()
    {
        EnterSection();
        try
        {
            persistentSessions.Clear();
            retainedMessages.Clear();
            localSubscriptions.Clear();
        }
        finally { ExitSection(); }
    }

    /// <summary>
    /// Closing a client here only marks it; it leaves the list at the ExitSection in finally, which
    /// keeps the index loop stable.
    /// </summary>
    internal void Tick()
    {
        BrokerRun? pausedRun = null;
        EnterSection();
        try
        {
            if (!running || run is not { } current) return;
            // A pause left by the accept loop after a socket error is taken here and released
            // after the section closes, so accepting retries at most once per Tick.
            if (current.TakeAcceptPause()) pausedRun = current;
            var now = clock.GetUtcNow();
            for (var index = 0; index < clients.Count; index++)
            {
                var client = clients[index];
                if (!client.CloseRequested) TickClient(client, now);
            }
        }
        finally { ExitSection(); pausedRun?.ResumeAccept(); }
    }

    /// <summary>
    /// Adding a filter that is already present returns true without replaying retained messages. A
    /// new filter queues every matching retained message to MessageHandler with the retain flag
    /// set.
    /// </summary>
    internal bool AddLocalSubscription(string filter)
    {
        EnterSection();
        try
        {
            if (!IsValidTopicFilter(filter)) return false;
            if (!localSubscriptions.Add(filter)) return true;
            if (MessageHandler is { } handler)
                foreach (var retained in retainedMessages)
                    if (TopicMatchesFilter(filter, retained.Key))
                        pendingDeliveries.Add(new Delivery(handler, new MqttBrokerMessage(
                            retained.Key, retained.Value.Payload, retained.Value.Qos, true, string.Empty)));
            return true;
        }
        finally { ExitSection(); }
    }

    internal bool RemoveLocalSubscription(string filter)
    {
        EnterSection();
        try { return filter is not null && localSubscriptions.Remove(filter); }
        finally { ExitSection(); }
    }

    /// <summary>
    /// The span is copied before taking the gate because the bytes may be kept as a retained
    /// message or queued to clients. Returns false when not running, for an invalid topic, for QoS
    /// above 1, for an oversized payload or when retained storage is full.
    /// </summary>
    internal bool Publish(string topic, ReadOnlySpan<byte> payload, bool retain = false, byte qos = 0,
        string? sourceClientId = null)
    {
        var payloadCopy = payload.ToArray();
        EnterSection();
        try { return PublishCore(topic, payloadCopy, retain, qos, sourceClientId ?? string.Empty); }
        finally { ExitSection(); }
    }

    internal bool Publish(string topic, string payload, bool retain = false, byte qos = 0,
        string? sourceClientId = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return Publish(topic, System.Text.Encoding.UTF8.GetBytes(payload), retain, qos, sourceClientId);
    }

    internal IReadOnlyList<MqttBrokerClientSnapshot> Clients()
    {
        lock (gate)
        {
            var result = new List<MqttBrokerClientSnapshot>(clients.Count);
            foreach (var client in clients)
                if (!client.CloseRequested)
                    result.Add(new MqttBrokerClientSnapshot(client.ClientId, client.RemoteEndpoint, client.Loopback,
                        client.TlsHandshakeComplete && client.TlsPeer.IsValid, client.Connected, client.TlsPeer.Fingerprint));
            return result;
        }
    }

    /// <summary>
    /// Runs only once. Stop and ClearStoredState come before disposed is set, and then background
    /// tasks are awaited in rounds, because a client task can register its writer task while the
    /// first round is running.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposed) return;
        }
        Stop();
        ClearStoredState();
        lock (gate) disposed = true;
        while (true)
        {
            Task[] tasksToAwait;
            lock (tasksGate)
            {
                backgroundTasks.RemoveAll(static task => task.IsCompleted);
                tasksToAwait = [.. backgroundTasks];
            }
            if (tasksToAwait.Length == 0) return;
            // Task failures are ignored; only completion matters.
            try { await Task.WhenAll(tasksToAwait).ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// A topic name must be non-empty, at most 256 UTF-8 bytes, and free of wildcards and NUL
    /// characters.
    /// </summary>
    internal static bool IsValidTopicName(string? topic)
        => !string.IsNullOrEmpty(topic) && Utf8Length(topic) <= MaxTopicBytes
            && !topic.Contains('#', StringComparison.Ordinal)
            && !topic.Contains('+', StringComparison.Ordinal)
            && !topic.Contains('\0', StringComparison.Ordinal);

    /// <summary>
    /// '#' is allowed only as the whole last level and '+' only as a whole level; for example
    /// "a/+/#" is valid while "a/b#", "#/a" and "a+/b" are not.
    /// </summary>
    internal static bool IsValidTopicFilter(string? filter)
    {
        if (string.IsNullOrEmpty(filter) || Utf8Length(filter) > MaxTopicBytes
            || filter.Contains('\0', StringComparison.Ordinal))
            return false;
        var levels = filter.Split('/');
        for (var index = 0; index < levels.Length; index++)
        {
            var level = levels[index];
            if (level.Contains('#', StringComparison.Ordinal) && (level != "#" || index != levels.Length - 1))
                return false;
            if (level.Contains('+', StringComparison.Ordinal) && level != "+") return false;
        }
        return true;
    }

    /// <summary>
    /// Levels are compared ignoring case. With "a/#" the topics "a/b/c" and "a" both match, because
    /// '#' returns true before the topic length is checked. "a/+" matches "a/x" but not "a" or
    /// "a/x/y".
    /// </summary>
    internal static bool TopicMatchesFilter(string filter, string topic)
    {
        if (!IsValidTopicFilter(filter) || !IsValidTopicName(topic)) return false;
        var filterLevels = filter.Split('/');
        var topicLevels = topic.Split('/');
        var topicIndex = 0;
        for (var filterIndex = 0; filterIndex < filterLevels.Length; filterIndex++)
        {
            var level = filterLevels[filterIndex];
            if (level == "#") return filterIndex == filterLevels.Length - 1;
            if (topicIndex >= topicLevels.Length) return false;
            if (level != "+" && !MicroNodeText.EqualsIgnoreCase(level, topicLevels[topicIndex])) return false;
            topicIndex++;
        }
        return topicIndex == topicLevels.Length;
    }

    internal static bool IsLoopbackAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        var bytes = address.GetAddressBytes();
        if (bytes.Length == 4) return bytes[0] == 127;
        if (bytes.Length != 16) return false;
        var isIpv6Loopback = bytes[15] == 1;
        for (var index = 0; index < 15 && isIpv6Loopback; index++) isIpv6Loopback = bytes[index] == 0;
        if (isIpv6Loopback) return true;
        for (var index = 0; index < 10; index++)
            if (bytes[index] != 0) return false;
        return bytes[10] == 0xFF && bytes[11] == 0xFF && bytes[12] == 127;
    }

    private static int Utf8Length(string value) => Encoding.UTF8.GetByteCount(value);

    /// <summary>
    /// Windows uses exclusive address use. Some other platforms get a platform-specific raw socket
    /// option set to 1, and any remaining platform is left unchanged.
    /// </summary>
    private static void ConfigureExclusiveRebind(Socket listener)
    {
        if (OperatingSystem.IsWindows()) { listener.ExclusiveAddressUse = true; return; }
        var reuse = BitConverter.GetBytes(1);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsAndroid())
            listener.SetRawSocketOption(1, 2, reuse);
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsIOS() || OperatingSystem.IsFreeBSD())
            listener.SetRawSocketOption(0xFFFF, 0x0004, reuse);
    }

    private void EnterSection()
    {
        Monitor.Enter(gate);
        sectionDepth++;
    }

    /// <summary>
    /// An inner exit only drops the depth. The outermost exit swaps out the pending lists while
    /// still holding the gate, then works on them after releasing it.
    /// </summary>
    private void ExitSection()
    {
        List<Delivery>? deliveries = null;
        List<StagedPacket>? packets = null;
        List<BrokerClient>? aborts = null;
        List<BrokerClient>? signals = null;
        if (sectionDepth > 1)
        {
            sectionDepth--;
            Monitor.Exit(gate);
            return;
        }
        try
        {
            RemoveClosedClients();
            if (pendingDeliveries.Count > 0)
            {
                deliveries = pendingDeliveries;
                pendingDeliveries = [];
            }
            // When handlers are waiting, staged packets are held back and committed only after the
            // handlers have run, so network writes from this section begin after local delivery
            // returns.
            if (stagedPackets.Count > 0)
            {
                if (deliveries is null)
                {
                    CommitStaged(stagedPackets);
                    stagedPackets.Clear();
                }
                else
                {
                    packets = stagedPackets;
                    stagedPackets = [];
                }
            }
            if (pendingAborts.Count > 0)
            {
                aborts = pendingAborts;
                pendingAborts = [];
            }
            if (pendingSignals.Count > 0)
            {
                signals = pendingSignals;
                pendingSignals = [];
            }
        }
        finally
        {
            sectionDepth--;
            Monitor.Exit(gate);
        }
        // Transport aborts and writer signals run outside the gate, so socket disposal and
        // semaphore release never happen under the lock.
        if (aborts is not null)
            foreach (var client in aborts) client.AbortTransport();
        if (signals is not null)
            foreach (var client in signals) client.SignalWriter();
        if (deliveries is null) return;
        // Handlers may call back into the broker, which opens a new outermost section; finally
        // still commits the held packets if a handler throws.
        try
        {
            foreach (var item in deliveries)
                item.Handler(item.Message);
        }
        finally
        {
            if (packets is not null)
            {
                EnterSection();
                try { CommitStaged(packets); }
                finally { ExitSection(); }
            }
        }
    }

    /// <summary>
    /// Packets for removed clients are skipped. Consecutive packets for the same client raise that
    /// client's writer signal only once.
    /// </summary>
    private void CommitStaged(List<StagedPacket> staged)
    {
        BrokerClient? lastSignalled = null;
        foreach (var item in staged)
        {
            if (item.Client.Removed) continue;
            item.Client.Outbound.Enqueue(item.Packet);
            if (!ReferenceEquals(lastSignalled, item.Client))
            {
                pendingSignals.Add(item.Client);
                lastSignalled = item.Client;
            }
        }
    }

    private void Track(Task task)
    {
        lock (tasksGate)
        {
            backgroundTasks.RemoveAll(static existing => existing.IsCompleted);
            backgroundTasks.Add(task);
        }
    }

    /// <summary>
    /// Returns true only when the batch limit was reached and bytes are still buffered, which tells
    /// OnBytesReceived to take another section.
    /// </summary>
    private bool PumpReceived(BrokerClient client)
    {
        var now = clock.GetUtcNow();
        if (client.Connected && (ConnectedPeerValidator?.Invoke(client.ClientId, client.TlsPeer.Fingerprint) != true))
        {
            CloseClient(client, graceful: false);
            return false;
        }
        if (client.Connected) client.LastPeerValidation = now;
        int processed;
        if (!ProcessAvailablePackets(client, out processed))
        {
            CloseClient(client, graceful: false);
            return false;
        }
        return !client.CloseRequested && processed >= MaxPacketsPerSection && client.ReceiveCount > 0;
    }

    /// <summary>
    /// Handles, in this order: the handshake deadline for clients not yet through TLS, the periodic
    /// fingerprint revalidation, QoS 1 retries, and keep-alive expiry at 1.5 times the client's
    /// value, so a 60-second keep-alive closes after 90 seconds without received bytes.
    /// </summary>
    private void TickClient(BrokerClient client, DateTimeOffset now)
    {
        if (!client.TlsHandshakeComplete)
        {
            if (now > client.TlsHandshakeDeadline) CloseClient(client, graceful: false);
            return;
        }
        // A missing ConnectedPeerValidator closes every connected client.
        if (client.Connected && (ConnectedPeerValidator is not { } validator ||
            (now - client.LastPeerValidation >= PeerRevalidationInterval &&
             !validator(client.ClientId, client.TlsPeer.Fingerprint))))
        {
            CloseClient(client, graceful: false);
            return;
        }
        if (client.Connected && now - client.LastPeerValidation >= PeerRevalidationInterval)
            client.LastPeerValidation = now;
        RetryUnacknowledged(client, now);
        if (client.Connected && client.KeepAliveSeconds > 0 &&
            now - client.LastActivity > TimeSpan.FromSeconds(client.KeepAliveSeconds * 1.5))
            CloseClient(client, graceful: false);
    }

    /// <summary>
    /// Decodes as many complete packets as are buffered, up to MaxPacketsPerSection. A partial
    /// packet stays buffered, and finally shifts the unconsumed bytes to the start of the buffer.
    /// </summary>
    private bool ProcessAvailablePackets(BrokerClient client, out int processed)
    {
        processed = 0;
        var consumed = 0;
        try
        {
            while (client.ReceiveCount - consumed > 0)
            {
                if (processed >= MaxPacketsPerSection) return true;
                var available = client.ReceiveCount - consumed;
                if (available < 2) return true;
                var span = client.ReceiveBuffer.AsSpan(consumed, available);
                // When the length cannot be decoded, the codec's third output becomes the result,
                // so its value decides between waiting for more bytes and closing the client.
                if (!MqttPacketCodec.TryDecodeRemainingLength(span[1..], out var remaining, out var headerLength, out var malformedLength))
                    return malformedLength;
                if (remaining > MaxPacketBytes) return false;
                var packetLength = 1 + headerLength + remaining;
                if (available < packetLength) return true;
                var fixedHeader = span[0];
                // The body is copied because the buffer is compacted once this method returns.
                var body = span.Slice(1 + headerLength, remaining).ToArray();
                consumed += packetLength;
                if (!HandlePacket(client, fixedHeader, body)) return false;
                processed++;
                if (client.CloseRequested) return true;
            }
            return true;
        }
        finally
        {
            if (consumed > 0)
            {
                var remaining = client.ReceiveCount - consumed;
                client.ReceiveBuffer.AsSpan(consumed, remaining).CopyTo(client.ReceiveBuffer);
                client.ReceiveCount = remaining;
            }
        }
    }

    /// <summary>
    /// Returning false closes the client. Before CONNECT, only a fixed header of exactly 0x10 is
    /// accepted, and the exact-header checks enforce the fixed flag bits MQTT 3.1.1 requires: 0x82
    /// for SUBSCRIBE and 0xA2 for UNSUBSCRIBE.
    /// </summary>
    private bool HandlePacket(BrokerClient client, byte fixedHeader, byte[] body)
    {
        var type = (byte)(fixedHeader & 0xF0);
        if (!client.Connected) return fixedHeader == ConnectPacket && HandleConnect(client, body);
        switch (type)
        {
            case PublishPacket: return HandlePublish(client, fixedHeader, body);
            case PubAckPacket: return fixedHeader == PubAckPacket && HandlePubAck(client, body);
            case SubscribePacket: return fixedHeader == (SubscribePacket | 2) && HandleSubscribe(client, body);
            case UnsubscribePacket: return fixedHeader == (UnsubscribePacket | 2) && HandleUnsubscribe(client, body);
            case PingReqPacket:
                if (fixedHeader != PingReqPacket || body.Length != 0) return false;
                // Answers with PINGRESP.
                return QueuePacket(client, [0xD0, 0x00]);
            case DisconnectPacket:
                if (fixedHeader != DisconnectPacket || body.Length != 0) return false;
                CloseClient(client, graceful: true);
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Parses the variable header and payload strictly in MQTT 3.1.1 order, and requires the cursor
    /// to land exactly at the end of the body. Refusals that the protocol answers (codes 0x01, 0x02
    /// and 0x05) queue a CONNACK and set FlushBeforeClose so it is written before the socket
    /// closes; other malformed input closes the client without a reply.
    /// </summary>
    private bool HandleConnect(BrokerClient client, byte[] body)
    {
        var cursor = 0;
        // The four bytes checked here are the protocol level, the connect flags and the two-byte
        // keep-alive.
        if (!ReadUtf8(body, ref cursor, out var protocol, allowEmpty: false) || cursor + 4 > body.Length)
            return false;
        var level = body[cursor++];
        var flags = body[cursor++];
        var keepAlive = (ushort)((body[cursor] << 8) | body[cursor + 1]);
        cursor += 2;
        if (!MicroNodeText.EqualsIgnoreCase(protocol, "MQTT") || level != 0x04)
        {
            QueuePacket(client, BuildConnAck(false, 0x01));
            client.FlushBeforeClose = true;
            return false;
        }
        // The reserved flag bit must be zero.
        if ((flags & 0x01) != 0) return false;
        var cleanSession = (flags & 0x02) != 0;
        var willFlag = (flags & 0x04) != 0;
        var willQos = (byte)((flags >> 3) & 0x03);
        var willRetain = (flags & 0x20) != 0;
        var hasPassword = (flags & 0x40) != 0;
        var hasUser = (flags & 0x80) != 0;
        // Will QoS and retain bits require the will flag, will QoS 2 is rejected, and a password
        // requires a username.
        if ((!willFlag && (willQos != 0 || willRetain)) || willQos > 1 || (hasPassword && !hasUser))
            return false;
        if (!ReadUtf8(body, ref cursor, out var clientId, allowEmpty: cleanSession) ||
            (clientId.Length == 0 && !cleanSession) || clientId.Length > MaxTopicBytes)
        {
            QueuePacket(client, BuildConnAck(false, 0x02));
            client.FlushBeforeClose = true;
            return false;
        }
        // An empty id is allowed only with a clean session, and it is replaced by a random GUID
        // string.
        if (clientId.Length == 0) clientId = Guid.NewGuid().ToString("D");
        Will? will = null;
        if (willFlag)
        {
            if (!ReadUtf8(body, ref cursor, out var willTopic, allowEmpty: false) || !IsValidTopicName(willTopic) ||
                !ReadBinary(body, ref cursor, out var willPayload))
                return false;
            will = new Will(willTopic, willPayload, willQos, willRetain);
        }
        var username = string.Empty;
        if (hasUser && !ReadUtf8(body, ref cursor, out username, allowEmpty: true)) return false;
        var password = string.Empty;
        if (hasPassword)
        {
            if (!ReadBinary(body, ref cursor, out var passwordBytes)) return false;
            password = passwordBytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(passwordBytes);
        }
        if (cursor != body.Length) return false;
        // Besides the validator's answer, a connection is refused when the TLS peer is not valid
        // or when any non-empty password is sent.
        if (!client.TlsPeer.IsValid || password.Length > 0 ||
            AuthorizationValidator?.Invoke(clientId, username, password, client.RemoteEndpoint, client.TlsPeer) != true)
        {
            QueuePacket(client, BuildConnAck(false, 0x05));
            client.FlushBeforeClose = true;
            return false;
        }
        if (will is not null &&
            PublishAuthorizationValidator?.Invoke(clientId, client.Loopback, will.Topic, will.Qos, will.Retain) == false)
        {
            QueuePacket(client, BuildConnAck(false, 0x05));
            client.FlushBeforeClose = true;
            return false;
        }

        // Takeover: an earlier connection with the same id (ignoring case) has its session saved
        // and is closed non-gracefully, so its will is published. Because the save comes first,
        // sessionPresent below can see that session.
        foreach (var existing in clients)
            if (!ReferenceEquals(existing, client) && existing.Connected && MicroNodeText.EqualsIgnoreCase(existing.ClientId, clientId))
            {
                SavePersistentSession(existing);
                CloseClient(existing, graceful: false);
            }
        // Computed before a clean session deletes the stored entry.
        var sessionPresent = !cleanSession && persistentSessions.ContainsKey(clientId);
        client.ClientId = clientId;
        client.KeepAliveSeconds = keepAlive;
        client.CleanSession = cleanSession;
        client.Will = will;
        client.Connected = true;
        client.LastActivity = clock.GetUtcNow();
        if (cleanSession) persistentSessions.Remove(clientId);
        else if (persistentSessions.TryGetValue(clientId, out var session))
            client.Subscriptions = [.. session.Subscriptions];

        if (!QueuePacket(client, BuildConnAck(sessionPresent, 0x00))) return false;
        // Must follow the queued CONNACK, so stored and offline messages are written after it.
        QueueOfflineMessages(client);
        return true;
    }

    /// <summary>
    /// Authorization runs before the packet identifier is read, and a refusal closes the client. A
    /// QoS 1 packet with DUP set whose id is among the recent ones is acknowledged again but not
    /// routed again.
    /// </summary>
    private bool HandlePublish(BrokerClient client, byte fixedHeader, byte[] body)
    {
        var qos = (byte)((fixedHeader >> 1) & 0x03);
        var duplicate = (fixedHeader & 0x08) != 0;
        var retain = (fixedHeader & 0x01) != 0;
        if (qos > 1) return false;
        var cursor = 0;
        if (!ReadUtf8(body, ref cursor, out var topic, false) || !IsValidTopicName(topic)) return false;
        if (PublishAuthorizationValidator?.Invoke(client.ClientId, client.Loopback, topic, qos, retain) == false)
            return false;
        ushort packetId = 0;
        if (qos == 1 && (!ReadUint16(body, ref cursor, out packetId) || packetId == 0)) return false;
        var payload = cursor < body.Length ? body.AsSpan(cursor).ToArray() : [];
        var duplicateInbound = qos == 1 && duplicate && client.RecentInboundQos1.Contains(packetId);
        if (!duplicateInbound)
        {
            if (!PublishCore(topic, payload, retain, qos, client.ClientId)) return false;
            if (qos == 1)
            {
                client.RecentInboundQos1.Add(packetId);
                // Keeps only the newest 256 ids; with 257 entries the oldest one is removed.
                if (client.RecentInboundQos1.Count > MaxRecentInboundQos1)
                    client.RecentInboundQos1.RemoveRange(0, client.RecentInboundQos1.Count - MaxRecentInboundQos1);
            }
        }
        // QoS 1 is acknowledged with PUBACK.
        return qos == 0 || QueuePacket(client, BuildTwoByteAck(0x40, packetId));
    }

    /// <summary>
    /// Each filter gets its granted QoS or 0x80. A client holding 32 filters can still update one
    /// it already has, but cannot add a new one. Retained matches are queued after the SUBACK at
    /// the lower of the retained and granted QoS.
    /// </summary>
    private bool HandleSubscribe(BrokerClient client, byte[] body)
    {
        var cursor = 0;
        if (!ReadUint16(body, ref cursor, out var packetId) || packetId == 0 || cursor >= body.Length)
            return false;
        var returnCodes = new List<byte>();
        var accepted = new List<Subscription>();
        while (cursor < body.Length)
        {
            if (!ReadUtf8(body, ref cursor, out var filter, allowEmpty: false) || cursor >= body.Length) return false;
            var maxQos = body[cursor++];
            if (maxQos > 1 || !IsValidTopicFilter(filter) ||
                SubscribeAuthorizationValidator?.Invoke(client.ClientId, client.Loopback, filter, maxQos) == false ||
                (client.Subscriptions.Count >= MaxSubscriptionsPerClient &&
                 !client.Subscriptions.Exists(subscription => MicroNodeText.EqualsIgnoreCase(subscription.Filter, filter))))
            { returnCodes.Add(0x80); continue; }
            var existing = client.Subscriptions.FindIndex(subscription => MicroNodeText.EqualsIgnoreCase(subscription.Filter, filter));
            if (existing >= 0)
            {
                var updated = client.Subscriptions[existing] with { MaxQos = maxQos };
                client.Subscriptions[existing] = updated;
                accepted.Add(updated);
            }
            else
            {
                var subscription = new Subscription(filter, maxQos);
                client.Subscriptions.Add(subscription);
                accepted.Add(subscription);
            }
            returnCodes.Add(maxQos);
        }
        if (returnCodes.Count == 0 || !QueuePacket(client, BuildSubAck(packetId, returnCodes))) return false;
        foreach (var subscription in accepted)
            foreach (var retained in retainedMessages)
                if (TopicMatchesFilter(subscription.Filter, retained.Key))
                    QueuePublishForClient(client, new MqttBrokerMessage(retained.Key, retained.Value.Payload,
                        retained.Value.Qos, true, string.Empty), Math.Min(retained.Value.Qos, subscription.MaxQos));
        // Queuing retained messages can close the client, for example when its queue or pending
        // limit is hit.
        return !client.CloseRequested;
    }

    /// <summary>
    /// Filters are matched ignoring case and are not checked for validity; removing a filter the
    /// client never held is not an error.
    /// </summary>
    private bool HandleUnsubscribe(BrokerClient client, byte[] body)
    {
        var cursor = 0;
        if (!ReadUint16(body, ref cursor, out var packetId) || packetId == 0 || cursor >= body.Length)
            return false;
        while (cursor < body.Length)
        {
            if (!ReadUtf8(body, ref cursor, out var filter, allowEmpty: false)) return false;
            client.Subscriptions.RemoveAll(subscription =>
                MicroNodeText.EqualsIgnoreCase(subscription.Filter, filter));
        }
        return QueuePacket(client, BuildTwoByteAck(0xB0, packetId));
    }

    /// <summary>
    /// A PUBACK for an id that is not pending returns false, which closes the client.
    /// </summary>
    private static bool HandlePubAck(BrokerClient client, byte[] body)
    {
        var cursor = 0;
        return ReadUint16(body, ref cursor, out var packetId) && packetId != 0 &&
            cursor == body.Length && client.PendingQos1.Remove(packetId);
    }

    /// <summary>
    /// Staging raises the queue counters at once, so the limits cover packets that have not reached
    /// Outbound yet. On overflow CloseRequested is set directly rather than through CloseClient, so
    /// no will is published on this path.
    /// </summary>
    private bool QueuePacket(BrokerClient client, byte[] packet)
    {
        if (packet.Length == 0 || client.QueuedPackets >= MaxQueuedPacketsPerClient ||
            client.QueuedBytes + packet.Length > MaxQueuedBytesPerClient)
        { client.CloseRequested = true; return false; }
        client.QueuedPackets++;
        client.QueuedBytes += packet.Length;
        stagedPackets.Add(new StagedPacket(client, packet));
        return true;
    }

    /// <summary>
    /// Retransmits the stored PUBLISH bytes with the DUP bit set once 5 seconds have passed since
    /// the last send. The first send counts as attempt 1, so the retries at 5, 10, 15 and 20
    /// seconds reach attempt 5, and the next check after that closes the client.
    /// </summary>
    private void RetryUnacknowledged(BrokerClient client, DateTimeOffset now)
    {
        foreach (var pending in client.PendingQos1.Values)
        {
            if (now - pending.LastQueuedAt < QosRetryInterval) continue;
            if (pending.Attempts >= MaxQosRetries) { CloseClient(client, graceful: false); return; }
            var duplicate = (byte[])pending.Bytes.Clone();
            if (duplicate.Length > 0) duplicate[0] |= 0x08;
            if (!QueuePacket(client, duplicate)) return;
            pending.Attempts++;
            pending.LastQueuedAt = now;
        }
    }

    /// <summary>
    /// Marks the client only; it leaves the list at the outermost ExitSection. A non-graceful close
    /// publishes the will once and then clears it, while DISCONNECT discards it.
    /// </summary>
    private void CloseClient(BrokerClient client, bool graceful)
    {
        if (client.CloseRequested) return;
        client.GracefulDisconnect = graceful;
        client.CloseRequested = true;
        if (graceful || client.Will is null) return;
        var will = client.Will;
        client.Will = null;
        PublishCore(will.Topic, will.Payload, will.Retain, will.Qos, client.ClientId);
    }

    /// <summary>
    /// Clients with FlushBeforeClose and a running writer get their staged packets moved straight
    /// into Outbound, because CommitStaged skips removed clients. WriterDone then lets the writer
    /// return after draining. All other closed clients lose their queued packets and are aborted.
    /// </summary>
    private void RemoveClosedClients()
    {
        for (var index = clients.Count - 1; index >= 0; index--)
        {
            var client = clients[index];
            if (!client.CloseRequested) continue;
            if (client.Connected) SavePersistentSession(client);
            client.Removed = true;
            if (client.FlushBeforeClose && client.WriterTask is not null)
            {
                foreach (var staged in stagedPackets)
                    if (ReferenceEquals(staged.Client, client)) client.Outbound.Enqueue(staged.Packet);
                client.WriterDone = true;
                pendingSignals.Add(client);
            }
            else
            {
                client.FlushBeforeClose = false;
                client.DropQueuedPackets();
                pendingAborts.Add(client);
            }
            clients.RemoveAt(index);
        }
    }

    /// <summary>
    /// Clean sessions are deleted. A new persistent entry is refused once 64 exist. Only the change
    /// in bytes is checked against the budget, with stored offline messages carried over unchanged,
    /// and the whole session is dropped when that change does not fit.
    /// </summary>
    private void SavePersistentSession(BrokerClient client)
    {
        if (client.ClientId.Length == 0) return;
        if (client.CleanSession)
        {
            persistentSessions.Remove(client.ClientId);
            return;
        }
        persistentSessions.TryGetValue(client.ClientId, out var previous);
        if (previous is null && persistentSessions.Count >= MaxPersistentSessions) return;
        long previousBytes = 0;
        long previousOfflineBytes = 0;
        if (previous is not null)
        {
            foreach (var subscription in previous.Subscriptions) previousBytes += Utf8Length(subscription.Filter);
            foreach (var message in previous.OfflineMessages)
            {
                var messageBytes = Utf8Length(message.Topic) + message.Payload.Length;
                previousBytes += messageBytes;
                previousOfflineBytes += messageBytes;
            }
            foreach (var pending in previous.PendingQos1.Values) previousBytes += pending.Bytes.Length;
        }
        var nextBytes = previousOfflineBytes;
        foreach (var subscription in client.Subscriptions) nextBytes += Utf8Length(subscription.Filter);
        foreach (var pending in client.PendingQos1.Values) nextBytes += pending.Bytes.Length;
        if (!CanStoreBytes(nextBytes - previousBytes)) { persistentSessions.Remove(client.ClientId); return; }
        previous ??= new PersistentSession();
        previous.Subscriptions = [.. client.Subscriptions];
        var pendingCopy = new Dictionary<ushort, PendingQos1>(client.PendingQos1.Count);
        // Pending entries are copied so later retries on a live client do not change the stored
        // counters.
        foreach (var item in client.PendingQos1) pendingCopy[item.Key] = item.Value.Copy();
        previous.PendingQos1 = pendingCopy;
        previous.NextPacketId = client.NextPacketId;
        persistentSessions[client.ClientId] = previous;
    }

    /// <summary>
    /// Moves the stored QoS 1 packets onto the client and resends them with DUP set, counting this
    /// resend as an attempt capped at 5, and then queues offline messages. If a resend does not fit
    /// the queue, the method stops without delivering or clearing the offline messages.
    /// </summary>
    private void QueueOfflineMessages(BrokerClient client)
    {
        if (client.CleanSession || !persistentSessions.TryGetValue(client.ClientId, out var session)) return;
        client.PendingQos1 = session.PendingQos1;
        session.PendingQos1 = [];
        client.NextPacketId = session.NextPacketId == 0 ? (ushort)1 : session.NextPacketId;
        var now = clock.GetUtcNow();
        foreach (var pending in client.PendingQos1.Values)
        {
            var duplicate = (byte[])pending.Bytes.Clone();
            if (duplicate.Length > 0) duplicate[0] |= 0x08;
            pending.LastQueuedAt = now;
            pending.Attempts = Math.Min(pending.Attempts + 1, MaxQosRetries);
            if (!QueuePacket(client, duplicate)) return;
        }
        foreach (var message in session.OfflineMessages)
            QueuePublishForClient(client, new MqttBrokerMessage(message.Topic, message.Payload, message.Qos, message.Retain, string.Empty), message.Qos);
        session.OfflineMessages.Clear();
    }

    /// <summary>
    /// Retain with an empty payload deletes the retained message and still routes it. When retained
    /// storage is refused, false is returned and the message is not routed at all.
    /// </summary>
    private bool PublishCore(string topic, byte[] payload, bool retain, byte qos,
        string sourceClientId)
    {
        if (!running || !IsValidTopicName(topic) || qos > 1 || payload.Length > MaxApplicationPayloadBytes) return false;
        if (retain)
        {
            if (payload.Length == 0) retainedMessages.Remove(topic);
            else
            {
                retainedMessages.TryGetValue(topic, out var previous);
                if (previous is null && retainedMessages.Count >= MaxRetainedMessages) return false;
                var additionalBytes = previous is null ? Utf8Length(topic) + payload.Length : payload.Length - previous.Payload.Length;
                if (!CanStoreBytes(additionalBytes)) return false;
                // Removing before adding makes the stored key take the casing of the latest topic,
                // because the dictionary ignores case and the indexer keeps an existing key.
                if (previous is not null) retainedMessages.Remove(topic);
                retainedMessages[topic] = new RetainedMessage(payload, qos);
            }
        }
        // Live deliveries carry retain false. Only retained replays from SUBSCRIBE and
        // AddLocalSubscription set it.
        var message = new MqttBrokerMessage(topic, payload, qos, false, sourceClientId);
        // At most one local delivery is made per message, even when several local filters match.
        foreach (var filter in localSubscriptions)
            if (TopicMatchesFilter(filter, topic) && MessageHandler is { } handler)
            { pendingDeliveries.Add(new Delivery(handler, message)); break; }
        RouteToNetworkSubscribers(message);
        return true;
    }

    /// <summary>
    /// Each connected client receives one copy, at the lower of the message QoS and the highest
    /// granted QoS among its matching filters. QoS 1 messages are also stored, as QoS 1, for
    /// disconnected persistent sessions that have a matching QoS 1 filter, within the 64-message
    /// and byte limits; anything beyond those limits is not stored.
    /// </summary>
    private void RouteToNetworkSubscribers(MqttBrokerMessage message)
    {
        var connectedClientIds = new HashSet<string>(MicroNodeText.IgnoreCaseComparer);
        for (var index = 0; index < clients.Count; index++)
        {
            var client = clients[index];
            if (!client.Connected || client.CloseRequested) continue;
            connectedClientIds.Add(client.ClientId);
            var matchedQos = -1;
            foreach (var subscription in client.Subscriptions)
                if (TopicMatchesFilter(subscription.Filter, message.Topic))
                    matchedQos = Math.Max(matchedQos, subscription.MaxQos);
            if (matchedQos >= 0)
                QueuePublishForClient(client, message, (byte)Math.Min(message.Qos, matchedQos));
        }
        if (message.Qos == 0) return;
        foreach (var item in persistentSessions)
        {
            if (connectedClientIds.Contains(item.Key)) continue;
            var matches = false;
            foreach (var subscription in item.Value.Subscriptions)
                if (subscription.MaxQos > 0 && TopicMatchesFilter(subscription.Filter, message.Topic))
                { matches = true; break; }
            if (matches && item.Value.OfflineMessages.Count < MaxOfflineMessagesPerSession &&
                CanStoreBytes(Utf8Length(message.Topic) + message.Payload.Length))
                item.Value.OfflineMessages.Add(new PersistedMessage(
                    message.Topic, message.Payload, (byte)1, false));
        }
    }

    /// <summary>
    /// Hitting 32 unacknowledged messages, running out of ids or an empty encoding closes the
    /// client. A QoS 1 packet is recorded as pending, attempt 1, before it is queued.
    /// </summary>
    private void QueuePublishForClient(BrokerClient client, MqttBrokerMessage message, byte deliveryQos)
    {
        var packetId = deliveryQos > 0 ? AllocatePacketId(client) : (ushort)0;
        if (deliveryQos == 1 && (client.PendingQos1.Count >= MaxPendingQos1PerClient || packetId == 0))
        { CloseClient(client, graceful: false); return; }
        var packet = MqttPacketCodec.EncodePublish(message.Topic, message.Payload, message.Retain, deliveryQos, packetId, false);
        if (packet.Length == 0) { CloseClient(client, graceful: false); return; }
        if (deliveryQos == 1)
            client.PendingQos1[packetId] = new PendingQos1(packet, clock.GetUtcNow(), attempts: 1);
        QueuePacket(client, packet);
    }

    /// <summary>
    /// Ids cycle through 1..65535 and skip 0 and any id still pending; for example 65535 is
    /// returned and the next one is 1. Returns 0 after a full cycle finds no free id.
    /// </summary>
    private static ushort AllocatePacketId(BrokerClient client)
    {
        for (var attempt = 0; attempt < ushort.MaxValue; attempt++)
        {
            var packetId = client.NextPacketId;
            client.NextPacketId++;
            if (client.NextPacketId == 0) client.NextPacketId = 1;
            if (packetId != 0 && !client.PendingQos1.ContainsKey(packetId)) return packetId;
        }
        return 0;
    }

    /// <summary>
    /// Recomputed by walking all retained messages and sessions on every call; topic and filter
    /// sizes are counted as UTF-8 bytes.
    /// </summary>
    private long GetStoredStateBytes()
    {
        long bytes = 0;
        foreach (var retained in retainedMessages)
            bytes += Utf8Length(retained.Key) + retained.Value.Payload.Length;
        foreach (var session in persistentSessions)
        {
            bytes += Utf8Length(session.Key);
            foreach (var subscription in session.Value.Subscriptions) bytes += Utf8Length(subscription.Filter);
            foreach (var offline in session.Value.OfflineMessages)
                bytes += Utf8Length(offline.Topic) + offline.Payload.Length;
            foreach (var pending in session.Value.PendingQos1.Values) bytes += pending.Bytes.Length;
        }
        return bytes;
    }

    private bool CanStoreBytes(long additionalBytes)
        => additionalBytes <= 0 || GetStoredStateBytes() <= MaxStoredStateBytes - additionalBytes;

    private static bool ReadUint16(byte[] buffer, ref int cursor, out ushort value)
    {
        value = 0;
        if (cursor < 0 || cursor + 2 > buffer.Length) return false;
        value = (ushort)((buffer[cursor] << 8) | buffer[cursor + 1]);
        cursor += 2;
        return true;
    }

    /// <summary>
    /// Reads a two-byte big-endian length followed by UTF-8 bytes, rejecting any zero byte. An
    /// allowed empty string advances the cursor past the length only.
    /// </summary>
    private static bool ReadUtf8(byte[] buffer, ref int cursor, out string value, bool allowEmpty)
    {
        value = string.Empty;
        if (!ReadUint16(buffer, ref cursor, out var length) || cursor + length > buffer.Length ||
            (!allowEmpty && length == 0) || buffer.AsSpan(cursor, length).Contains((byte)0))
            return false;
        if (length == 0) return true;
        value = Encoding.UTF8.GetString(buffer, cursor, length);
        cursor += length;
        return !value.Contains('\0', StringComparison.Ordinal);
    }

    private static bool ReadBinary(byte[] buffer, ref int cursor, out byte[] value)
    {
        value = [];
        if (!ReadUint16(buffer, ref cursor, out var length) || cursor + length > buffer.Length)
            return false;
        value = length > 0 ? buffer.AsSpan(cursor, length).ToArray() : [];
        cursor += length;
        return true;
    }

    private static byte[] BuildConnAck(bool sessionPresent, byte returnCode)
        => [0x20, 0x02, (byte)(sessionPresent && returnCode == 0 ? 1 : 0), returnCode];

    /// <summary>
    /// SUBACK remaining length is the two id bytes plus one code per filter, so three filters give
    /// 5.
    /// </summary>
    private static byte[] BuildSubAck(ushort packetId, List<byte> returnCodes)
    {
        var packet = new List<byte> { 0x90 };
        packet.AddRange(MqttPacketCodec.EncodeRemainingLength(2 + returnCodes.Count));
        packet.Add((byte)(packetId >> 8));
        packet.Add((byte)packetId);
        packet.AddRange(returnCodes);
        return [.. packet];
    }

    private static byte[] BuildTwoByteAck(byte packetType, ushort packetId)
        => [packetType, 0x02, (byte)(packetId >> 8), (byte)packetId];

    /// <summary>
    /// After a socket error the loop waits until Tick releases the pause, or until Stop cancels it,
    /// before accepting again.
    /// </summary>
    private async Task AcceptLoopAsync(BrokerRun current)
    {
        while (!current.Stopping.IsCancellationRequested)
        {
            Socket accepted;
            try { accepted = await current.Listener.AcceptAsync(current.Stopping.Token).ConfigureAwait(false); }
            catch (Exception) when (current.Stopping.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                try { await current.PauseAcceptAsync(gate).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            OnAccepted(current, accepted);
        }
    }

    /// <summary>
    /// Accepts from an earlier run, sockets without a readable endpoint and connections beyond the
    /// client limit are disposed. The handshake deadline starts at accept time.
    /// </summary>
    private void OnAccepted(BrokerRun current, Socket accepted)
    {
        IPEndPoint? endpoint;
        try
        {
            accepted.NoDelay = true;
            endpoint = accepted.RemoteEndPoint as IPEndPoint;
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            endpoint = null;
        }
        BrokerClient client;
        EnterSection();
        try
        {
            if (!running || !ReferenceEquals(run, current) || endpoint is null || clients.Count >= MaxClients)
            { accepted.Dispose(); return; }
            client = new BrokerClient(current, accepted, endpoint.ToString(), IsLoopbackAddress(endpoint.Address));
            var now = clock.GetUtcNow();
            client.LastActivity = now;
            client.TlsHandshakeDeadline = now + TlsHandshakeTimeout;
            clients.Add(client);
            Track(Task.Run(() => RunClientAsync(client)));
        }
        finally { ExitSection(); }
    }

    /// <summary>
    /// Runs the handshake, then the read loop. The writer task is created under the gate only if
    /// the client has not already been removed, so RemoveClosedClients sees WriterTask
    /// consistently. finally waits for the writer to finish any flush before it aborts and disposes
    /// the transport.
    /// </summary>
    private async Task RunClientAsync(BrokerClient client)
    {
        try
        {
            try
            {
                if (!await HandshakeAsync(client).ConfigureAwait(false)) return;
                Task writerTask;
                lock (gate)
                {
                    if (client.Removed) return;
                    writerTask = Task.Run(() => WriteLoopAsync(client));
                    client.WriterTask = writerTask;
                }
                Track(writerTask);
                await ReadLoopAsync(client).ConfigureAwait(false);
            }
            catch (Exception) { }
        }
        finally
        {
            CloseFromTransport(client);
            var writerTask = client.WriterTask;
            if (writerTask is not null)
            {
                try { await writerTask.ConfigureAwait(false); } catch (Exception) { }
            }
            client.AbortTransport();
            client.Ssl.Dispose();
        }
    }

    /// <summary>
    /// The TLS callback accepts any presented certificate. The certificate is then checked against
    /// the current time, and its PEM and fingerprint are recorded as the peer identity inside a
    /// section, with CONNECT authorization coming later.
    /// </summary>
    private async Task<bool> HandshakeAsync(BrokerClient client)
    {
        var options = new SslServerAuthenticationOptions
        {
            ServerCertificateContext = client.Run.CertificateContext,
            ClientCertificateRequired = true,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            AllowRenegotiation = false,
            AllowTlsResume = false,
            RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null,
        };
        X509Certificate2? presented = null;
        try
        {
            await client.Ssl.AuthenticateAsServerAsync(options, client.Abort.Token).ConfigureAwait(false);
            var remote = client.Ssl.RemoteCertificate;
            // The certificate is reloaded from its raw bytes so the copy is independent of the
            // stream, and the using block below disposes it.
            if (remote is not null) presented = X509CertificateLoader.LoadCertificate(remote.GetRawCertData());
        }
        catch (Exception exception) when (exception is AuthenticationException or IOException or OperationCanceledException or
            ObjectDisposedException or SocketException or CryptographicException or InvalidOperationException)
        {
            presented?.Dispose();
            CloseFromTransport(client);
            return false;
        }
        using (presented)
        {
            EnterSection();
            try
            {
                if (client.Removed || client.CloseRequested) return false;
                var now = clock.GetUtcNow();
                if (!MicroNodeCertificates.IsUsablePresentedClientCertificate(presented, now))
                { CloseClient(client, graceful: false); return false; }
                client.TlsPeer = new MqttTlsPeerIdentity(MicroNodeCertificates.ToPem(presented),
                    MicroNodeCertificates.Fingerprint(presented));
                if (!client.TlsPeer.IsValid) { CloseClient(client, graceful: false); return false; }
                client.TlsHandshakeComplete = true;
                client.LastPeerValidation = now;
                return true;
            }
            finally { ExitSection(); }
        }
    }

    private async Task ReadLoopAsync(BrokerClient client)
    {
        var chunk = new byte[MaxReceiveBytesPerRead];
        while (true)
        {
            int read;
            try { read = await client.Ssl.ReadAsync(chunk, client.Abort.Token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or
                SocketException or AuthenticationException or InvalidOperationException) { read = 0; }
            // Read errors are treated as end of stream, and both close the client.
            if (read <= 0) { CloseFromTransport(client); return; }
            if (!OnBytesReceived(client, chunk.AsSpan(0, read))) return;
        }
    }

    /// <summary>
    /// Buffers one shared receive chunk, then drains complete packets from the internal socket read.
    /// </summary>
    private bool OnBytesReceived(BrokerClient client, ReadOnlySpan<byte> data)
    {
        // The chunk is appended only on the first pass. Later passes just decode more of the
        // buffer, releasing the gate between batches.
        var appended = false;
        bool shouldPump;
        do
        {
            EnterSection();
            try
            {
                if (client.Removed || client.CloseRequested) return false;
                if (!appended)
                {
                    appended = true;
                    AppendReceived(client, data);
                    client.LastActivity = clock.GetUtcNow();
                    if (client.ReceiveCount > MaxReceiveBufferBytes) { CloseClient(client, graceful: false); return false; }
                }
                shouldPump = PumpReceived(client);
                if (client.CloseRequested) return false;
            }
            finally { ExitSection(); }
        } while (shouldPump);
        return true;
    }

    /// <summary>
    /// The buffer grows to the larger of the size needed and twice its current size; 8000 buffered
    /// bytes plus a 4096-byte chunk in an 8192-byte buffer need 12096, giving 16384.
    /// </summary>
    private static void AppendReceived(BrokerClient client, ReadOnlySpan<byte> data)
    {
        var required = client.ReceiveCount + data.Length;
        if (required > client.ReceiveBuffer.Length)
        {
            var expanded = new byte[Math.Max(required, client.ReceiveBuffer.Length * 2)];
            client.ReceiveBuffer.AsSpan(0, client.ReceiveCount).CopyTo(expanded);
            client.ReceiveBuffer = expanded;
        }
        data.CopyTo(client.ReceiveBuffer.AsSpan(client.ReceiveCount));
        client.ReceiveCount = required;
    }

    /// <summary>
    /// Each packet is dequeued under the gate but written outside it. A closed client without
    /// FlushBeforeClose stops at once; a flushing one drains Outbound and returns once WriterDone
    /// is set.
    /// </summary>
    private async Task WriteLoopAsync(BrokerClient client)
    {
        try
        {
            while (true)
            {
                await client.WriteSignal.WaitAsync(client.Abort.Token).ConfigureAwait(false);
                while (true)
                {
                    byte[]? packet;
                    EnterSection();
                    try
                    {
                        if ((client.Removed || client.CloseRequested) && !client.FlushBeforeClose) return;
                        if (!client.Outbound.TryDequeue(out var queued)) break;
                        packet = queued;
                        client.QueuedPackets--;
                        client.QueuedBytes -= queued.Length;
                    }
                    finally { ExitSection(); }
                    await client.Ssl.WriteAsync(packet, client.Abort.Token).ConfigureAwait(false);
                }
                EnterSection();
                try { if (client.FlushBeforeClose && client.WriterDone) return; }
                finally { ExitSection(); }
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or
            SocketException or AuthenticationException or InvalidOperationException) { }
        finally { client.DropQueuedPackets(); }
    }

    /// <summary>
    /// Does nothing for a client that has already been removed.
    /// </summary>
    private void CloseFromTransport(BrokerClient client)
    {
        EnterSection();
        try { if (!client.Removed) CloseClient(client, graceful: false); }
        finally { ExitSection(); }
    }

    private readonly record struct Delivery(Action<MqttBrokerMessage> Handler, MqttBrokerMessage Message);

    private readonly record struct StagedPacket(BrokerClient Client, byte[] Packet);

    private readonly record struct Subscription(string Filter, byte MaxQos);

    private sealed record Will(string Topic, byte[] Payload, byte Qos, bool Retain);

    /// <summary>
    /// Holds the encoded PUBLISH so a retry can clone it and set the DUP bit.
    /// </summary>
    private sealed class PendingQos1
    {
        public PendingQos1(byte[] bytes, DateTimeOffset lastQueuedAt, int attempts)
        {
            Bytes = bytes;
            LastQueuedAt = lastQueuedAt;
            Attempts = attempts;
        }

        internal byte[] Bytes { get; }
        internal DateTimeOffset LastQueuedAt { get; set; }
        internal int Attempts { get; set; }
        internal PendingQos1 Copy() => new(Bytes, LastQueuedAt, Attempts);
    }

    private sealed record PersistedMessage(string Topic, byte[] Payload, byte Qos, bool Retain);

    private sealed record RetainedMessage(byte[] Payload, byte Qos);

    /// <summary>
    /// Stored state for a non-clean client id between connections: filters, queued offline
    /// messages, unacknowledged QoS 1 packets and the next packet id.
    /// </summary>
    private sealed class PersistentSession
    {
        internal List<Subscription> Subscriptions { get; set; } = [];
        internal List<PersistedMessage> OfflineMessages { get; } = [];
        internal Dictionary<ushort, PendingQos1> PendingQos1 { get; set; } = [];
        internal ushort NextPacketId { get; set; } = 1;
    }

    /// <summary>
    /// State for one Start. The accept-resume semaphore holds at most one release, and the paused
    /// flag is read and written under the broker gate.
    /// </summary>
    private sealed class BrokerRun
    {
        private readonly SemaphoreSlim acceptResume = new(0, 1);
        private bool acceptPaused;

        public BrokerRun(Socket listener, SslStreamCertificateContext certificateContext)
        {
            Listener = listener;
            CertificateContext = certificateContext;
            Stopping = new CancellationTokenSource();
        }

        internal Socket Listener { get; }
        internal SslStreamCertificateContext CertificateContext { get; }
        internal CancellationTokenSource Stopping { get; }
        internal Task PauseAcceptAsync(object gate)
        {
            lock (gate) acceptPaused = true;
            return acceptResume.WaitAsync(Stopping.Token);
        }
        internal bool TakeAcceptPause()
        {
            if (!acceptPaused) return false;
            acceptPaused = false;
            return true;
        }
        internal void ResumeAccept() => acceptResume.Release();
        internal void Stop()
        {
            Stopping.Cancel();
            Listener.Dispose();
        }
    }

    /// <summary>
    /// Per-connection state, changed under the broker gate except for the transport objects. The
    /// SslStream owns the network stream, which owns the socket.
    /// </summary>
    private sealed class BrokerClient
    {
        private int transportAborted;
        public BrokerClient(BrokerRun run, Socket socket, string remoteEndpoint, bool loopback)
        {
            Run = run;
            Socket = socket;
            Ssl = new SslStream(new NetworkStream(socket, ownsSocket: true), leaveInnerStreamOpen: false);
            Abort = new CancellationTokenSource();
            WriteSignal = new SemaphoreSlim(0);
            RemoteEndpoint = remoteEndpoint;
            Loopback = loopback;
            TlsPeer = MqttTlsPeerIdentity.None;
            CleanSession = true;
            ClientId = string.Empty;
            NextPacketId = 1;
            ReceiveBuffer = new byte[8192];
            Outbound = new Queue<byte[]>();
            Subscriptions = [];
            PendingQos1 = [];
            RecentInboundQos1 = [];
        }

        internal BrokerRun Run { get; }
        internal Socket Socket { get; }
        internal SslStream Ssl { get; }
        internal CancellationTokenSource Abort { get; }
        internal SemaphoreSlim WriteSignal { get; }
        internal string RemoteEndpoint { get; }
        internal bool Loopback { get; }
        internal bool TlsHandshakeComplete { get; set; }
        internal DateTimeOffset TlsHandshakeDeadline { get; set; }
        internal MqttTlsPeerIdentity TlsPeer { get; set; }
        internal DateTimeOffset LastPeerValidation { get; set; }
        internal bool Connected { get; set; }
        internal bool CleanSession { get; set; }
        internal bool GracefulDisconnect { get; set; }
        internal bool CloseRequested { get; set; }
        internal string ClientId { get; set; }
        internal ushort KeepAliveSeconds { get; set; }
        internal DateTimeOffset LastActivity { get; set; }
        internal ushort NextPacketId { get; set; }
        internal byte[] ReceiveBuffer { get; set; }
        internal int ReceiveCount { get; set; }
        internal Queue<byte[]> Outbound { get; }
        internal int QueuedPackets { get; set; }
        internal int QueuedBytes { get; set; }
        internal List<Subscription> Subscriptions { get; set; }
        internal Dictionary<ushort, PendingQos1> PendingQos1 { get; set; }
        internal List<ushort> RecentInboundQos1 { get; }
        internal Will? Will { get; set; }
        internal bool FlushBeforeClose { get; set; }
        internal bool WriterDone { get; set; }
        internal bool Removed { get; set; }
        internal Task? WriterTask { get; set; }
        internal void DropQueuedPackets()
        {
            Outbound.Clear();
            WriterDone = true;
        }

        /// <summary>
        /// Aborts the established TLS/TCP transport outside the broker critical section.
        /// </summary>
        internal void AbortTransport()
        {
            // The exchange makes the abort run only once even when the read loop, Stop and
            // RemoveClosedClients all request it.
            if (Interlocked.Exchange(ref transportAborted, 1) != 0) return;
            try { Abort.Cancel(); }
            catch (AggregateException) { }
            Socket.Dispose();
        }

        internal void SignalWriter() => WriteSignal.Release();
    }
}
