using System.Net;
using System.Net.Sockets;

namespace RenvaTor.Runtime.Core;

internal sealed partial class WiThrottleListenerRuntime {
    // Binds the listen socket at once, so the caller sees Listening or Faulted as soon as this
    // returns, then accepts clients until the listener is closed. The returned task completes with
    // the listener's snapshot once accepting has ended. A wildcard bind with DualStack set listens
    // on IPv6 in dual mode, so IPv4 clients reach the same socket.
    internal Task<WiThrottleListenerSnapshot> RunAsync(CancellationToken cancellation) {
        if (Interlocked.Exchange(ref started, 1) != 0) {
            throw new InvalidOperationException("withrottle_listener_already_started");
        }

        if (!TryResolveBindAddress(options.BindAddress, out var address, out var refusal)) {
            Fault(refusal ?? "withrottle_bind_address_invalid");
            return Task.FromResult(Snapshot());
        }

        var wildcard = address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);
        var dual = wildcard && options.DualStack && Socket.OSSupportsIPv6;
        if (dual) {
            address = IPAddress.IPv6Any;
        }

        Socket? socket = null;
        try {
            socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (dual) {
                socket.DualMode = true;
            }

            socket.Bind(new IPEndPoint(address, options.Port));
            socket.Listen(options.AcceptBacklog);
            lock (gate) {
                if (socketsDrained) {
                    // A close that ran before the bind finished owns the outcome; the socket goes.
                    throw new ObjectDisposedException(nameof(WiThrottleListenerRuntime));
                }

                listener = socket;
                boundAddress = address;
                boundFamily = address.AddressFamily;
                boundDualMode = dual;
                boundPort = ((IPEndPoint)socket.LocalEndPoint!).Port;
                phase = WiThrottleListenerPhase.Listening;
                reason = null;
            }
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException) {
            socket?.Dispose();
            Fault(error is SocketException bindError ? MapBindError(bindError) : "withrottle_listener_closed");
            return Task.FromResult(Snapshot());
        }

        maintenanceTask = MaintenanceLoopAsync(lifetime.Token);
        Observe(maintenanceTask);
        StartOwnedDiscovery();
        acceptTask = AcceptLoopAsync(socket, lifetime.Token);
        Observe(acceptTask);
        return RunUntilClosedAsync(acceptTask, cancellation);
    }

    private async Task<WiThrottleListenerSnapshot> RunUntilClosedAsync(Task accepting, CancellationToken cancellation) {
        // The caller's token closes the listener the same way a stop does.
        using (cancellation.Register(() => _ = CloseAsync())) {
            try {
                await accepting.ConfigureAwait(false);
            }
            catch (Exception) {
                // The accept loop records its own fault.
            }
        }

        return Snapshot();
    }

    private async Task AcceptLoopAsync(Socket socket, CancellationToken cancellation) {
        while (!cancellation.IsCancellationRequested) {
            Socket accepted;
            try {
                accepted = await socket.AcceptAsync(cancellation).ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) {
                return;
            }
            catch (SocketException error) when (error.SocketErrorCode is SocketError.ConnectionReset
                                                     or SocketError.ConnectionAborted or SocketError.Interrupted) {
                // A client that gave up during the handshake does not end accepting.
                continue;
            }
            catch (SocketException) {
                lock (gate) {
                    if (listenerReleased || listener is null) {
                        return;
                    }
                }

                Fault("withrottle_accept_failed");
                await CloseAsync().ConfigureAwait(false);
                return;
            }

            Admit(accepted);
        }
    }

    // A connection beyond MaximumClients, or one that arrives while the listener is closing, is
    // closed at once. An admitted client gets its writer, then its greeting; the greeting starts
    // its reads.
    private void Admit(Socket accepted) {
        ClientSession session;
        lock (gate) {
            if (!NetworkOpenLocked() || clients.Count(row => !row.IsClosing) >= options.MaximumClients) {
                CloseSocket(accepted);
                return;
            }

            accepted.NoDelay = true;
            session = new ClientSession(accepted, options.MaximumOutboundLines, options.MaximumInboundLines, clock,
                lifetime.Token);
            clients.Add(session);
        }

        var writer = Task.Run(() => WriteLoopAsync(session, session.Io));
        lock (session.Gate) {
            session.WriteTask = writer;
        }

        Observe(writer);
        EnqueueGreeting(session);
    }

    // Drains the session's outbound lines to its socket in order, one newline-terminated line at a
    // time, and gives each line's bytes back to the queued-send budget once written. A failed send
    // closes the session.
    private async Task WriteLoopAsync(ClientSession session, CancellationToken cancellation) {
        try {
            while (await session.Outbound.Reader.WaitToReadAsync(cancellation).ConfigureAwait(false)) {
                while (session.Outbound.Reader.TryRead(out var line)) {
                    var bytes = Utf8.GetBytes(line + "\n");
                    var sent = 0;
                    while (sent < bytes.Length) {
                        sent += await session.Socket.SendAsync(bytes.AsMemory(sent), SocketFlags.None, cancellation)
                            .ConfigureAwait(false);
                    }

                    lock (session.Gate) {
                        session.QueuedBytes = Math.Max(0, session.QueuedBytes - bytes.Length);
                    }

                    lock (gate) {
                        linesWritten++;
                    }
                }
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or SocketException) {
            RequestClose(session);
        }
    }
}
