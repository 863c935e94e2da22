/*
 * Accepts TCP clients, completes a hand-written WebSocket upgrade, then admits only sockets whose
 * query carries a valid session, node and auth for an allowed node id. Start launches the accept
 * loop. Each client gets its own serve task, which registers a Connection, starts a writer task
 * draining that connection's send channel, and runs a read loop that parses JSON frames and queues
 * a reply for each. Every background task is tracked so that DisposeAsync can cancel the shared
 * lifetime token, abort the sockets and wait for the tasks. Decoded frames, connects and closes
 * are reported through the constructor callbacks.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed class MicroNodeWebSocketListener(
    TimeProvider clock,
    Action<MicroNodeFrame> frameDecoded,
    Action<string> nodeConnected,
    Action<string> nodeClosed) : IAsyncDisposable
{
    /// <summary>
    /// Caps both the HTTP request head and each reassembled WebSocket message.
    /// </summary>
    private const int MaximumRequestHeadBytes = 8192;
    /// <summary>
    /// Bounds each connection's outgoing queue. Because TryWrite is used, a full queue makes the
    /// write return false instead of waiting.
    /// </summary>
    private const int MaximumQueuedSends = 256;
    /// <summary>
    /// Fixed value appended to the client key before SHA-1 hashing, as the WebSocket handshake
    /// requires for Sec-WebSocket-Accept.
    /// </summary>
    private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Dictionaries used as concurrent sets; the byte values are ignored. Connection keys compare
    /// by reference, so two sockets for the same node id are kept as separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<Connection, byte> connections = new();
    private readonly ConcurrentDictionary<Task, byte> work = new();
    private TcpListener? listener;
    private Guid sessionId;
    private string pairingPin = "";
    private IReadOnlySet<string> allowedNodeIds = new HashSet<string>();
    /// <summary>
    /// Set to 1 by the first DisposeAsync call; 0 means live.
    /// </summary>
    private int disposed;
    internal int Port { get; private set; }

    internal bool Start(IPAddress bindAddress, int port, Guid session, string pin, IReadOnlySet<string> allowed)
    {
        // Returns false if the listener was already started, or if the port is out of range, the
        // session is empty or the pin is invalid.
        if (listener is not null || port is < 0 or > 65535 || session == Guid.Empty
            || !MicroNodeCredential.IsValidPairingPin(pin)) return false;
        sessionId = session; pairingPin = pin; allowedNodeIds = allowed;
        TcpListener accepted = new(bindAddress, port);
        // Port 0 asks the OS for a free port, so Port is read back from the bound endpoint rather
        // than taken from the argument.
        accepted.Start(); listener = accepted; Port = ((IPEndPoint)accepted.LocalEndpoint).Port;
        Track(Task.Run(AcceptAsync));
        return true;
    }

    /// <summary>
    /// Node ids are compared case-insensitively, matching the allow-list check in ServeAsync.
    /// </summary>
    internal bool IsNodeConnected(string nodeId) => connections.Keys.Any(connection => MicroNodeText.EqualsIgnoreCase(connection.NodeId, nodeId));

    internal bool SendCommandFrame(string nodeId, MicroNodeFrame frame)
    {
        if (Volatile.Read(ref disposed) != 0 || !MicroNodeIdentity.IsValidSegment(nodeId)) return false;
        string? text = MicroNodeJsonMessages.BuildJsonCommandMessage(frame);
        if (text is null) return false;
        bool accepted = false;
        // A frame is queued on every connection whose node id matches. The method returns true if
        // at least one queue took it; false means no match, full queues or completed channels.
        foreach (Connection connection in connections.Keys)
        {
            if (MicroNodeText.EqualsIgnoreCase(connection.NodeId, nodeId)
                && connection.Sends.Writer.TryWrite(text)) accepted = true;
        }
        return accepted;
    }

    private void Track(Task task)
    {
        // The continuation removes the task once it finishes, so DisposeAsync waits only for work
        // that is still running.
        work[task] = 0;
        task.ContinueWith(done => work.TryRemove(done, out _), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private async Task AcceptAsync()
    {
        while (!lifetime.IsCancellationRequested && listener is { } active)
        {
            TcpClient client;
            // Cancellation, a stopped listener or a socket error all end the loop quietly.
            try { client = await active.AcceptTcpClientAsync(lifetime.Token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            { break; }
            client.NoDelay = true;
            Track(Task.Run(() => ServeAsync(client)));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        Connection? connection = null;
        try
        {
            NetworkStream stream = client.GetStream();
            string? head = await ReadRequestHeadAsync(stream, lifetime.Token).ConfigureAwait(false);
            // Rejected handshakes get a plain HTTP 400 response and the connection is closed in
            // finally.
            if (head is null || !TryUpgrade(head, out string target, out string accepted))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"),
                    lifetime.Token).ConfigureAwait(false);
                return;
            }
            // The accept value is the Base64 SHA-1 of the client key followed by AcceptGuid.
            string secret = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(accepted + AcceptGuid)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Accept: " + secret + "\r\n\r\n"), lifetime.Token).ConfigureAwait(false);
            // A zero keep-alive interval disables server pings.
            WebSocket socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero });
            IReadOnlyDictionary<string, string> query = Query(target);
            string receivedSession = query.GetValueOrDefault("session", "");
            string node = query.GetValueOrDefault("node", "");
            string auth = query.GetValueOrDefault("auth", "");
            // Authorization runs only after the 101 upgrade, so a refusal is sent as a WebSocket
            // text message followed by a PolicyViolation close.
            if (!MicroNodeJsonMessages.IsAuthorizedIdentity(receivedSession, node, auth, sessionId, pairingPin)
                || !allowedNodeIds.Any(allowed => MicroNodeText.EqualsIgnoreCase(allowed, node)))
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(MicroNodeJsonMessages.Unauthorized()), WebSocketMessageType.Text, true, lifetime.Token)
                    .ConfigureAwait(false);
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized_or_undeclared", lifetime.Token)
                    .ConfigureAwait(false);
                return;
            }
            // The connection is registered before the writer starts and before the Ready message,
            // so SendCommandFrame can reach it as soon as nodeConnected fires.
            connection = new Connection(node, socket, client);
            connections[connection] = 0;
            Task writer = Task.Run(() => WriteAsync(connection));
            connection.Sends.Writer.TryWrite(MicroNodeJsonMessages.Ready());
            nodeConnected(node);
            await ReadAsync(connection).ConfigureAwait(false);
            // Completing the channel lets the writer finish whatever is queued and then exit, so
            // awaiting it returns once the queue is drained.
            connection.Sends.Writer.TryComplete();
            await writer.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or WebSocketException or OperationCanceledException
            or ObjectDisposedException or SocketException or InvalidOperationException) { }
        finally
        {
            if (connection is not null)
            {
                connections.TryRemove(connection, out _);
                connection.Sends.Writer.TryComplete();
                // nodeClosed is suppressed during disposal, so shutdown does not report every node
                // as closed.
                if (Volatile.Read(ref disposed) == 0) nodeClosed(connection.NodeId);
            }
            client.Dispose();
        }
    }

    private async Task ReadAsync(Connection connection)
    {
        byte[] buffer = new byte[4096];
        using MemoryStream message = new();
        while (!lifetime.IsCancellationRequested && connection.Socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result = await connection.Socket.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (connection.Socket.State == WebSocketState.CloseReceived) await connection.Socket.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure, null, lifetime.Token).ConfigureAwait(false);
                break;
            }
            // Once a message exceeds the cap, the length is pinned at cap+1 so later fragments
            // cannot bring it back under. For example, 8000 bytes plus 500 more gives 8193, and
            // that message is dropped at its end without any reply.
            if (message.Length + result.Count <= MaximumRequestHeadBytes) message.Write(buffer, 0, result.Count);
            else message.SetLength(MaximumRequestHeadBytes + 1);
            if (!result.EndOfMessage) continue;
            long length = message.Length;
            byte[] bytes = message.ToArray();
            message.SetLength(0);
            // Empty and oversized messages are skipped silently. Only messages that fail to parse
            // get a Refused reply.
            if (length is < 1 or > MaximumRequestHeadBytes) continue;
            string text = Encoding.UTF8.GetString(bytes);
            if (!MicroNodeJsonMessages.ParseJsonMessage(text, sessionId, connection.NodeId, clock.GetUtcNow(),
                out MicroNodeFrame? frame, out string reason) || frame is null)
            {
                connection.Sends.Writer.TryWrite(MicroNodeJsonMessages.Refused(reason));
                continue;
            }
            frameDecoded(frame);
            // Each decoded frame is acknowledged with its own sequence number after the callback
            // returns.
            connection.Sends.Writer.TryWrite(MicroNodeJsonMessages.Accepted(frame.SequenceNumber));
        }
    }

    private async Task WriteAsync(Connection connection)
    {
        // This is the only reader of the channel, as SingleReader declares. Sends are serialized
        // here, while ReadAsync, ServeAsync and SendCommandFrame may write to the channel
        // concurrently.
        await foreach (string text in connection.Sends.Reader.ReadAllAsync(lifetime.Token).ConfigureAwait(false))
        {
            await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, lifetime.Token)
                .ConfigureAwait(false);
        }
    }

    private static async Task<string?> ReadRequestHeadAsync(Stream stream, CancellationToken cancellation)
    {
        List<byte> bytes = new(512);
        byte[] one = new byte[1];
        // Reading one byte at a time stops exactly at the blank line, so no WebSocket frame bytes
        // that follow the head are consumed from the stream.
        while (bytes.Count < MaximumRequestHeadBytes)
        {
            if (await stream.ReadAsync(one, cancellation).ConfigureAwait(false) == 0) return null;
            bytes.Add(one[0]);
            int count = bytes.Count;
            // The head ends at the first CRLFCRLF. End of stream, or 8192 bytes without that
            // terminator, returns null.
            if (count >= 4 && bytes[count - 4] == '\r' && bytes[count - 3] == '\n'
                && bytes[count - 2] == '\r' && bytes[count - 1] == '\n') return Encoding.ASCII.GetString([.. bytes]);
        }
        return null;
    }

    private static bool TryUpgrade(string head, out string target, out string key)
    {
        target = ""; key = "";
        string[] lines = head.Split("\r\n");
        string[] request = lines[0].Split(' ');
        // The request line must have exactly three space-separated parts, for example "GET
        // /ws?node=a HTTP/1.1".
        if (request.Length != 3 || request[0] != "GET" || request[2] != "HTTP/1.1") return false;
        target = request[1];
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            // Any non-empty line without a name before a colon rejects the whole request. A
            // repeated header keeps its last value.
            if (colon <= 0) return false;
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        // Connection may list several tokens, for example "keep-alive, Upgrade". Only version 13
        // is accepted, and the key must be non-empty.
        if (!headers.TryGetValue("Upgrade", out string? upgrade) || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)
            || !headers.TryGetValue("Connection", out string? connection) || !connection.Split(',').Any(
                token => token.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
            || !headers.TryGetValue("Sec-WebSocket-Version", out string? version) || version != "13"
            || !headers.TryGetValue("Sec-WebSocket-Key", out string? webSocketKey) || webSocketKey.Length == 0) return false;
        key = webSocketKey; return true;
    }

    private static Dictionary<string, string> Query(string target)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        int question = target.IndexOf('?');
        if (question < 0) return values;
        foreach (string pair in target[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            // Pairs without '=' or with an empty name are skipped. Values are unescaped but names
            // are not. Because of TryAdd, the first occurrence wins: "?node=a&node=b" gives
            // node=a.
            if (separator > 0) values.TryAdd(pair[..separator], Uri.UnescapeDataString(pair[(separator + 1)..]));
        }
        return values;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call does the work; later calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling first ends the accept, read and write loops, and stopping the listener
        // unblocks any pending accept.
        lifetime.Cancel(); listener?.Stop();
        foreach (Connection connection in connections.Keys)
        {
            connection.Sends.Writer.TryComplete();
            try { connection.Socket.Abort(); }
            catch (ObjectDisposedException) { }
            connection.Client.Dispose();
        }
        // The array is a snapshot of tasks still running at this point.
        try { await Task.WhenAll(work.Keys.ToArray()).ConfigureAwait(false); }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or SocketException) { }
        lifetime.Dispose();
    }

    private sealed class Connection(string nodeId, WebSocket socket, TcpClient client)
    {
        internal string NodeId { get; } = nodeId;
        internal WebSocket Socket { get; } = socket;
        internal TcpClient Client { get; } = client;
        internal Channel<string> Sends { get; } = Channel.CreateBounded<string>(new BoundedChannelOptions(MaximumQueuedSends)
        { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
    }
}
