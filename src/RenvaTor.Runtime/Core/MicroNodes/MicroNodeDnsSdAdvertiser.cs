/*
 * Starts a DNS-SD announcement for one micro-node service and returns its disposable handle. It
 * returns null when the port is outside 1–65535 or the TXT list is empty, the empty list being
 * what the discovery builders return on bad input.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed class MicroNodeDnsSdAdvertiser : IMicroNodeAdvertiser
{
    private readonly TimeProvider clock;

    public MicroNodeDnsSdAdvertiser(TimeProvider clock) { this.clock = clock; }

    public IAsyncDisposable? Advertise(string serviceType, string instanceName, int port, IReadOnlyList<string> txt)
    {
        if (port is < 1 or > 65535 || txt.Count == 0) return null;
        // Normalizes to a ".local" name without a trailing dot. Example: "_x._tcp" becomes
        // "_x._tcp.local", and "_x._tcp.local." becomes "_x._tcp.local".
        string mdns = serviceType.TrimEnd('.').EndsWith(".local", StringComparison.Ordinal) ? serviceType.TrimEnd('.') : serviceType.TrimEnd('.') + ".local";
        // The advertised host name depends only on whether the type starts with the MQTT service
        // prefix.
        string host = mdns.StartsWith("_beltaria-rc-mqtt", StringComparison.Ordinal) ? "RenvaTor-MQTT" : "RenvaTor-MicroNode-WS";
        return DnsSdAnnouncement.Start(new DnsSdServiceProfile(mdns, ImmutableCollectionsMarshal.AsImmutableArray(txt.ToArray()), host),
            port, clock, "micro-node");
    }
}
