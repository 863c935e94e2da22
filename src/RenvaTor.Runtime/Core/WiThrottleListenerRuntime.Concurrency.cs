using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class WiThrottleListenerRuntime {
    // Closing is never a hardware transition. Process custody may remain bound until the owner
    // retires it; unbinding only stops new WiThrottle admission and publication to this listener.
    internal void QuiesceAdmission() {
        // Only new cab events are refused from here; sessions, grants and the listener socket stay
        // as they are.
        lock (gate) {
            admitting = false;
        }
    }

    internal Task CloseAsync() {
        try {
            // Cancelling the lifetime first stops the maintenance loop and discovery before the
            // sockets go.
            lifetime.Cancel();
        }
        catch (ObjectDisposedException) {
        }

        Socket? currentListener;
        ClientSession[] current;
        lock (gate) {
            currentListener = listener;
            listener = null;
            current = clients.ToArray();
        }

        try {
            // The listener is disposed before clients are closed, so no new connection arrives
            // during the drain.
            currentListener?.Dispose();
        }
        catch (Exception) {
            // A listener holds nothing that must not be released, and Stop cannot be refused here.
        }

        foreach (var session in current) {
            RequestClose(session);
        }

        return CloseCoreAsync();
    }

    private async Task CloseCoreAsync() {
        // Closes are serialized: only the first one drains the sockets and joins the observers,
        // and every close retries the source retirement.
        await closeOnce.WaitAsync().ConfigureAwait(false);
        try {
            ClientSession[] drained;
            // Only the first close drains sockets and retires the proofs; a later close skips to
            // retrying the source retirement.
            var firstDrain = false;
            IWiThrottleHostedOwner? retiringOwner;
            HostedCabSourceHandle? retiringSource;
            lock (gate) {
                discoveryClosed = true;
                retiringOwner = owner;
                retiringSource = source;
                drained = clients.ToArray();
                if (!socketsDrained) {
                    socketsDrained = true;
                    firstDrain = true;
                }
            }

            SignalDiscoveryCancel();
            if (firstDrain) {
                Socket? netListener;
                foreach (var session in drained) {
                    session.Outbound.Writer.TryComplete();
                    CloseSocket(session.Socket);
                }

                // Proofs are retired only after every observed task has finished, so no in-flight
                // handler sees them fail partway through.
                await JoinObservedAsync().ConfigureAwait(false);
                lock (gate) {
                    netListener = listener;
                    listener = null;
                    connectionProof.Retire();
                    inputProof.Retire();
                    listenerReleased = true;
                }

                try {
                    netListener?.Dispose();
                }
                catch (Exception) {
                }
            }

            string? retirement = null;
            if (retiringOwner is not null && retiringSource is not null) {
                try {
                    var result = await retiringOwner.RetireHostedCabSourceAsync(retiringSource).ConfigureAwait(false);
                    if (!result.Accepted) {
                        retirement = result.Reason ?? "hosted_cab_source_retirement_unconfirmed";
                    }
                }
                catch (Exception) {
                    retirement = "hosted_cab_source_retirement_unconfirmed";
                }
            }

            lock (gate) {
                if (retirement is not null) {
                    ownerRetirementUnconfirmed = true;
                    reason = retirement;
                    // An unconfirmed source retirement leaves the listener faulted with the source
                    // still referenced, so the next close can retry it.
                    phase = WiThrottleListenerPhase.Faulted;
                }
                else {
                    ownerRetirementUnconfirmed = false;
                    source = null;
                    // A fault remains a fault even after its listener has been closed; it is not retirement.
                    if (phase != WiThrottleListenerPhase.Faulted) {
                        phase = WiThrottleListenerPhase.Disconnected;
                    }
                }
            }

            await RetireOwnedDiscoveryAsync().ConfigureAwait(false);
        }
        finally {
            closeOnce.Release();
        }
    }

    private void Fault(string token) {
        lock (gate) {
            phase = WiThrottleListenerPhase.Faulted;
            reason = token;
        }
    }

    // Activation, deactivation, and replacement all retire the previous tenure before resetting
    // bounded history under the same gate an input reader must enter.
    private void BeginInputTenureLocked() {
        // The old proof is retired before the new one exists, so no reader ever sees two valid
        // input proofs at once.
        inputProof.Retire();
        inputProof = new SourceTenureProof();
        inputEpoch = Guid.NewGuid();
        history.Reset(connectionId, connectionEpoch, inputEpoch);
    }

    // Drain until every observed task is terminal, including tasks added while an earlier batch
    // was being awaited.
    private async Task JoinObservedAsync() {
        while (true) {
            Task[] pending;
            lock (gate) {
                pending = observed.ToArray();
            }

            if (pending.Length == 0) {
                return;
            }

            try {
                await Task.WhenAll(pending).ConfigureAwait(false);
            }
            catch (Exception) {
                // Faulted tasks are still terminal.
            }

            lock (gate) {
                // The drain ends only when the list holds nothing but completed tasks from this
                // batch; anything added while waiting starts another round.
                if (observed.Count == 0 || observed.All(row => pending.Contains(row) && row.IsCompleted)) {
                    foreach (var row in pending) {
                        observed.Remove(row);
                    }

                    if (observed.Count == 0) {
                        return;
                    }
                }
            }
        }
    }

    private void Observe(Task work) {
        lock (gate) {
            observed.Add(work);
        }

        // The completion task removes the entry itself; the discard is deliberate since failures
        // are contained there.
        _ = ObserveCompletion(work);
    }

    private async Task ObserveCompletion(Task work) {
        try {
            await work.ConfigureAwait(false);
        }
        catch (Exception) {
            // A faulted connection is a faulted connection; containing it here keeps the
            // listener up, which a socket-level failure must never be allowed to do.
        }

        lock (gate) {
            observed.Remove(work);
        }
    }

    private static void CloseSocket(Socket? socket) {
        if (socket is null) {
            return;
        }

        try {
            socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception) {
            // Shutdown fails once the peer is already gone, and closing is the goal either way.
        }

        try {
            socket.Dispose();
        }
        catch (Exception) {
            // A socket that refuses to dispose cannot be waited on anyway.
        }
    }

    // "0.0.0.0" and "::" mean every local address: that is what lets a phone reach the listener
    // over Wi-Fi instead of only the box running the service. Anything else must parse as a real
    // address, because silently binding everywhere when the owner typed one address would be the
    // wrong network boundary. Never a hostname.
    internal static bool TryResolveBindAddress(string configured, out IPAddress address, out string? refusal) {
        // The out value is set first so a false return still leaves a defined address.
        address = IPAddress.Any;
        refusal = null;
        var text = (configured ?? "").Trim();
        if (text.Length == 0 || text is "0.0.0.0" or "*" or "any") {
            address = IPAddress.Any;
            return true;
        }

        if (text is "::" or "::0") {
            address = IPAddress.IPv6Any;
            return true;
        }

        if (IPAddress.TryParse(text, out var parsed) && parsed is not null) {
            address = parsed;
            return true;
        }

        refusal = "withrottle_bind_address_invalid";
        return false;
    }

    private static string MapBindError(SocketException error) => error.SocketErrorCode switch {
        SocketError.AddressAlreadyInUse => "withrottle_listen_address_in_use",
        SocketError.AddressNotAvailable => "withrottle_listen_address_unavailable",
        SocketError.AccessDenied => "withrottle_listen_port_not_permitted",
        _ => "withrottle_listen_bind_failed"
    };

    // A wildcard listener must not publish the wildcard address itself: throttles are told to
    // connect to an address they can reach, and "192.168.1.40:12090" is one while "0.0.0.0:12090"
    // is nothing a phone can do. Only interfaces the wildcard socket actually ACCEPTS are offered:
    // a plain IPv4 socket and an IPv6 socket with DualMode off never receive an IPv4 connect, and
    // putting such an address in the list sends the client to an endpoint that refuses it.
    private static ImmutableArray<string> CaptureReachableEndpoints(IPAddress? bound, int port, AddressFamily family, bool dualMode) {
        // A port outside 1..65535 means nothing is bound yet, so no endpoint is offered.
        if (port is < 1 or > 65535 || bound is null) {
            return ImmutableArray<string>.Empty;
        }

        if (!IsWildcard(bound)) {
            return ImmutableArray.Create(FormatEndpoint(bound, port));
        }

        List<string> endpoints;
        try {
            endpoints = EnumerateAcceptedAddresses(port, family, dualMode);
        }
        catch (NetworkInformationException) {
            return ImmutableArray<string>.Empty;
        }
        catch (SocketException) {
            return ImmutableArray<string>.Empty;
        }

        // Ordinal sorting keeps the list stable between snapshots regardless of interface
        // enumeration order.
        endpoints.Sort(StringComparer.Ordinal);
        return endpoints.ToImmutableArray();
    }

    // Only interfaces that are up are offered, and link-local, multicast and IPv4-mapped addresses
    // are skipped because a phone cannot use them.
    private static List<string> EnumerateAcceptedAddresses(int port, AddressFamily family, bool dualMode) {
        var endpoints = new List<string>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
            if (adapter.OperationalStatus != OperationalStatus.Up) {
                continue;
            }

            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses) {
                var address = unicast.Address;
                if (!AddressAcceptedByBoundSocket(address, family, dualMode) ||
                    address.IsIPv6LinkLocal ||
                    address.IsIPv6Multicast ||
                    address.IsIPv4MappedToIPv6 ||
                    IsLinkLocalIPv4(address)) {
                    continue;
                }

                var endpoint = FormatEndpoint(address, port);
                // Two interfaces reporting the same address produce one endpoint.
                if (!endpoints.Contains(endpoint, StringComparer.Ordinal)) {
                    endpoints.Add(endpoint);
                }
            }
        }

        return endpoints;
    }

    private static bool AddressAcceptedByBoundSocket(IPAddress address, AddressFamily family, bool dualMode) {
        if (family == AddressFamily.InterNetwork) {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }

        if (family == AddressFamily.InterNetworkV6) {
            if (address.AddressFamily == AddressFamily.InterNetworkV6) {
                return true;
            }

            // A dual-mode IPv6 socket also accepts IPv4 connects, so IPv4 addresses are offered
            // only in that case.
            return dualMode && address.AddressFamily == AddressFamily.InterNetwork;
        }

        return false;
    }

    private static bool IsWildcard(IPAddress address) =>
        IPAddress.Any.Equals(address) || IPAddress.IPv6Any.Equals(address);

    private static bool IsLinkLocalIPv4(IPAddress address) {
        if (address.AddressFamily == AddressFamily.InterNetwork) {
            var bytes = address.GetAddressBytes();
            // Example: 169.254.x.x is link-local and skipped; any other first byte is not.
            if (bytes is { Length: 4 } && bytes[0] == 169) {
                return bytes[1] == 254;
            }
        }

        return false;
    }

    internal static string FormatEndpoint(IPAddress address, int port) => address.AddressFamily == AddressFamily.InterNetworkV6
        ? "[" + address + "]:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : address + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal static bool IsWildcardHost(string host) {
        var text = (host ?? "").Trim();
        return text.Length == 0 || text is "0.0.0.0" or "*" or "any" or "::" or "::0";
    }
}
