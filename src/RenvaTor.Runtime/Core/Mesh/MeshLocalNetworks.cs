/*
 * Finds this host's LAN IPv4 networks and does the CIDR arithmetic on them. Read walks the network
 * interfaces and builds MeshLocalNetwork entries, and ParseCidr turns text back into one. Both
 * rely on NetworkOf to mask an address down to its network. Contains masks both addresses with the
 * entry's own prefix length, so no network address needs to be stored.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace RenvaTor.Runtime.Core.Mesh;

// Addresses this host can be reached at on a LAN: every operational interface's
// IPv4 addresses, loopback and link-local excluded, in network-interface order so
// the first address is stable across runs.
internal sealed record MeshLocalNetwork(IPAddress Address, int PrefixLength)
{
    // The network address in CIDR notation.
    internal string Cidr => $"{MeshLocalNetworks.NetworkOf(Address, PrefixLength)}/{PrefixLength.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    internal bool Contains(IPAddress address) =>
        address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
        MeshLocalNetworks.NetworkOf(address, PrefixLength).Equals(MeshLocalNetworks.NetworkOf(Address, PrefixLength));
}

internal static class MeshLocalNetworks
{
    internal static System.Collections.Immutable.ImmutableArray<MeshLocalNetwork> Read()
    {
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<MeshLocalNetwork>();
        NetworkInterface[] interfaces;
        try
        {
            // If the interface list itself cannot be read, the result is an empty array rather
            // than an exception.
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            return System.Collections.Immutable.ImmutableArray<MeshLocalNetwork>.Empty;
        }

        foreach (var adapter in interfaces)
        {
            // Loopback never reaches another host; a down interface cannot be
            // listened on at all, so a reported address there would be a lie.
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties properties;
            try
            {
                // An adapter whose IP properties cannot be read is skipped, and the remaining
                // adapters are still listed.
                properties = adapter.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                continue;
            }
            foreach (var unicast in properties.UnicastAddresses)
            {
                var address = unicast.Address;
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                    IPAddress.IsLoopback(address) || IsLinkLocal(address)) continue;
                var prefix = unicast.PrefixLength;
                // Prefixes outside 1 to 32 are dropped. An address already listed from an earlier
                // interface keeps that first entry, so each address appears once.
                if (prefix is < 1 or > 32 || builder.Any(known => known.Address.Equals(address))) continue;
                builder.Add(new(address, unicast.PrefixLength));
            }
        }
        return builder.ToImmutable();
    }

    // Masks an address down to its network address for comparison.
    internal static IPAddress NetworkOf(IPAddress address, int prefixLength)
    {
        var bytes = address.GetAddressBytes();
        // Only the first four bytes are used, read as a big-endian number.
        var number = bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        var masked = (uint)number & mask;
        Span<byte> masked4 = [(byte)(masked >> 24), (byte)(masked >> 16), (byte)(masked >> 8), (byte)masked];
        return new(masked4);
    }

    internal static MeshLocalNetwork? ParseCidr(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Split('/');
        // Accepts exactly one slash, an IPv4 address and a plain decimal prefix from 0 to 32.
        // NumberStyles.None rejects signs and surrounding spaces.
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var prefix) || prefix is < 0 or > 32) return null;
        return NetworkOf(address, prefix).Equals(address) ? new(address, prefix) : null;
    }

    private static bool IsLinkLocal(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes is { Length: >= 2 } && bytes[0] == 169 && bytes[1] == 254;
    }
}
