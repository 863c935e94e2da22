using System.Collections.Immutable;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// Which addresses a dispatcher's PC currently answers on at the LAN. A phone throttle is pointed at a
/// computer that has no screen of its own, and the computer's IP is not something the operator is
/// expected to know or to type correctly from memory. This does no network I/O and no IPC: it reads what
/// the operating system already knows about its own adapters.
/// </summary>
public static class LanHostCandidates
{
    /// <remarks>
    /// Loopback is always excluded: a phone pointed at 127.0.0.1 or ::1 reaches the phone itself, not
    /// this computer. It is not offered in any case.
    /// </remarks>
    public static ImmutableArray<string> Enumerate()
    {
        List<string> found;
        try
        {
            // Either failure below yields an empty list, never a partial one.
            found = Collect();
        }
        catch (NetworkInformationException)
        {
            // The stack does not expose adapter state to this process. Offer nothing rather than guess:
            // the throttle settings still take a host the operator types themselves.
            return ImmutableArray<string>.Empty;
        }
        catch (SocketException)
        {
            return ImmutableArray<string>.Empty;
        }

        found.Sort(StringComparer.Ordinal);
        return [.. found];
    }

    /// <summary>
    /// The one address worth preselecting: a real private LAN address when there is one, otherwise the
    /// first candidate. Null when there is nothing to suggest, so the caller keeps its typed box rather
    /// than inventing an address.
    /// </summary>
    public static string? Preferred()
    {
        var candidates = Enumerate();
        if (candidates.IsDefaultOrEmpty)
        {
            return null;
        }

        foreach (var host in candidates)
        {
            if (IsPrivateNetwork(host))
            {
                return host;
            }
        }

        // With no private address, the first sorted candidate is returned, even a public one.
        return candidates[0];
    }

    public static bool Offers(string? host) =>
        !string.IsNullOrWhiteSpace(host) && Enumerate().Contains(host, StringComparer.Ordinal);

    private static List<string> Collect()
    {
        var found = new List<string>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                var address = unicast.Address;
                // Only IPv4 is collected, so an IPv6 address is never offered.
                if (address.AddressFamily != AddressFamily.InterNetwork ||
                    IPAddress.IsLoopback(address) ||
                    IsLinkLocal(address))
                {
                    continue;
                }

                var text = address.ToString();
                // The same address can appear on more than one adapter. It is listed once.
                if (!found.Contains(text, StringComparer.Ordinal))
                {
                    found.Add(text);
                }
            }
        }

        return found;
    }

    private static bool IsLinkLocal(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        // This matches 169.254.x.x, a self-assigned address another machine usually cannot reach.
        return bytes is [169, 254, _, _];
    }

    /// <remarks>RFC 1918. A link-local 169.254/16 address is NOT private and is never offered.</remarks>
    private static bool IsPrivateNetwork(string host)
    {
        if (!IPAddress.TryParse(host, out var address))
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
        {
            return false;
        }

        return bytes[0] switch
        {
            10 => true,
            172 => bytes[1] is >= 16 and < 32,
            192 => bytes[1] == 168,
            _ => false,
        };
    }
}
