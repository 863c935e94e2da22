/*
 * Picks which network links take part in WiThrottle discovery, and in what order, and holds the
 * state of one link's publication. Admit reads link facts from the caller's rows, keeps the ones
 * Eligible accepts, and orders them by Rank and then by input position. Eligible rejects links
 * that are down, lack multicast, or are loopback or tunnel links. After that it either matches the
 * operator's chosen list or excludes links whose name or description looks virtual.
 * WiThrottleDiscoveryPublication keeps a link's addresses, endpoints and goodbye message, and
 * WiThrottleDiscoveryAnswerRequest pairs a query with its response flags.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core;

internal readonly record struct WiThrottleDiscoveryLinkFacts(
    string Id,
    string Name,
    string Description,
    NetworkInterfaceType Type,
    bool Up,
    bool SupportsMulticast,
    bool CarriesDefaultRoute);

internal static class WiThrottleDiscoveryInterfacePolicy
{
    /// <summary>
    /// Each stem is tested as a name prefix or anywhere in the description, ignoring case, so short
    /// stems such as "wg" or "zt" reject any description that contains them.
    /// </summary>
    private static readonly string[] VirtualStems =
    [
        "docker", "br-", "veth", "virbr", "vmnet", "vboxnet",
        "vethernet", "hyper-v", "wsl", "utun", "tap", "tun",
        "zt", "tailscale", "wg", "ppp", "ipsec", "bridge10"
    ];

    internal static bool Eligible(
        in WiThrottleDiscoveryLinkFacts facts,
        ImmutableArray<string> operatorChosen)
    {
        if (!facts.Up || !facts.SupportsMulticast)
        {
            return false;
        }
        if (facts.Type is NetworkInterfaceType.Loopback
            or NetworkInterfaceType.Tunnel)
        {
            return false;
        }
        // A non-empty operator list replaces the virtual-name test, so a chosen virtual link is
        // admitted, but the up, multicast, loopback and tunnel checks above still apply; a default
        // array counts as empty.
        if (!operatorChosen.IsDefaultOrEmpty)
        {
            return Named(facts, operatorChosen);
        }
        return !Virtual(facts);
    }

    /// <summary>
    /// Links carrying the default route get 0, which makes them sort ahead of all others.
    /// </summary>
    internal static int Rank(in WiThrottleDiscoveryLinkFacts facts)
        => facts.CarriesDefaultRoute ? 0 : 1;

    internal static bool Virtual(in WiThrottleDiscoveryLinkFacts facts)
    {
        foreach (var stem in VirtualStems)
        {
            if (facts.Name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) ||
                facts.Description.Contains(stem, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool Named(
        in WiThrottleDiscoveryLinkFacts facts,
        ImmutableArray<string> operatorChosen)
    {
        foreach (var selected in operatorChosen)
        {
            // Blank entries are skipped; Id must match exactly, while Name and Description ignore
            // case.
            if (!string.IsNullOrWhiteSpace(selected) &&
                (selected.Equals(facts.Name, StringComparison.OrdinalIgnoreCase) ||
                 selected.Equals(facts.Id, StringComparison.Ordinal) ||
                 selected.Equals(facts.Description,
                     StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    internal static ImmutableArray<T> Admit<T>(
        IEnumerable<T> rows,
        Func<T, WiThrottleDiscoveryLinkFacts> read,
        ImmutableArray<string> operatorChosen)
    {
        var eligible = new List<(int Rank, int Ordinal, T Item)>();
        // The ordinal advances for every row, admitted or not, so it records input position. For
        // example, A (no default route), B rejected, then C (default route) gives (1,0,A) and
        // (0,2,C), which sorts to C, A.
        var ordinal = 0;
        foreach (var row in rows)
        {
            var link = read(row);
            if (Eligible(link, operatorChosen))
            {
                eligible.Add((Rank(link), ordinal++, row));
            }
            else
            {
                ordinal += 1;
            }
        }
        // List.Sort is not stable, so Ordinal breaks rank ties to keep the original input order.
        eligible.Sort((left, right) =>
        {
            var rank = left.Rank.CompareTo(right.Rank);
            return rank == 0 ? left.Ordinal.CompareTo(right.Ordinal) : rank;
        });
        return [.. eligible.Select(row => row.Item)];
    }
}

internal sealed class WiThrottleDiscoveryPublication
{
    internal WiThrottleDiscoveryPublication(
        int generation,
        int socketGeneration,
        string linkId,
        AddressFamily family,
        int ipv4Index,
        int ipv6Index,
        IPAddress source,
        ImmutableArray<IPAddress> eligibleAddresses,
        ImmutableArray<IPAddress> advertisedAddresses,
        ImmutableArray<string> endpoints,
        Message goodbye,
        byte[] goodbyePacket)
    {
        Generation = generation;
        SocketGeneration = socketGeneration;
        LinkId = linkId;
        Family = family;
        Ipv4Index = ipv4Index;
        Ipv6Index = ipv6Index;
        Source = source;
        // Default arrays become empty ones, so readers can enumerate these properties without
        // checking IsDefault.
        EligibleAddresses = eligibleAddresses.IsDefault
            ? []
            : eligibleAddresses;
        AdvertisedAddresses = advertisedAddresses.IsDefault
            ? []
            : advertisedAddresses;
        Endpoints = endpoints.IsDefault ? [] : endpoints;
        Goodbye = goodbye;
        GoodbyePacket = goodbyePacket;
    }

    internal int Generation { get; }
    internal int SocketGeneration { get; }
    internal string LinkId { get; }
    internal AddressFamily Family { get; }
    internal int Ipv4Index { get; }
    internal int Ipv6Index { get; }
    internal IPAddress Source { get; }
    internal ImmutableArray<IPAddress> EligibleAddresses { get; }
    internal ImmutableArray<IPAddress> AdvertisedAddresses { get; }
    internal ImmutableArray<string> Endpoints { get; }
    internal Message Goodbye { get; }
    internal byte[] GoodbyePacket { get; }
}

internal sealed record WiThrottleDiscoveryAnswerRequest(
    Message Query,
    bool LegacyUnicast,
    bool AllowNormalResponse);
